/*
 * Renders one WFProcess within a WFContext into WorkflowGraphicPackagerResults through GetMarkup.
 */
namespace ZenteVex.Package
{
	using WorkFlow;
	
	public interface IWorkflowGraphicPackager
	{
		WorkflowGraphicPackagerResults GetMarkup(
			WFContext theContext, 
			WFProcess theProcess);
	}
}
