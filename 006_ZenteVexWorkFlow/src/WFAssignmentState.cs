/*
 * Ten short-backed assignment states numbered 0 to 9; Draft is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFAssignmentState : short
	{
		Draft = 0,
        Assigned = 1,
        Active = 2,
        Completed = 3,
        Approved = 4,
        Rejected = 5,
        Cancelled = 6,
        Pending = 7,
        Blocked = 8,
        ReAssigned = 9
	}
}
