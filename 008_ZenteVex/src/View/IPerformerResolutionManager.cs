/*
 * Performer resolution through three calls, each with its own context type: GetMarkup returns
 * markup, Process returns a bool, and GetPool returns a list.
 */
namespace ZenteVex.View
{
	using System.Collections;
	
	public interface IPerformerResolutionManager
	{
		string GetMarkup(
			PerformerResolutionManagerGetMarkupContext theContext);

		bool Process(
			PerformerResolutionManagerProcessContext theContext);

		IList GetPool( 
			PerformerResolutionManagerGetPoolContext theContext);
	}
}
