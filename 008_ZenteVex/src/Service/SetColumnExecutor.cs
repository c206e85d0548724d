/*
 * Runs one queued set-column step of a workflow process. Execute opens the site and web, gets a
 * workflow context for the list, loads the process and the activity definition named by Tag, and
 * fetches the assignment. If the process may go on, it copies its request fields into a
 * Plugin.SetColumn, calls OnWorkFlowEvent, completes the assignment and commits. Otherwise it asks
 * to be run again two seconds later. Failures inside the context are rolled back, and every
 * failure is logged and handed back as the result instead of being thrown.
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
    public class SetColumnExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// Gives back one of three results: OK after the commit, a retry time when the process may
        /// not go on yet, or the caught exception.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            ServiceExecutorReturn aReturn = null;
            try
            {
                // The lookup key is RelativeUrl and WebId joined with no separator; both using
                // blocks dispose their objects even when an exception escapes.
                using (SiteWebPair aSiteWebPair = SVCoreUtility.GetSiteWebPair(this.RelativeUrl + this.WebId))
                {
                    Microsoft.SharePoint.SPSite aSite = aSiteWebPair.Site;
                    Microsoft.SharePoint.SPWeb aWeb = aSiteWebPair.Web;
                    // new Guid throws FormatException when ListId is not a GUID string; this
                    // happens outside the inner try, so it reaches the outer catch with no
                    // rollback.
                    using (SharePoint.Impl.ContextWrapper aContextWrapper = SharePoint.Impl.SVUtility.GetContextWrapper(aSite.ID, aWeb.ID, new Guid(this.ListId)))
                    {
                        WorkFlow.WFContext aContext = aContextWrapper.GetContext();
                        try
                        {
                            // find the process and definition
                            WorkFlow.WFProcess aProcess = WorkFlow.WFProcess.fetch(aContext, this.ProcessId, theConfig.ConfigurationContext.svDT);

                            // find the plug-in definition in the process definition
                            WorkFlow.WFActivityDef aPluginDef = aProcess.getDefinition().getActivityDef(this.Tag);

                            // Runs before the status test, so it also runs on the retry path.
                            this.GetAssignment(aContext, this.ProcessId, this.Tag, theConfig.ConfigurationContext.svDT);

                            // if the process is running or complete, or the plug-in does not require synchronization
                            if ((aProcess.getStatus() == WorkFlow.WFProcessState.Running) || (aProcess.getStatus() == WorkFlow.WFProcessState.Completed)
                                || ((aPluginDef != null) && (aPluginDef.getPlugInSync() == false)))
                            {
                                // do the work
                                Plugin.SetColumn aSetColumnAction = new Plugin.SetColumn();
                                // Example: a process that is neither Running nor Completed and
                                // whose Tag has no activity definition skips this block and is
                                // retried; the same process with a definition whose sync flag is
                                // false gets here.
                                aSetColumnAction.arguments = this.Arguments;
                                aSetColumnAction.assignmentId = this.AssignmentId;
                                aSetColumnAction.hostName = this.HostName;
                                aSetColumnAction.itemId = this.ItemId;
                                aSetColumnAction.listId = this.ListId;
                                aSetColumnAction.listName = this.ListName;
                                aSetColumnAction.processId = this.ProcessId;
                                aSetColumnAction.relativeURL = this.RelativeUrl;
                                aSetColumnAction.webId = this.WebId;

                                // schedule the job in the job queue
                                aSetColumnAction.OnWorkFlowEvent();

                                // mark the return as complete
                                aReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);

                                // Close the assignment
                                this.CompleteAssignment(aContext, this.ProcessId, this.Tag);

                                // Reached only if OnWorkFlowEvent and CompleteAssignment both
                                // return; a throw in either skips this line and goes to the
                                // rollback below.
                                aContext.commitTransaction();
                            }
                            else
                            {
                                // prepare to be requeued
                                aReturn = new ServiceExecutorReturn(System.DateTime.Now.AddMilliseconds(2000));
                            }
                        }
                        catch (Exception exc)
                        {
                            aContext.rollBackTransaction();
                            logger.Error("Exception thrown - rolling back: {0}", exc.ToString());
                            // If the throw came after the OK result was built, this replaces it,
                            // so the caller sees the failure.
                            aReturn = new ServiceExecutorReturn(exc);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc.ToString());
                aReturn = new ServiceExecutorReturn(exc);
            }

            return aReturn;
        }

        /// <summary>
        /// The name comes from the declaring type, found by reflection when the type loads; the
        /// Trace and Timer loggers put a prefix before it, e.g.
        /// "Trace.ZenteVex.Service.SetColumnExecutor".
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}
