/*
 * Creates a ProcessRouteInfo, either with no input or from a SharePoint field form.
 */
using ZenteVex.SharePoint;

namespace ZenteVex.Model
{
	public interface IProcessRouteInfoFactory
	{
		ProcessRouteInfo CreateProcessRouteInfo();
		
		ProcessRouteInfo CreateProcessRouteInfo(ZenteVex.SharePoint.Impl.SharePointFieldForm theForm);
	}
}
