/*
 * Twelve short-backed workflow event kinds numbered 1 to 12; a zero value matches none of them.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFEventType : 
		short
	{
        Assignment = 1,
        Completion = 2,
        Cancellation = 3,
        PastDue = 4,
        Reminder = 5,
        Notify = 6,
        Blocked = 7,
        NoPerformer = 8,
		DefaultCompletion = 9,
		ForcedApproval = 10,
        ForcedRejetion = 11,
        AssignmentCancellation = 12
    }
}
