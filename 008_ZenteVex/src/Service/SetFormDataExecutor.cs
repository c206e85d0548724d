/*
 * Runs one queued set-form-data step of a workflow process, following the same path as the
 * set-column executor but with Plugin.SetFormDataPlugin. Execute opens the site and web, gets a
 * workflow context for the list, loads the process and the activity definition named by Tag, and
 * fetches the assignment. It then either fills and fires the plug-in and completes the assignment,
 * or asks to be run again two seconds later. One try covers the whole body, so any exception, from
 * opening the site to completing the assignment, is logged and returned as the result.
 */
using System;
using ZenteVex.Core;
using System.Reflection;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Diagnostics;
using ZenteVex.SVCore;
using System.Resources;

namespace ZenteVex.Service
{
    public class SetFormDataExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// Gives the caller OK, a retry time or the caught exception as a value rather than a
        /// throw.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            ServiceExecutorReturn aReturn = null;
            try
            {
                using (SiteWebPair aSiteWebPair = SVCoreUtility.GetSiteWebPair(this.RelativeUrl + this.WebId))
                {
                    Microsoft.SharePoint.SPSite aSite = aSiteWebPair.Site;
                    Microsoft.SharePoint.SPWeb aWeb = aSiteWebPair.Web;
                    // A ListId that is not a GUID string throws FormatException here; the catch at
                    // the end turns it into the result.
                    using (SharePoint.Impl.ContextWrapper aContextWrapper = SharePoint.Impl.SVUtility.GetContextWrapper(aSite.ID, aWeb.ID, new Guid(this.ListId)))
                    {
                        WorkFlow.WFContext aContext = aContextWrapper.GetContext();
                        
                        // find the process and definition
                        WorkFlow.WFProcess aProcess = WorkFlow.WFProcess.fetch(aContext, this.ProcessId, theConfig.ConfigurationContext.svDT);

                        // find the plug-in definition in the process definition
                        WorkFlow.WFActivityDef aPluginDef = aProcess.getDefinition().getActivityDef(this.Tag);

                        // Runs before the status test, so it also runs when the step is sent back
                        // for a retry.
                        this.GetAssignment(aContext, this.ProcessId, this.Tag, theConfig.ConfigurationContext.svDT);

                        // if the process is running or complete, or the plug-in does not require synchronization
                        if ((aProcess.getStatus() == WorkFlow.WFProcessState.Running) || (aProcess.getStatus() == WorkFlow.WFProcessState.Completed)
                            || ((aPluginDef != null) && (aPluginDef.getPlugInSync() == false)))
                        {
                            // do the work
                            Plugin.SetFormDataPlugin aSetFormDataPlugin = new Plugin.SetFormDataPlugin();
                            // Example: a process that is neither Running nor Completed, with an
                            // activity definition whose sync flag is true, skips this block and
                            // gets a retry time; if its status is Running, it comes here whatever
                            // the flag says.
                            aSetFormDataPlugin.arguments = this.Arguments;
                            aSetFormDataPlugin.assignmentId = this.AssignmentId;
                            aSetFormDataPlugin.hostName = this.HostName;
                            aSetFormDataPlugin.itemId = this.ItemId;
                            aSetFormDataPlugin.listId = this.ListId;
                            aSetFormDataPlugin.listName = this.ListName;
                            aSetFormDataPlugin.processId = this.ProcessId;
                            aSetFormDataPlugin.relativeURL = this.RelativeUrl;
                            aSetFormDataPlugin.webId = this.WebId;

                            // schedule the job in the job queue
                            aSetFormDataPlugin.OnWorkFlowEvent();

                            // mark the return as complete
                            aReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);

                            // Close the assignment
                            this.CompleteAssignment(aContext, this.ProcessId, this.Tag);
                        }
                        else
                        {
                            // prepare to be requeued
                            aReturn = new ServiceExecutorReturn(System.DateTime.Now.AddMilliseconds(2000));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // This also catches a throw that comes after the OK result was built, and it
                // replaces that result with the exception.
                logger.Error(exc.ToString());
                aReturn = new ServiceExecutorReturn(exc);
            }

            return aReturn;
        }

        /// <summary>
        /// Logger names come from the declaring type by reflection when the type loads; the other
        /// two loggers put "Trace." or "Timer." before that name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}
