/*
 * Renders a user's delegations as HTML table rows and handles the page's postbacks, which reorder
 * or deactivate delegations. GetRows walks the array and calls GetRow for each index. GetRow needs
 * the whole array because its up and down arrows embed the neighbouring rows' ids in SVSwap calls.
 * On postback, Page_Load either swaps the ordinals of the two delegations posted as swap1 and
 * swap2, or deactivates every checked delegationid. It then redirects to the same path and query.
 * Page_Load is attached to Load by InitializeComponent, which OnInit calls before base.OnInit.
 */
namespace ZenteVex.SharePoint.Page
{
  using System;
  using System.IO;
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

  public class DelegationsCommon : WorkflowPageBase
  {
    // Logging
    private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    /// <summary>
    /// The trace and timer loggers share the class name but use "Trace." and "Timer." prefixes, so
    /// they can be configured apart from the main logger.
    /// </summary>
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    // Resource Manager
    private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

    /// <summary>
    /// Maps a delegation match type to its localized label: 0 is All, 1 is starts-with, 2 is
    /// ends-with, 3 is contains and 4 is extended attributes; any other value gives an empty
    /// string.
    /// </summary>
    protected string GetTypeString(int theType)
    {
      string result = "";
      switch (theType)
      {
        case 0:
          result = rm.GetString("DelegationsUserPage.All");
          break;
        case 1:
          result = rm.GetString("DelegationsUserPage.NameStartsWith");
          break;
        case 2:
          result = rm.GetString("DelegationsUserPage.NameEndsWith");
          break;
        case 3:
          result = rm.GetString("DelegationsUserPage.NameContains");
          break;
        case 4:
          result = rm.GetString("DelegationsUserPage.ExtendedAttributesMatch");
          break;
      }
      return result;
    }

    /// <summary>
    /// Builds one table row for the delegation at theIndex. Admin rows add a column holding the
    /// delegator's user key before the arrow, so the column count depends on isAdmin. Text from the
    /// delegation is HTML-encoded; the dates are written as svDT returns them, using format "D".
    /// </summary>
    private string GetRow(WFDelegation[] theDelegations, int theIndex, bool isAdmin, SVDateTime svDT)
    {
      WFDelegation wfd = theDelegations[theIndex];
      StringWriter sw = new StringWriter();
      sw.WriteLine("<tr>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      sw.WriteLine("<input type=\"checkbox\" name=\"delegationid\" value=\"" + wfd.getId() + "\">");
      sw.WriteLine("</td>");
      if (isAdmin)
      {
        sw.WriteLine("<td class=\"ms-vb2\">");
        sw.WriteLine(HttpUtility.HtmlEncode(wfd.getUserKey()));
        sw.WriteLine("</td>");
        sw.WriteLine("<td class=\"ms-vb2\">");
        sw.WriteLine("<img border=\"0\" src=\"/_layouts/images/zentevex_delegation_arrow.png\">");
        sw.WriteLine("</td>");
        sw.WriteLine("<td class=\"ms-vb2\">");
        sw.WriteLine(HttpUtility.HtmlEncode(wfd.getDelegateLoginName()));
        sw.WriteLine("</td>");
      }
      else
      {
        sw.WriteLine("<td class=\"ms-vb2\">");
        sw.WriteLine("<img border=\"0\" src=\"/_layouts/images/zentevex_delegation_arrow.png\">");
        sw.WriteLine("</td>");
        sw.WriteLine("<td class=\"ms-vb2\">");
        sw.WriteLine(HttpUtility.HtmlEncode(wfd.getDelegateLoginName()));
        sw.WriteLine("</td>");
      }
      sw.WriteLine("<td class=\"ms-vb2\">");
      sw.WriteLine(HttpUtility.HtmlEncode(wfd.getDelegateFullName()));
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      string fromDate = svDT.GetLocalizedTime(wfd.getFromDate(), "", "D");
      sw.WriteLine(fromDate);
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      string toDate = svDT.GetLocalizedTime(wfd.getToDate(), "", "D");
      sw.WriteLine(toDate);
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      sw.WriteLine(this.GetTypeString(wfd.getType()));
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      sw.WriteLine(HttpUtility.HtmlEncode(SVUtility.SafeToString(wfd.getKey())));
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      sw.WriteLine(HttpUtility.HtmlEncode(SVUtility.SafeToString(wfd.getValue())));
      sw.WriteLine("</td>");
      sw.WriteLine("<td class=\"ms-vb2\">");
      // The up arrow starts at index 1: for index 2 it emits SVSwap(id[1], id[2]). The first row
      // gets an 11-pixel blank image in its place so the down arrows line up.
      if (theIndex > 0)
      {
        string altText = rm.GetString("DelegationsUserPage.MoveUp");
        long upperId = theDelegations[theIndex - 1].getId();
        long lowerId = theDelegations[theIndex].getId();
        sw.WriteLine("<a href=\"javascript:SVSwap(" + upperId + "," + lowerId + ");\"><img border=\"0\" alt=\"" + altText + "\" src=\"/_layouts/images/zentevex_delegation_arrow_up.png\"></a>");
      }
      else
      {
        sw.WriteLine("<img border=\"0\" width=\"11\" alt=\"\" src=\"/_layouts/images/blank.gif\">");
      }
      sw.WriteLine("&nbsp;&nbsp;");
      // Every row but the last gets a down arrow: for index 2 of 4 it emits SVSwap(id[2], id[3]).
      // Both arrows pass the ids in (upper, lower) order, which Page_Load reads back as swap1 and
      // swap2.
      if (theIndex < (theDelegations.Length - 1))
      {
        string altText = rm.GetString("DelegationsUserPage.MoveDown");
        long upperId = theDelegations[theIndex].getId();
        long lowerId = theDelegations[theIndex + 1].getId();
        sw.WriteLine("<a href=\"javascript:SVSwap(" + upperId + "," + lowerId + ");\"><img border=\"0\" alt=\"" + altText + "\" src=\"/_layouts/images/zentevex_delegation_arrow_down.png\"></a>");
      }
      else
      {
        sw.WriteLine("<img border=\"0\" width=\"11\" alt=\"\" src=\"/_layouts/images/blank.gif\">");
      }
      sw.WriteLine("</td>");
      sw.WriteLine("</tr>");
      sw.Close();
      return sw.ToString();
    }

