using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Keeps the SharePoint task list in step with the engine: each assignment that starts or
	/// completes queues a PostExecutorTaskListImpl on the context, which updates the task list once
	/// the engine's work is done. Processes have no task list entries.
	/// </summary>
	public class WorkflowListenerTaskListImpl : IWorkflowListener
	{
		public void ProcessStarted(WFContext theContext, WFProcess theProcess)
		{
		}

		public void ProcessCompleted(WFContext theContext, WFProcess theProcess)
		{
		}

		public void AssignmentStarted(WFContext theContext, WFAssignment theAssignment)
		{
			theContext.GetPostExecutors().Add(new PostExecutorTaskListImpl(theAssignment, true));
		}

		public void AssignmentCompleted(WFContext theContext, WFAssignment theAssignment)
		{
			theContext.GetPostExecutors().Add(new PostExecutorTaskListImpl(theAssignment, false));
		}
	}
}
