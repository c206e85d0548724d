/*
 * Export formats: HTML or CSV, with default values 0 and 1.
 */
namespace ZenteVex.SharePoint.Impl
{
	public enum ExportType
	{
		Html,
		Csv
	}
}
