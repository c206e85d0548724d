/*
 * Notified when a process starts and completes and when an assignment starts and completes;
 * process events get the process, assignment events get the assignment.
 */
namespace ZenteVex.WorkFlow
{
	public interface IWorkflowListener
	{
        void ProcessStarted(WFContext theContext, WFProcess theProcess);

        void ProcessCompleted(WFContext theContext, WFProcess theProcess);

        void AssignmentStarted(WFContext theContext, WFAssignment theAssignment);

        void AssignmentCompleted(WFContext theContext, WFAssignment theAssignment);
	}
}
