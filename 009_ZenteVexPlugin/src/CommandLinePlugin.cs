/*
 * Runs an external program named in the workflow action's arguments and can record the result on
 * the SharePoint list item that triggered the workflow. OnWorkFlowEvent checks and reads the
 * command, its argument string and the shell mode, starts the process, captures standard output
 * when redirection is possible and waits for it to end. Then, under elevated privileges, it writes
 * the exit code and output into the columns named by the arguments and saves the item.
 * GetSVProcessUrl turns a web URL into the SVProcess web service address and is called at the end
 * of that elevated block.
 */
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using MySP = Microsoft.SharePoint;
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Text;

namespace ZenteVex.Plugin
{
	public class CommandLinePlugin : PluginCommon, IWFPluginAction
	{
		public CommandLinePlugin()
		{
		}
		static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
		public string GetSVProcessUrl (string Source)
		{
			StringBuilder Result = new StringBuilder (Source);

			// append the required SVProcess suffix
			string Suffix = "/_vti_bin/SVProcess.asmx";

			// make sure the protocol is there
			if (!Source.StartsWith ("http://") && !Source.StartsWith ("https://"))
			{
				Result.Insert (0, "http://");
			}

			// see if it's already there
			if (!Source.EndsWith (Suffix))
			{
				// see if the source ends with a "/"
				if (Source.EndsWith ("/"))
				{
					// remove the trailing "/"
					Result.Remove (Result.Length - 1, 1);
				}
				// add the required SVProcess suffix
				Result.Append (Suffix);
			}

			// if we are here, we're done
			return Result.ToString ();
		}

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			Hashtable theArgumentsHashtable = ParseArguments(arguments, true);
			string theCommand = (string)theArgumentsHashtable["command"];
			// A missing or empty command stops the action with an exception whose text comes from
			// the plugin's resource table, and no process is started.
			if (theCommand == null || theCommand.Length == 0)
			{
				throw new Exception(rm.GetString("Plugin.CommandLinePlugin.MissingCommand"));
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Command: {0}", theCommand);
			}
			string theArguments = (string)theArgumentsHashtable["arguments"];
			// The arguments are optional. A null value becomes an empty string.
			if (theArguments == null)
			{
				theArguments = "";
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments: {0}", theArguments);
			}
			bool useShellExecute = false;
			string theUseShellExecute = (string)theArgumentsHashtable["useshellexecute"];
			if (theUseShellExecute != null)
			{
				theUseShellExecute = theUseShellExecute.ToLower();
				// Only yes, true or 1, in any letter case, turn shell execution on. Any other
				// value, or no value, leaves it off.
				if (theUseShellExecute == "yes" || theUseShellExecute == "true" || theUseShellExecute == "1")
				{
					useShellExecute = true;
				}
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Use Shell Execute: {0}", useShellExecute);
			}

			Process p = new Process();
			p.StartInfo.UseShellExecute = useShellExecute;
			// Output redirection needs UseShellExecute to be false, so it is only turned on in
			// that mode. In shell mode, output stays an empty string, and any output column gets
			// that empty string.
			p.StartInfo.RedirectStandardOutput = !useShellExecute;
			p.StartInfo.FileName = theCommand;
			p.StartInfo.Arguments = theArguments;
			p.StartInfo.CreateNoWindow = true;
			p.Start();

			string output = "";
			if (!useShellExecute)
			{
				// Standard output is read to the end before WaitForExit. This keeps the child
				// process from blocking on a full output pipe while this thread waits for it to
				// exit.
				output = p.StandardOutput.ReadToEnd();
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Output: {0}", output);
				}
			}

			// Waiting here makes p.ExitCode valid for the exit code column written below.
			p.WaitForExit();

			string theSVProcessUrl = "";
			// Elevate the privilege
			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite site = pair.Site;
                    SPWeb web = pair.Web;
                    logger.Info("About to get the list.");
                    SPList list = web.Lists[listName]; // get the process web (site)
                    logger.Info("About to get the list item.");
                    SPListItem listItem = list.GetItemById(itemId);
                    logger.Info("Got the list item.");

                    // process the update
                    bool hasBeenUpdated = false;
                    string theExitCodeColumn = (string)theArgumentsHashtable["exitcodecolumn"];
                    // A failure to set either column is logged as a warning and skipped. A bad
                    // column name then does not stop the other column or the save.
                    if (theExitCodeColumn != null && theExitCodeColumn.Length > 0)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Exit Code Column: {0}", theExitCodeColumn);
                        }
                        try
                        {
                            logger.Info("About to set the exit code column.");
                            listItem[theExitCodeColumn] = p.ExitCode;
                            logger.Info("Set the exit code column.");
                            hasBeenUpdated = true;
                        }
                        catch (Exception e1)
                        {
                            logger.Warn("Exception thrown (continuing): {0}", e1.ToString());
                        }
                    }
                    string theOutputColumn = (string)theArgumentsHashtable["outputcolumn"];
                    if (theOutputColumn != null && theOutputColumn.Length > 0)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Output Column: {0}", theOutputColumn);
                        }
                        try
                        {
                            logger.Info("About to set the output column.");
                            listItem[theOutputColumn] = output;
                            logger.Info("Set the output column.");
                            hasBeenUpdated = true;
                        }
                        catch (Exception e2)
                        {
                            logger.Warn("Exception thrown (continuing): {0}", e2.ToString());
                        }
                    }
                    // The item is saved only when at least one column was set. An Update failure
                    // is logged and rethrown out of the elevated block, so the action fails.
                    if (hasBeenUpdated)
                    {
                        try
                        {
                            logger.Info("About to update the SharePoint list item.");
                            listItem.Update();
                            logger.Info("Updated the SharePoint list item.");
                        }
                        catch (Exception er)
                        {
                            logger.Error("Exception thrown: {0}", er.ToString());
                            throw er;
                        }
                    }

                    theSVProcessUrl = GetSVProcessUrl(web.Url);
                }
			});

			trace_logger.Exiting();

			return true;
		}
	}
}
