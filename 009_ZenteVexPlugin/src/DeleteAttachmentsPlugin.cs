/*
 * Removes attachments from the workflow's current list item and keeps the item's AttachmentXml
 * field in step. With no binding argument, every attachment is deleted and the field is reset to
 * an empty Attachments element. With a binding, only attachments whose XML node carries a matching
 * Binding attribute are deleted, their nodes are removed, and the edited XML is written back. All
 * SharePoint work runs elevated against the web at hostName + relativeURL, and the item is saved
 * with SystemUpdate.
 */
using System;
using System.Collections.Generic;
using ZenteVex;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Collections;
using System.Xml;
using Microsoft.SharePoint;
using System.Resources;
using System.Reflection;
using System.Threading;

namespace ZenteVex.Plugin
{
    public class DeleteAttachmentsPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The XML overload is a no-op returning true; the parameterless overload does the work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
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
            string theBinding = (string)theArguments["binding"];

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite theSite = theSiteWebPair.Site;
                    SPWeb theWeb = theSiteWebPair.Web;
                    // This lets the attachment deletions and the item update below go through
                    // without a request form digest.
                    theWeb.AllowUnsafeUpdates = true;
                    SPList theList = theWeb.Lists[listName];
                    SPListItem theListItem = theList.GetItemById(itemId);
                    // The XML is read before any deletion, so the binding branch edits the
                    // attachment list as it stood on entry.
                    string attachmentXmlString = SVCoreUtility.GetValidatedAttachmentXML(theListItem);
                    string attachmentReplacement = null;
                    ArrayList deletionList = new ArrayList();
                    if (theBinding == null || theBinding.Length == 0)
                    {
                        attachmentReplacement = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                        // Names are copied into deletionList before any Delete call, because
                        // deleting while indexing Attachments would shift the remaining entries.
                        int attachmentCount = theListItem.Attachments.Count;
                        for (int index = 0; index < attachmentCount;index++ )
                        {
                            deletionList.Add(theListItem.Attachments[index]);
                        }
                    }
                    else
                    {
                        XmlDocument theDocument = new XmlDocument();
                        theDocument.XmlResolver = null;
                        theDocument.LoadXml(attachmentXmlString);
                        XmlNodeList attachmentNodes = theDocument.SelectNodes("/Attachments/Attachment");
                        if (attachmentNodes != null)
                        {
                            ArrayList matchingNodes = new ArrayList();
                            // Matches are gathered first and removed in a second loop, so no node
                            // is removed while attachmentNodes is being enumerated. The Binding
                            // comparison is exact and case-sensitive.
                            foreach (XmlNode theAttachmentNode in attachmentNodes)
                            {
                                XmlAttribute theBindingAttribute = theAttachmentNode.Attributes["Binding"];
                                if (theBindingAttribute != null && theBindingAttribute.Value == theBinding)
                                {
                                    matchingNodes.Add(theAttachmentNode);
                                }
                            }
                            foreach (XmlNode theAttachmentNode in matchingNodes)
                            {
                                // Each matching node needs a Name attribute; its value is the
                                // attachment file name later passed to Attachments.Delete.
                                deletionList.Add(theAttachmentNode.Attributes["Name"].Value);
                                theAttachmentNode.ParentNode.RemoveChild(theAttachmentNode);
                            }
                        }
                        attachmentReplacement = GetString(theDocument);
                    }
                    foreach (string theAttachmentName in deletionList)
                    {
                        theListItem.Attachments.Delete(theAttachmentName);
                    }
                    // The field is written even when nothing matched, in which case the binding
                    // branch stores the re-serialized but unchanged XML.
                    theListItem["AttachmentXml"] = attachmentReplacement;
                    // SystemUpdate saves the item without changing Modified or Editor and without
                    // creating a new version.
                    theListItem.SystemUpdate();
                }


            });
            trace_logger.Exiting();
            return true;
        }
    }
}
