/*
 * Opens a document for the current user according to workflow approval. Users without privilege
 * see only the last approved version, and the user's own assignments get a review date on first
 * view. Page_Load resolves the target web and reference id, either from a URL passed as
 * ReferenceId or from the current context web, and passes both to Handle_Page_Load. That method
 * reads approval, process and privilege state from a workflow context, then writes a message or
 * redirects to the live file or a history copy.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Web.Configuration;
using System.Web.Hosting;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Util;
using Talberen.Solution;
using System.Management.Automation;

namespace ZenteVex.SharePoint.Page
{
  public class LaunchFilePage : WorkflowPageBase
  {
    static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    
    void Page_Load(object sender, EventArgs ev)
    {
      trace_logger.Entering();

      string referenceId = Request["ReferenceId"];
      // A value containing "//" is taken as a file URL instead of a reference id.
      if (referenceId != null && referenceId.Contains("//"))
      {
        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(referenceId))
        {
          if (logger.IsDebugEnabled) logger.Debug("url: {0}", referenceId);
          SPFile pageFile = pair.Web.GetFile(referenceId);
          // The URL is turned into a reference id, and handling stays inside the using block so
          // the pair's web is still open.
          referenceId = SVUtility.GetReferenceId(pageFile);
          Handle_Page_Load(pair.Web, referenceId);
        }
      }
      else
      {
        SPWeb currentWeb = SPControl.GetContextWeb(Context);;
        Handle_Page_Load(currentWeb, referenceId);
      }
      
      trace_logger.Exiting();
    }

    void Handle_Page_Load(SPWeb theWeb, string theReferenceId)
    {
      SVConfigurationContext svCfgCtx = new SVConfigurationContext(theWeb.Url);

      using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(svCfgCtx))
      {
        ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();

        if (logger.IsDebugEnabled) logger.Debug("Reference ID: {0}", theReferenceId);
        // A value of 0 is treated as having no approved version.
        int lastApproved = SVUtility.GetLastApprovedVersion(ctx, theReferenceId);
        bool shouldShowFile = true;

        bool isProcessRunning = SVUtility.IsProcessRunning(ctx, theReferenceId);
        // The last process id is fetched and used for the privilege check even when no process is
        // running.
        long processId = SVUtility.GetLastProcessId(ctx, theReferenceId);
        bool isUserPrivilegedForProcess = SVUtility.IsUserPrivilegedForProcess(
          theWeb, theWeb.CurrentUser.LoginName, processId);

        if (isProcessRunning)
        {
          logger.Info("Process is running.");
          if (logger.IsDebugEnabled) 
          {
            logger.Debug("Last Version: {0}", lastApproved);
            logger.Debug("Process ID: {0}", processId);
            logger.Debug("Is Privileged User: {0}", isUserPrivilegedForProcess);
          }
          // A user without privilege, on a document with no approved version, gets a message
          // instead of the file.
          if (lastApproved == 0 && !isUserPrivilegedForProcess)
          {
            logger.Info("Last version is 0 and not a privileged user.");
            Response.Write(rm.GetString("LaunchFilePage.NoApprovedVersions"));
            shouldShowFile = false;
          }
          else
          {
            logger.Info("Last version is not 0 or is a privileged user.");
            
            #region Update Review Dates for Assignments

            // Returns the current user's assignments for this reference id, whose review dates are
            // set below.
            DataTable dt = WFAssignmentHelper.queryByReferenceIdAndActor(ctx, theReferenceId, theWeb.CurrentUser.LoginName, true);
            if (dt != null && dt.Rows != null)
            {
              if (logger.IsDebugEnabled)
              {
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sw.Close();
                string dataTable = sw.ToString();
                logger.Debug("Data Table: {0}", dataTable);
              }
              // One timestamp is shared by every assignment updated in this request.
              DateTime dtNow = DateTime.UtcNow;
              for(int i = 0; i < dt.Rows.Count; i++)
              {
                DataRow row = dt.Rows[i];
                // The unboxing cast requires the AssignmentId column to hold a long; any other
                // type throws InvalidCastException.
                WFAssignment assignment = WFAssignment.fetch(ctx, (long)row["AssignmentId"], svCfgCtx.svDT);
                // DateTime.MinValue marks an unset review date, so only the first view sets it and
                // later views leave it unchanged.
                if (assignment != null && assignment.getReviewDate() == DateTime.MinValue)
                {
                  logger.Info("Assignment is non-null and does not have a review date.");
                  assignment.setReviewDate(dtNow);
                  assignment.store(ctx);
                }
              }
            }
            #endregion
          }
        }
        else if (lastApproved == 0 && !isUserPrivilegedForProcess)
        {
          // With no running process, the same approval and privilege rule decides whether the file
          // is blocked.
          logger.Info("Last version is 0 and not a privileged user.");
          Response.Write(rm.GetString("LaunchFilePage.NoApprovedVersions"));
          shouldShowFile = false;
        }

        if (shouldShowFile)
        {
          logger.Info("File will be shown.");
          SPListItem item = SVUtility.GetListItem(theReferenceId, theWeb);
          SPFile file = item.File;

          if (logger.IsDebugEnabled) 
          {
            logger.Debug("Last Version: {0}", lastApproved);
            logger.Debug("Is Privileged User: {0}", isUserPrivilegedForProcess);
            logger.Debug("SPFile.UIVersion: {0}", file.UIVersion);
          }
          // The live file is used when nothing is approved (reachable here only for a privileged
          // user), when the user is privileged, or when the current version is the approved one.
          // For example, lastApproved 3 with UIVersion 3 goes direct, while UIVersion 5 falls to
          // the history branch.
          if (lastApproved == 0 || isUserPrivilegedForProcess || file.UIVersion == lastApproved)
          {
            logger.Info("Direct URL will be used.");
            if (logger.IsDebugEnabled) logger.Debug("Redirecting to: {0}", theWeb.ServerRelativeUrl.TrimEnd('/') + "/" + file.Url);
            trace_logger.Exiting();
            // Response.Redirect ends the response, so Exiting is logged before it, and the final
            // Exiting at the end of the method runs only when no redirect happens.
            Response.Redirect(theWeb.ServerRelativeUrl.TrimEnd('/') + "/" + file.Url);
          }
          else
          {
            logger.Info("Last version is not 0.");
            if (logger.IsDebugEnabled) logger.Debug("Redirecting to: {0}", theWeb.ServerRelativeUrl.TrimEnd('/') + "/_vti_history/" + lastApproved + "/" + file.Url);
            trace_logger.Exiting();
            // Builds a history URL from the approved version number; for web "/sites/a/", version
            // 3 and file "Docs/x.docx", the result is "/sites/a/_vti_history/3/Docs/x.docx".
            Response.Redirect(theWeb.ServerRelativeUrl.TrimEnd('/') + "/_vti_history/" + lastApproved + "/" + file.Url);
          }
        }
      }

      trace_logger.Exiting();
    }

    /// <summary>
    /// The Load handler is attached before base.OnInit, so Page_Load runs during the load phase.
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
      this.Load += new EventHandler(Page_Load);
    }
  } // end of LaunchFilePage
}
