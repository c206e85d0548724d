/*
 * Short-backed assignment states: Active is 2 and Completed is 3.
 */
namespace ZenteVex.Model
{
	public enum AssignmentStatus : short
	{
		// Fields
		Active = 2,
		Completed = 3
	}
}
