/*
 * Builds the administrator view of workflow delegations as an HTML table string. Page_Load turns
 * away any user whose login is not a super user before handing off to the base page's load.
 * GetMarkup opens a workflow context for the current site URL, loads current and future
 * delegations for all users and lets the inherited GetRows turn them into row markup. GetSource
 * echoes the incoming Source value into a hidden field, so the posted form carries it on.
 */
namespace ZenteVex.SharePoint.Page 
{
  using System;
  using System.Reflection;
  using System.Resources;
  using System.Web.UI;
  using System.Web;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Utilities;
  using Microsoft.SharePoint.WebControls;
  using ZenteVex.SVCore;
  using ZenteVex.WorkFlow;
  using ZenteVex.SharePoint.Impl;

  public class DelegationsPage : DelegationsCommon
  {
    // Logging
    private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    /// <summary>
    /// Logger named "Trace." plus the full type name; the static initializer runs in the type's
    /// static constructor, so DeclaringType resolves to this class.
    /// </summary>
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    // Resource Manager
    private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

    protected string GetSource()
    {
      // Request's indexer searches the query string, form, cookies and server variables in turn,
      // so Source can arrive either on a link or in a postback.
      return Request["Source"];
    }

    protected override void Page_Load(object sender, System.EventArgs ev)
    {
      trace_logger.Entering();
      // The check runs before base.Page_Load, so a non-super user gets the access-denied exception
      // before any base load work, and Exiting is then never logged.
      if (!SVUtility.IsSuperUser(SPControl.GetContextWeb(Context).CurrentUser.LoginName))
      {
        throw new Exception(rm.GetString("Common.AccessDenied"));
      }
      base.Page_Load(sender, ev);
      trace_logger.Exiting();
    }

    protected string GetMarkup()
    {
      SPWeb web = SPControl.GetContextWeb(Context);
      string url = web.Url;
      SVConfigurationContext svc = new SVConfigurationContext(url);
      WFContext wfc;
      WFDelegation[] theDelegations;
      string rows;
      string markup;
      // The wrapper is disposed when the block ends, even if loading or GetRows throws, so every
      // step that needs the context runs inside it.
      using (ContextWrapper h = SVUtility.GetContextWrapper(svc))
      {
        wfc = h.GetContext();
        // No login is passed here, so delegations for every user are loaded; the true flag given
        // to GetRows sets this view apart from the user page, which passes false.
        theDelegations = WFDelegation.GetCurrentAndFutureDelegations(wfc);
        rows = this.GetRows(theDelegations, true, svc.svDT);
        markup = "\r\n    <table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\">\r\n      <tr>\r\n        <td>\r\n          <table width=\"100%\" border=\"0\" rules=\"rows\">\r\n            <tr>\r\n              <th class=\"sv-vh2\">&nbsp;</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.FromUser") + "</th>\r\n              <th class=\"sv-vh2\">&nbsp;</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.ToUser") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.FullName") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.StartDate") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.EndDate") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.Type") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.Key") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.Value") + "</th>\r\n              <th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.DelegationsPage.Move") + "</th>\r\n            </tr>" + rows + "\r\n            <tr>\r\n              <td align=\"right\" colspan=\"7\">\r\n                <input type=\"hidden\" name=\"Source\" value=\"" + HttpUtility.HtmlAttributeEncode(GetSource()) + "\">\r\n                <input type=\"hidden\" name=\"Cancel\" id=\"Cancel\" value=\"\">\r\n              </td>\r\n            </tr>\r\n          </table>\r\n        </td>\r\n      </tr>\r\n    </table>\r\n";
      }
      return markup;
    }

  }
}
