/*
 * Backs an admin page that lists the available admin operations and runs one on request. It
 * returns the console output as text that may carry <br> tags. GetAll and Get return operation
 * descriptions as JSON built by Utility. Execute hands the posted site, command name and
 * parameters to ExecuteCommand. That method turns each query-string-encoded parameter into
 * dash-prefixed arguments. Under elevated privileges it then either builds a single operation or
 * wraps it for farm-wide execution, capturing what it writes to Console. Temporary files named by
 * file-type parameters are deleted after the result text is built.
 */
using ZenteVex.Admin.Operation;
using SVAdmin.Admin.FarmOperationWrapper;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Mvc;

using WFAdminWeb.Models;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using System.Xml.Linq;

namespace WFAdminWeb.Controllers
{
    public class CommandController : Controller
    {
        /// <summary>
        /// Each controller keeps two static loggers: one named after the type for messages, and one
        /// under the same name prefixed with "Trace." that the class uses only for Entering and
        /// Exiting calls.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Returns the admin operations JSON from Utility unchanged.
        /// </summary>
        public ContentResult GetAll()
        {
            trace_logger.Entering();

            Utility utility = new Utility();
            logger.Info("Retrieving the admin operations JSON content.");
            string strJsonContent = utility.GetAdminOpsJsonText();
            logger.Debug("JSON Content: {0}", strJsonContent);

            trace_logger.Exiting();
            return Content(strJsonContent, ContentType.Json);
        }

        public ContentResult Get(string commandKey)
        {
            trace_logger.Entering();

            logger.Info("Retrieving the json content for the key: {0}", commandKey);
            Utility utility = new Utility();
            XElement xmlData = utility.GetAdminCommandKeyXml(commandKey);
            string strJsonContent = utility.SerializeXElementToJson(xmlData);

            // The availableOperations value is wrapped in a JSON array. A '[' goes after the key
            // and a ']' before the final character, so {"availableOperations":{...}} becomes
            // {"availableOperations":[{...}]}. This depends on the text containing exactly that
            // key prefix and ending with the outer closing brace.
            strJsonContent = strJsonContent.Replace("{\"availableOperations\":", "{\"availableOperations\":[");
            strJsonContent = strJsonContent.Insert(strJsonContent.Length - 1, "]");

            logger.Debug("JSON content for the command key '{0}': {1}", commandKey, strJsonContent);
            trace_logger.Exiting();
            return Content(strJsonContent, ContentType.Json);
        }

        /// <summary>
        /// site is passed on as the operation's local URL; the plain-text result may contain
        /// &lt;br&gt; tags produced by ExecuteCommand.
        /// </summary>
        [HttpPost]
        public ContentResult Execute(string site, string commandName, string[] commandArgs)
        {
            trace_logger.Entering();
            string strResult = ExecuteCommand(site, commandName, commandArgs);

            trace_logger.Exiting();
            return Content(strResult, ContentType.Text);
        }

