/*
 * How a field appears on a form: omitted, read-only or editable.
 */
namespace ZenteVex.SharePoint.Impl
{
	public enum SharePointFieldFormDirectiveType : short
	{
		Omit       = 0,
		ReadOnly   = 1,
		ReadWrite  = 2
	}
}
