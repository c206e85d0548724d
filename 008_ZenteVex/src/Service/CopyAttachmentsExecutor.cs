/*
 * Runs as a workflow service executor that copies attachments through a plug-in and, when not told
 * to wait for the process to end, completes the current task's assignment. Execute first opens a
 * context from the executor configuration only to read the GUIDs. The site and web GUIDs come from
 * the process definition and the list GUID from the process reference ID. It then opens a second
 * context scoped to those GUIDs, re-fetches the process, runs the plug-in with values copied from
 * the ExecutorCommon base, and builds the return value. Exceptions are caught and handed back
 * inside that return value.
 */
using System;
using System.Reflection;

using Microsoft.SharePoint;

using ZenteVex.Service;

using ZenteVex.Core;

using ZenteVex.SVCore;

using ZenteVex.WorkFlow;

using ZenteVex.SharePoint.Impl;

using ZenteVex.Plugin;

namespace ZenteVex.Service
{
    /// <summary>
    /// Default implementation of a service executor.
    /// </summary>
    public class CopyAttachmentsExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// Called when a work flow event occurs with a change to a task.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {

            // Paired with the Exiting call near the end; both sit outside the try block, so a
            // caught exception still reaches Exiting.
            trace_logger.Entering();

            // Assigned on every path through the try and in the catch: OK, a retry time, or the
            // caught exception.
            ServiceExecutorReturn ret = null;

