/*
 * Short-backed event kinds Approved, Completed and Rejected, numbered 1, 2 and 4.
 */
namespace ZenteVex.Model
{
    public enum EventType : short
	{
		Approved     = 1,
		Completed    = 2,
		Rejected     = 4
	}
}
