/*
 * Runs a PowerShell script taken from the step's arguments, optionally writes its text output into
 * a column of the current list item, then completes the matching workflow assignment. Execute
 * parses Arguments into a table with a required "command" key and optional "arguments" and
 * "outputcolumn" keys, and joins command and arguments into one script for PowerShellExecute.
 * Under elevated privileges it then stores the output on the item. Next it finds the assignment of
 * ProcessId whose internal tag equals Tag, binds the process to its definition's web, and
 * completes it. Any failure is logged and returned as an error result; if it occurs before
 * completion, the assignment stays open.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel; 
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Resources;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Plugin;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.Crypto;

namespace ZenteVex.Service
{
	public class PowershellExecutor : ExecutorCommon, IServiceExecutor
	{
		#region Static Variables

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		#endregion

		#region Protected Variables

        private string arguments = null;

		#endregion

		#region Many-To-Many Variables

		#endregion

		#region Accessors

		public override string ToString()
		{
			return base.ToString() + ", Arguments: "+Arguments;
		}

		public string Arguments
		{
			get { return arguments; }
			set { arguments = value; }
		}

		#endregion

		#region Many To Many Collections

		#endregion

		#region Data Members


		#endregion

        /// <summary>
        /// Runs Cmd as a script in a new default runspace. It returns the ToString of each output
        /// object that is non-null and non-empty, one per line, plus one blank line when anything
        /// was written. Outputs "a" and "b" give "a", "b" and an empty line, each ended by
        /// Environment.NewLine, and no output gives "". Non-terminating errors do not appear in the
        /// result.
        /// </summary>
        private string PowerShellExecute( string Cmd )
        {
           trace_logger.Entering();
           if (logger.IsDebugEnabled)
           {
               logger.Debug("Command: {0}", Cmd);
           }

            Runspace runspace = null;
            try
            {
                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();

                Pipeline pipeline = runspace.CreatePipeline();
                pipeline.Commands.AddScript( Cmd );

                Collection<PSObject> psOutput;
                psOutput = pipeline.Invoke();

                StringBuilder stringBuilder = new StringBuilder();
                bool hasOutput = false;
                foreach (PSObject output in psOutput)
                {
                    if (output != null && output.ToString().Length > 0)
                    {
                        stringBuilder.AppendLine(output.ToString());
                        hasOutput = true;
                    }
                }
                if (hasOutput)
                {
                    stringBuilder.AppendLine();
                }
                String ret = stringBuilder.ToString();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Return: {0}", ret); 
                }
                trace_logger.Exiting();
                return ret;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            }
            finally
            {
                // The runspace is disposed on success and on failure.
                if (runspace != null)
                {
                    runspace.Dispose();
                }
            }
        }

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();
            ServiceExecutorReturn retValue = null;
            try
            {
                // Copies the inherited step data (process, host, relative URL, list and item) into
                // PluginCommon before it parses Arguments.
                PluginCommon common = new PluginCommon();
                common.processId = this.ProcessId;
                common.arguments = this.Arguments;
                common.hostName = this.HostName;
                common.relativeURL = this.RelativeUrl;
                common.listName = this.ListName;
                common.listId = this.ListId;
                common.itemId = this.ItemId;

                Hashtable ht = common.ParseArguments(Arguments, true);

                String command = (String)ht["command"];
                // A missing or empty command ends the step with an error result before any script
                // runs.
                if (command == null || command.Length == 0)
                {
                    throw new Exception(rm.GetString("Service.PowershellExecutor.MissingCommand"));
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Command: {0}", command);
                }

                String commandArguments = (String)ht["arguments"];
                if (commandArguments == null)
                {
                    commandArguments = "";
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Arguments: {0}", commandArguments);
                }

                // Command and arguments are joined with one space: "Get-Date" and "-Format s" run
                // as "Get-Date -Format s". With no arguments, a trailing space remains.
                string output = PowerShellExecute(command + " " + commandArguments);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Output: {0}", output);
                }

                // These IDs are filled inside the elevated delegate and read after it to open the
                // workflow context, so the delegate has to finish first.
                Guid theSiteId = Guid.Empty;
                Guid theWebId = Guid.Empty;
                Guid theListId = Guid.Empty;

                SVDateTime svDT = new SVDateTime(HostName + RelativeUrl);

                SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                {

                    using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(HostName+RelativeUrl))
                    {
                        SPSite mySitePair = sitePair.Site;
                        SPWeb myWebPair = sitePair.Web;

                        theSiteId = mySitePair.ID;
                        theWebId = myWebPair.ID;

                        logger.Info("About to get the list.");
                        // ListName and ItemId locate the item. A missing list or item throws, and
                        // the step fails without completing the assignment.
                        SPList sharepointList = myWebPair.Lists[ListName];
                        theListId = sharepointList.ID;

                        logger.Info("About to get the list item.");
                        SPListItem item = sharepointList.GetItemById(ItemId);
                        logger.Info("Got the list item.");

                        bool updated = false;
                        string outputcolumn = (string)ht["outputcolumn"];
                        if (outputcolumn != null && outputcolumn.Length > 0)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Output Column: {0}", outputcolumn);
                            }
                            try
                            {
                                logger.Info("About to set the output column.");
                                // A failure to set the column is only a warning. The item is then
                                // not updated, and the step continues.
                                item[outputcolumn] = output;
                                logger.Info("Set the output column.");
                                updated = true;
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                            }
                        }

                        // A failed Update, by contrast, is rethrown and fails the whole step.
                        if (updated)
                        {
                            try
                            {
                                logger.Info("About to update the SharePoint list item.");
                                item.Update();
                                logger.Info("Updated the SharePoint list item.");
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Exception thrown: {0}", ex.ToString());
                                throw ex;
                            }
                        }
                    }

                }));

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theSiteId, theWebId, theListId))
                {
                    WFContext context = contextWrapper.GetContext();

                    // Assignments are scanned for the first one carrying this executor's Tag. If
                    // none matches, nothing is completed and the step still returns OK.
                    object[] primeObjects = WFAssignment.QueryByProcessId(context, ProcessId, true, svDT);
                    foreach (WFAssignment wfAssignment in primeObjects)
                    {
                        if (wfAssignment.getInternalTag() == this.Tag)
                        {
                            WFProcess process = WFProcess.fetch(context, wfAssignment.getProcessId(), svDT);

                            // The definition supplies the site and web GUIDs used to open the web
                            // the process is bound to, which can differ from the item's web.
                            string siteIdString = process.getDefinition().getContext2();
                            string webIdString = process.getDefinition().getContext();

                            using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(new Guid(siteIdString), new Guid(webIdString)))
                            {
                                SPSite site = sitePair.Site;
                                SPWeb web = sitePair.Web;

                                Uri uri = new Uri(web.Url);
                                string domain = uri.GetLeftPart(System.UriPartial.Authority);

                                context.setHost(domain);
                                context.setServerRelativeUrl(web.ServerRelativeUrl);

                                // Variables use the definition's site and web, but the list ID of
                                // the item that received the output.
                                VariablesSPImpl vars = new VariablesSPImpl(site.ID, web.ID, theListId, context);
                                process.setVariableImpl(vars);
                            }

                            // Set the license hook if we can
                            //
                            logger.Info("About to set the license hook.");
                            ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                            process.setLicenseHook(licenseHook);
                            logger.Info("Set the license hook.");

                            logger.Info("About to set the disposition impl.");
                            process.setDispositionInterface(new DispositionSPImpl(2));
                            logger.Info("Set the disposition impl.");

                            // Set the implementations on the context
                            //
                            SVUtility.AddDefaultContextImplementations(context);

                            // Completes only the matched assignment, then stops scanning.
                            process.CompleteAssignment(context, 0, wfAssignment.getId(), true, "", "");

                            break;
                        }
                    }
                }

                retValue = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                retValue = new ServiceExecutorReturn(ex);
            }
            trace_logger.Exiting();
            return retValue;
        }
	}
}
