/*
 * Prepares a form copy to be carried out later. Inside an elevated block it reads the workflow
 * item's editable field values, its FormXml and its attachment XML, resolves the file, view, site,
 * list, folder, name and includeworkflowdata arguments, and writes all of them into one
 * CopyFormExecutor XML document. The field values are serialized with XmlSerializer and spliced in
 * as raw markup through a placeholder. Their titles go into a parallel Keys list in the same
 * order. The finished document goes to WFPluginUtil.InsertServiceEntry under the "copyform" kind
 * with the ZenteVex.Service.CopyFormExecutor type name, so no copying happens in this method
 * itself.
 */
using ZenteVex.Service;
using ZenteVex.SVCore;
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Web;
using ZenteVex.PluginHelper;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;


namespace ZenteVex.Plugin
{
    public class DeferredCopyFormPlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// Loggers are named after the declaring type, and the Trace. and Timer. prefixes give
        /// tracing and timing their own logger names.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            // Arguments are parsed once, outside the elevated block, and read below by the keys
            // file, view, site, list, folder, name and includeworkflowdata; an absent key gives
            // null, which each read except includeworkflowdata turns into an empty string.
            Hashtable args = ParseArguments(arguments, true);

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                // The site and web are opened from the workflow's host plus relative URL and
                // disposed when the using block ends, so every SharePoint object below must be
                // used inside it.
                using (SiteWebPair sw = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
                {
                    SPSite site = sw.Site;
                    SPWeb Web = sw.Web;

                    SPList theList = Web.Lists[this.listName];

                    SPListItem theItem = theList.GetItemById(this.itemId);

                    // process form fields
                    logger.Info("About to build field hashtable.");

                    // Only fields that are editable, not inherited from the base type and not
                    // hidden are captured, keyed by display title; Hashtable.Add throws if two
                    // such fields share a title.
                    Hashtable fieldHash = new Hashtable();
                    foreach (SPField f in theList.Fields)
                    {
                        if (!f.ReadOnlyField && !f.FromBaseType && !f.Hidden)
                        {
                            fieldHash.Add(f.Title, theItem[f.Title]);
                        }
                    }
                    logger.Info("Built field hashtable.");

                    logger.Info("About to create the arrays of keys and values.");
                    // Keys and values are taken in one pass over the same key list, so position i
                    // in Keys matches position i in Values: with keys [Amount, Status], values
                    // becomes [item["Amount"], item["Status"]].
                    ArrayList keys = new ArrayList();
                    keys.AddRange(fieldHash.Keys);
                    object[] values = new object[keys.Count];
                    int i = 0;
                    foreach (string key in keys)
                    {
                        values[i++] = fieldHash[key];
                    }
                    // XmlSerializer wraps the array in an ArrayOfAnyType root with one anyType
                    // element per value, each carrying an xsi:type attribute; the steps below keep
                    // only those inner elements so they can sit directly inside Values.
                    XmlSerializer xmlSer = new XmlSerializer(typeof(object[]));
                    TextWriter w = new StringWriter();
                    xmlSer.Serialize(w, values);
                    w.Close();
                    string valuesXml = w.ToString();
                    i = valuesXml.IndexOf("ArrayOfAnyType");
                    int i1;
                    string endValueXml;
                    if (i != -1)
                    {
                        // Everything up to and including the first '>' after the root name is
                        // dropped, which also removes the XML declaration that precedes the root.
                        i1 = valuesXml.IndexOf(">", i);
                        valuesXml = valuesXml.Substring(i1 + 1).Trim();
                        endValueXml = "</ArrayOfAnyType>";
                        // Removes the closing root tag when the serialized text ends with it after
                        // the Trim above; an empty array has a self-closing root and leaves "".
                        if (valuesXml.EndsWith(endValueXml))
                            valuesXml = valuesXml.Substring(0, valuesXml.Length - endValueXml.Length);
                    }
                    logger.Info("Created the arrays of keys and values.");


                    // get form XML
                    string formXml = theItem["FormXml"].ToString();

                    // get attachment XML
                    string attachmentXml = SVCoreUtility.GetValidatedAttachmentXML(theItem);

                    // Process list arguments

                    string fileName = args["file"] != null ? (string)args["file"] : "";
                    fileName = ProcessArgumentSubstitutions(fileName);

                    string view = args["view"] != null ? (string)args["view"] : "";

                    string destinationSite = args["site"] != null ? (string)args["site"] : "";

                    string destinationList = args["list"] != null ? (string)args["list"] : "";
                    string destinationFolder = args["folder"] != null ? (string)args["folder"] : "";
                    // Substitutions run before the leading slash is removed, so a substituted
                    // value that starts with '/' is also made relative.
                    destinationFolder = ProcessArgumentSubstitutions(destinationFolder);
                    // relative folder path based on library name
                    if (destinationFolder.StartsWith("/"))
                        destinationFolder = destinationFolder.Substring(1);

                    // When a list argument is given the folder is prefixed with it, e.g. list Docs
                    // and folder /Archive give Docs/Archive, and an empty folder gives Docs/.
                    destinationList = ProcessArgumentSubstitutions(destinationList);
                    if (destinationList != null && destinationList.Length > 0)
                        destinationFolder = destinationList + "/" + destinationFolder;

                    string name = args["name"] != null ? (string)args["name"] : "";
                    name = ProcessArgumentSubstitutions(name);
                    // The name passes through ReplaceIllegalCharacters after substitution; the
                    // file name does not.
                    name = ReplaceIllegalCharacters(name);

                    // This timestamp is captured before the XML is built and passed as the entry
                    // time to InsertServiceEntry.
                    DateTime theNow = DateTime.Now;
                    // assemble the XML

                    StringWriter strWriter = new StringWriter();

                    XmlTextWriter xtrWriter = new XmlTextWriter(strWriter);

                    xtrWriter.WriteStartDocument();
                    xtrWriter.WriteStartElement("CopyFormExecutor");
                    // The xsd and xsi prefixes are declared on this root because the spliced value
                    // elements use xsi:type attributes whose declarations were cut away with the
                    // serializer's own root.
                    xtrWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    xtrWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    xtrWriter.WriteElementString("FormXml", formXml);
                    xtrWriter.WriteElementString("AttachmentXml", attachmentXml);
                    xtrWriter.WriteElementString("FileName", fileName);
                    xtrWriter.WriteElementString("DestinationSite", destinationSite);
                    xtrWriter.WriteElementString("DestinationFolder", destinationFolder);
                    xtrWriter.WriteElementString("Name", name);
                    xtrWriter.WriteElementString("HostName", this.hostName);
                    xtrWriter.WriteElementString("RelativeUrl", this.relativeURL);
                    xtrWriter.WriteElementString("ListName", this.listName);
                    // ReferenceId packs the source list id and item id as "listId;itemId".
                    xtrWriter.WriteElementString("ReferenceId", this.listId + ";" + this.itemId);
                    xtrWriter.WriteElementString("ViewName", view);
                    xtrWriter.WriteElementString("ProcessId", this.processId.ToString());
                    xtrWriter.WriteElementString("Tag", this.internalTag.ToString());
                    xtrWriter.WriteStartElement("Keys");
                    for (int j = 0; j < keys.Count; j++)
                    {
                        // Each title becomes a string element, the same shape a serialized string
                        // array would have.
                        xtrWriter.WriteElementString("string", (string)keys[j]);
                    }
                    xtrWriter.WriteEndElement();
                    // A placeholder is written instead of the values because WriteElementString
                    // would escape their markup; the raw fragment replaces it once the writer is
                    // closed.
                    xtrWriter.WriteElementString("Values", "SVValuesReplacement");
                    string strIncWfData = (string)args["includeworkflowdata"];
                    bool blnIncWfData = false;
                    // includeworkflowdata counts as true only for yes, true or 1 in any letter
                    // case; any other text, or no argument, writes false.
                    if (strIncWfData != null && strIncWfData.Length > 0)
                    {
                        strIncWfData = strIncWfData.ToLower();
                        blnIncWfData = (strIncWfData == "yes" || strIncWfData == "true" || strIncWfData == "1");
                    }
                    xtrWriter.WriteElementString("IncludeWorkflowData", blnIncWfData.ToString().ToLower());
                    xtrWriter.WriteEndElement();
                    xtrWriter.WriteEndDocument();
                    xtrWriter.Close();

                    string theXml = strWriter.ToString();
                    // The replacement inserts the values fragment unescaped, so Values ends up
                    // holding the anyType elements themselves.
                    theXml = theXml.Replace("SVValuesReplacement", valuesXml);

                    // The entry carries the kind "copyform", the assembly and executor type names
                    // and the web URL alongside the XML.
                    WFPluginUtil.InsertServiceEntry(theNow, "copyform", theXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CopyFormExecutor", this.hostName + this.relativeURL);

                }
            });

            trace_logger.Exiting();
            return true;
        }
    }
}