    /// <summary>
    /// A null array yields an empty string; an empty array does too.
    /// </summary>
    protected string GetRows(WFDelegation[] theDelegations, bool isAdmin, SVDateTime svDT)
    {
      StringWriter sw = new StringWriter();
      if (theDelegations != null)
      {
        for (int ix = 0; ix < theDelegations.Length; ix++)
        {
          sw.WriteLine(this.GetRow(theDelegations, ix, isAdmin, svDT));
        }
      }
      sw.Close();
      return sw.ToString();
    }

    protected virtual void Page_Load(object sender, System.EventArgs ev)
    {
      trace_logger.Entering();
      // Only postbacks change data; a first request just renders.
      if (IsPostBack)
      {
        SVConfigurationContext svc = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
        // A swap takes precedence over deactivation, and both swap values must be non-empty.
        if ((Request["swap1"] != null) && (Request["swap1"].Length > 0) && (Request["swap2"] != null) && (Request["swap2"].Length > 0))
        {
          using (ContextWrapper h = SVUtility.GetContextWrapper(svc))
          {
            WFContext wfc = h.GetContext();
            WFDelegation upper = WFDelegation.fetch(wfc, Convert.ToInt64(Request["swap1"]));
            WFDelegation lower = WFDelegation.fetch(wfc, Convert.ToInt64(Request["swap2"]));
            // Exchanges the two ordinals. If upper has ordinal 3 and lower has 5, upper becomes 5
            // and lower becomes 3; both updates run within one context wrapper.
            long tempOrdinal = upper.getOrdinal();
            upper.setOrdinal(lower.getOrdinal());
            lower.setOrdinal(tempOrdinal);
            upper.Update(wfc);
            lower.Update(wfc);
          }
        }
        else if (Request["delegationid"] != null)
        {
          using (ContextWrapper h = SVUtility.GetContextWrapper(svc))
          {
            WFContext wfc = h.GetContext();
            // Checkboxes that share the name "delegationid" arrive as one comma-joined value, so
            // "12,15" deactivates 12 and 15. Convert.ToInt64 throws a FormatException on a
            // non-numeric part.
            string[] ids = Request["delegationid"].Split(',');
            foreach (string id in ids)
            {
              long did = Convert.ToInt64(id);
              WFDelegation wfd = WFDelegation.fetch(wfc, did);
              // Marks the delegation inactive and updates it rather than removing it.
              wfd.setActive(false);
              wfd.Update(wfc);
            }
          }
        }
        // Rebuilds the target from the SharePoint web's scheme and authority plus the current
        // request's path and query. Reloading after the redirect then issues a GET and does not
        // repeat the post.
        Uri url = new Uri(SPControl.GetContextWeb(Context).Url);
        Uri proper = new Uri(url.Scheme + "://" + url.Authority);
        proper = new Uri(proper, HttpContext.Current.Request.Url.PathAndQuery);
        SVUtility.DoRedirect(proper.ToString());
      }
      trace_logger.Exiting();
    }

    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      // InitializeComponent runs first so Page_Load is attached before base.OnInit and the Load
      // event that follows.
      base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Load += new System.EventHandler(this.Page_Load);
    }

  }
}
