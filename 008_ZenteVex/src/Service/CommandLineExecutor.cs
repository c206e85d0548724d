/*
 * Runs an external program named in a workflow step's arguments. It can write the program's exit
 * code and captured standard output into columns of the SharePoint list item the step belongs to.
 * It then completes the workflow assignment whose internal tag matches this executor's tag.
 * Execute parses the argument string into a hashtable, then starts the process and waits for it to
 * finish. The list-item writes run inside an elevated-privileges delegate that also captures the
 * site, web and list IDs, and those IDs are then used to open the workflow context. Any exception
 * is logged and turned into a failure return instead of propagating.
 */
using ZenteVex.Core;
using ZenteVex.Plugin;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using System;
using System.Collections;
using System.Diagnostics;
using System.Resources;
using System.Security;

namespace ZenteVex.Service
{
	/// <summary>
	/// The step's context (ProcessId, Arguments, HostName, RelativeUrl, ListName, ItemId, Tag) is
	/// not declared here and comes from ExecutorCommon.
	/// </summary>
	public class CommandLineExecutor : ExecutorCommon, IServiceExecutor
	{
		/// <summary>
		/// Each logger name comes from the declaring type of the static initializer, which is this
		/// class; trace and timer output use the "Trace." and "Timer." prefixed names.
		/// </summary>
		private static ZenteVex.SVCore.SVLogger logger =
            ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Supplies localized message text, such as the missing-command error.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
		/// <summary>
		/// Returns OK once the process has run and any matching assignment is completed; any
		/// exception is returned wrapped in a ServiceExecutorReturn, so callers never receive it as
		/// a throw.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
            trace_logger.Entering();

            ServiceExecutorReturn serviceExecutorReturn = null;

			try
			{
				// Only ParseArguments is used from this object here, after it has been filled with
				// the step's context.
				PluginCommon op = new PluginCommon();

                op.processId = ProcessId;
                op.arguments = Arguments;
                op.hostName = HostName;
                op.relativeURL = RelativeUrl;
                op.listName = ListName;
                op.listId = ListId;
                op.itemId = ItemId;

				// Keys are looked up in lower case below; a key that is absent gives null from the
				// Hashtable indexer.
				Hashtable theHashtable = op.ParseArguments(Arguments, true);
				string theCommand = (string)theHashtable["command"];
				// A null or empty command aborts before any process is started.
				if (theCommand == null || theCommand.Length == 0)
				{
					throw new Exception(rm.GetString("Service.CommandLineExecutor.MissingCommand"));
				}
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Command: {0}", theCommand);
                }

                string theArguments = (string)theHashtable["arguments"];
				// A missing arguments entry becomes an empty string, so the program starts with no
				// arguments.
				if(theArguments == null)
				{
					theArguments = "";
				}
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Arguments: {0}", theArguments);
                }

