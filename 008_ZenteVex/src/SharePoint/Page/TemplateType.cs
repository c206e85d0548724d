/*
 * Header, item and select-link template slots for field and page lookups.
 */
namespace ZenteVex.SharePoint.Page
{
	public enum TemplateType
	{
		FieldLookUpHeader,
		PageLookUpHeader,
		FieldLookUpItem,
		PageLookUpItem,
		PageLookUpSelectLink
	}
}
