/*
 * Builds the assignment export for one request. It reads filter values from the request and
 * resolves each chosen person through numbered hidden fields. It then passes everything to
 * ExportAssignmentsHandler and returns whatever Execute produces.
 */
using System;
using System.ComponentModel;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Security.Principal;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
public class ExportAssignmentsPage : AdminCommon
{
	private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
	private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
	private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());


  protected string GetMarkup()
  {
    trace_logger.Entering();
    string Principal = null;
    string Name = null;
    string Type = null;
    // SVFilterUser holds either "SVAll" or an option number written by
    // ExportAssignmentsSelectPage. That number picks the matching hidden fields; for example,
    // value 3 reads Name3 for the login or group name and Type3 for the type letter. On "SVAll"
    // the name becomes "SVAll" and the type stays null.
    Principal = Request["SVFilterUser"];
    if (Principal != "SVAll")
	{
      Name = Request["Name" + Principal];
      Type = Request["Type" + Principal];
	}
	else
	{
	  Name = "SVAll";
	}
    string BehalfPrincipal = null;
    string BehalfName = null;
    string BehalfType = null;
    // The originator filter is resolved in the same way, through SVFilterOriginator and its own
    // numbered hidden fields.
    BehalfPrincipal = Request["SVFilterOriginator"];
    if (BehalfPrincipal != "SVAll")
	{
      BehalfName = Request["Name" + BehalfPrincipal];
      BehalfType = Request["Type" + BehalfPrincipal];
	}
	else
	{
	  BehalfName = "SVAll";
	}
    SPWeb currentWeb = SPControl.GetContextWeb(Context);
    SVConfigurationContext configurationContext = new SVConfigurationContext(currentWeb.Url);
    // Both date arguments are DateTime.MinValue and the next argument is null. The current user's
    // login and the inherited ManageLists flag go last.
    ZenteVex.SharePoint.Impl.ExportAssignmentsHandler impl = new ZenteVex.SharePoint.Impl.ExportAssignmentsHandler
      (
       configurationContext
      ,Request["SVSite"]
      ,Request["SVListName"]
      ,Request["SVFilterDate"]
      ,Request["SVFilterStatus"]
      ,Name
      ,Type
      ,BehalfName
      ,BehalfType
      ,DateTime.MinValue
	  ,DateTime.MinValue
      ,null
      ,currentWeb.CurrentUser.LoginName
      ,ManageLists);
    string output = impl.Execute();
    // At debug level the entire generated export string is written to the log.
    if (logger.IsDebugEnabled)
      logger.Debug("Return: {0}", new object[] { output });
    trace_logger.Exiting();
    return output;
  }

  private void Page_Load(object sender, System.EventArgs ev)
  {
    trace_logger.Entering();
    trace_logger.Exiting();
  }
  #region Web Form Designer generated code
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
