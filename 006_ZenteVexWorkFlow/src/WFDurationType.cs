/*
 * Duration units: Day is zero, the default, and Hour is one.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFDurationType
	{
		Day = 0,
		Hour = 1
    }
}
