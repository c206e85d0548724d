/*
 * An ASP.NET page with no members of its own; the delegation pages derive from it.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;

namespace ZenteVex.SharePoint.Page
{
	public class WorkflowPageBase : System.Web.UI.Page {
	}
}