            try
            {

                // If true, the service must wait for the
                // process to end before performing 
                // further actions.

                bool waitForProcessend = false;

                // Retrieve the arguments to the
                // service executor.

                if (base.Arguments.IndexOf("waitforprocessend") != -1)
                {

                    // Parsing only happens when the raw argument text mentions waitforprocessend;
                    // otherwise the flag stays false and the plug-in runs on this call.
                    PluginCommon pi = new PluginCommon();

                    System.Collections.Hashtable hArgs = pi.ParseArguments(base.Arguments, true);

                    // The Hashtable indexer returns null for a missing key, so the value passed on
                    // can be null when the text appears without parsing as that key.
                    waitForProcessend = SVUtility.IsAffirmative((string)hArgs["waitforprocessend"]);

                }

                if (logger.IsDebugEnabled)
                {

                    logger.Debug("Wait for process end: {0}", waitForProcessend);

                }

                // Get the site and list ID from
                // the process.

                Guid siteId = Guid.Empty;
                Guid webId = Guid.Empty;
                Guid listId = Guid.Empty;

                logger.Info("About to get the GUIDs.");

                // This context comes from the configuration and serves only to look up the three
                // GUIDs; it is disposed before the SharePoint-scoped context is opened.
                using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
                {

                    WFContext context = cw.GetContext();

                    WFProcess process = WFProcess.fetch(context, base.ProcessId, theConfig.ConfigurationContext.svDT);

                    ReferenceId refId = new ReferenceId(process.getReferenceId());

                    WFProcessDef processDef = WFProcessDef.fetch(context, process.getDefinitionId(), theConfig.ConfigurationContext.svDT);

                    // Context2 of the definition is read as the site GUID and Context as the web
                    // GUID; new Guid throws on a malformed string, which the catch turns into an
                    // error result.
                    siteId = new Guid(processDef.getContext2());

                    webId = new Guid(processDef.getContext());

                    listId = new Guid(refId.GetListGuid());

                }

                logger.Info("Got the GUIDs.");

                // The process is fetched again through this site, web and list scoped context, so
                // the status check and completion below use it.
                using (ContextWrapper sharepointWrapper = SVUtility.GetContextWrapper(siteId, webId, listId))
                {

                    WFContext context = sharepointWrapper.GetContext();

                    logger.Info("About to get the WFProcess.");

                    WFProcess process = WFProcess.fetch(context, base.ProcessId, theConfig.ConfigurationContext.svDT);

                    logger.Info("Got the WFProcess.");

                    // With no wait requested the plug-in runs at once; with a wait it runs only
                    // when the status is Completed or Rejected, and any other status falls to the
                    // retry branch.
                    if (!waitForProcessend || (process.getStatus() == WFProcessState.Completed || process.getStatus() == WFProcessState.Rejected))
                    {

                        logger.Info("About to process the plug-in.");

                        CopyAttachmentPlugin plugin = new CopyAttachmentPlugin();

                        // Copy the necessary properties
                        // into the plug-in.

                        plugin.arguments = base.Arguments;

                        plugin.assignmentId = base.AssignmentId;

                        plugin.hostName = base.HostName;

                        plugin.itemId = base.ItemId;

                        plugin.listId = base.ListId;

                        plugin.listName = base.ListName;

                        plugin.processId = base.ProcessId;

                        plugin.relativeURL = base.RelativeUrl;

                        plugin.webId = base.WebId;

                        // The copy-document executor does not set this flag; here the plug-in
                        // receives it as false.
                        plugin.SecurityValidation = false;

                        // Copy the attachments.

                        plugin.OnWorkFlowEvent();

                        // Should not wait for the process end.
                        // Complete the task associated with 
                        // the current user.

                        if (!waitForProcessend)
                        {

                            logger.Info("Entering assigment completion block.");

                            // The site and web are opened only to fill the context's host and
                            // server-relative URL and to build the variable implementation; they
                            // are disposed before the assignment is fetched.
                            SVCore.SiteWebPair siteWeb = SVCore.SVCoreUtility.GetSiteWebPair(siteId, webId);

                            using(siteWeb)
                            {
                                SPSite site = siteWeb.Site;

                                SPWeb web = siteWeb.Web;

                                System.Uri uriSite = new Uri(web.Url);

                                string serverURL = uriSite.GetLeftPart(UriPartial.Authority);

                                context.setHost(serverURL);

                                context.setServerRelativeUrl(web.ServerRelativeUrl);

                                // base.ListId must parse as a GUID here, or the constructor throws
                                // and the catch returns the exception.
                                VariablesSPImpl localVariables = new VariablesSPImpl(site.ID, web.ID, new Guid(base.ListId), context);

                                process.setVariableImpl(localVariables);

                            }

                            // GetAssignment from ExecutorCommon looks the assignment up by process
                            // ID and Tag; when it returns null nothing is completed, yet the
                            // result below is still OK.
                            WFAssignment assignment = GetAssignment(context, base.ProcessId, base.Tag, theConfig.ConfigurationContext.svDT);

                            if (assignment != null)
                            {

                                logger.Info("BRANCH: Assignment was non-null.");

                                process.setDispositionInterface(new DispositionSPImpl(2));

                                logger.Info("About to set the license hook.");

                                // The license hook is resolved by interface type through
                                // InstanceFactory and attached to the process before the
                                // assignment is completed.
                                ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                                process.setLicenseHook(licenseHook);

                                logger.Info("Set the license hook.");

                                logger.Info("About to set the disposition impl.");

                                process.setDispositionInterface(new DispositionSPImpl(2));

                                logger.Info("Set the disposition impl.");

                                SVUtility.AddDefaultContextImplementations(context);

                                logger.Info("About to complete the assignment.");

                                // Runs after the variables, license hook, disposition and default
                                // context implementations are attached, so the completion has them
                                // in place.
                                process.CompleteAssignment(context, 0, assignment.getId(), true, "", "");

                                logger.Info("Completed the assignment.");

                            }

                        }

                        // OK follows the plug-in run whether or not an assignment was found or
                        // completed.
                        ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);

                    }
                    else
                    {

                        // The process is still running while a wait was requested: a time 2000 ms
                        // after the local clock is returned instead, e.g. 10:00:00.000 gives
                        // 10:00:02.000.
                        ret = new ServiceExecutorReturn(DateTime.Now.AddMilliseconds(2000));

                    }

                }

            }
            catch (Exception ex)
            {

                logger.Error("Exception thrown: {0}", ex.ToString());

                // GUID parsing, fetch, plug-in and completion failures all end here and are
                // returned, not rethrown.
                ret = new ServiceExecutorReturn(ex);

            }

            if (logger.IsDebugEnabled)
            {

                logger.Debug("Return: {0}", ret.ToString());

            }

            trace_logger.Exiting();

            return ret;

        }

        /// <summary>
        /// Logger names come from the declaring type via reflection; the trace and timer loggers
        /// use the same name with a Trace. or Timer. prefix.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    }

}
