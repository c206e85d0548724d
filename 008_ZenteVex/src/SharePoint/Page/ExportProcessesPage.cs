/*
 * Exports workflow process records as a plain HTML table. Page_Load queries processes across all
 * sites and stores them in dataTable; without ManageLists the query is limited to processes the
 * current user originated. GetMarkup then turns each row into a table row under localized column
 * headers. Timing data is collected and logged only when the Timer logger is at debug level.
 */
using System;
using System.Collections;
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
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
public class ExportProcessesPage : AdminCommon
{
	private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
	private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
	private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
	private static ResourceManager rm = new ResourceManager ("ZenteVex.ZenteVex",Assembly.GetExecutingAssembly ());

	private SVConfigurationContext configurationContext;

    /// <summary>
    /// Stays null until Page_Load assigns it. GetMarkup reads it without a check, so the Load event
    /// must finish before the markup is requested.
    /// </summary>
    private DataTable dataTable;

    protected string GetMarkup()
    {
      // A separate timer starts here, so markup rendering and the query in Page_Load are measured
      // and logged independently.
      if (timer_logger.IsDebugEnabled)
	  {
		SVTimerManager.Initialize();
		SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
	  }
      StringWriter output = new StringWriter();
      output.Write("\r\n<html>\r\n  <body>\r\n    <table>\r\n      <tr>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.ItemName") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.OriginatorEmail") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.ProcessId") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.CreationDate") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.DueDate") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.CompletionDate") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.EstimatedDuration") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.ProcessDefinitionName") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.ProcessStatus") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.Site") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.Forced") + "</th>\r\n        <th>" + rm.GetString ("SharePoint.Page.ExportProcessPage.Note") + "</th>\r\n      </tr>\r\n");
      // Titles are keyed by ReferenceId and filled from the same table. A row whose id has no
      // entry gets a null title and therefore an empty cell.
      Hashtable itemTitles = new Hashtable();
      ZenteVex.SharePoint.Impl.SVUtility.GetListItemTitles(dataTable, itemTitles);
      for (int i = 0; i < this.dataTable.Rows.Count; i++)
		{
		  output.Write("<tr>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode((string)itemTitles[(string)dataTable.Rows[i]["ReferenceId"]]));
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode((string)dataTable.Rows[i]["Originator"]));
		  output.Write("</td>");
		  output.Write("<td>");
		  // These are unboxing casts: ProcessId must be stored as long and EstimateDuration as
		  // int, otherwise the cast throws.
		  output.Write((long)dataTable.Rows[i]["ProcessId"]);
		  output.Write("</td>");
		  output.Write("<td>");
		  // A null column and a stored DateTime.MinValue both produce &nbsp;, so date cells are
		  // never empty. Real dates use default DateTime formatting without HTML encoding.
		  DateTime creationDate = DateTime.MinValue;
		  if (dataTable.Rows[i].IsNull("CreationDate") == false)
			creationDate = (DateTime)dataTable.Rows[i]["CreationDate"];
		  if (creationDate != DateTime.MinValue)
			output.Write(creationDate);
		  else
			output.Write("&nbsp;");
		  output.Write("</td>");
		  output.Write("<td>");
		  DateTime dueDate = DateTime.MinValue;
		  if (dataTable.Rows[i].IsNull("DueDate") == false)
			dueDate = (DateTime)dataTable.Rows[i]["DueDate"];
		  if (dueDate != DateTime.MinValue)
			output.Write(dueDate);
		  else
			output.Write("&nbsp;");
		  output.Write("</td>");
		  output.Write("<td>");
		  DateTime completionDate = DateTime.MinValue;
		  if (dataTable.Rows[i].IsNull("CompletionDate") == false)
			completionDate = (DateTime)dataTable.Rows[i]["CompletionDate"];
		  if (completionDate != DateTime.MinValue)
			output.Write(completionDate);
		  else
			output.Write("&nbsp;");
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write((int)dataTable.Rows[i]["EstimateDuration"]);
		  output.Write("</td>");
		  output.Write("<td>");
		  // Hard casts on the Originator, ProcessDefinitionName, ProcessStatus and IsForced
		  // columns throw on DBNull. ContextPath and Note use as, so a null value there becomes an
		  // empty cell instead.
		  output.Write(HttpUtility.HtmlEncode((string)dataTable.Rows[i]["ProcessDefinitionName"]));
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode((string)dataTable.Rows[i]["ProcessStatus"]));
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode(dataTable.Rows[i]["ContextPath"] as string));
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode((string)dataTable.Rows[i]["IsForced"]));
		  output.Write("</td>");
		  output.Write("<td>");
		  output.Write(HttpUtility.HtmlEncode(dataTable.Rows[i]["Note"] as string));
		  output.Write("</td>");
		  output.Write("</tr>");
		}
      output.Write("\r\n    </table>\r\n  </body>\r\n</html>\r\n");
      if (timer_logger.IsDebugEnabled)
	  {
		SVTimerManager.Stop();
		timer_logger.Debug("Performance Data: {0}", new object[] { SVTimerManager.GetPerformanceData() });
	  }
      return output.ToString();
    }

    private void Page_Load(object sender, System.EventArgs ev)
    {
      if (timer_logger.IsDebugEnabled)
	  {
		SVTimerManager.Initialize();
		SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
	  }
      // The wrapper is disposed when the using block ends, so the query runs while the WFContext
      // it provides is still open.
      using (ZenteVex.SharePoint.Impl.ContextWrapper wrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(SPControl.GetContextWeb(Context).Url))
	  {
        WFContext context = wrapper.GetContext();
        // We want all entries to all lists that have been included in workflow configuration
        if (ManageLists)
		{
          // A null filter returns every process from every site.
          dataTable = WFProcessHelper.QueryAllSites(context, null);
		}
		else
		{
          SPWeb currentWeb = SPControl.GetContextWeb(Context);
          SPUser currentUserWeb = currentWeb.CurrentUser;
          // Keeps only rows whose Originator equals the login. Single quotes are doubled so a
          // login such as a'b becomes a''b inside the quoted literal, and a null login becomes an
          // empty string.
          dataTable = WFProcessHelper.QueryAllSites(context, "Originator='" + (currentUserWeb.LoginName ?? "").Replace("'", "''") + "'");
		}
	  }
      if (timer_logger.IsDebugEnabled)
	  {
		SVTimerManager.Stop();
		timer_logger.Debug("Performance Data: {0}", new object[] { SVTimerManager.GetPerformanceData() });
	  }
	}

  #region Web Form Designer generated code
  override protected void OnInit(EventArgs e)
  {
    // CODEGEN: This call is required by the ASP.NET Web Form Designer.
    InitializeComponent();
	// Built from the context web's URL after InitializeComponent and before base.OnInit runs.
	this.configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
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
