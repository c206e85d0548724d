/*
 * Renders the export options as raw HTML strings with localized labels: a site and list picker, a
 * delivery picker with an optional subscription panel, and filters for originator, assignee,
 * status and date. Every people picker draws from one running counter, so each option number maps
 * to its own pair of hidden Name/Type inputs, which ExportAssignmentsPage reads back. On load, the
 * page redirects at once to export_assignments.zentevex.aspx with every filter set to its
 * all-values setting.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Reflection;
using System.IO;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
public class ExportAssignmentsSelectPage : AdminCommon
{
private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
/// <summary>
/// Labels are looked up by key in the ZenteVex.ZenteVex resource set of this assembly. A missing
/// key returns null, which string concatenation turns into an empty label.
/// </summary>
private static ResourceManager rm = new ResourceManager ("ZenteVex.ZenteVex",Assembly.GetExecutingAssembly ());

  /// <summary>
  /// Running number for people options, kept on the page instance and never reset between calls.
  /// When GetSharePointPeople runs several times in one request, the numbers keep rising, so no two
  /// pickers write hidden fields with the same name.
  /// </summary>
  private int index = 0;

  private void Page_Load(object sender, System.EventArgs ev)
  {
    trace_logger.Entering();
    SPWeb currentWeb = SPControl.GetContextWeb(Context);
	string empty = "";
	string urlineage = "/_layouts";
	// The layouts path depends on the site collection's compatibility level, so it replaces the
	// initial "/_layouts" value before the URL is built.
	urlineage = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(currentWeb.Site.CompatibilityLevel);
	// Every filter starts at its all value and SVFilterDate is 0. Because of this,
	// ExportAssignmentsPage never reads Name/Type hidden fields for this request.
	string reportUrl = currentWeb.Url + urlineage + empty + "/export_assignments.zentevex.aspx?SVFilterUser=SVAll&SVFilterOriginator=SVAll&SVSite=SVAll&SVListName=SVAll&SVFilterDate=0&SVFilterStatus=SVAll";
    // The URL is built from the web's own URL, so it is passed to ReplaceAuthority together with
    // the incoming request's host and port before the redirect.
    reportUrl = ZenteVex.SharePoint.Impl.SVUtility.ReplaceAuthority(reportUrl, Request.Url.Authority);
	ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(reportUrl);
    trace_logger.Exiting();
  }

  /// <summary>
  /// Returns a select named theSelectName followed by its hidden inputs. Each option value is a
  /// number N, and the inputs NameN and TypeN describe that entry. Users carry their login name
  /// with type U; groups carry their group name with type C. Visible text is HTML-encoded and
  /// hidden values are attribute-encoded.
  /// </summary>
  private string GetSharePointPeople(string theSelectName)
  {
    StringWriter hidden = new StringWriter();
    StringWriter select = new StringWriter();
    select.WriteLine("<select name=\"" + theSelectName + "\">");
    SPWeb currentWeb = SPControl.GetContextWeb(Context);
    // With ManageLists, the picker offers SVAll plus every user and group of the current web.
    // Otherwise it lists only the current user and offers no SVAll option.
    if (ManageLists)
	{
	  select.WriteLine("<option value=\"SVAll\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.All") + "</option>");
      foreach (SPUser User in currentWeb.Users)
	  {
	    select.Write("<option value=\"");
	    select.Write(index.ToString());
	    select.Write("\">");
	    select.Write(HttpUtility.HtmlEncode(User.Name));
	    select.Write(" ");
	    select.Write(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.User"));
	    select.Write("</option>");
        hidden.Write("<input type=\"hidden\" name=\"Name" + index.ToString() + "\" value=\"" + HttpUtility.HtmlAttributeEncode(User.LoginName) + "\">");
        hidden.Write("<input type=\"hidden\" name=\"Type" + index.ToString() + "\" value=\"U\">");
        // Advanced only after both hidden inputs are written, so an option and its Name/Type
        // fields share one number. With 3 users and 2 groups, this call uses 0 to 4 and the next
        // picker starts at 5.
        index++;
	  }
      foreach (SPGroup Group in currentWeb.Groups)
	  {
	    select.Write("<option value=\"");
	    select.Write(index.ToString());
	    select.Write("\">");
	    select.Write(HttpUtility.HtmlEncode(Group.Name));
	    select.Write(" ");
	    select.Write(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.CrossSiteGroup"));
	    select.Write("</option>");
        hidden.Write("<input type=\"hidden\" name=\"Name" + index.ToString() + "\" value=\"" + HttpUtility.HtmlAttributeEncode(Group.Name) + "\">");
        hidden.Write("<input type=\"hidden\" name=\"Type" + index.ToString() + "\" value=\"C\">");
        index++;
	  }
	}
	else
	{
      // This branch does not advance index, so repeated calls for a user without ManageLists reuse
      // one number and write identical Name/Type pairs.
      select.Write("<option value=\"");
      select.Write(index.ToString());
      select.Write("\">");
      select.Write(HttpUtility.HtmlEncode(currentWeb.CurrentUser.Name));
      select.Write("</option>");
      hidden.Write("<input type=\"hidden\" name=\"Name" + index.ToString() + "\" value=\"" + HttpUtility.HtmlAttributeEncode(currentWeb.CurrentUser.LoginName) + "\">");
      hidden.Write("<input type=\"hidden\" name=\"Type" + index.ToString() + "\" value=\"U\">");
	}
    select.WriteLine("</select>");
    select.Close();
    hidden.Close();

    // The hidden inputs follow the closing select tag, so they land in whatever cell the caller
    // places the picker in.
    return select.ToString() + hidden.ToString();
  }
  
  /// <summary>
  /// Posts SVSite as SVAll or SVThis, and SVListName as SVAll or the title of one list in the
  /// current web.
  /// </summary>
  protected string GetListSelectionMarkup()
  {
    StringWriter output = new StringWriter();
    output.WriteLine("<table class=\"ms-descriptiontext\" width=\"100%\">");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine("Site:");
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<select name=\"SVSite\">");
    output.WriteLine("<option value=\"SVAll\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.AllSites") + "</option>");
    output.WriteLine("<option value=\"SVThis\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.ThisSiteOnly") + "</option>");
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.ListName"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<select name=\"SVListName\">");
    output.WriteLine("<option value=\"SVAll\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.All") + "</option>");
    SPWeb currentWeb = SPControl.GetContextWeb(Context);
    foreach (SPList List in currentWeb.Lists)
    {
      output.Write("<option value=\"");
      // The list title itself is the posted value: attribute-encoded here and HTML-encoded as
      // visible text. The handler therefore receives a title, not an id.
      output.Write(HttpUtility.HtmlAttributeEncode(List.Title));
      output.Write("\">");
      output.Write(HttpUtility.HtmlEncode(List.Title));
      output.Write("</option>");
    }
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("</table>");
    output.Close();
    return output.ToString();
  }

  /// <summary>
  /// SVNow is offered to everyone, but SVSubscribe and the whole subscription panel appear only
  /// with ManageLists. Without that flag the table holds a single row.
  /// </summary>
  protected string GetExportTimeMarkup()
  {
    StringWriter output = new StringWriter();
    output.WriteLine("<table class=\"ms-descriptiontext\" width=\"100%\" border=\"0\">");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine("Delivery:");
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<select name=\"SVExportTime\" onchange=\"javascript:SVOnSetTime()\">");
    output.WriteLine("<option value=\"SVNow\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.ShowNow") + "</option>");
    if (ManageLists)
	{
      output.WriteLine("<option value=\"SVSubscribe\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Subscribe") + "</option>");
	}
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    if (ManageLists)
	{
    output.WriteLine("<tr>");
    output.WriteLine("<td colspan=\"2\" class=\"ms-descriptiontext\" align=\"right\">");
    // The panel is rendered with visibility hidden. The select's onchange handler calls
    // SVOnSetTime.
    output.WriteLine("<div id=\"SVRecipientDiv\" style=\"visibility:hidden\">");
    output.WriteLine("<table width=\"100%\" border=\"0\">");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Name"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<input type=\"text\" name=\"SVName\">");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Recipient"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    // The recipient picker draws on the shared index, so its hidden field numbers continue from
    // any picker rendered earlier in the same request.
    output.WriteLine(GetSharePointPeople("SVSubscriptionRecipient"));
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Frequency"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<select name=\"SVSubscriptionFrequency\">");
    // Values match their labels in days for 1 to 7 and for 14; the value 30 is labelled as every
    // month.
    output.WriteLine("<option value=\"1\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.EveryDay") + "</option>");
    output.WriteLine("<option value=\"2\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every2Days") + "</option>");
    output.WriteLine("<option value=\"3\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every3Days") + "</option>");
    output.WriteLine("<option value=\"4\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every4Days") + "</option>");
    output.WriteLine("<option value=\"5\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every5Days") + "</option>");
    output.WriteLine("<option value=\"6\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every6Days") + "</option>");
    output.WriteLine("<option value=\"7\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.EveryWeek") + "</option>");
    output.WriteLine("<option value=\"14\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Every2Weeks") + "</option>");
    output.WriteLine("<option value=\"30\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.EveryMonth") + "</option>");
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.TimeOfDelivery"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine("<select name=\"SVSubscriptionTime\">");
    // Values are hours on a 24-hour clock while the labels use 12-hour time: 0 shows 12:00 AM, 12
    // shows 12:00 PM and 13 shows 1:00 PM.
    output.WriteLine("<option value=\"0\">12:00 AM</option>");
    output.WriteLine("<option value=\"1\">1:00 AM</option>");
    output.WriteLine("<option value=\"2\">2:00 AM</option>");
    output.WriteLine("<option value=\"3\">3:00 AM</option>");
    output.WriteLine("<option value=\"4\">4:00 AM</option>");
    output.WriteLine("<option value=\"5\">5:00 AM</option>");
    output.WriteLine("<option value=\"6\">6:00 AM</option>");
    output.WriteLine("<option value=\"7\">7:00 AM</option>");
    output.WriteLine("<option value=\"8\">8:00 AM</option>");
    output.WriteLine("<option value=\"9\">9:00 AM</option>");
    output.WriteLine("<option value=\"10\">10:00 AM</option>");
    output.WriteLine("<option value=\"11\">11:00 AM</option>");
    output.WriteLine("<option value=\"12\">12:00 PM</option>");
    output.WriteLine("<option value=\"13\">1:00 PM</option>");
    output.WriteLine("<option value=\"14\">2:00 PM</option>");
    output.WriteLine("<option value=\"15\">3:00 PM</option>");
    output.WriteLine("<option value=\"16\">4:00 PM</option>");
    output.WriteLine("<option value=\"17\">5:00 PM</option>");
    output.WriteLine("<option value=\"18\">6:00 PM</option>");
    output.WriteLine("<option value=\"19\">7:00 PM</option>");
    output.WriteLine("<option value=\"20\">8:00 PM</option>");
    output.WriteLine("<option value=\"21\">9:00 PM</option>");
    output.WriteLine("<option value=\"22\">10:00 PM</option>");
    output.WriteLine("<option value=\"23\">11:00 PM</option>");
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("</table>");
    output.WriteLine("</div>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
	}
    output.WriteLine("</table>");
    output.Close();
    return output.ToString();
  }
  
  /// <summary>
  /// The originator picker is built before the assignee picker, so within this method its numbers
  /// come first. With 3 users and 2 groups, the originator uses 0 to 4 and the assignee 5 to 9. A
  /// posted assignee value of 7 makes ExportAssignmentsPage read Name7 and Type7.
  /// </summary>
  protected string GetFilteringMarkup()
  {
    StringWriter output = new StringWriter();
    output.WriteLine("<table class=\"ms-descriptiontext\" width=\"100%\">");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Originator"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine(GetSharePointPeople("SVFilterOriginator"));
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.AssignedUser"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    output.WriteLine(GetSharePointPeople("SVFilterUser"));
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.AssignmentStatus"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    // These status values are posted as SVFilterStatus, and ExportAssignmentsPage passes them to
    // the handler unchanged.
    output.WriteLine("<select name=\"SVFilterStatus\">");
    output.WriteLine("<option value=\"SVAll\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.AllFilter") + "</option>");
    output.WriteLine("<option value=\"SVFinished\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.FinishedFilter") + "</option>");
    output.WriteLine("<option value=\"SVNotFinished\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.NotFinishedFilter") + "</option>");
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("<tr>");
    output.WriteLine("<td class=\"ms-descriptiontext\" align=\"right\">");
    output.WriteLine(rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Date"));
    output.WriteLine("</td>");
    output.WriteLine("<td align=\"left\">");
    // Option 0 is the all-dates entry, the same value the Page_Load redirect sends. The chosen
    // value reaches the handler as a string.
    output.WriteLine("<select name=\"SVFilterDate\">");
    output.WriteLine("<option value=\"0\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.AllFilterDate") + "</option>");
    output.WriteLine("<option value=\"24\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.Last24Hours") + "</option>");
    output.WriteLine("<option value=\"" + 168.ToString() + "\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.LastWeek") + "</option>");
    output.WriteLine("<option value=\"" + 5040.ToString() + "\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.LastMonth") + "</option>");
    output.WriteLine("<option value=\"" + 61320.ToString() + "\">" + rm.GetString ("SharePoint.Page.ExportAssignmentsSelectPage.LastYear") + "</option>");
    output.WriteLine("</select>");
    output.WriteLine("</td>");
    output.WriteLine("</tr>");
    output.WriteLine("</table>");
    output.Close();
    return output.ToString();
  }
  
  #region Web Form Designer generated code
  /// <summary>
  /// InitializeComponent attaches Page_Load to the Load event before base.OnInit runs.
  /// </summary>
  override protected void OnInit(EventArgs e)
  {
    // CODEGEN: This call is required by the ASP.NET Web Form Designer.
    InitializeComponent();
    base.OnInit(e);
  }
  
  /// <summary>
  /// Required method for Designer support - do not modify
  /// the contents of this method with the code editor.
  /// </summary>
  private void InitializeComponent()
  {    
    this.Load += new System.EventHandler(this.Page_Load);
  }
  #endregion
}
}
