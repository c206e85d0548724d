using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// A running process whose item is no longer valid.
	/// </summary>
	public class WorkflowProcessDataRowDanglingImpl : WorkflowProcessDataRowExceptionImpl
	{
		public WorkflowProcessDataRowDanglingImpl(IWorkflowProcessDataRow theRow) : base(theRow)
		{
		}
	}
}
