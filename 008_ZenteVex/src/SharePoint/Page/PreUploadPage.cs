/*
 * Records a pending upload when it is valid, then switches on document event handlers for the
 * virtual server that hosts a site. An upload validator, resolved from the instance factory, gives
 * the verdict, and the page keeps it in uploadValid. When the upload is valid and the request is
 * not validate-only, a factory builds a process route info. DocumentLibraryListener then stores it
 * as a pre-upload entry. Whatever the verdict, the site named by the SiteGuid request value is
 * opened, and its virtual server configuration is updated under elevated privileges.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.Package;
using ZenteVex.Model;
using RaltaFen;

namespace ZenteVex.SharePoint.Page
{
    public class PreUploadPage : WorkflowPageBase
    {
        /// <summary>
        /// Three loggers share the class name. The first uses it plain, the others prefix Trace.
        /// and Timer. to it. Inside a static field initializer, GetCurrentMethod is the type
        /// initializer, so DeclaringType is this class.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Holds the validator's verdict for the current request. It is protected, so derived pages
        /// and the page markup can read it after Page_Load.
        /// </summary>
        protected bool uploadValid;
        
        #region EventHandlers
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();
            try
            {
                if (logger.IsDebugEnabled)
                {
                    SVUtility.SetupLoggerMDC(logger);
                }

                logger.Info("About to validate that the document either does not exist or that a process is not running against it already.");
                // The concrete validator is chosen at run time from the interface type, so the
                // rules applied depend on how the factory is set up.
                IUploadValidator uv = (IUploadValidator)InstanceFactory.GetInstance().GetClassInstance(typeof(IUploadValidator));

                uploadValid = uv.UploadValid;

                if (uploadValid)
                {
                    logger.Info("Validation passed.");
                    logger.Info("About to check 'ValidateOnly' flag.");

                    // Only the exact string true skips entry creation. An absent value or any
                    // other text counts as a real upload. Event handlers are enabled below in both
                    // cases.
                    if (Request["ValidateOnly"] == null || Request["ValidateOnly"] != "true")
                    {
                        logger.Info("About to create the IProcessRouteInfoFactory.");
                        IProcessRouteInfoFactory  iProcessRouteInfoFactory = (IProcessRouteInfoFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IProcessRouteInfoFactory));

                        logger.Info("Created the IProcessRouteInfoFactory.");
                        logger.Info("About to create the process route info.");

                        ProcessRouteInfo processRouteInfo = iProcessRouteInfoFactory.CreateProcessRouteInfo();

                        logger.Info("Created the process route info.");
                        logger.Info("About to add the preupload database entry.");

                        // The route info built just above goes to the static listener method,
                        // which records the pre-upload entry.
                        DocumentLibraryListener.AddPreUploadEntry(processRouteInfo);

                        logger.Info("Added the preupload database entry.");
                    }
                }
                else
                {
                    logger.Info("Validation failed.");
                }

                logger.Info("About to turn on document library events.");

                // SiteGuid must be present and well formed. A null value or bad text makes the
                // Guid constructor throw, and the catch below logs and rethrows that exception.
                string webGuid = Request["SiteGuid"];

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Site Guid: {0}", webGuid);
                }

                // The site is disposed when this block ends. That happens only after the elevated
                // delegate, which captures it, has finished running.
                using (SPSite site = new SPSite(new Guid(webGuid)))
                {
                    logger.Info("Created the SPSite.");

                    // The delegate body runs only when it is passed to RunWithElevatedPrivileges
                    // below, still inside the using block, while site is open.
                    SPSecurity.CodeToRunElevated elevatedContext = delegate()
                    {
                        logger.Info("Impersonated.");

                        using (SPGlobalAdmin ga = new SPGlobalAdmin())
                        {
                            logger.Info("Created SPGlobalAdmin.");

                            // Unsafe updates are allowed on the admin object before the
                            // configuration is changed and saved further down.
                            ga.AllowUnsafeUpdates = true;

                            logger.Info("About to create the Uri.");

                            if (logger.IsDebugEnabled)
                            {
                               logger.Debug("Url: {0}", site.Url);
                            }

                            Uri uri = new Uri(site.Url);

                            logger.Info("Created the Uri.");
                            logger.Info("About to open the virtual server.");

                            // The virtual server is found from the site's URL, so the setting
                            // applies to the whole virtual server hosting the site, not just this
                            // one site.
                            SPVirtualServer virtualServer = ga.OpenVirtualServer(uri);

                            logger.Info("Opened the virtual server.");
                            logger.Info("About to get the SPVirtualServerConfig.");

                            SPVirtualServerConfig vsConfig = virtualServer.Config;

                            logger.Info("Got the SPVirtualServerConfig.");
                            logger.Info("About to set EventHandlersEnabled.");

                            // The flag is first changed on the configuration object and then saved
                            // by the Properties.Update call.
                            vsConfig.EventHandlersEnabled = true;

                            logger.Info("Set EventHandlersEnabled.");
                            logger.Info("About to do the update.");

                            vsConfig.Properties.Update();

                            logger.Info("Did the update.");
                        }
                    };

                    SVCoreUtility.RunWithElevatedPrivileges(elevatedContext);
                }

                logger.Info("Turned on document library events.");

                trace_logger.Exiting();
            }
            catch (Exception ex)
            {
                // Any failure between validation and the configuration update is logged in full
                // and rethrown. On this path the trace Exiting call is skipped.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
        }
        #endregion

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
