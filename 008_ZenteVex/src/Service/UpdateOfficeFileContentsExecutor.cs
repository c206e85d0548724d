/*
 * Runs the UpdateOfficeFileContentsPlugin workflow plugin for the current process, then completes
 * the process's assignment whose internal tag equals Tag. A first context, built from the
 * configuration, yields the site, web and list Guids of the process; a second context bound to
 * those Guids is used for everything else. The plugin type is looked for through Assembly.Load,
 * then Assembly.LoadFrom in the configured plugin directory, then the executing assembly. It is
 * created by reflection, filled from the inherited invocation fields and run. For the first
 * assignment whose tag matches, the process gets host, URL, variables, disposition and license
 * hook before CompleteAssignment. Any exception becomes an error result.
 */
using System;
using System.Threading;
using System.Reflection;
using ZenteVex.Core;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;

namespace ZenteVex.Service
{
    public class UpdateOfficeFileContentsExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();

            ServiceExecutorReturn theReturn = null;

            try
            {
                // Declared outside the first block because the second context and the variables
                // implementation still need them after that block's context is disposed.
                Guid siteGuid = Guid.Empty;
                Guid webGuid = Guid.Empty;
                Guid listGuid = Guid.Empty;

                logger.Info("About to get the GUIDs.");
                using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
                {
                    WFContext context = theContextWrapper.GetContext();

                    WFProcess process = WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);

                    // The process reference string carries the list Guid, which ReferenceId
                    // extracts.
                    ReferenceId referenceId = new ReferenceId(process.getReferenceId());

                    WFProcessDef processDef = WFProcessDef.fetch(context, process.getDefinitionId(), theConfig.ConfigurationContext.svDT);

                    // The definition stores the site ID in getContext2 and the web ID in
                    // getContext; a value that is not a Guid string throws.
                    siteGuid = new Guid(processDef.getContext2());
                    webGuid = new Guid(processDef.getContext());
                    listGuid = new Guid(referenceId.GetListGuid());
                }
                logger.Info("Got the GUIDs.");

