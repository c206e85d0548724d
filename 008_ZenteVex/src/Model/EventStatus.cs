/*
 * Short-backed event states numbered 1 to 3: Pending, Completed and Error.
 */
namespace ZenteVex.Model
{
	public enum EventStatus : short
	{
		Pending      = 1,
		Completed    = 2,
		Error        = 3
	}
}
