/*
 * Decides where an originator goes to route a list item. It first stops with an error page if a
 * process is already running for the posted ReferenceId. Otherwise it finds the list, checks
 * launch rights on Form ex lists, and counts that list's predefined process definitions. It also
 * reads whether ad-hoc routing is allowed. It then redirects to an error page, to the checkin
 * selection page, or to the ad-hoc router page. OnInit must run first, because it hooks up the
 * load handler and builds the configuration context that the load handler reads.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	///		Lets the originator choose how an item is routed.
	/// </summary>
	public class RouterSelectPage : WorkflowPageBase
	{
		/// <summary>
		/// Supplies the localized error texts that are added to the error page redirect URLs.
		/// </summary>
		private ResourceManager rm =
			new ResourceManager("ZenteVex.ZenteVex",
			Assembly.GetExecutingAssembly());

		/// <summary>
		/// The loggers are named after the declaring type, RouterSelectPage; the Trace. and Timer.
		/// prefixes let those loggers be configured apart from the main one.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static SVLogger timer_logger = SVLogManager.GetLogger(
			"Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private void Page_Load(object sender, EventArgs ev)
		{
			// Exiting is logged only when the method finishes normally; the outer catch rethrows
			// before reaching it.
			trace_logger.Entering();
			try
			{
				// In this page we allow the originator to select the route
				// which they would like to perform.  It may also suggest
				// other kinds of disposition because we'll find ourselves
				// in this page when a process has not yet been attached.

				string referenceId =
					Request["ReferenceId"].ToString();
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Reference ID: {0}", referenceId);
				}

				// configurationContext was built in OnInit, which runs before the Load event calls
				// this method.
				if (SVUtility.IsProcessRunning(referenceId, configurationContext))
				{
					logger.Info("Process is running.");
					SVUtility.DoRedirect(
						SPEncode.UrlEncodeAsUrl(
						"error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" +
						rm.GetString("RouterPage.ProcessRunningError")));
				}

				IConfigurationFactory confFact =
					(IConfigurationFactory)
					InstanceFactory.GetInstance().GetClassInstance(
					typeof(IConfigurationFactory));
				
				SVConfigurationContext confCont =
					new SVConfigurationContext(
					SPControl.GetContextWeb(this.Context).Url);
				
				IConfiguration svConfiguration = confFact.GetConfiguration(
					confCont);

				// These two values pick the redirect below: no definitions and ad-hoc off goes to
				// the error page, definitions with ad-hoc off goes to checkin, and no definitions
				// with ad-hoc on goes to the router page. When there are definitions and ad-hoc is
				// on, no branch matches and this page renders.
				int procdefcount = 0;
				
				int listType = 0;
				bool adHocRouterEnabled = true;

				SPWeb theWeb = SPControl.GetContextWeb(this.Context);
				string theSiteGuid = theWeb.Site.ID.ToString();
				string theWebGuid = theWeb.ID.ToString();

				try
				{
					string listname = Request["ListName"];
					// Keeps only the last path segment, so "Lists/Tasks" becomes "Tasks"; a name
					// with no slash is used unchanged.
					int lastSlash = listname.LastIndexOf("/");
					if (lastSlash != -1)
						listname = listname.Substring(lastSlash + 1);

					logger.Info("About to get the list.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("List Name: {0}", listname);
					}
					SPList theList = null;
					try
					{
						theList = theWeb.Lists[listname];
					}
					catch (Exception ex)
					{
						logger.Warn("Exception thrown (trying to continue with list guid): {0}",
							ex.ToString()); 
						// If the lookup by name throws, the list is looked up by the posted
						// ListGuid instead.
						theList = theWeb.Lists[new Guid(Request["ListGuid"])];
					}
					logger.Info("Got the list.");
					string listGuid = theList.ID.ToString();
					listType = (int) theList.BaseTemplate;

					// Special case Form ex libraries, so other users can use that library
					// to launch a process(s).
					if (SVCoreUtility.IsFormExList(theList))
					{
						// Only Form ex lists check whether the user may launch a process; other
						// list types skip this check.
						if (!SVUtility.IsUserAllowedToLaunchForm(theWeb,
							theWeb.CurrentUser.LoginName))
						{
							logger.Error(
								"This is a forms type list and user doesn't have permission to launch a process" +
								" over here. So leaving the scope.");
							SVUtility.DoRedirect(
								SPEncode.UrlEncodeAsUrl("error.zentevex.aspx?Source=" +
								Request["Source"] + "&Error=" +
								rm.GetString("RouterPage.LaunchFormPermissionDenied")));
						}
					}

					WFProcessDef[] procdefs = SVUtility.GetProcessDefs(
						theWeb.Url, theList.Title);
													
					// A null result from GetProcessDefs counts as zero definitions.
					procdefcount = (procdefs == null) ? 0 : procdefs.Length;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Process Count: {0}", procdefcount);
					}

					// Ad-hoc routing is a per-list setting, so a list can still offer predefined
					// processes while it is turned off.
					adHocRouterEnabled = SVUtility.IsAdHocRouterEnabled(
						theList);

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Ad Hoc Router Enabled: {0}", adHocRouterEnabled);
					}
				}
				catch (Exception ex)
				{
					logger.Error("Exception thrown: {0}", ex.ToString()); 
					throw ex;
				}
				
				// If the route can't be performed, tell the user so.
				if (procdefcount == 0 && !adHocRouterEnabled)
				{
					logger.Info("Nothing can be routed.");
					ResourceManager rm =
						new ResourceManager("ZenteVex.ZenteVex",
						Assembly.GetExecutingAssembly());

					// The redirect is resolved relative to the layouts page, so the bare page name
					// is enough.
					SVUtility.DoSPRedirect(
						SPEncode.UrlEncodeAsUrl(
						"error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" +
						rm.GetString("RouterPage.AdHocDisabledNoPredefinedError")),
						SVUtility.SVSPRedirectFlag.RelativeToLayoutPage,
						this.Context);
				}
				else if (procdefcount > 0 && !adHocRouterEnabled)
				{
					// Need to redirect to the selection page.
					string redirecturl =
						SPEncode.UrlEncodeAsUrl(
						"checkin.zentevex.aspx?FileName=" + Request["FileName"] +
						"&Type=route&ListGuid=" +
						Request["ListGuid"] + "&ListName=" + Request["ListName"] +
						"&displayItemUrl=" + Request["displayItemUrl"] +
						"&ReferenceId=" + Request["ReferenceId"] +
						"&id=" + Request["id"] +
						"&Source=" + Request["Source"]);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Redirect URL: {0}", redirecturl);
					}
					SVUtility.DoSPRedirect(redirecturl,
						SVUtility.SVSPRedirectFlag.RelativeToLayoutPage,
						this.Context);
				}
				else if (procdefcount == 0)
				{
					// Perform an ad-hoc request.
					if (adHocRouterEnabled)
					{
						// Need to redirect to ad-hoc page.
						string redirecturl =
							SPEncode.UrlEncodeAsUrl(
							"router.zentevex.aspx?FileName=" + Request["FileName"] +
							"&Route=1&ListGuid=" +
							Request["ListGuid"] + "&ListName=" + Request["ListName"] +
							"&displayItemUrl=" + Request["displayItemUrl"] +
							"&listType=" + listType + "&ReferenceId=" + Request["ReferenceId"] +
							"&id=" + Request["id"] +
							"&Source=" + Request["Source"]);
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Redirect URL: {0}", redirecturl);
						}
						SVUtility.DoSPRedirect(redirecturl,
							SVUtility.SVSPRedirectFlag.RelativeToLayoutPage,
							this.Context);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString()); 
				throw ex;
			}

			trace_logger.Exiting();
		}
		#region Web Form Designer generated code

		/// <summary>
		/// The Load handler is attached and the configuration context is built before base.OnInit,
		/// so both are ready when Page_Load runs.
		/// </summary>
		protected override void OnInit(System.EventArgs e)
		{
			InitializeComponent();
			configurationContext = new SVConfigurationContext(
				SPControl.GetContextWeb(this.Context).Url);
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
		#endregion

		private SVConfigurationContext configurationContext;
	}
}
