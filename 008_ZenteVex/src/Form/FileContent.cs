/*
 * Collects the attachments of a SharePoint list item that are bound to the input fields of the
 * given mapping data, keeping each form field's file bytes and file name. Both constructors parse
 * the item's validated attachment XML and match each Attachment node's Binding attribute against
 * each input mapping's FormField. The second constructor also requires the node's Index attribute
 * to end with the given repeating-section index. Each match is downloaded over HTTP by
 * GetSharePointFile, which also sets the IsFileAttached flag. Callers check ContainsKey, then read
 * GetContent and GetFileName with the same key.
 */
using System;
using System.Collections;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Package;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

using ZenteVex.SVRemotable;

using System.Net;
using System.IO; 

namespace ZenteVex.Form
{
    using System.Xml.XPath;
    using XFormData = System.Collections.ArrayList;

    public class FileContent
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Maps a form field name to its downloaded bytes; names uses the same keys. Both maps are
        /// filled in one step, and a failed download adds to neither, so they always hold the same
        /// keys.
        /// </summary>
        private Hashtable contents;
        private Hashtable names;

        /// <summary>
        /// Holds the outcome of the latest GetSharePointFile call: true when it finishes, false
        /// when it throws, and false before any call.
        /// </summary>
        private bool blnFileAttached;       

        public FileContent(SPListItem theListItem, TalberenWebServiceData theData)
        {
            trace_logger.Entering();

            contents = new Hashtable();
            names = new Hashtable();

            string lstrAttachmentXml = SVCoreUtility.GetValidatedAttachmentXML(theListItem);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AttachmentXml: {0}", lstrAttachmentXml);
            }

            // A null or empty attachment XML leaves both maps empty.
            if (String.IsNullOrEmpty(lstrAttachmentXml) == false)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(lstrAttachmentXml);


