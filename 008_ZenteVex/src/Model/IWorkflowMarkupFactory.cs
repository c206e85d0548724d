/*
 * Turns one IPerformerUI into a markup string through GetMarkup.
 */
namespace ZenteVex.Model
{
	public interface IWorkflowMarkupFactory
	{
		string GetMarkup(IPerformerUI thePerformer);
	}
}