                bool useShellExecute = false;
				string useShellExecuteStr = (string)theHashtable["useshellexecute"];
				// The comparison is done after lower-casing, so "YES", "True" or "1" turn shell
				// execute on; any other value, such as "on" or "y", leaves it off.
				if(useShellExecuteStr != null)
				{
					useShellExecuteStr = useShellExecuteStr.ToLower();
					if(useShellExecuteStr.Equals("yes") || useShellExecuteStr.Equals("true") || useShellExecuteStr.Equals("1"))
					{
						useShellExecute = true;
					}
				}
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Use Shell Execute: {0}", useShellExecute);
                }
                
                Process cmd = new Process();
                cmd.StartInfo.UseShellExecute = useShellExecute;
                // Process does not allow output redirection together with UseShellExecute, so
                // output is captured only when shell execute is off; otherwise the output column
                // receives an empty string.
                cmd.StartInfo.RedirectStandardOutput = !useShellExecute;
				cmd.StartInfo.FileName = theCommand;
				cmd.StartInfo.Arguments = theArguments;
                cmd.StartInfo.CreateNoWindow = true;
                cmd.Start();

                string output = "";
                if (!useShellExecute)
                {
                    // All output is read before WaitForExit so the child can keep writing; waiting
                    // first could block once the pipe buffer filled.
                    output = cmd.StandardOutput.ReadToEnd();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Output: {0}", output);
                    }
                }
                // Waiting here makes ExitCode available when the exit code column is written
                // below.
                cmd.WaitForExit();

				// These are declared outside the delegate so the IDs it captures can open the
				// workflow context afterwards; they stay Guid.Empty if the delegate throws before
				// assigning them.
				Guid siteId = Guid.Empty;
				Guid webId = Guid.Empty;
				Guid listId = Guid.Empty;
				ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(delegate
				{
					using (ZenteVex.SVCore.SiteWebPair webInfo = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(this.HostName + this.RelativeUrl))
					{
						Microsoft.SharePoint.SPSite srcSite = webInfo.Site;
						Microsoft.SharePoint.SPWeb srcWeb = webInfo.Web;
						siteId = srcSite.ID;
						webId = srcWeb.ID;
						logger.Info("About to get the list.");
						Microsoft.SharePoint.SPList list = srcWeb.Lists[this.ListName];
						listId = list.ID;
						logger.Info("About to get the list item.");
						Microsoft.SharePoint.SPListItem item = list.GetItemById(this.ItemId);
						logger.Info("Got the list item.");
						// Tracks whether any column was assigned, so Update runs only when there
						// is something to save.
						bool set = false;
						string exitCodeColumn = (string)theHashtable["exitcodecolumn"];
						if (exitCodeColumn != null && exitCodeColumn.Length > 0)
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Exit Code Column: {0}", exitCodeColumn);
							}
							// Failing to set this column is only logged as a warning, and does not
							// stop the output column or the update.
							try
							{
								logger.Info("About to set the exit code column.");
								item[exitCodeColumn] = cmd.ExitCode;
								logger.Info("Set the exit code column.");
								set = true;
							}
							catch (Exception e)
							{
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
							}
						}

						string outputColumn = (string)theHashtable["outputcolumn"];
						if (outputColumn != null && outputColumn.Length > 0)
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Output Column: {0}", outputColumn);
							}
							try
							{
								logger.Info("About to set the output column.");
								item[outputColumn] = output;
								logger.Info("Set the output column.");
                                set = true;
							}
							catch (Exception e)
							{
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
							}
						}

						if (set)
						{
							// Unlike the column writes, an Update failure is rethrown out of the
							// delegate to the outer catch, so no assignment is completed.
							try
							{
								logger.Info("About to update the SharePoint list item.");
                                item.Update();
                                logger.Info("Updated the SharePoint list item.");
							}
							catch (Exception e)
							{
                                logger.Error("Exception thrown: {0}", e.ToString());
								throw e;
							}
						}
					}
				});

				// In the second phase, the workflow context is scoped to the site, web and list
				// IDs captured inside the delegate.
				using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(siteId, webId, listId))
				{
					WFContext context = theWrapper.GetContext();
					object[] assignments = WFAssignment.QueryByProcessId(context, this.ProcessId, true, theConfig.ConfigurationContext.svDT);
					for (int i = 0; i < assignments.Length; i++)
					{
						WFAssignment theAssignment = (WFAssignment)assignments[i];
						// Only the first assignment whose internal tag equals Tag is completed; if
						// none matches, nothing is completed and OK is still returned.
						if (theAssignment.getInternalTag() == this.Tag)
						{
							WFProcess theProcess = WFProcess.fetch(context, theAssignment.getProcessId(), theConfig.ConfigurationContext.svDT);
							// The definition holds the site GUID in getContext2 and the web GUID
							// in getContext.
							string defsite = theProcess.getDefinition().getContext2();
							string defWeb = theProcess.getDefinition().getContext();
							using (ZenteVex.SVCore.SiteWebPair webInfo = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(new Guid(defsite), new Guid(defWeb)))
							{
								Microsoft.SharePoint.SPSite srcSite = webInfo.Site;
								Microsoft.SharePoint.SPWeb srcWeb = webInfo.Web;
								Uri theSiteUri = new Uri(srcWeb.Url);
								string host = theSiteUri.GetLeftPart(UriPartial.Authority);
								context.setHost(host);
								context.setServerRelativeUrl(srcWeb.ServerRelativeUrl);
								// Variables are bound to the definition's site and web, together
								// with the list ID captured from the item's list.
								VariablesSPImpl theVars = new VariablesSPImpl(srcSite.ID, srcWeb.ID, listId, context);
								theProcess.setVariableImpl(theVars);
							}

							logger.Info("About to set the license hook.");
							ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
							theProcess.setLicenseHook(licenseHook);
							logger.Info("Set the license hook.");

							logger.Info("About to set the disposition impl.");
							theProcess.setDispositionInterface(new DispositionSPImpl(2));
							logger.Info("Set the disposition impl.");
							SVUtility.AddDefaultContextImplementations(context);
							// Default context implementations are added only after host and URL
							// have been set on the context, just before completion.
							theProcess.CompleteAssignment(context, 0, theAssignment.getId(), true, "", "");
							break;
						}
					}
				}

				serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			}
			catch (Exception e)
			{
                logger.Error("Exception thrown: {0}", e.ToString());
				serviceExecutorReturn = new ServiceExecutorReturn(e);
			}

            trace_logger.Exiting();
			return serviceExecutorReturn;
		}
	}
}
