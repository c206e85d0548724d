using StructureMap;

namespace ZenteVex.View
{
	[Pluggable("ZenteVex.View.WorkflowFormatterFactorySPImpl", "")]
	public class WorkflowFormatterFactorySPImpl : IWorkflowFormatterFactory
	{
		/// <summary>
		/// Returns null for any other type; the names are matched case-sensitively.
		/// </summary>
		public IWorkflowFormatter GetFormatter(string type)
		{
			IWorkflowFormatter result = null;
		
			if (type == "ProcessHistory")
			{
				result = new WorkflowFormatterStandAloneImpl();
			}
			else if ( type == "VersionHistory" )
			{
				result = new WorkflowFormatterSPImpl();
			}
			return result;
		}
	}
}
