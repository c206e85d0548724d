/*
 * Columns a list can sort on, where None, at 0, means no sort column.
 */
namespace ZenteVex.SharePoint.WebPart
{
	public enum SortColumnType : short
	{
		None       = 0,
		Title      = 1,
		ProcessTime= 2,
		DueDate    = 3,
		Site       = 4,
		TaskName   = 5,
		Assignee   = 6
	};
}
