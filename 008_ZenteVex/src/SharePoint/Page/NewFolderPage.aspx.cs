/*
 * Creates a subfolder from a posted form and returns the user to the page named by Source.
 * Page_Load acts only on postback. When Action is "OK", it adds a folder named SVFolderName under
 * the folder at RootFolder in the current context web. For any other Action it only redirects, and
 * a failure is logged and rethrown.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using System.Reflection;
using System.Resources;
using Talberen.Solution;
using System.Management.Automation;

namespace ZenteVex.SharePoint.Page
{
  public class NewFolderPage : WorkflowPageBase
  {
    static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

    void Page_Load(object sender, System.EventArgs ev)
    {
      trace_logger.Entering();

      // On the first, non-postback request the code-behind does nothing and the page renders as
      // is.
      if (IsPostBack)
      {
        try
        {
          if (Request["Action"] == "OK")
          {
            string name = Request["SVFolderName"];
            string url = Request["RootFolder"];

            SPWeb web = SPControl.GetContextWeb(Context);
            // AllowUnsafeUpdates is set on the context web before the folder is changed, so the
            // change is made with it enabled.
            web.AllowUnsafeUpdates = true;
            SPFolder folder = web.GetFolder(url);
            folder.SubFolders.Add(name);
            // Update is called on the parent folder after the subfolder is added.
            folder.Update();
          }
          // Runs for both "OK" and any other Action, so cancelling also returns to Source.
          SVUtility.DoRedirect(Request["Source"]);
        }
        catch (Exception ex)
        {
          logger.Error("Exception thrown: {0}", ex.ToString());
          // The error is logged and then rethrown, so the request fails instead of redirecting.
          throw ex;
        }
      }

      trace_logger.Exiting();
    }

    /// <summary>
    /// The Load handler is attached before base.OnInit, so Page_Load is registered before the load
    /// phase.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Load += new System.EventHandler(Page_Load);
    }
  }
}
