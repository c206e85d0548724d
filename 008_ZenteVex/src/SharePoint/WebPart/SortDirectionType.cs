/*
 * Sort order: ascending is 0 and descending is 1.
 */
namespace ZenteVex.SharePoint.WebPart
{
	public enum SortDirectionType : short
	{
		Ascending  = 0,
		Descending = 1
	};
}
