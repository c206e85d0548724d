/*
 * Eight short-backed process states numbered 0 to 7; Undefined is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFProcessState : 
		short
	{
		Undefined = 0,
		Draft = 1,
        Running = 2,
        Completed = 3,
        Cancelled = 4,
        Approved = 5,
		Rejected = 6,
		Blocked = 7
    }
}
