/*
 * Six short-backed approval modes numbered 1 to 6, so a zero default matches none of them.
 */
namespace ZenteVex.WorkFlow
{
	public enum ApprovalType : 
		short
	{
        Unanimous = 1,
        SingleApproval = 2,
        SingleRejection = 3,
        ApprovedVote = 4,
        RejectedVote = 5,
        SingleDecision = 6
    }
}
