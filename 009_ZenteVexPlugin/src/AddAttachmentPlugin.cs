/*
 * Attaches one file, or every file in a SharePoint folder, to a single list item and records each
 * attachment in the item's AttachmentXml field under a given control binding. OnWorkFlowEvent
 * parses the arguments and trims the binding, then does all SharePoint work inside an
 * elevated-privilege delegate. It opens the site and web from hostName plus relativeURL and builds
 * the list of file paths. Each file is read either from SharePoint or from the local file system.
 * An Attachment element is appended to the XML, and the bytes are added as an attachment before
 * the item is saved.
 */
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using MySP = Microsoft.SharePoint;
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.IO;
using System.Xml;

namespace ZenteVex.Plugin
{
	public class AddAttachmentPlugin : PluginCommon, IWFPluginAction
	{
		/// <summary>
		/// All three loggers are named after the declaring type; the trace and timer loggers add
		/// the prefixes "Trace." and "Timer.", so their output can be switched on separately.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// Only "controlbinding" is checked here; "file" and "folder" are both optional, and
		/// OnWorkFlowEvent uses folder only when file is null or empty.
		/// </summary>
		private void ValidateArguments(Hashtable theArgumentsHashtable)
		{
			ValidateRequiredArgument(theArgumentsHashtable, "controlbinding");
		}

		/// <summary>
		/// Always returns true once the delegate completes; any failure inside it surfaces as an
		/// exception rather than a false result.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			Hashtable theArgumentsHashtable = ParseArguments(arguments, true);
			string theFile = (string)theArgumentsHashtable["file"];
			string theFolder = (string)theArgumentsHashtable["folder"];
			string theControlBinding = (string)theArgumentsHashtable["controlbinding"];
			if (logger.IsDebugEnabled)
			{
				logger.Debug("File: {0}", theFile);
				logger.Debug("Folder: {0}", theFolder);
				logger.Debug("Control Binding: {0}", theControlBinding);
			}
			// put substr() to handle older format, e.g. Control:VARCONTROL
			if (theControlBinding.Contains("/"))
			{
				// Keeps only the text after the last slash, so "a/b/VARCONTROL" becomes
				// "VARCONTROL"; a binding without a slash is left unchanged.
				theControlBinding = theControlBinding.Substring(theControlBinding.LastIndexOf("/") + 1);
			}

		    // elevate the privilege
			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				logger.Info("About to open the SPSite.");
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite site = pair.Site;
                    SPWeb web = pair.Web;
                    // This is set on the web that holds the list, because the item is written to
                    // later inside this same using block.
                    web.AllowUnsafeUpdates = true;
                    SPList list = web.Lists[new Guid(listId)];

                    byte[] theBytes = null;
                    string theName = null;

                    // Either path leads to the same per-file loop below, so a single file is
                    // handled as a one-entry list.
                    ArrayList files = new ArrayList();
                    if (theFile != null && theFile.Length > 0)
                    {
                        // we have a single file
                        files.Add(theFile);
                    }
                    else
                    {
                        // get the files from the folder
                        SPFolder theSPFolder = web.GetFolder(theFolder);
                        foreach (SPFile f in theSPFolder.Files)
                        {
                            // Folder files are stored as hostName plus the server-relative URL, so
                            // they reach the loop in the same form as a URL passed in the "file"
                            // argument.
                            string path = hostName + f.ServerRelativeUrl;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("File: {0}", path);
                            }
                            files.Add(path);
                        }
                    }

