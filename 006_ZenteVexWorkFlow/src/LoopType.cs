/*
 * Loop kinds; two names share value 1 and two share value 2, so ToString may return either alias.
 */
namespace ZenteVex.WorkFlow
{
	public enum LoopType : short
	{
		While_Cond = 1,
		WhileCond = 1,
		Repeat_Until_Cond = 2,
		RepeatUntilCond = 2,
		None = 3
	}
}
