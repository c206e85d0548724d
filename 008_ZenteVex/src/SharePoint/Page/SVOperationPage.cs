/*
 * Handles a command posted to this page and then sends the user back to the Source URL. For
 * "DeleteFile" it opens the web named by WebUrl and asks the workflow data source for running
 * processes tied to the item given by ListName and ID. It recycles the item's file only when no
 * process is running. Otherwise it redirects to an error page with a localized message.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Text;
using System.Reflection;
using System.Web;
using System.Web.UI;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	/// </summary>
	public class SVOperationPage : WorkflowPageBase
	{
		private static SVLogger logger = SVLogManager.GetLogger("ZenteVex.WebApp.SVOperationPage");
	
		#region Web Form Designer generated code
		/// <summary>
		/// Page_Load is attached to Load here, before base initialization runs.
		/// </summary>
		override protected void OnInit(EventArgs e)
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion	

		private void Page_Load(object sender, System.EventArgs ev)
		{
			// A missing or unknown command does nothing and falls through to the final redirect.
			string theCommand = Request["Command"];
			switch(theCommand)
			{
				case "DeleteFile":
					string theWebUrl = Request["WebUrl"];
					#region Release Resource
					// The pair is disposed at the end of this block, so site and web must not be
					// used after it.
					using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theWebUrl))
					{
					#endregion
						SPSite site = pair.Site;
						SPWeb  web = pair.Web;
						IWorkflowDataSource wfds = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance(
							typeof(IWorkflowDataSource));
						String strRefId = SVUtility.GetReferenceId(Request["ListName"], Request["ID"]);
						ArrayList filters = new ArrayList();
						// Both filters must match, so only running processes for this exact item
						// block the deletion; finished ones do not.
						filters.Add(new FilterStringImpl("ReferenceId", strRefId));
						filters.Add(new FilterIntImpl("ProcessStatusCode", (int)ZenteVex.WorkFlow.WFProcessState.Running));
						IWorkflowFilter filter = new FilterCompoundImpl(filters);
						IWorkflowProcessDataRowCollection runningProcesses =
							wfds.QueryProcesses(
							web,
							WorkflowConstants.Column.CreationDate,
							WorkflowConstants.OrderDirection.Descending,
							filter,
							new SVConfigurationContext(site.ID, web.ID));

						bool isSafeToDelete = runningProcesses.Count > 0 ? false : true;
						if (isSafeToDelete)
						{
							web.AllowUnsafeUpdates = true;
							// ListName must be a GUID string and ID an integer, or these
							// conversions throw.
							SPList refList = web.Lists[new Guid(Request["ListName"])];
							SPListItem refItem = refList.GetItemById(Convert.ToInt32(Request["ID"]));
							SPFile file = refItem.File;
							// Items with no file are left unchanged.
							if (file != null)
								file.Recycle();
						}
						else
						{
							// Display an error message to tell the user that the deletion is cancel because file is
							// already in Review Process.
							ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
							// The whole URL is encoded after Source and the message are joined
							// into it.
							SVUtility.DoRedirect(SPEncode.UrlEncodeAsUrl("error.zentevex.aspx?" +
								"Source=" + Request["Source"] + "&" + 
								"Error=" + rm.GetString("svoperation.ProcessRunningError")));
						}
					}
					break;
				default:
					break;
			}
			SVUtility.DoRedirect(Request["Source"]);
		}
}
}
