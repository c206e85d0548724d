/*
 * Performs one administrative action on a workflow process, chosen by the action request value,
 * then redirects to the URL in Source. A workflow context from the context wrapper is given
 * default implementations, and the process is loaded when processId is non-zero. Cancelling is
 * allowed for users with manage-lists rights and for the process originator. Every other action
 * value needs manage-lists rights. Cancel and force get a license hook before they run. The other
 * actions remove a pre-upload entry or start the process through DocumentLibraryListener.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Page
{
	public class ProcessAdminPage : WorkflowPageBase
	{
		private static SVLogger logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Page.ProcessAdminPage");
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		private void Page_Load(object sender, System.EventArgs ev)
		{
            // Convert.ToInt64 returns 0 for a null string, so a missing processId leaves process
            // null.
            long processId = Convert.ToInt64(Request["processId"]);
            // Only the exact value 1 means approved. The flag is used only by forceProcess.
            bool approved = (("1") == Request["approved"]);
            string action = Request["action"];
            string comments = SVUtility.SafeToString(Request["SVComments"]);
            string userName = "";

            SPWeb web = SPControl.GetContextWeb(Context);
            SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);

            using (ContextWrapper cw = SVUtility.GetContextWrapper(configurationContext))
            {
                WFContext context = cw.GetContext();

                SVUtility.AddDefaultContextImplementations(context);

                WFProcess process = null;

                if (processId != 0)
                {
                    process = SVUtility.GetProcess(context, processId, configurationContext.svDT);
                }

                userName = web.CurrentUser.Name;

                bool userHasManageListsRights = SVUtility.HasManageListsRights(web.CurrentUser.LoginName, web.Site.ID, web.ID);
                
                if (action == "cancelProcess")
                {
                    // The originator and the current login are both lowercased, so this comparison
                    // ignores case.
                    if (!userHasManageListsRights && process.getOriginator().ToLower() != web.CurrentUser.LoginName.ToLower())
                    {
                        throw new Exception(rm.GetString("Common.AccessDenied"));
                    }
                }
                else
                {
                    if (!userHasManageListsRights)
                    {
                        throw new Exception(rm.GetString("Common.AccessDenied"));
                    }
                }

                if (action == "cancelProcess" || action == "forceProcess")
                {
                    ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                    process.setLicenseHook(licenseHook);
                }

			    switch (action)
			    {
					case "cancelProcess":
						process.CancelProcess(context, userName, comments);
                        break;
                    case "forceProcess":
                        process.ForcedComplete(context, approved, userName, comments);
                        break;
                    case "deleteNotStarted":
                        // This case works from webGuid, fileUrl and webUrl in the request, not
                        // from the process id.
                        DataSource.RemovePreUploadEntry(Request["webGuid"], Request["fileUrl"], Request["webUrl"]);
                        break;
                    case "startProcess":
                        //if a start process request comes in, then we really want to call the DocumentLibraryListener.dostart method.
                        DocumentLibraryListener uploader = new DocumentLibraryListener();
                        // A new listener is set up with the file and web URLs, started, then
                        // uninitialized, in that order.
                        uploader.Initialize(Request["fileUrl"], Request["webUrl"]);
                        uploader.DoStart();
                        uploader.Uninitialize();
                        break;
				}

			    string sourceString = Request["Source"];
			    // Source is URL-decoded before the redirect. An unrecognized action still reaches
			    // this point and redirects without changing anything.
			    sourceString = Server.UrlDecode(sourceString);
			    SVUtility.DoRedirect(sourceString);
            }
		}

		#region Web Form Designer generated code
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
	}
}
