/*
 * Redirects the browser to a list item's document or to its display form, found by site, web, list
 * and item GUIDs from the request. Page_Load fills in missing site and web GUIDs from the current
 * context web and opens that site and web as a disposable pair. It builds a server-relative URL
 * while the pair is open and redirects after the pair is disposed.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Util;
using System.IO;
using System.Web.Configuration;
using System.Web.Hosting;

namespace ZenteVex.SharePoint.Page
{
  public class LaunchFileGuidsPage : WorkflowPageBase
  {
    static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    
    void Page_Load(object sender, EventArgs ev)
    {
      trace_logger.Entering();

      SPWeb web = SPControl.GetContextWeb(Context);
      string siteGuid = Request["SiteGuid"];
      string webGuid = Request["WebGuid"];
      string listGuid = Request["ListGuid"];
      string itemGuid = Request["ItemGuid"];
      string display = Request["Display"];
      // A missing or empty Display falls back to showing the document itself.
      if (display == null || display.Length == 0)
        display = "document";

      // Missing site and web GUIDs default to the web the page runs in, so only ListGuid and
      // ItemGuid are required.
      if (siteGuid == null || siteGuid.Length == 0)
      {
        Guid siteId = web.Site.ID;
        siteGuid = siteId.ToString();
      }
      if (webGuid == null || webGuid.Length == 0)
        webGuid = web.ID.ToString();

      string processedURL = null;

      // new Guid throws on a malformed value, and the exception is not caught on this page.
      using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid)))
      {
        SPSite site = pair.Site;
        SPWeb listWeb = pair.Web;

        // ListGuid and ItemGuid have no defaults, so a missing value throws while the Guid is
        // built.
        SPList list = listWeb.Lists[new Guid(listGuid)];
        SPListItem item = list.GetItemByUniqueId(new Guid(itemGuid));
        // The comparison is case-insensitive through ToLower, so "Properties" also selects the
        // display form.
        if (display.ToLower() == "properties")
        {
          string displayFormUrl = SVUtility.GetDisplayForm(list);
          // TrimEnd prevents a double slash for a root web: a ServerRelativeUrl of "/" gives "/" +
          // form URL + "?ID=7" for item 7.
          processedURL = listWeb.ServerRelativeUrl.TrimEnd('/') + "/" + displayFormUrl + "?ID=" + item.ID.ToString();
        }
        else
        {
          SPFile file = item.File;
          processedURL = listWeb.ServerRelativeUrl.TrimEnd('/') + "/" + file.Url;
        }
      }

      if (logger.IsDebugEnabled) logger.Debug("Redirecting to: {0}", processedURL);
      trace_logger.Exiting();
      // The redirect uses only the saved URL string, so it runs after the site and web have been
      // disposed.
      SVUtility.DoRedirect(processedURL);
    }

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
  } // end of LaunchFileGuidsPage
}
