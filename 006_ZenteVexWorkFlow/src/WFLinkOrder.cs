/*
 * Six short-backed values numbered 1 to 6, each name a distinct order of Main, Item and
 * Assignment.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFLinkOrder : 
		short
	{
		MainItemAssignment = 1,
		MainAssignmentItem = 2,
		ItemMainAssignment = 3,
		ItemAssignmentMain = 4,
		AssignmentItemMain = 5,
		AssignmentMainItem = 6
    }
}
