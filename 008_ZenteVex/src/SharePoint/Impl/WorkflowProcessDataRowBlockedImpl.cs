using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// A process none of whose assignments is open any more while one is blocked.
	/// </summary>
	public class WorkflowProcessDataRowBlockedImpl : WorkflowProcessDataRowExceptionImpl
	{
		public WorkflowProcessDataRowBlockedImpl(IWorkflowProcessDataRow theRow) : base(theRow)
		{
		}
	}
}
