/*
 * Copies documents referenced from an item's form XML into a folder of the current web.
 * OnWorkFlowEvent runs elevated and opens the item named by the inherited listName and itemId. It
 * reads the XPath and folder parameters from the inherited arguments and evaluates each XPath
 * against the item's FormXml field. The resulting node lists are paired by index into four
 * parallel lists of site, web, list and item GUID strings; when no site or web value is given, the
 * current site's or web's ID is used. EnsureFolder then creates the destination folder path. Each
 * referenced file's bytes are added there, approved, and passed with the source item to
 * SynchronizeFields.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using SPAdmin = Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;
using System.Threading;

namespace ZenteVex.Plugin
{
    public class CopyReferencedDocumentsPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance in the process; it serializes the
        /// blocks that turn AllowUnsafeUpdates on, copy the files and turn it back off.
        /// </summary>
        private static object securityChangeLock = new object();
        /// <summary>
        /// In a static initializer GetCurrentMethod returns the type initializer, so DeclaringType
        /// yields this class's full name; the trace and timer loggers use the same name behind a
        /// prefix so they can be configured separately.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Looks up message strings by key from the embedded resource set with this base name in
        /// the executing assembly.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
        
        
        
        /// <summary>
        /// Creates theFolder if it does not exist. It first recurses up the parent chain, so
        /// missing ancestors are created from the top down before each child is added by name to
        /// its parent's SubFolders. A folder that already exists returns with no change.
        /// </summary>
        private void EnsureFolder(SPFolder theFolder)
        {
            if (!theFolder.Exists)
            {
                if (!theFolder.ParentFolder.Exists)
                {
                    EnsureFolder(theFolder.ParentFolder);
                }

                theFolder.ParentFolder.SubFolders.Add(theFolder.Name);
            }
        }
        


        /// <summary>
        /// This method implements the event handler that is called when a workflow XXXXX event occurs
        /// </summary>
        /// <returns>
        /// This method should return true in most cases.  Present workflow offers no meaningful way to handle exceptions thrown in events. Return value is misleading and provide a false sense of security.
        /// </returns>
        public bool OnWorkFlowEvent()
        {
            // There is no finally around the body, so if the elevated block throws, the exception
            // propagates and the Exiting call at the end is not logged.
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

            // Change security for access to elevated site/lists
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                // The full URL is hostName followed by relativeURL; the using block disposes the
                // pair when the copy finishes or fails.
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite outerSite = siteWebPair.Site;
                    SPWeb outerWeb = siteWebPair.Web;

                    // The four lists are filled in step, one entry each per loop pass, so index i
                    // in every list describes the same referenced document.
                    ArrayList siteGuids = new ArrayList();
                    ArrayList webGuids = new ArrayList();
                    ArrayList listGuids = new ArrayList();
                    ArrayList itemGuids = new ArrayList();

                    // The source item is found by list title and integer item id, both inherited
                    // fields.
                    SPList sourceList = outerWeb.Lists[listName];
                    SPListItem sourceItem = sourceList.GetItemById(itemId);

                    WFParms wfParms = new WFParms();
                    wfParms.parse(arguments, true);

                    string strSiteGuidXPath = wfParms.getParm("siteguidxpath");
                    string strWebGuidXPath = wfParms.getParm("webguidxpath");
                    string strListGuidXPath = wfParms.getParm("listguidxpath");
                    string strItemGuidXPath = wfParms.getParm("itemguidxpath");
                    string strFolderUrl = wfParms.getParm("folderurl");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Site Guid Field: {0}", strSiteGuidXPath);
                        logger.Debug("Web Guid Field: {0}", strWebGuidXPath);
                        logger.Debug("List Guid Field: {0}", strListGuidXPath);
                        logger.Debug("Item Guid Field: {0}", strItemGuidXPath);
                        logger.Debug("Folder URL: {0}", strFolderUrl);
                    }

                    // A malformed FormXml value makes LoadXml throw, which aborts the event before
                    // anything is copied.
                    string theFormXml = (string)(sourceItem)["FormXml"];

                    XmlDocument theFormXmlDocument = new XmlDocument();
                    theFormXmlDocument.LoadXml(theFormXml);
                    // The same namespace manager is passed to every XPath query below so prefixed
                    // paths resolve against the form's namespaces.
                    XmlNamespaceManager theNameSpaceMgr = LoadXmlNamespace(theFormXmlDocument);

                    XmlNodeList theSiteGuidElements = null;
                    // The site and web XPaths are optional; when they are absent, their node lists
                    // stay null and every reference falls back to the current site or web.
                    if (strSiteGuidXPath != null && strSiteGuidXPath.Length > 0)
                    {
                        theSiteGuidElements = theFormXmlDocument.SelectNodes(strSiteGuidXPath, theNameSpaceMgr);
                    }
                 
                    XmlNodeList theWebGuidElements = null;
                    if (strWebGuidXPath != null && strWebGuidXPath.Length > 0)
                    {
                        theWebGuidElements = theFormXmlDocument.SelectNodes(strWebGuidXPath, theNameSpaceMgr);
                    }

                    XmlNodeList theListGuidElements = theFormXmlDocument.SelectNodes(strListGuidXPath, theNameSpaceMgr);
                    XmlNodeList theItemGuidElements = theFormXmlDocument.SelectNodes(strItemGuidXPath, theNameSpaceMgr);

                    // The item XPath's node count sets the number of references, and the list node
                    // list is read at the same index, so the list XPath must yield at least as
                    // many nodes as the item XPath.
                    for (int iCounter = 0; iCounter < theItemGuidElements.Count; iCounter++)
                    {
                        // usedDefaultGuid becomes true when the form supplied a non-empty value at
                        // this index, and the current site's ID is added only while it stays
                        // false. Example: the site XPath yields 1 node and the item XPath 3, so
                        // index 0 takes the form's value and indexes 1 and 2 take outerSite.ID.
                        bool usedDefaultGuid = false;

                        if (theSiteGuidElements != null && iCounter < theSiteGuidElements.Count && !string.IsNullOrEmpty(theSiteGuidElements[iCounter].InnerText))
                        {
                            siteGuids.Add(theSiteGuidElements[iCounter].InnerText);
                            usedDefaultGuid = true;
                        }

                        if (!usedDefaultGuid)
                        {
                            siteGuids.Add(outerSite.ID.ToString());
                        }

                        // The flag is reset so the web check below starts fresh and is not
                        // affected by the site result.
                        usedDefaultGuid = false;

                        if (theWebGuidElements != null && iCounter < theWebGuidElements.Count && !string.IsNullOrEmpty(theWebGuidElements[iCounter].InnerText))
                        {
                            webGuids.Add(theWebGuidElements[iCounter].InnerText);
                            usedDefaultGuid = true;
                        }

                        if (!usedDefaultGuid)
                        {
                            webGuids.Add(outerWeb.ID.ToString());
                        }
                        
                        listGuids.Add(theListGuidElements[iCounter].InnerText);
                        itemGuids.Add(theItemGuidElements[iCounter].InnerText);
                    }
              
                    // folderurl is resolved relative to the current web, and EnsureFolder creates
                    // any missing part of it before files are added.
                    SPFolder destinationFolder = outerWeb.GetFolder(strFolderUrl);
                    EnsureFolder(destinationFolder);
                    int guidArrayLength = itemGuids.Count;

                    // The global admin object is disposed in the outer finally whether or not the
                    // copy succeeds.
                    SPAdmin.SPGlobalAdmin ga = new SPAdmin.SPGlobalAdmin();

                    try
                    {
                        ga.AllowUnsafeUpdates = true;

                        Uri outerWebUri = new Uri(outerWeb.Url);
                        SPAdmin.SPVirtualServer theVirtualServer = ga.OpenVirtualServer(outerWebUri);
                        SPAdmin.SPVirtualServerConfig vsc = theVirtualServer.Config;

                        // If two shared documents lib exist in web, we may get an error when clicking on newly
                        // uploaded file as system is unable to validate security. File will have correct
                        // security, but for some reason is not able to cross-reference the lib. We allow unsafe
                        // updates on the destination web only and reset it after. This impact happen only
                        // when debugging with logmanager
                        lock (securityChangeLock)
                        {
                            outerWeb.AllowUnsafeUpdates = true;

                            try
                            {
                                for (int iCounter = 0; iCounter < guidArrayLength; iCounter++)
                                {
                                    // An entry with any empty GUID string is skipped without
                                    // notice. A non-empty string that is not a GUID makes the Guid
                                    // constructor throw FormatException, which stops the remaining
                                    // copies, while files already added stay in place.
                                    if (((string) siteGuids[iCounter]).Length > 0 && ((string) webGuids[iCounter]).Length > 0 && ((string) listGuids[iCounter]).Length > 0 && ((string) itemGuids[iCounter]).Length > 0)
                                    {
                                        // Each reference may live in a different site and web, so
                                        // a pair is opened per entry and disposed at the end of
                                        // that pass.
                                        using (
                                            SiteWebPair referencePair = SVCoreUtility.GetSiteWebPair(new Guid((string) siteGuids[iCounter]), new Guid((string) webGuids[iCounter])))
                                        {
                                            SPSite referenceSite = referencePair.Site;
                                            SPWeb referenceWeb = referencePair.Web;

                                            SPList referenceList = referenceWeb.Lists[new Guid((string) listGuids[iCounter])];
                                            // The item is located by its UniqueId GUID, not by its
                                            // integer id.
                                            SPListItem referenceListItem = referenceList.GetItemByUniqueId(new Guid((string) itemGuids[iCounter]));
                                            SPFile originalFile = referenceListItem.File;
                                            // OpenBinary reads the whole file into memory before
                                            // it is added to the destination.
                                            Byte[] fileContent = originalFile.OpenBinary();

                                            SPFileCollection destinationFileCollection = destinationFolder.Files;
                                            // The original file name is kept, so two references
                                            // with the same name target the same URL in the
                                            // destination folder.
                                            SPFile newFile = destinationFileCollection.Add(originalFile.Name, fileContent);

                                            // The new file is approved with an empty comment.
                                            newFile.Approve("");

                                            // The source item and the new file's list item are
                                            // passed to the inherited SynchronizeFields.
                                            SynchronizeFields(referenceListItem, newFile.Item);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Runs even when a copy throws, so the web is not left with unsafe
                                // updates allowed.
                                outerWeb.AllowUnsafeUpdates = false;
                            }
                        }
                    }
                    finally
                    {
                        ga.Dispose();
                    }
                }
            });

            
            trace_logger.Exiting();

            // True is returned whenever no exception escapes; failures surface only as exceptions
            // thrown to the caller.
            return true;
        }

    }
}