                using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(siteGuid, webGuid, listGuid))
                {
                    logger.Info("About to get the OfficeUpdatePlugin.dll.");

                    WFContext context = theContextWrapper.GetContext();

                    IGlobalConfiguration theConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();

                    String pluginDirectory = theConfiguration.GetValue("PluginDirectory");

                    String assemblyName = "OfficeUpdatePlugin.dll";

                    logger.Info("About to load Assembly.");

                    Assembly assembly = null;

                    try
                    {
                        logger.Info("Attempting to use Assembly.Load().");
                        // The first attempt loads by simple name, with the .dll extension
                        // stripped, from the application's normal probing locations. A failure is
                        // logged and the next attempt follows.
                        assembly = Assembly.Load(System.IO.Path.GetFileNameWithoutExtension(assemblyName));
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception thrown (continuing): {0}", ex.ToString());

                        assembly = null;
                    }

                    if (assembly == null)
                    {
                        try
                        {
                            logger.Info("Attempting to use Assembly.LoadFrom() with a full path.");
                            // The second attempt joins the directory and file name with a
                            // backslash, so "Plugins" gives "Plugins\OfficeUpdatePlugin.dll".
                            assembly = Assembly.LoadFrom(pluginDirectory + @"\" + assemblyName);
                        }
                        catch (Exception ex)
                        {
                            logger.Info("Exception thrown (continuing): {0}", ex.ToString());

                            assembly = null;
                        }
                    }

                    if (assembly == null)
                    {
                        logger.Info("Getting the executing assembly.");
                        // As a last resort, the plugin type is looked for in this assembly itself.
                        assembly = Assembly.GetExecutingAssembly();
                    }

                    logger.Info("Loaded Assembly.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Assembly Name: " + assemblyName);
                        logger.Debug("Assembly: " + assembly);
                    }

                    if (assembly == null)
                    {
                        logger.Error("Returned Assembly was null.");
                    }


                    logger.Info("About to get type.");

                    // Assembly.GetType returns null for a missing type rather than throwing, so
                    // the check below turns that into an ArgumentException and an error result.
                    Type theType = assembly.GetType("ZenteVex.Plugin.UpdateOfficeFileContentsPlugin");

                    logger.Info("Got type.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Classname: ZenteVex.Plugin.UpdateOfficeFileContentsPlugin");
                        logger.Debug("Type: {0}", theType);
                    }

                    if (theType == null)
                    {
                        logger.Error("Returned Type was null.");
                        throw new ArgumentException("Type was null.");
                    }

                    logger.Info("About to create instance.");

                    // The type needs a public parameterless constructor and must implement
                    // IWFPluginAction, or the creation or the cast throws.
                    IWFPluginAction wfPluginAction = (IWFPluginAction)Activator.CreateInstance(theType);

                    logger.Info("Created instance.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("IWFPluginAction instantiated: " + wfPluginAction);
                    }

                    // The inherited invocation fields are copied over so the plugin works on the
                    // same process, list, item and tag.
                    wfPluginAction.arguments = this.Arguments;
                    wfPluginAction.assignmentId = this.AssignmentId;
                    wfPluginAction.hostName = this.HostName;
                    wfPluginAction.itemId = this.ItemId;
                    wfPluginAction.listId = this.ListId;
                    wfPluginAction.listName = this.ListName;
                    wfPluginAction.processId = this.ProcessId;
                    wfPluginAction.relativeURL = this.RelativeUrl;
                    wfPluginAction.webId = this.WebId;
                    wfPluginAction.internalTag = this.Tag;

                    // The plugin runs before any assignment is touched, so if it throws, nothing
                    // is completed.
                    wfPluginAction.OnWorkFlowEvent();


                    // Attempt to complete task

                    logger.Info("About to attempt to complete the assignment.");

                    // Each returned object is cast to WFAssignment by the foreach loop.
                    Object[] assignments = WFAssignment.QueryByProcessId(context, ProcessId, true, theConfig.ConfigurationContext.svDT);

                    foreach (WFAssignment assignment in assignments)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Assignment ID: {0}", assignment.getId());
                        }

                        // Tags are compared by string value. Only the first match is completed
                        // because the loop breaks after it; with no match the method still returns
                        // OK.
                        if (assignment.getInternalTag() == Tag)
                        {
                            logger.Info("Tags match.");

                            logger.Info("About to get the WFProcess.");

                            // The process is fetched again here and given SharePoint
                            // implementations before completion.
                            WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), theConfig.ConfigurationContext.svDT);

                            logger.Info("Got the WFProcess.");


                            // Well let's get them for real now...?!?!?!?

                            siteGuid = new Guid(process.getDefinition().getContext2());
                            webGuid = new Guid(process.getDefinition().getContext());

                            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
                            {
                                Microsoft.SharePoint.SPSite theSite = theSiteWebPair.Site;
                                Microsoft.SharePoint.SPWeb theWeb = theSiteWebPair.Web;

                                // GetLeftPart(UriPartial.Authority) keeps only the scheme, host
                                // and port, which become the context host; the server-relative URL
                                // comes from the web.
                                Uri uri = new Uri(theWeb.Url);
                                String host = uri.GetLeftPart(UriPartial.Authority);

                                context.setHost(host);
                                context.setServerRelativeUrl(theWeb.ServerRelativeUrl);

                                // Variables are bound to the site and web just opened and to the
                                // list Guid from the first block.
                                ZenteVex.SharePoint.Impl.VariablesSPImpl varsImpl = new VariablesSPImpl(theSite.ID, theWeb.ID, listGuid, context);

                                process.setVariableImpl(varsImpl);
                            }


                            process.setDispositionInterface(new DispositionSPImpl(2));




                            logger.Info("About to set the license hook.");

                            // The license hook implementation is resolved by interface type
                            // through InstanceFactory.
                            ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                            process.setLicenseHook(licenseHook);

                            logger.Info("Set the license hook.");


                            logger.Info("About to set the disposition impl.");

                            // Set the disposition impl.
                            process.setDispositionInterface(new DispositionSPImpl(2));

                            logger.Info("Set the disposition impl.");


                            // Default context implementations are added after all process wiring,
                            // just before completion.
                            SVUtility.AddDefaultContextImplementations(context);

                            logger.Info("About to complete the assignment.");

                            process.CompleteAssignment(context, 0, assignment.getId(), true, "", "");
                            
                            logger.Info("Completed the assignment.");

                            break;
                        }
                        
                        
                    }

                    logger.Info("Attempted to complete the assignment.");

                    // OK means the plugin ran; it does not show that any assignment matched.
                    theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                }

            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());

                theReturn = new ServiceExecutorReturn(exc);
            }

            trace_logger.Exiting();

            return theReturn;
        }
    }
}
