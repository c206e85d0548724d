/*
 * Creates a named subfolder under a SharePoint folder as one workflow step, then closes that step.
 * Execute runs with elevated privileges. It opens a workflow context and a site/web pair from the
 * same RootFolder URL, adds the folder, and approves it when the library uses content moderation.
 * It then completes the assignment identified by the ProcessId and Tag inherited from the base
 * class. Any exception is logged and turned into an error ServiceExecutorReturn instead of
 * propagating, so callers learn the outcome only from the return value.
 */
using System;
using System.Resources;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Plugin;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.Crypto;

namespace ZenteVex.Service
{
	public class CreateFolderExecutor : ExecutorCommon, IServiceExecutor
	{
		#region Static Variables

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		#endregion

		#region Protected Variables

        /// <summary>
        /// URL of the parent folder. It also resolves the context, site and web that Execute opens,
        /// so it must point inside the web that should hold the new folder.
        /// </summary>
        private string rootFolder = null;
        private string name = null;

		#endregion

		#region Many-To-Many Variables

		#endregion

		#region Accessors

		public override string ToString()
		{
			return base.ToString() + ", Root Folder: "+RootFolder+", Name: "+Name;
		}

		public string RootFolder
		{
			get { return rootFolder; }
			set { rootFolder = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		#endregion

		#region Many To Many Collections

		#endregion

		#region Data Members

		#endregion

		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
            trace_logger.Entering();
            ServiceExecutorReturn retValue = null;
            try
            {
                SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                {
                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(RootFolder))
                    {
                        using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(RootFolder))
                        {
                            SPSite site = sitePair.Site;
                            SPWeb web = sitePair.Web;

                            // Permits writes from this elevated code path without request
                            // validation, which SubFolders.Add and the item updates below need.
                            web.AllowUnsafeUpdates = true;

                            WFContext context = contextWrapper.GetContext();

                            WFProcess process = WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);

                            SPFolder folder = web.GetFolder(RootFolder);
                            SPFolder newFolder = folder.SubFolders.Add(Name);
                            newFolder.Update();

                            // Looks the folder up again by name after Update, so the moderation
                            // data below comes from the saved folder.
                            newFolder = folder.SubFolders[Name];
                            // ModerationInformation is null when the list has content approval
                            // off. Otherwise the new folder would wait for approval, so it is
                            // approved here with an empty comment.
                            if (newFolder.Item.ModerationInformation != null)
                            {
                                SPModerationInformation modInfo = newFolder.Item.ModerationInformation;
                                modInfo.Status = SPModerationStatusType.Approved;
                                modInfo.Comment = "";
                                newFolder.Item.Update();
                            }

                            // The assignment is completed only after the folder exists. If any
                            // earlier step throws, the assignment stays open and the catch returns
                            // the error.
                            CompleteAssignment(context, ProcessId, Tag);

                            retValue = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                // Failures inside the elevated delegate also reach this catch and become an error
                // return rather than an exception.
                logger.Error("Exception thrown: {0}", ex.ToString());
                retValue = new ServiceExecutorReturn(ex);
            }
            trace_logger.Exiting();
            return retValue;
		}
	}
}
