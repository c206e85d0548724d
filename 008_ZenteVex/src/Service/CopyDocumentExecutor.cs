/*
 * Runs as a workflow service executor that copies a document through a plug-in and, unless told to
 * wait for the process to end, completes the assignment tied to the current task. Execute reads
 * the site, web and list GUIDs through a context built from the executor configuration, then does
 * its work through a second context scoped to those GUIDs. The plug-in receives values held by the
 * ExecutorCommon base, and the outcome is returned as OK, a retry time, or a caught exception. The
 * flow matches the attachments executor except for logging and the plug-in's security flag.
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
    public class CopyDocumentExecutor : ExecutorCommon, IServiceExecutor
    {

        /// <summary>
        /// Called when a work flow event occurs with a change to a task.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {

            // Only the entry is traced; the method has no matching Exiting call.
            trace_logger.Entering();
            
            // Every branch of the try and the catch assign it before the single return.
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

                    // Reached only when the argument text contains waitforprocessend; otherwise
                    // the executor does not wait.
                    PluginCommon pi = new PluginCommon();

                    System.Collections.Hashtable hArgs = pi.ParseArguments(base.Arguments, true);

                    // A missing key gives null from the Hashtable, and the string cast passes that
                    // null on unchanged.
                    waitForProcessend = SVUtility.IsAffirmative((string)hArgs["waitforprocessend"]);

                }
                
                // Get the site and list ID from
                // the process.

                Guid siteId = Guid.Empty;
                Guid webId = Guid.Empty;
                Guid listId = Guid.Empty;

                logger.Info("About to get the GUIDs.");

                // Used only to read the GUIDs; disposed before the SharePoint-scoped context is
                // opened.
                using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
                {

                    WFContext context = cw.GetContext();

                    WFProcess process = WFProcess.fetch(context, base.ProcessId, theConfig.ConfigurationContext.svDT);

                    ReferenceId refId = new ReferenceId(process.getReferenceId());

                    WFProcessDef processDef = WFProcessDef.fetch(context, process.getDefinitionId(), theConfig.ConfigurationContext.svDT);

                    // The definition's Context2 is parsed as the site GUID and Context as the web
                    // GUID; a malformed value throws and is returned through the catch.
                    siteId = new Guid(processDef.getContext2());

                    webId = new Guid(processDef.getContext());

                    // The list GUID comes from the reference ID stored on the process, not from
                    // base.ListId.
                    listId = new Guid(refId.GetListGuid());

                }

                logger.Info("Got the GUIDs.");

                // The process is fetched again through this context so its status and completion
                // use the site, web and list just read.
                using (ContextWrapper sharepointWrapper = SVUtility.GetContextWrapper(siteId, webId, listId)) 
                {

                    WFContext context = sharepointWrapper.GetContext();

                    WFProcess process = WFProcess.fetch(context, base.ProcessId, theConfig.ConfigurationContext.svDT);

                    // Any status other than Completed or Rejected while waiting is requested leads
                    // to the retry branch; without a wait the plug-in runs regardless of status.
                    if (!waitForProcessend || (process.getStatus() == WFProcessState.Completed || process.getStatus() == WFProcessState.Rejected)) 
                    {

                        logger.Info("BRANCH: About to process.");

                        logger.Info("About to create the plug-in.");
                        
                        // Unlike the attachments executor, no SecurityValidation value is set on
                        // this plug-in.
                        CopyDocument plugin = new CopyDocument();
                        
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

                        logger.Info("Created the plug-in.");

                        logger.Info("About to invoke the plug-in.");

                        // Copy the document.

                        plugin.OnWorkFlowEvent();

                        logger.Info("Invoked the plug-in.");

                        // Should not wait for the process end.
                        // Complete the task associated with 
                        // the current user.

                        if (!waitForProcessend) 
                        {

                            logger.Info("BRANCH: Should not wait for the process end.");

                            using (SVCore.SiteWebPair siteWeb = SVCore.SVCoreUtility.GetSiteWebPair(siteId, webId))
                            {
                                SPSite site = siteWeb.Site;

                                SPWeb web = siteWeb.Web;

                                System.Uri uriSite = new Uri(web.Url);

                                string serverURL = uriSite.GetLeftPart(UriPartial.Authority);

                                context.setHost(serverURL);

                                context.setServerRelativeUrl(web.ServerRelativeUrl);

                                // base.ListId must parse as a GUID; otherwise the constructor
                                // throws and the catch returns the exception.
                                VariablesSPImpl localVariables = new VariablesSPImpl(site.ID, web.ID, new Guid(base.ListId), context);

                                process.setVariableImpl(localVariables);

                            }
                                
                            // Looked up by process ID and Tag; a null result skips completion but
                            // still returns OK.
                            WFAssignment assignment = GetAssignment(context, base.ProcessId, base.Tag, theConfig.ConfigurationContext.svDT);
                              
                            if (assignment != null)
                            {
                   
                                process.setDispositionInterface(new DispositionSPImpl(2));

                                logger.Info("About to set the license hook.");

                                // Resolved by interface type through InstanceFactory and attached
                                // before completion.
                                ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                                process.setLicenseHook(licenseHook);

                                logger.Info("Set the license hook.");

                                logger.Info("About to set the disposition impl.");

                                process.setDispositionInterface(new DispositionSPImpl(2));

                                logger.Info("Set the disposition impl.");

                                SVUtility.AddDefaultContextImplementations(context);

                                // Called after variables, license hook, disposition and default
                                // context implementations are in place on the process and context.
                                process.CompleteAssignment(context, 0, assignment.getId(), true, "", "");

                            }

                        }

                        ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);

                    }
                    else
                    {

                        // Returns a time 2000 ms after the current local time rather than a
                        // result, e.g. 09:15:00.000 becomes 09:15:02.000.
                        ret = new ServiceExecutorReturn(DateTime.Now.AddMilliseconds(2000));

                    }

                }

            }
            catch (Exception ex)
            {
   
                // Only the exception text is logged, with no format string around it.
                logger.Error(ex.ToString());

                // The exception goes back to the caller inside the return value instead of being
                // rethrown.
                ret = new ServiceExecutorReturn(ex);

            }

            return ret;
        
        }

        /// <summary>
        /// Logger names are built by reflection from the declaring type, with Trace. and Timer.
        /// prefixes for the other two.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    }

}
