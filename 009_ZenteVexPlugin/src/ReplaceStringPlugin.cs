/*
 * Copies a template, with ordered text substitutions, from a file or SharePoint document to a file
 * or SharePoint library. OnWorkFlowEvent() parses and validates the arguments, then builds a
 * delegate that loads the source text, from SharePoint when sourcepath starts with http and
 * otherwise from the file system. The delegate applies each searchN/replaceN pair in turn and
 * writes the result either to destinationpath or to destinationname in destinationfolder on
 * destinationsite. The delegate runs through SVCoreUtility.RunWithElevatedPrivileges, so all
 * reading and writing happens under that call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZenteVex;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Collections;
using Microsoft.SharePoint;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.IO;

namespace ZenteVex.Plugin
{
    public class ReplaceStringPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The XML overload does nothing and returns true; the parameterless overload does the
        /// work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
        }
        /// <summary>
        /// Formats the parsed arguments for debug logging as one 'key' = 'value' line per entry, in
        /// the Hashtable's unordered enumeration order. Null values print as empty, and a null
        /// table gives an empty string. For example, key sourcepath with value a.txt gives the line
        /// 'sourcepath' = 'a.txt'.
        /// </summary>
        private static string GetString(Hashtable theHashtable)
        {
            StringWriter theWriter = new StringWriter();
            if (theHashtable != null)
            {
                string theValueString;
                object theValue;
                foreach (object theKey in theHashtable.Keys)
                {
                    theValueString = "";
                    theValue = theHashtable[theKey];
                    if (theValue != null)
                    {
                        theValueString = theValue.ToString();
                    }
                    theWriter.WriteLine("'" + theKey + "' = '" + theValueString + "'");
                }
            }
            theWriter.Close();
            return theWriter.ToString();
        }

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }

            Hashtable theArguments = ParseArguments(arguments, true);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Arguments: {0}", GetString(theArguments));
            }

            ValidateRequiredArgument(theArguments, "sourcepath");

            // destinationpath selects the output target. When it is absent, the three SharePoint
            // destination arguments are checked instead; when it is present, they are not checked.
            if (theArguments["destinationpath"] == null)
            {
                ValidateRequiredArgument(theArguments, "destinationsite");
                ValidateRequiredArgument(theArguments, "destinationfolder");
                ValidateRequiredArgument(theArguments, "destinationname");
            }
            else
            {
                ValidateRequiredArgument(theArguments, "destinationpath");
            }

            // GET THE TEMPLATE CONTENTS (FROM THE FILESYSTEM OR SHAREPOINT):
            string theTemplateFilename = (string)theArguments["sourcepath"];
            // An empty or missing sourcepath skips the whole copy and only logs the error below.
            if (theTemplateFilename != null && theTemplateFilename.Length > 0)
            {
                SPSecurity.CodeToRunElevated elevator = new SPSecurity.CodeToRunElevated(delegate()
                {
                    string templateFileContents = "";
                    // Lowercasing makes the test case-insensitive, and the prefix matches both
                    // http and https; any other path is read through PluginUtil.ReadFile.
                    if (theTemplateFilename.ToLower().StartsWith("http"))
                    {
                        logger.Info("BRANCH: Source file starts with http.");

                        logger.Info("About to load the file contents from the SharePoint document library.");
                        using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                        {
                            SPSite theSite = theSiteWebPair.Site;
                            SPWeb theWeb = theSiteWebPair.Web;
                            // The .GetFile() handles server relative URLs as well as complete URLs.
                            SPFile theTemplateFile = theWeb.GetFile(theTemplateFilename);
                            byte[] theBinary = theTemplateFile.OpenBinary();
                            // The bytes are decoded as UTF-8 whatever the file's real encoding,
                            // and they are re-encoded as UTF-8 when saved to SharePoint.
                            templateFileContents = System.Text.Encoding.UTF8.GetString(theBinary);
                        }
                        logger.Info("Loaded the file contents from the SharePoint document library.");
                    }
                    else // ASSUME IT'S A WINDOWS FILE:
                    {
                        logger.Info("BRANCH: Source file DID NOT start with http.");
                        logger.Info("About to load the file contents from the file system.");
                        templateFileContents = PluginUtil.ReadFile(theTemplateFilename);
                        logger.Info("Loaded the file contents from the file system.");
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("File template contents before replace: {0}", templateFileContents);
                    }

                    // Pairs apply in the order search0/replace0, search1/replace1 and onward,
                    // stopping at the first index whose search is missing or empty or whose
                    // replace is missing. Later pairs are ignored even if present. An empty search
                    // is excluded because String.Replace throws on it, while an empty replace
                    // deletes matches. Example: search0=A, replace0=B, search1=B, replace1=C turns
                    // "AB" into "BB" and then into "CC".
                    int counter = 0;
                    string search;
                    string replace;
                    while (true)
                    {
                        search = (string)theArguments["search" + counter.ToString()];
                        replace = (string)theArguments["replace" + counter.ToString()];
                        if (search == null || search.Length == 0 || replace == null)
                        {
                            break;
                        }
                        // Replace is ordinal and replaces every occurrence, and each pass works on
                        // the result of the previous one.
                        templateFileContents = templateFileContents.Replace(search, replace);
                        counter++;
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("File template contents after replace: {0}", templateFileContents);
                    }

                    // SAVE THE RESULTS EITHER TO THE WINDOWS FILE SYSTEM OR INTO THE SHAREPOINT LIBRARY:
                    if (theArguments["destinationpath"] != null)
                    {
                        logger.Info("destinationpath was specified, so writing to the file system.");
                        string destinationPath = (string)theArguments["destinationpath"];
                        PluginUtil.WriteFile(destinationPath, templateFileContents);
                    }
                    else
                    {
                        logger.Info("destinationpath WAS NOT specified, so writing to SharePoint.");
                        // The destination pair is opened without a using block, so the finally
                        // below disposes it. It is opened separately from the source because
                        // destinationsite may name a different site.
                        SiteWebPair theDestinationSiteWebPair = SVCoreUtility.GetSiteWebPair((string)theArguments["destinationsite"]);
                        try
                        {
                            SPSite theDestinationSite = theDestinationSiteWebPair.Site;
                            SPWeb theDestinationWeb = theDestinationSiteWebPair.Web;
                            // This allows the file add and update below without a request form
                            // digest.
                            theDestinationWeb.AllowUnsafeUpdates = true;
                            SPFileCollection theTargetFileCollection = theDestinationWeb.GetFolder((string)theArguments["destinationfolder"]).Files;

                            // The true flag overwrites any existing file of the same name in the
                            // folder.
                            SPFile theTargetSPFile = theTargetFileCollection.Add(
                                (string)theArguments["destinationname"], System.Text.Encoding.UTF8.GetBytes(templateFileContents), true);
                            theTargetSPFile.Update();
                        }
                        finally
                        {
                            if (theDestinationSiteWebPair != null)
                            {
                                theDestinationSiteWebPair.Dispose();
                            }
                        }
                    }

                });
                // The delegate above runs only here, and everything it captures, including
                // theArguments, is read at this point.
                SVCoreUtility.RunWithElevatedPrivileges(elevator);
            }
            else
            {
                logger.Error("No sourcepath specified.");
            }

            trace_logger.Exiting();
            return true;
        }
    }
}
