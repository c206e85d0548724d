/*
 * Whether processing runs server side or client side, with default values 0 and 1.
 */
namespace ZenteVex.SharePoint.WebPart
{
	public enum ProcessingType
	{
		ServerSideProcessing,
		ClientSideProcessing
	}
}
