/*
 * Uploads a file from a local path into a folder of a SharePoint document library as a workflow
 * action. OnWorkFlowEvent parses the arguments and trims slashes from the site URL and folder
 * path. Then, under elevated privileges, it opens the site and web, builds the folder URL from
 * site, list and folder, reads the file's bytes and adds them to that folder under the file's own
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Xsl;
using System.IO;
using System.Diagnostics;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using RaltaFen.DataAccessLayer;

using ZenteVex.PluginHelper;
using ZenteVex.SVCore;


namespace ZenteVex.Plugin
{
    public class UploadDocumentPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// The overload that takes XML returns true without doing any work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
        }

        /// <summary>
        /// Requires site, list and file, each checked through ValidateRequiredArgument.
        /// </summary>
        private void ValidateArguments(Hashtable theArgumentsHashtable)
        {
            ValidateRequiredArgument(theArgumentsHashtable, "site");
            ValidateRequiredArgument(theArgumentsHashtable, "list");
            ValidateRequiredArgument(theArgumentsHashtable, "file");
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

            // Arguments are parsed with the second flag set. folder and replace are optional: a
            // missing replace means no overwrite, and overwrite is on only for yes, true or 1 in
            // any letter case.
            Hashtable theArgumentsHashtable = ParseArguments(this.arguments, true);

            string theFile = (string)theArgumentsHashtable["file"];
            string theSite = (string)theArgumentsHashtable["site"];
            string theList = (string)theArgumentsHashtable["list"];
            string theFolder = (string)theArgumentsHashtable["folder"];

            string replaceArgument = (string)theArgumentsHashtable["replace"];
            replaceArgument = replaceArgument != null ? replaceArgument.ToLower() : "";
            theFolder = theFolder != null ? theFolder : String.Empty;
            bool replace = false;
            if (replaceArgument == "yes" || replaceArgument == "true" || replaceArgument == "1")
            {
                replace = true;
            }
            // After trimming, the join below has exactly one slash at each seam; for example, site
            // sites/a/ and folder /Shared/Docs/ become sites/a and Shared/Docs.
            while (theSite.EndsWith("/")) // site should NEVER end in a slash
            {
                theSite = theSite.Substring(0, theSite.Length - 1);
            }
            while (theFolder.Length > 0 && theFolder[0] == '/')  // the folder should NEVER start with a beginning slash
            {
                theFolder = theFolder.Substring(1);
            }
            while (theFolder.EndsWith("/")) // or end with a slash
            {
                theFolder = theFolder.Substring(0, theFolder.Length - 1);
            }
            SVCore.SVCoreUtility.RunWithElevatedPrivileges(delegate
            {
                using (SVCore.SiteWebPair theSiteWebPair = SVCore.SVCoreUtility.GetSiteWebPair(theSite))
                {
                    SPSite theSPSite = theSiteWebPair.Site;
                    SPWeb theSPWeb = theSiteWebPair.Web;

                    theSPWeb.AllowUnsafeUpdates = true;

                    string childFolder = theFolder;
                    int firstSlash = childFolder.IndexOf("/");
                    if (firstSlash != -1)
                    {
                        childFolder = childFolder.Substring(0, firstSlash);
                    }
                    // The folder URL is site/list/folder, or site/folder when the list argument is
                    // empty; for example, sites/a, Docs and Shared give sites/a/Docs/Shared.
                    SPFolder folder = theSPWeb.GetFolder(theSite + "/" + (theList != null && theList.Length > 0 ? theList + "/" : "") + theFolder);
                    SPFileCollection files = folder.Files;
                    // Only the last part of the path, for example report.pdf, becomes the library
                    // file name. With replace false, adding over an existing file of that name
                    // throws.
                    FileInfo fi = new FileInfo(theFile);
                    byte[] theFileBytes = PluginUtil.ReadFileBinary(theFile);
                    files.Add(fi.Name, theFileBytes, replace);
                }
            }
            );
            trace_logger.Exiting();
            return true;
        }
    }
}
