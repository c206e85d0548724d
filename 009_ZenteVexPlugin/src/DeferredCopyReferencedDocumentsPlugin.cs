/*
 * Defers the copying of referenced documents instead of doing it here. Running elevated, it opens
 * the current item, captures its FormXml, the XPath and folder parameters and the item's location,
 * and serializes them into an XML message whose root is named CopyReferencedDocumentsExecutor. The
 * message is queued with WFPluginUtil.InsertServiceEntry under the key "copyreferenceddocuments",
 * together with the assembly name and the full type name of that executor, so the documents are
 * handled after this call returns.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;
using System.Threading;

namespace ZenteVex.Plugin
{
    public class DeferredCopyReferencedDocumentsPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        /// <summary>
        /// This method implements the event handler that is called when a workflow XXXXX event occurs
        /// </summary>
        /// <returns>
        /// This method should return true in most cases.  Present workflow offers no meaningful way to handle exceptions thrown in events. Return value is misleading and provide a false sense of security.
        /// </returns>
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

            // These locals are declared outside the elevated delegate and assigned inside it
            // through closure capture.
            string theFormXml = "";
            string theFolderUrl = "";
            string theSiteGuidXPath = "";
            string theWebGuidXPath = "";
            string theListGuidXPath = "";
            string theItemGuidXPath = "";
            // The full site URL is written as the Url element and also passed as the last argument
            // to InsertServiceEntry.
            string theUrl = hostName + relativeURL;
            string theReferenceId = "";
            string theListName = "";

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite outerSite = siteWebPair.Site;
                    SPWeb outerWeb = siteWebPair.Web;

                    SPList outerList = outerWeb.Lists[listName];
                    theListName = listName;
                    SPListItem outerListItem = outerList.GetItemById(itemId);
                    // The reference id joins the list id and the integer item id with a semicolon;
                    // for example, list id text X and item 12 give "X;12".
                    theReferenceId = listId + ";" + itemId;

                    


                    WFParms wfParms = new WFParms();
                    wfParms.parse(arguments, true);
                    wfParms.getKeys();

                    theSiteGuidXPath = wfParms.getParm("siteguidxpath");
                    theWebGuidXPath = wfParms.getParm("webguidxpath");
                    theListGuidXPath = wfParms.getParm("listguidxpath");
                    theItemGuidXPath = wfParms.getParm("itemguidxpath");
                    theFolderUrl = wfParms.getParm("folderurl");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Site Guid Field: {0}", theSiteGuidXPath);
                        logger.Debug("Web Guid Field: {0}", theWebGuidXPath);
                        logger.Debug("List Guid Field: {0}", theListGuidXPath);
                        logger.Debug("Item Guid Field: {0}", theItemGuidXPath);
                        logger.Debug("Folder Url: {0}", theFolderUrl);
                    }

                    // The form XML is embedded without being parsed. WriteElementString escapes
                    // its markup, so the whole document travels as the text content of the FormXml
                    // element.
                    theFormXml = (string)(outerListItem)["FormXml"];

                    // The timestamp is taken before serialization and passed as the first argument
                    // to InsertServiceEntry.
                    DateTime processingStart = System.DateTime.Now;

                    StringWriter serializeWriter = new StringWriter();
                    // StringWriter reports UTF-16 as its encoding, so WriteStartDocument writes
                    // encoding="utf-16" in the XML declaration.
                    XmlTextWriter xmlWriter = new XmlTextWriter(serializeWriter);
           
                    xmlWriter.WriteStartDocument();

                    //workaround for the factory methods
                    xmlWriter.WriteStartElement("CopyReferencedDocumentsExecutor");
                    // These two attributes declare the xsd and xsi prefixes on the root element in
                    // the same form XmlSerializer emits them.
                    xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                    xmlWriter.WriteElementString("FormXml", theFormXml);
                    xmlWriter.WriteElementString("FolderUrl", theFolderUrl);
                    xmlWriter.WriteElementString("SiteGuidXPath", theSiteGuidXPath);
                    xmlWriter.WriteElementString("WebGuidXPath", theWebGuidXPath);
                    xmlWriter.WriteElementString("ListGuidXPath", theListGuidXPath);
                    xmlWriter.WriteElementString("ItemGuidXPath", theItemGuidXPath);
                    xmlWriter.WriteElementString("ReferenceId", theReferenceId);
                    xmlWriter.WriteElementString("LocalListName", theListName);
                    xmlWriter.WriteElementString("Url", theUrl);
                    xmlWriter.WriteElementString("ProcessId", processId.ToString());
                    xmlWriter.WriteElementString("Tag", internalTag.ToString());
                    // ToString on hostName throws if it is null, which aborts queueing.
                    xmlWriter.WriteElementString("HostName", hostName.ToString());
                    xmlWriter.WriteElementString("RelativeUrl", relativeURL.ToString());

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();

                    // Close flushes and ends the document; StringWriter.ToString still returns the
                    // text after its writer is closed.
                    xmlWriter.Close();

                    string xmlString = serializeWriter.ToString();

                    // The message is stored with the start time, the "copyreferenceddocuments"
                    // key, the assembly name and the executor type name.
                    WFPluginUtil.InsertServiceEntry(processingStart, "copyreferenceddocuments", xmlString,
                        SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CopyReferencedDocumentsExecutor", theUrl);

                }
            });

            trace_logger.Exiting();

            return true;
        }

    }
}
