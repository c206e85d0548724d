namespace ZenteVex.Admin.Operation
{
	using WFContext = ZenteVex.WorkFlow.WFContext;

	/// <summary>
	/// Removes the workflow rows of one archived item.
	/// </summary>
	public interface WorkflowDeleter
	{
		void DeleteWorkflow(WFContext theContext);
	}
}
