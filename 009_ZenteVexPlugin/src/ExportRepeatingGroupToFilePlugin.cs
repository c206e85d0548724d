/*
 * Exports a repeating group from an item's form XML to a comma-separated file. OnWorkFlowEvent
 * runs elevated and reads the item's FormXml along with the filepath, repeatingelement, merge and
 * columnmap parameters. It resolves substitutions in the path and selects the repeating nodes.
 * Columns come from columnmap as name=XPath pairs reduced to their last step, or, when no
 * columnmap is given, from the simple children of the repeating nodes. Merge fields are XPaths
 * evaluated against the whole document and appended to every row. A header of quoted names is
 * followed by one quoted row per repeating node, and the text is passed to PluginUtil.WriteFile.
 * getFieldName, getRelativeXpath and stripEscape normalise names and paths.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;


namespace ZenteVex.Plugin
{
    public class ExportRepeatingGroupToFilePlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());


        /// <summary>
        /// Default constructor
        /// </summary>
        public ExportRepeatingGroupToFilePlugin()
        {
        }


        /// <summary>
        /// This method implements the event handler that is called when a workflow XXXXX event occurs
        /// It does the following 
        /// 
        /// 1. Parameters: filepath, RepeatingElement, columnmap, merge
        /// 
        /// Notes: If column map is omitted, takes the repeating sections and find xpath down 1 level.
        /// 
        /// The format of the columnmap is
        /// FieldName=FieldXPath,FieldName2=FieldXPath2
        /// 
        /// The mergefields are the field from the main section instead.
        /// FieldName,FieldName2 or FieldName=FieldXPath,FieldName2=FieldXPath2
        /// </summary>
        /// <returns>
        /// This method should return true in most cases.  Present workflow offers no meaningful way to handle exceptions thrown in events. Return value is misleading and provide a false sense of security for 2010 WF.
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
            SPSite outerSite = null;
            SPWeb outerWeb = null;
            SPList outerList = null;
            SPListItem outerListItem = null;
            SPFieldCollection outerFields = null;

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {

                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    outerSite = siteWebPair.Site;
                    outerWeb = siteWebPair.Web;

                    logger.Info("About to get the list.");
                    outerList = outerWeb.Lists[listName];
                    logger.Info("About to get the list item.");
                    outerListItem = outerList.GetItemById(itemId);
                    logger.Info("About to get the fields.");
                    outerFields = outerList.Fields;

                    logger.Info("About to get the FormXml.");
                    // ToString is called directly on the field value, so an item with no FormXml
                    // value throws NullReferenceException here.
                    string theFormXml = (outerListItem["FormXml"]).ToString();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("FormXml: {0}", theFormXml);
                    }

                    // Parse the parameters.
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Arguments: {0}", arguments);
                    }

                    WFParms wfParms = new WFParms();
                    wfParms.parse(arguments, true);
                    wfParms.getKeys();

                    // Get the file path and make any necessary substitions.
                    string thePath = wfParms.getParm("filepath");
                    // filepath is required; a null or empty value throws with the resource message
                    // before any XML is parsed.
                    if ((thePath == null) || (thePath.Length == 0))
                    {
                        throw new Exception(rm.GetString("Plugin.ExportRepeatingGroup.MissingFilePath"));
                    }

                    thePath = thePath.Trim();
                    // Substitutions are resolved against the form XML, so the output path can
                    // depend on values in the form.
                    thePath = ProcessArgumentSubstitutions(thePath, theFormXml);

                    // Hack to strip "/" in names as such character will affect document destination placement
                    thePath = ReplaceIllegalCharactersInFilePath(thePath, "_");


                    // Get the element path
                    string theRepeatingElement = wfParms.getParm("repeatingelement");
                    // The lower-case key is tried first and the mixed-case key second; only when
                    // both are null or empty does the export fail.
                    if ((theRepeatingElement == null) || (theRepeatingElement.Length == 0))
                    {
                        theRepeatingElement = wfParms.getParm("RepeatingElement");
                        if ((theRepeatingElement == null) || (theRepeatingElement.Length == 0))
                        {
                            throw new Exception(rm.GetString("Plugin.ExportRepeatingGroup.MissingRepeatingElement"));
                        }
                    }

                    // Every square bracket is removed, so for example "/a/b[1]" becomes "/a/b1"
                    // before it is used as an XPath.
                    theRepeatingElement = stripEscape(theRepeatingElement);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Repeating Element: {0}", theRepeatingElement);
                    }

                    // Check if the user wishes to merge additional fields from the document.

                    string mergeFields = wfParms.getParm("merge");
                    // The fallback to "Merge" happens only when "merge" is null, not when it is
                    // empty.
                    if (mergeFields == null)
                    {
                        mergeFields = wfParms.getParm("Merge");
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Merge: {0}", mergeFields);
                    }

                    // Get the individual merge fields
                    string[] ParsedMergeFields = new string[0];
                    char[] comma = { ',' };

                    // Input:  chauffeurName=/root/myFields/chauffeurInfo/name,chauffeurPhone=/root/myFields/chauffeurInfo/contact/telephone
                    // Output:  <chauffeurName, /root/myFields/chauffeurInfo/name>, <chauffeurPhone, /root/myFields/chauffeurInfo/contact/telephone>
                    Hashtable MergeFieldsHash = new Hashtable();

                    // When no merge parameter is given, the hash stays empty and no merge columns
                    // are written.
                    if (mergeFields != null)
                    {
                        logger.Info("Merge fields is non-null.");

                        mergeFields = stripEscape(mergeFields);

                        //Split to get individual column definition
                        ParsedMergeFields = mergeFields.Split(comma);

                        // The choice between the two forms is made once for the whole string, so a
                        // single "=" anywhere switches every entry to name=XPath parsing.
                        int mergeIndexOfEquals = mergeFields.IndexOf("=");

                        for (int iCounter = 0; iCounter < ParsedMergeFields.Length; iCounter++)
                        {
                            // A pure merge field that does not contain "=" - Use the default XPath

                            if (mergeIndexOfEquals < 0)
                            {
                                // In the pure form the key is the part after the last colon and
                                // the value is the whole trimmed entry used as the XPath; for
                                // example, "my:total" gives key "total" and XPath "my:total".
                                if (!MergeFieldsHash.Contains(ParsedMergeFields[iCounter].Trim()))
                                    MergeFieldsHash.Add(getFieldName(ParsedMergeFields[iCounter].Trim()), ParsedMergeFields[iCounter].Trim());
                            }

                                // Assume a single "=" and no "==" between name and value.
                            else
                            {
                                char[] equals = { '=' };
                                // The text before the "=" becomes the column name and the text
                                // after it becomes the XPath.
                                string[] strFieldDefinition = ParsedMergeFields[iCounter].Split(equals);

                                if (!MergeFieldsHash.Contains(strFieldDefinition[0].Trim()))
                                    MergeFieldsHash.Add(strFieldDefinition[0].Trim(), strFieldDefinition[1].Trim());
                            }

                        }
                    }

            
                    // Get the Column maps.
                    string theColumnMap = wfParms.getParm("columnmap");
                    if (theColumnMap == null)
                    {
                        theColumnMap = wfParms.getParm("ColumnMap");
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Column map: {0}", theColumnMap);
                    }

                    // Input:  chauffeurName=/root/myFields/chauffeurInfo/name,chauffeurPhone=/root/myFields/chauffeurInfo/contact/telephone

                    // Output: <chauffeurName, /root/myFields/chauffeurInfo/name>, <chauffeurPhone, /root/myFields/chauffeurInfo/contact/telephone>
                    string[] ParsedColumns = new string[0];

                    XmlDocument theFormXmlDocument = new XmlDocument();
                    theFormXmlDocument.LoadXml(theFormXml);
                    XmlNamespaceManager theNameSpaceMgr = LoadXmlNamespace(theFormXmlDocument);

                    // If the XPath matches nothing, the list is empty and the file gets only the
                    // header line.
                    XmlNodeList theRepeatingElementNodeList = theFormXmlDocument.SelectNodes(theRepeatingElement, theNameSpaceMgr);

                    // Collection used to map a Field Name ("Town") to an XPath ("/root/myFields/town")
                    NameValueCollection fieldNameToXPathMap = new NameValueCollection();

                    // Process our "Column" definitions and get the XPath for each element
                    if ((theColumnMap != null) && (theColumnMap.Length > 0))
                    {
                        logger.Info("Column map is non-null.  About to process.");

                        //Split to get individual column definition
                        ParsedColumns = theColumnMap.Split(comma);

                        for (int iCounter = 0; iCounter < ParsedColumns.Length; iCounter++)
                        {
                            //Assume a single "=" and no "==" between name and value.
                            char[] equals = { '=' };
                            string[] strFieldDefinition = ParsedColumns[iCounter].Split(equals);

                            // Each entry must contain exactly one "="; for example, "a=b=c" splits
                            // into three parts and throws an exception that names the entry.
                            if (strFieldDefinition.Length != 2)
                            {
                                string strError = string.Format(rm.GetString("Plugin.ExportRepeatingGroup.InvalidColumnList"), ParsedColumns[iCounter]);
                                throw new Exception(strError);
                            }

                            string trimFieldName = stripEscape(strFieldDefinition[0].Trim());
                            // Only the last path step is kept, so "/root/myFields/town" becomes
                            // "town" and is looked up relative to each repeating node.
                            string trimXPath = getRelativeXpath(stripEscape(strFieldDefinition[1].Trim()));

                            // When a column name repeats, the first mapping is kept and later ones
                            // are ignored.
                            if (string.IsNullOrEmpty(fieldNameToXPathMap[trimFieldName]))
                            {
                                fieldNameToXPathMap.Add(trimFieldName, trimXPath);
                            }
                        }

                        logger.Info("Processed the column maps.");
                    }
                    else
                    {
                        logger.Info("Column map in null.  About to process based on field values.");

                        // Columns are gathered from every repeating node, so a child that appears
                        // only in later rows still becomes a column, and all rows must then
                        // contain it.
                        foreach (XmlNode repeatingElement in theRepeatingElementNodeList)
                        {
                            foreach (XmlNode repeatingElementChild in repeatingElement.ChildNodes)
                            {
                                // A child qualifies when it has at most one child node, such as an
                                // empty element or one holding only text; children with nested
                                // structure are skipped.
                                if ((repeatingElementChild.ChildNodes.Count == 0) || (repeatingElementChild.ChildNodes.Count == 1))
                                {
                                    String repeatingElementChildName = repeatingElementChild.Name.Trim();
                                    // The column header uses the local part after any prefix,
                                    // while the stored path keeps the full qualified child name
                                    // used for lookup.
                                    String fieldName = getFieldName(repeatingElementChildName).Trim();

                                    if (string.IsNullOrEmpty(fieldNameToXPathMap[fieldName]))
                                    {
                                        fieldNameToXPathMap.Add(fieldName, repeatingElementChildName);
                                    }
                                }
                            }
                        }

                        logger.Info("Processed based on field values.");
                    }

                    // Now, process each of the elements within the repeating elements
                    // Read directly from xml instead of from table. If this changes should refactor.

                    StringWriter theContent = new StringWriter();
                    // A separator is written before every value except the first on a line; the
                    // header loops share this flag so merge names continue the same line.
                    bool commaRequired = false;

                    // Print the header
                    foreach (string fieldKey in fieldNameToXPathMap.Keys)
                    {
                        if (commaRequired)
                        {
                            theContent.Write(",");
                        }

                        // Embedded quotes are doubled for CSV, so a name such as 5" Pipe is
                        // written as "5"" Pipe".
                        string sanitizedColumnName = fieldKey.Replace("\"", "\"\"");
                        theContent.Write("\"");
                        theContent.Write(sanitizedColumnName);
                        theContent.Write("\"");

                        commaRequired = true;
                    }

                    // Print each merge field name
                    foreach (string mergeFieldKey in MergeFieldsHash.Keys)
                    {
                        if (commaRequired)
                        {
                            theContent.Write(",");
                        }

                        string sanitizedFieldName = mergeFieldKey.Replace("\"", "\"\"");
                        theContent.Write("\"");
                        theContent.Write(sanitizedFieldName);
                        theContent.Write("\"");
                        commaRequired = true;
                    }

                    theContent.WriteLine("");


                    foreach (XmlNode repeatingElementInstance in theRepeatingElementNodeList)
                    {
                        // The flag is reset for each row so no row begins with a separator.
                        commaRequired = false;

                        //Column Values.
                        foreach (string key in fieldNameToXPathMap.Keys)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Processing Field: {0}", key);
                            }

                            string mappedField = (string)fieldNameToXPathMap[key];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Mapped XPath: {0}", mappedField);
                            }

                            // The column path is resolved relative to this repeating node. If it
                            // is missing, the exception aborts the whole export before any file is
                            // written.
                            XmlNode theChild = SVCoreUtility.FindNode(repeatingElementInstance, theNameSpaceMgr,
                                                                   mappedField);

                            if (theChild == null)
                            {
                                string theError = string.Format(
                                    rm.GetString("Plugin.ExportRepeatingGroup.XPathNotFound"),
                                    mappedField);
                                throw new Exception(theError);
                            }


                            if (commaRequired)
                            {
                                theContent.Write(",");
                            }

                            // SafeToString is applied to the node text before its quotes are
                            // doubled.
                            string textContent = SafeToString(theChild.InnerText);
                            string sanitizedTextContent = textContent.Replace("\"", "\"\"");
                            theContent.Write("\"");
                            theContent.Write(sanitizedTextContent);
                            theContent.Write("\"");

                            commaRequired = true;
                        }


                        foreach (string mergeFieldKey in MergeFieldsHash.Keys)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Processing Merge Field: {0}", mergeFieldKey);
                            }

                            string MappedMergeField = (string)MergeFieldsHash[mergeFieldKey];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Mapped Merge Field: {0}", MappedMergeField);
                            }

                            // Merge paths are evaluated against the whole document, so every row
                            // receives the same value; a missing node aborts the export as with
                            // columns.
                            XmlNode theMergeNode = theFormXmlDocument.SelectSingleNode(MappedMergeField, theNameSpaceMgr);

                            if (theMergeNode == null)
                            {
                                string theError = string.Format(
                                    rm.GetString("Plugin.ExportRepeatingGroup.XPathNotFound"),
                                    MappedMergeField);
                                throw new Exception(theError);
                            }


                            if (commaRequired)
                            {
                                theContent.Write(",");
                            }

                            string textContent = SafeToString(theMergeNode.InnerText);
                            string sanitizedTextContent = textContent.Replace("\"", "\"\"");
                            theContent.Write("\"");
                            theContent.Write(sanitizedTextContent);
                            theContent.Write("\"");

                            commaRequired = true;
                        }

                        // Remember to terminate the line
                        theContent.WriteLine("");
                    }

                    // StringWriter.ToString still returns the text after Close, so the content is
                    // read on the next line.
                    theContent.Close();

                    PluginUtil.WriteFile(thePath, theContent.ToString());

                }
            });


            trace_logger.Exiting();

            return true;
        }

        /// <summary>
        /// Returns the text after the last colon, or the input unchanged when it has none; for
        /// example, "pfsSchema:result" gives "result" and "a:b:c" gives "c".
        /// </summary>
        private String getFieldName(String inName)
        {
            String outName = "";

            // Tests with delegation column:
            // <pfsSchema:result_x0020_row_x0020_identifier /> becomes
            // pfsSchema:result_x005F_x0020_row_x005F_x0020_identifier
            // Need to CAREFULLY separate Key and Value

            int i = inName.LastIndexOf(":");

            if (i == -1)
            {
                return inName;
            }

            outName = inName.Substring(i + 1);

            return outName;

        }

        /// <summary>
        /// Returns the text after the last slash, or the input unchanged when it has none; for
        /// example, "/root/myFields/town" gives "town", and a path ending in "/" gives an empty
        /// string.
        /// </summary>
        private String getRelativeXpath(String inName)
        {
            String outName = "";

            // Assumes Xpath starts with a /
            int i = inName.LastIndexOf("/");

            if (i == -1)
            {
                return inName;
            }

            outName = inName.Substring(i + 1);

            return outName;
        }


        //Assume no "[" "]" in column name
        private String stripEscape(String inStr)
        {
            // Removes every "[" and "]", so "[Name]" becomes "Name"; a null input throws
            // NullReferenceException.
            String theStr = inStr.Replace("[", "");

            theStr = theStr.Replace("]", "");
            return theStr;
        }

 
    }
}