        /// <summary>
        /// Steps run in a fixed order: parameters are formatted first, so an invalid file path
        /// throws before anything executes; then the command runs elevated; then the output is
        /// normalized and temporary files are removed. strCmdResult, strConfigUrl and
        /// bHasExceptionOccurred are written inside the delegate and read after it returns.
        /// </summary>
        private string ExecuteCommand(string strLocalUrl, string strOperationName, string[] aParameterCol)
        {
            trace_logger.Entering();

            if (logger.IsInfoEnabled)
            {
                // A null parameter array is logged as an empty string rather than passed to
                // string.Join.
                string strParams = string.Join(",", aParameterCol ?? new string[] { "" });
                logger.Info("Web App Url: {0}, Operation: {1}, Parameters: {2}", strLocalUrl, strOperationName, strParams);
            }

            Utility utility = new Utility();
            List<string> lstFile = new List<string>();
            List<string> lstArgs = null;
            string strCmdResult = string.Empty;
            string strConfigUrl = string.Empty;
            bool bHasExceptionOccurred = false;
            bool bAllFlag = true;
            // lstFile is filled by FormatCommandParameters with every temp file path it accepted,
            // for CleanFiles at the end.
            if (aParameterCol != null && aParameterCol.Length > 0)
            {
                lstArgs = FormatCommandParameters(aParameterCol, ref lstFile);
            }
            else
            {
                lstArgs = new List<string>();
            }
            string[] aArgs = lstArgs.ToArray();

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
                strConfigUrl = globalConfig.GetValue("LocalUrl");
                logger.Info("LocalUrl: {0}", strConfigUrl);

                // When the global configuration has no LocalUrl, the request's SPHostURL
                // query-string value is used instead; if neither exists the config URL stays
                // empty.
                if (String.IsNullOrEmpty(strConfigUrl) && (Request.QueryString["SPHostURL"] != null))
                {
                    strConfigUrl = Request.QueryString["SPHostURL"];
                }

                try
                {
                    logger.Info("Retrieving the SVDT setting for the url: {0}", strLocalUrl);
                    // SVDateTime is built for the target URL and handed only to single operations;
                    // the farm path does not use it.
                    SVDateTime svUtility = new SVDateTime(strLocalUrl);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Checking the command scope for Farm for the arguments: {0}", string.Join(",", aArgs));
                    }

                    // Check if the call is a farm wide operation.
                    if (!ZenteVex.Admin.Operation.OperationImplFactory.IsFarmScopeCommand(aArgs))
                    {
                        logger.Info("Command {0} is not a farm level command.", strOperationName);

                        // In case Individual operation then call the operation directly.
                        logger.Debug("OperationName: {0}, Args: {1}, Url: {2}, Config Url: {3}, AllFlag: {4}", strOperationName, string.Join(",", aArgs), strLocalUrl, strConfigUrl, bAllFlag);
                        // A null result means the name matched no known operation; bAllFlag is
                        // always true here.
                        IOperation operation = ZenteVex.Admin.Operation.OperationImplFactory.GetOperation(strOperationName, aArgs, strLocalUrl, strConfigUrl, bAllFlag, svUtility);
                        if (operation == null)
                        {
                            strCmdResult = "Unrecognized command";
                            logger.Info(strCmdResult);
                        }
                        else
                        {
                            logger.Info("Executing command: {0}", strOperationName);
                            // Console output is redirected into a ConsoleWriter so whatever the
                            // operation prints becomes the result text.
                            ConsoleWriter consoleWriter = new ConsoleWriter();
                            Console.SetOut(consoleWriter);
                            operation.Execute();
                            strCmdResult = consoleWriter.ToString();
                            logger.Info("Command output result: {0}", strCmdResult);
                        }
                    }
                    else
                    {
                        // Need for farm execution.
                        ConsoleWriter consoleWriter = new ConsoleWriter();
                        Console.SetOut(consoleWriter);

                        // Farm-scope commands go through FarmWrapperMultipleOperation with a
                        // single added operation, and its console output is captured the same way.
                        var farmOpWrapper = new FarmWrapperMultipleOperation("AdminCommand", strLocalUrl, strConfigUrl, bAllFlag);
                        farmOpWrapper.AddOperation(strOperationName, aArgs);
                        farmOpWrapper.HandleFarmExecution();

                        strCmdResult = consoleWriter.ToString();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Exception occured: {0}", ex.Message);
                    // The exception message replaces any output, and the flag stops "Executed OK"
                    // from being appended later.
                    strCmdResult = ex.Message;
                    bHasExceptionOccurred = true;
                }
            });

            // Empty output becomes just "Executed OK"; otherwise, without an exception, "Executed
            // OK" is appended with no separator, e.g. "3 items updated\n" becomes "3 items
            // updated\nExecuted OK".
            if (strCmdResult.Length.Equals(0))
            {
                strCmdResult = "Executed OK";
            }
            else
            {
                if (!bHasExceptionOccurred)
                {
                    strCmdResult += "Executed OK";
                }
                // Encoding happens before the newline replacement, so the inserted <br> tags stay
                // markup while any markup in the output is escaped.
                strCmdResult = Server.HtmlEncode(strCmdResult).Replace("\n", "<br>");
            }

