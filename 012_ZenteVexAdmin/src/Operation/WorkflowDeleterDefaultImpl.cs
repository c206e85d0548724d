/*
 * Adapts OperationCommon.DeleteWorkflows to the WorkflowDeleter interface by storing one or two
 * reference IDs and forwarding them with the context it is given.
 */
namespace ZenteVex.Admin.Operation
{
	using WFContext = ZenteVex.WorkFlow.WFContext;

	public class WorkflowDeleterDefaultImpl : WorkflowDeleter
	{
		private string referenceId;
		private string referenceId2;
		private OperationCommon operation;
		/// <summary>
		/// With this constructor referenceId2 stays null, and it is still passed to
		/// DeleteWorkflows.
		/// </summary>
		public WorkflowDeleterDefaultImpl(OperationCommon theOperation, string theReferenceId)
		{
			operation = theOperation;
			referenceId = theReferenceId;
			
		}

		public WorkflowDeleterDefaultImpl(OperationCommon theOperation, 
			string theReferenceId, 
			string theReferenceId2)
		{
			operation = theOperation;
			referenceId = theReferenceId;
			referenceId2 = theReferenceId2;

		}
		public void DeleteWorkflow(WFContext theContext)
		{
			operation.DeleteWorkflows(theContext, referenceId, referenceId2);
		}
	}
}
