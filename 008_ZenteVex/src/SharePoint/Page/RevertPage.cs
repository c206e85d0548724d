/*
 * Rolls a document back to its last approved version when the current user is allowed to.
 * Page_Load looks up the last workflow process for the ReferenceId query value, trying a completed
 * one first and then a running one. The revert is allowed for that process's originator or for a
 * user with manage-lists rights. The restore, check-in, approval and recording of the reverted
 * version run inside an elevated delegate, which then redirects to the Source value. OnInit must
 * build configurationContext before Page_Load reads it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;
using System.Web.Caching;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;


using Thinktecture.Tools.Web.Services.DynamicProxy;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using ZenteVex.Model;

using System.Resources;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public class RevertPage : WorkflowPageBase
	{

		/// <summary>
		/// Stays null after a successful revert; Page_Load sets it to the localized
		/// RevertPage.CouldNotRevert text whenever reverted is still false at the end.
		/// </summary>
		protected string Message
		{
			get
			{
                return(message);
			}
		}

		void Page_Load(Object sender, EventArgs ev)
		{

            trace_logger.Entering();

			try
			{
                string theReferenceId = Request["ReferenceId"];
 
                bool isAdmin = false;

                bool reverted = false;

                IWorkflowDataSource dataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                IWorkflowProcessDataRow prevProcessData = null;

                // Completed processes are checked first, and the Running lookup below happens only
                // when none exists, so a completed process decides who may revert.
                prevProcessData = dataSource.GetLastProcess(theReferenceId, (int)WFProcessState.Completed, this.configurationContext);

                SPWeb theWeb = SPControl.GetContextWeb(Context);

                // Lets the later restore, check-in and approval write to the web from this request
                // without form digest validation. It is set before any permission check.
                theWeb.AllowUnsafeUpdates = true;

                if (prevProcessData != null)
                {
                    String thePrevOriginator = prevProcessData.Originator.ToString().ToLower();

                    // The originator is matched by lowercasing both sides; on a mismatch the
                    // manage-lists rights check below decides instead.
                    isAdmin = thePrevOriginator == theWeb.CurrentUser.LoginName.ToLower();

                    if (!isAdmin)
                    {
                        isAdmin = ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(theWeb.CurrentUser.LoginName, theWeb.Site.ID, theWeb.ID);
                    }

                }

                if (prevProcessData == null)
                {
                    // Fallback for a document whose workflow is still running, using the same
                    // originator-or-manager rule. If neither lookup finds a process, isAdmin stays
                    // false and only the failure message is set.
                    prevProcessData = dataSource.GetLastProcess(theReferenceId, (int)WFProcessState.Running, this.configurationContext);

                    if (prevProcessData != null)
                    {
                        String thePrevOriginator = prevProcessData.Originator.ToString().ToLower();

                        isAdmin = thePrevOriginator == theWeb.CurrentUser.LoginName.ToLower();

                        if (!isAdmin)
                        {
                            isAdmin = ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(theWeb.CurrentUser.LoginName, theWeb.Site.ID, theWeb.ID);
                        }

                    }

                }


                // The elevated delegate captures this instance to format the check-in comment.
                ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

                if (isAdmin)
				{

                    SPSecurity.CodeToRunElevated elevCode = null;
					
					// A result of zero or less means there is no approved version to go back to,
					// so nothing is restored and Message reports the failure.
					int theLastApprovedVersion = ZenteVex.SharePoint.Impl.SVUtility.GetLastApprovedVersion(theReferenceId, this.configurationContext);

					if (theLastApprovedVersion > 0)
					{

						try
						{
                            if (elevCode == null)
                            {
                                // The delegate captures theWeb, Request, rm and reverted from this
                                // method. Setting reverted inside it is the only thing that keeps
                                // the failure message from being set.
                                elevCode = new SPSecurity.CodeToRunElevated(() =>
                                {
                                    SPFile file = theWeb.GetFile(Request["FileName"]);

                                    // The file named by the FileName query value must carry the
                                    // same reference id as the request, compared ignoring case.
                                    // Otherwise only a warning is logged and reverted stays false.
                                    if (file != null && string.Equals(SVUtility.GetReferenceId(file), theReferenceId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        SPFileVersionCollection allVersions = file.Versions;

                                        // RestoreByID makes the chosen version current; the
                                        // check-out and check-in then commit it as a new version.
                                        allVersions.RestoreByID(theLastApprovedVersion);

                                        file.CheckOut();

                                        // The version id is divided by 512 for the comment text,
                                        // e.g. an id of 1536 puts 3 into the formatted
                                        // RevertPage.Comment string.
                                        file.CheckIn(String.Format(rm.GetString("RevertPage.Comment"),
                                                                               theLastApprovedVersion / 512));

                                        using (ZenteVex.SharePoint.Impl.RemoteInterfaceFactory rif = new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory())
                                        {

                                            // Sets the reverted file's moderation status to
                                            // Approved through the remote interface, addressed by
                                            // site id, web id and file URL.
                                            rif.Loader.SetModerationStatus(theWeb.Site.ID, theWeb.ID, file.Url, (int)SPModerationStatusType.Approved);

                                        }

                                        reverted = true;

                                        // The file is fetched again so UIVersion reflects the
                                        // version the check-in just created. That number is stored
                                        // under REVERTED_VERSION_KEY for the reference id.
                                        file = theWeb.GetFile(Request["FileName"]);
                                        int uiVersion = file.UIVersion;

                                        SVConfigurationContext cfgcntx = new SVConfigurationContext(theWeb.Url);

                                        using (ContextWrapper cw = SVUtility.GetContextWrapper(cfgcntx))
                                        {

                                            WFContext ctx = cw.GetContext();

                                            ItemProperty iptmp = new ItemProperty(Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, theReferenceId, Constants.REVERTED_VERSION_KEY, uiVersion.ToString(), DateTime.Now, "");

                                            iptmp.Store(ctx);

                                        }

                                        // Sends the user to the Source query value, but only after
                                        // the reverted version has been recorded.
                                        ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(Request["Source"]);

                                    }
                                    else
                                    {
                                        logger.Warn("SPFile was unexpectedly null.");
                                    }

                                });
                            }

                            SVCore.SVCoreUtility.RunWithElevatedPrivileges(elevCode);

						}
						catch(Exception ex)
						{
							// Failures in the elevated work are only logged, not rethrown. If
							// reverted was not yet set, the failure message is shown instead.
							logger.Warn("Exception was thrown (continuing): {0}", ex.ToString());
						}
						
					}
					
				}

                if (!reverted)
                {
                    message = rm.GetString("RevertPage.CouldNotRevert");
                }

			}
			catch(Exception ex)
			{
				// Any other error, including a failed process lookup, is logged and rethrown to
				// the page.
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}

            trace_logger.Exiting();

		}

        #region Web Form Designer generated code

        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();

            // Page_Load depends on this context for GetLastProcess and GetLastApprovedVersion. It
            // is built from the context web's URL and must exist before the Load event fires.
            configurationContext = new ZenteVex.SVCore.SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);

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


		/// <summary>
		/// Static loggers named after the declaring type; trace_logger records entry to and exit
		/// from Page_Load.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private String message = null;

        private ZenteVex.SVCore.SVConfigurationContext configurationContext = null;

	}
}
