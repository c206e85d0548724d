/*
 * Button kinds numbered from 1; each ForForm value is its base value plus 3.
 */
namespace ZenteVex.SharePoint.Page
{
	public enum SVButtonType : short
	{
		Approval = 1,
		Activity = 2,
		StartProcess = 3,
		ApprovalForForm = 4,
		ActivityForForm = 5,
		StartProcessForForm = 6
	};
}