                    for (int i = 0, ilim = files.Count; i < ilim; ++i)
                    {
                        // The item is fetched again on every pass, so the AttachmentXml read below
                        // already contains the entry appended and saved in the previous pass.
                        SPListItem listItem = list.GetItemById(itemId);

                        theFile = (string)files[i];

                        // See if the file is a fully qualified URL, else assume the file is local.
                        if (theFile.ToLower().StartsWith("http"))
                        {
                            logger.Info("The file is a fully qualified URL.");
                            using (SiteWebPair pair2 = SVCoreUtility.GetSiteWebPair(theFile))
                            {
                                SPSite site2 = pair2.Site;
                                SPWeb web2 = pair2.Web;
                                logger.Info("About to get the SPFile.");
                                SPFile theSPFile = web2.GetFile(theFile);
                                logger.Info("Got the SPFile.");
                                logger.Info("About to get the contents.");
                                theBytes = theSPFile.OpenBinary();
                                logger.Info("Got the contents.");
                                theName = theSPFile.Name;
                            }
                        }
                        else
                        {
                            logger.Info("The file is a regular file.");
                            logger.Info("About to get the contents.");
                            // Any path not starting with http is read as a local file, and only
                            // its last segment, taken through FileInfo.Name, becomes the
                            // attachment name.
                            theBytes = PluginUtil.ReadFileBinary(theFile);
                            logger.Info("Got the contents.");
                            FileInfo theFI = new FileInfo(theFile);
                            theName = theFI.Name;
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("File Name: {0}", theName);
                        }
                        logger.Info("About to update the AttachmentXml");
                        string theAttachmentXML = SVCoreUtility.GetValidatedAttachmentXML(listItem);
                        XmlDocument theXmlDocument = new XmlDocument();
                        theXmlDocument.LoadXml(theAttachmentXML);
                        XmlNode attachments = theXmlDocument.SelectSingleNode("/Attachments");
                        // When the XML has no root Attachments element, no entry is appended, but
                        // the file is still attached and the item is still updated.
                        if (attachments != null)
                        {
                            XmlNodeList nl = attachments.SelectNodes("Attachment");
                            int theMaxAttachment = 0;
                            if (nl != null)
                            {
                                // Please note there is one rule concerning SharePoint Attachments XML.
                                // The XML must have the element for the control binding BEFORE any
                                // other control binding. For example, if there are two controls, and
                                // we are going to add a file to the SECOND control, the XML must have
                                // the element for the Attachment control binding even though there IS
                                // no attachment yet for the control binding.

                                // Find the attachment number of the first entry for our attachment control binding
                                foreach (XmlNode n in nl)
                                {
                                    // An Attachment element without a Binding or Index attribute
                                    // makes Attributes return null here, which throws.
                                    string theAttachmentControlBinding = n.Attributes["Binding"].Value.ToString();
                                    if (theAttachmentControlBinding.Equals(theControlBinding))
                                    {
                                        string theIndex = n.Attributes["Index"].Value.ToString();
                                        // Only the part before the first underscore is parsed, so
                                        // an Index of "3_2" gives 3, and "5" with no underscore
                                        // gives 5; a non-numeric part makes Convert.ToInt32 throw.
                                        string[] theSplitString = theIndex.Split('_');
                                        theMaxAttachment = Convert.ToInt32(theSplitString[0]);
                                        break;
                                    }

                                }
                                // The first matching entry sets the number, so with "3_2" the new
                                // index is "3_1". When no entry matches, the number stays 0 and
                                // the index is "0_1".
                                string theNextIndex = theMaxAttachment + "_1";
                                // Add index to list entry Attachments
                                XmlElement xmlattachmentnode = theXmlDocument.CreateElement("Attachment");

                                XmlAttribute attachmentnameattribute = theXmlDocument.CreateAttribute("Name");
                                attachmentnameattribute.Value = theName;
                                xmlattachmentnode.Attributes.Append(attachmentnameattribute);

                                XmlAttribute attachmentindexattribute = theXmlDocument.CreateAttribute("Index");
                                attachmentindexattribute.Value = theNextIndex;
                                xmlattachmentnode.Attributes.Append(attachmentindexattribute);

                                XmlAttribute attachmentbindingattribute = theXmlDocument.CreateAttribute("Binding");
                                attachmentbindingattribute.Value = theControlBinding;
                                xmlattachmentnode.Attributes.Append(attachmentbindingattribute);

                                XmlAttribute attachmentassignmentattribute = theXmlDocument.CreateAttribute("AssignmentId");
                                // Every attachment added by this plugin gets AssignmentId "0".
                                attachmentassignmentattribute.Value = "0";
                                xmlattachmentnode.Attributes.Append(attachmentassignmentattribute);

                                attachments.AppendChild(xmlattachmentnode);
                                // The field is rewritten from the whole modified document, so the
                                // new element is kept after any existing entries, as AppendChild
                                // placed it.
                                listItem["AttachmentXml"] = PluginUtil.GetString(theXmlDocument);
                            }
                        }
                        logger.Info("About to add the file.");
                        // The attachment is added under the same name written into the XML's Name
                        // attribute, which keeps the two in step.
                        listItem.Attachments.Add(theName, theBytes);
                        logger.Info("Added the file.");
                        logger.Info("Updated the AttachmentXml");
                        logger.Info("About to update the list item.");
                        // A single Update saves both the AttachmentXml change and the new
                        // attachment for this file before the next pass fetches the item again.
                        listItem.Update();
                        logger.Info("Updated the list item.");
                    }
                }
			});

			trace_logger.Exiting();
			return true;
		}
	}
}
