/*
 * Returns a performer resolution manager chosen by a type string, given an argument string and a
 * configuration context.
 */
namespace ZenteVex.View
{
	using ZenteVex.SVCore;

	/// <summary>
	/// Summary description for IPerformerResolutionManagerFactory.
	/// </summary>
	public interface IPerformerResolutionManagerFactory
	{
		IPerformerResolutionManager GetPerformerResolutionManager(
			string theType,
			string theArguments,
			SVConfigurationContext theConfigurationContext);
	}
}