            logger.Info("Command execution result: {0}", strCmdResult);
            // Runs even when the command failed inside the elevated block, since that failure was
            // caught there.
            CleanFiles(lstFile);

            trace_logger.Exiting();
            return strCmdResult;
        }

        /// <summary>
        /// Deletes each listed path that still exists; missing files are skipped silently.
        /// </summary>
        private void CleanFiles(List<string> lstFiles)
        {
            trace_logger.Entering();

            foreach (string strFile in lstFiles)
            {
                if (System.IO.File.Exists(strFile))
                {
                    System.IO.File.Delete(strFile);
                    logger.Info("Removed file: {0}", strFile);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Each entry is a query string such as name=user&amp;type=string&amp;value=bob, read with
        /// ParseQueryString. The output is a flat list of "-name" flags, each followed by its value
        /// where one exists, e.g. ["-user", "bob"]. Parameters of an unknown type are dropped.
        /// </summary>
        private List<string> FormatCommandParameters(string[] aParameterCol, ref List<string> lstFile)
        {
            trace_logger.Entering();
            List<string> argsCol = new List<string>();
            foreach (string strParameter in aParameterCol)
            {
                NameValueCollection nvcParamInfo = HttpUtility.ParseQueryString(strParameter);
                string strParamName = nvcParamInfo["name"];
                string strParamType = nvcParamInfo["type"];
                string strParamValue = nvcParamInfo["value"];

                logger.Debug("Adding to parameter list.");
                logger.Debug("Parameter Name: {0}, Type: {1}, Value: {2}", strParamName, strParamType, strParamValue);

                // Only the exact lowercase "file" matches here, while the other types are compared
                // after ToLower.
                if (strParamType.Equals("file"))
                {
                    string strTempPath = Path.GetTempPath();
                    string strFileArg = strParamName;
                    string strTempFolder = Path.GetFullPath(strTempPath);
                    // The value is resolved as a name inside the temp folder, the same folder
                    // FileUploadController saves to. A value like ..\x.txt resolves outside it and
                    // throws ArgumentException, which propagates out of ExecuteCommand.
                    strTempPath = Path.GetFullPath(Path.Combine(strTempPath, strParamValue));
                    if (!strTempPath.StartsWith(strTempFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Invalid file name: " + strParamValue);
                    }
                    // Accepted paths are recorded so CleanFiles deletes them after the command.
                    lstFile.Add(strTempPath);
                    argsCol.Add("-" + strFileArg);
                    argsCol.Add(strTempPath);
                }
                else
                {
                    switch (strParamType.ToLower())
                    {
                        case "string":
                            {
                                if (strParamValue.Length.Equals(0))
                                {
                                    // continue moves to the next parameter, so an empty string or
                                    // list value emits neither flag nor value.
                                    continue;
                                }
                                argsCol.Add("-" + strParamName);
                                argsCol.Add(strParamValue);
                                break;
                            }
                        case "list":
                            {
                                if (strParamValue.Length.Equals(0))
                                {
                                    continue;
                                }

                                argsCol.Add("-" + strParamName);
                                argsCol.Add(strParamValue);
                                break;
                            }
                        // Contributes only the flag; the value is never read, so sending any
                        // boolean entry turns the switch on.
                        case "boolean":
                            {
                                argsCol.Add("-" + strParamName);
                                break;
                            }
                        case "date":
                            {
                                argsCol.Add("-" + strParamName);
                                // Dates arrive as M/d/yyyy text and are passed on in the
                                // round-trip "o" format.
                                argsCol.Add(SVCoreUtility.GetLocalizedDateTimeObject(strParamValue, "M/d/yyyy").ToString("o"));
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }

            trace_logger.Exiting();
            return argsCol;
        }
    }
}