                foreach (TalberenMappingData lobjInputMappingItem in theData.InputMappingItems)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Input: {0}", lobjInputMappingItem.FormField);
                    }

                    // Selects Attachment elements at any depth. The query is re-run for each
                    // mapping item.
                    XmlNodeList attachmentNodes = xmlDoc.SelectNodes("//Attachment");

                    foreach (XmlNode getAttachmentNode in attachmentNodes)
                    {
                        // Every Attachment node needs Binding and Name attributes; a missing one
                        // causes a null reference error.
                        string mstrBinding = getAttachmentNode.Attributes["Binding"].Value;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Binding: {0}", mstrBinding);
                        }

                        // Matches on the text after a colon, so Binding "x:Photo" matches
                        // FormField "Photo". The ContainsKey check keeps the first match for a
                        // field and stops a repeated FormField from making Hashtable.Add throw on
                        // a duplicate key.
                        if (mstrBinding.EndsWith(":" + lobjInputMappingItem.FormField)
                            && !this.ContainsKey(lobjInputMappingItem.FormField))
                        {
                            string lstrFileName = getAttachmentNode.Attributes["Name"].Value;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Matched: {0}", lstrFileName);
                            }

                            this.contents.Add(lobjInputMappingItem.FormField, GetSharePointFile(lstrFileName, theListItem));
                            this.names.Add(lobjInputMappingItem.FormField, lstrFileName);

                            // Only the first matching node per mapping item is used.
                            break;
                        }
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Constructor that to generate the form content of the file for the repeating section 
        /// </summary>
        public FileContent(SPListItem theListItem, TalberenWebServiceData theData, int pintRepeatingSectionIndex)
        {
            trace_logger.Entering();
            logger.Info("Going to process the constructor with repeating section counter ={0}" + pintRepeatingSectionIndex);
            XFormData lobjXFormData = new XFormData();
            contents = new Hashtable();
            names = new Hashtable();

            string lstrAttachmentXml = SVCoreUtility.GetValidatedAttachmentXML(theListItem);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AttachmentXml: {0}", lstrAttachmentXml);
            }

            if (String.IsNullOrEmpty(lstrAttachmentXml) == false)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(lstrAttachmentXml);


                foreach (TalberenMappingData lobjInputMappingItem in theData.InputMappingItems)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Input: {0}", lobjInputMappingItem.FormField);
                    }

                    XmlNodeList attachmentNodes = xmlDoc.SelectNodes("//Attachment");

                    foreach (XmlNode getAttachmentNode in attachmentNodes)
                    {
                        string mstrBinding = getAttachmentNode.Attributes["Binding"].Value;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Binding: {0}", mstrBinding);
                        }

                        // Uses the same match as the first constructor, plus an Index attribute
                        // ending in "_" and the section index. With index 2, Index "Items_2"
                        // matches but "Items_12" does not. Nodes without an Index attribute are
                        // skipped.
                        if (mstrBinding.EndsWith(":" + lobjInputMappingItem.FormField)
                            && !this.ContainsKey(lobjInputMappingItem.FormField)
                            && getAttachmentNode.Attributes["Index"] != null
                            && getAttachmentNode.Attributes["Index"].Value.EndsWith("_" + pintRepeatingSectionIndex))
                        {
                            string lstrFileName = getAttachmentNode.Attributes["Name"].Value;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Matched: {0}", lstrFileName);
                            }

                            this.contents.Add(lobjInputMappingItem.FormField, GetSharePointFile(lstrFileName, theListItem));
                            this.names.Add(lobjInputMappingItem.FormField, lstrFileName);

                            break;
                        }
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Finds the attachment named exactly theFileName (case-sensitive Equals) and downloads it
        /// with the process's default network credentials. Returns null when no name matches. A run
        /// without an exception sets blnFileAttached to true, even when null is returned. Any
        /// exception sets it to false and is rethrown, which aborts the calling constructor.
        /// </summary>
        private byte[] GetSharePointFile(string theFileName, SPListItem theListItem)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("File name: {0}", theFileName);
            }

            byte[] returner = null;

            try
            {
                foreach (string lstrAttachment in theListItem.Attachments)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Attachment: {0}", lstrAttachment);
                    }

                    if (lstrAttachment.Equals(theFileName) == true)
                    {
                        // The URL joins the item's attachment folder prefix with the file name.
                        string lstrUrl = SPUrlUtility.CombineUrl(theListItem.Attachments.UrlPrefix, lstrAttachment);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Match: {0}", lstrUrl);
                        }

                        HttpWebRequest lobjHttpWebRequest = (HttpWebRequest)WebRequest.Create(lstrUrl);
                        lobjHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                        HttpWebResponse lobjHttpWebResponse = (HttpWebResponse)lobjHttpWebRequest.GetResponse();
                        using (Stream lobjResponseStream = lobjHttpWebResponse.GetResponseStream())
                        {
                            // The body is read until the stream ends. When a Content-Length header
                            // is present, the body must be exactly that long.
                            MemoryStream lobjContent = new MemoryStream();
                            // The 8192-byte buffer is reused for each read. The MemoryStream grows
                            // as chunks arrive, so no total size has to be known in advance.
                            byte[] lobjBuffer = new byte[8192];
                            int lintLength = 0;

                            while ((lintLength = lobjResponseStream.Read(lobjBuffer, 0, lobjBuffer.Length)) > 0)
                            {
                                lobjContent.Write(lobjBuffer, 0, lintLength);
                            }

                            // ContentLength is -1 when the header is absent, and the check is then
                            // skipped.
                            if (lobjHttpWebResponse.ContentLength >= 0 && lobjContent.Length != lobjHttpWebResponse.ContentLength)
                            {
                                throw new IOException("Attachment body length does not match Content-Length.");
                            }

                            returner = lobjContent.ToArray();

                            // Stops after the first attachment whose name matches.
                            break;
                        }
                    }
                }

                blnFileAttached = true;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                blnFileAttached = false;
                throw e;
            }

            trace_logger.Exiting();

            return returner;
        }

        /// <summary>
        /// A key can be present with null content when the attachment XML named a file that the
        /// item's attachment list did not contain.
        /// </summary>
        public bool ContainsKey(string theKey)
        {
            return this.contents.ContainsKey(theKey);
        }

        /// <summary>
        /// Returns null for a key that was never added.
        /// </summary>
        public byte[] GetContent(string theKey)
        {
            return (byte[])this.contents[theKey];
        }

        public string GetFileName(string theKey)
        {
            return (string)this.names[theKey];
        }

        /// <summary>
        /// Callers may overwrite the flag; otherwise it reflects the latest download attempt.
        /// </summary>
        public bool IsFileAttached
        {
            get
            {
                return blnFileAttached;
            }
            set
            {
                blnFileAttached = value;
            }
        }
    }
}
