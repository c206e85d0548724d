/*
 * Copies each repeating row of the form XML stored in a source list item into a SharePoint list,
 * one list item per row. OnWorkFlowEvent runs under elevated privileges and opens the source item.
 * It then reads its workflow arguments: the target site and list, an optional key column for
 * matching existing items, a column map (or one inferred from the rows' leaf elements), merge
 * fields read once from the whole document, and an attachment flag. For each row it finds or
 * creates a target item, copies bound attachments, writes mapped and merged values with user and
 * date conversion, and saves the item. The private helpers trim the names and paths used in
 * argument parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using System.Collections;
using System.Xml;
using ZenteVex.PluginHelper;
using System.Reflection;
using System.Resources;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint.WebControls;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using System.Web;
using System.Web.Services;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Workflow plugin action. Context fields such as hostName, relativeURL, listName, itemId and
    /// arguments, and helpers such as ProcessArgumentSubstitutions and LoadXmlNamespace, are not
    /// declared in this class and come from PluginCommon.
    /// </summary>
    public class ExportRepeatingGroup : PluginCommon, IWFPluginAction
    {
        public ExportRepeatingGroup() { }

        /// <summary>
        /// Performs the whole export and returns true once every row is saved. Any failure is
        /// raised as an exception rather than returned as false, and rows saved before the failure
        /// stay saved.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);

                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }

            // Assigned inside the elevated delegate below.
            SPSite site = null;
            SPWeb web = null;
            SPList list = null;
            SPListItem item = null;
            SPFieldCollection fields = null;

            // Everything below runs inside this delegate, so the list reads, user lookups and all
            // writes use the elevated identity. The source site pair is disposed when its using
            // block ends.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair sitewebpair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    site = sitewebpair.Site;
                    web = sitewebpair.Web;

                    logger.Info("About to get the list.");
                    // The source list is found by its title (listName), not by listId; the item is
                    // then fetched by its numeric id.
                    list = web.Lists[listName];
                    logger.Info("About to get the list item.");
                    item = list.GetItemById(itemId);
                    logger.Info("About to get the fields.");
                    fields = list.Fields;
                    logger.Info("About to get the FormXml.");
                    // The raw form XML of the source item supplies the repeating rows, the merge
                    // values and the input for argument substitutions.
                    string strExportXml = item["FormXml"].ToString();
                    if (logger.IsDebugEnabled)
                        logger.Debug("FormXml: {0}", strExportXml);
                    // Loaded only when attachment export is switched on; otherwise it stays empty
                    // and is never queried.
                    XmlDocument xmlDocAttachments = new XmlDocument();
                    // Lets the source web accept updates outside a validated form post; the export
                    // web gets the same setting further down.
                    web.AllowUnsafeUpdates = true;
                    if (logger.IsDebugEnabled)
                        logger.Debug("Arguments: {0}", arguments);
                    // The arguments are parsed once, and each setting below is then looked up
                    // under one or more spellings.
                    WFParms wfParms = new WFParms();
                    wfParms.parse(arguments, true);
                    object[] keys = wfParms.getKeys();

                    // Holds the target site pair only when the export goes to another web, so the
                    // finally block disposes exactly that pair and never the source one.
                    SiteWebPair sitewebpair2 = null;
                    try
                    {
                        SPWeb spWebExportList = null;
                        SPList exportList = null;

                        // The site argument is tried as 'site', then 'Site', then 'ExportSite'.
                        // Only null counts as missing, so an empty value is accepted and selects
                        // the source web below.
                        string strSite = wfParms.getParm("site");
                        if (strSite == null)
                        {
                            strSite = wfParms.getParm("Site");
                            if (strSite == null)
                            {
                                strSite = wfParms.getParm("ExportSite");
                                if (strSite == null)
                                {
                                    throw new Exception(rm.GetString("Plugin.ExportRepeatingGroup.MissingExportSite"));
                                }
                            }
                        }
                        strSite = strSite.Trim();

                        // Placeholders in the value are resolved against the form XML before use;
                        // the list name and key column get the same treatment.
                        strSite = ProcessArgumentSubstitutions(strSite, strExportXml);

                        // An empty value or '.' exports into the source web itself. The length
                        // test runs first, so the Substring below never sees an empty string.
                        if (strSite.Length == 0 || strSite == ".")
                        {
                            spWebExportList = web;
                        }
                        else
                        {
                            // A server-relative path such as '/sites/hr' becomes hostName +
                            // '/sites/hr'; any other value is passed on unchanged as a URL.
                            if (strSite.Substring(0, 1) == "/")
                                strSite = hostName + strSite;
                            sitewebpair2 = SVCoreUtility.GetSiteWebPair(strSite);
                            SPSite site2 = sitewebpair2.Site;
                            spWebExportList = sitewebpair2.Web;
                        }
                        if (logger.IsDebugEnabled)
                            logger.Debug("Export Site: {0}", spWebExportList.Url);

                        // Set before any item writes on the target web.
                        spWebExportList.AllowUnsafeUpdates = true;

                        // The list argument is tried as 'list', then 'List', then 'ExportList'.
                        // Here an empty value counts as missing, unlike the site argument.
                        string strList = wfParms.getParm("list");
                        if (strList == null || strList.Length == 0)
                        {
                            strList = wfParms.getParm("List");
                            if (strList == null || strList.Length == 0)
                            {
                                strList = wfParms.getParm("ExportList");
                                if (strList == null || strList.Length == 0)
                                {
                                    throw new Exception(rm.GetString("Plugin.ExportRepeatingGroup.MissingExportList"));
                                }
                            }
                        }
                        strList = ProcessArgumentSubstitutions(strList, strExportXml);
                        // A lookup failure is rethrown with the list name and web URL, and the
                        // original exception is kept as the inner exception.
                        try
                        {
                            exportList = spWebExportList.Lists[strList];
                        }
                        catch (Exception xx)
                        {
                            throw new Exception(string.Format(rm.GetString("Plugin.ExportRepeatingGroup.ListDoesNotExist"), strList, spWebExportList.Url), xx);
                        }

                        if (logger.IsDebugEnabled)
                            logger.Debug("Export List: {0}", exportList.Title);

                        // Optional target field used to find an existing item for each row; only
                        // the lower-case spelling is read. When it is absent, every row creates a
                        // new item.
                        string strKeyColumn = wfParms.getParm("keycolumn");
                        if (strKeyColumn != null && strKeyColumn.Length > 0)
                        {
                            strKeyColumn = ProcessArgumentSubstitutions(strKeyColumn, strExportXml);
                        }

                        if (logger.IsDebugEnabled)
                            logger.Debug("Key Column: {0}", strKeyColumn);

                        // Only '1' or 'true' (in any letter case) turns attachment copying on. Any
                        // other value, or no value, leaves it off, and the attachment XML is then
                        // never read.
                        string strType = wfParms.getParm("exportattachments");
                        bool _exportAttachmnets = false;
                        if (strType != null)
                        {
                            if (strType.Equals("1") || strType.ToLower().Equals("true"))
                            {
                                _exportAttachmnets = true;

                                logger.Info("About to get the AttachmentXml.");
                                string strXmlDocAttachments = SVCoreUtility.GetValidatedAttachmentXML(item);
                                if (logger.IsDebugEnabled)
                                    logger.Debug("AttachmentXml: {0}", strXmlDocAttachments);
                                xmlDocAttachments.LoadXml(strXmlDocAttachments);
                            }
                        }

                        // Required XPath, given as 'repeatingelement' or 'RepeatingElement'. It is
                        // evaluated against the whole form document, and each node it matches
                        // becomes one target item.
                        string strRepeatingElement = wfParms.getParm("repeatingelement");
                        if (strRepeatingElement == null || strRepeatingElement.Length == 0)
                        {
                            strRepeatingElement = wfParms.getParm("RepeatingElement");
                            if (strRepeatingElement == null || strRepeatingElement.Length == 0)
                            {
                                throw new Exception(rm.GetString("Plugin.ExportRepeatingGroup.MissingRepeatingElement"));
                            }
                        }
                        // Every square bracket is removed before the XPath is used.
                        strRepeatingElement = stripEscape(strRepeatingElement);
                        if (logger.IsDebugEnabled)
                            logger.Debug("Repeating Element: {0}", strRepeatingElement);

                        // Merge fields are values read once from the whole document and written
                        // onto the item of every row.
                        string strMerge = wfParms.getParm("merge");
                        if (strMerge == null)
                        {
                            strMerge = wfParms.getParm("Merge");
                        }
                        if (logger.IsDebugEnabled)
                            logger.Debug("Merge: {0}", strMerge);

                        string[] mergefields = new string[] { };
                        char[] parmDelimiter = { ',' };
                        Hashtable mergeHash = new Hashtable();
                        if (strMerge != null)
                        {
                            logger.Info("Merge fields is non-null.");
                            strMerge = stripEscape(strMerge);
                            mergefields = strMerge.Split(parmDelimiter);

                            // The '=' test covers the whole string, so a single '=' anywhere makes
                            // every entry be read as field=xpath. With no '=', each entry is an
                            // XPath and its field is the part after the last colon.
                            int found = strMerge.IndexOf("=");
                            for (int indx = 0; indx < mergefields.Length; indx++)
                            {
                                // Example: with no '=', the entry 'my:Title' gives key 'Title' and
                                // XPath 'my:Title'. With '=', the entry 'Title=/my:root/my:title'
                                // gives key 'Title' and XPath '/my:root/my:title'.
                                if (found < 0)
                                {
                                    if (!mergeHash.Contains(mergefields[indx].Trim()))
                                    {
                                        mergeHash.Add(getFieldName(mergefields[indx].Trim()), mergefields[indx].Trim());
                                    }
                                }
                                else
                                {
                                    char[] char1 = { '=' };
                                    string[] mergePair = mergefields[indx].Split(char1);
                                    // For pair entries, a field name that appears again keeps its
                                    // first XPath.
                                    if (!mergeHash.Contains(mergePair[0].Trim()))
                                    {
                                        mergeHash.Add(mergePair[0].Trim(), mergePair[1].Trim());
                                    }
                                }
                            }
                        }

                        // The column map is read as 'columnmap' or 'ColumnMap'. When it is missing
                        // or empty, the map is inferred from the rows instead.
                        string strColumnMap = wfParms.getParm("columnmap");
                        if (strColumnMap == null)
                        {
                            strColumnMap = wfParms.getParm("ColumnMap");
                        }
                        if (logger.IsDebugEnabled)
                            logger.Debug("Column map: {0}", strColumnMap);

                        string[] columnmaps = new string[] { };
                        XmlDocument xmlDocExport = new XmlDocument();
                        // The form XML is parsed here. The namespace manager built from it by
                        // LoadXmlNamespace resolves the prefixes in every later XPath.
                        xmlDocExport.LoadXml(strExportXml);
                        XmlNamespaceManager nsmgr = LoadXmlNamespace(xmlDocExport);
                        // Rows are selected once, and every later loop walks this same node list.
                        XmlNodeList nodesRepeatingElement = xmlDocExport.SelectNodes(strRepeatingElement, nsmgr);
                        // Maps a target list field name to the name of the row element that holds
                        // its value, searched relative to each row.
                        Hashtable columnHash = new Hashtable();
                        if (strColumnMap != null && strColumnMap.Length > 0)
                        {
                            logger.Info("Column map is non-null.  About to process.");

                            columnmaps = strColumnMap.Split(parmDelimiter);

                            for (int indx = 0; indx < columnmaps.Length; indx++)
                            {
                                char[] char1 = { '=' };
                                string[] columnPair = columnmaps[indx].Split(char1);
                                // Each entry must be exactly one field=xpath pair; an entry with
                                // no '=' or with two '=' stops the export with an error.
                                if (columnPair.Length != 2)
                                {
                                    string msg = String.Format(rm.GetString("Plugin.ExportRepeatingGroup.InvalidColumnList"), columnmaps[indx]);
                                    throw new Exception(msg);
                                }
                                string sourceColumn = stripEscape(columnPair[0].Trim());
                                // Only the last path step is kept, so
                                // 'Title=/my:root/my:rows/my:row/my:title' maps field 'Title' to
                                // 'my:title', which is then searched within each row. The first
                                // entry for a field wins.
                                string destColumn = getRelativeXpath(stripEscape(columnPair[1].Trim()));
                                if (!columnHash.Contains(sourceColumn))
                                {
                                    columnHash.Add(sourceColumn, destColumn);
                                }
                            }
                            logger.Info("Processed the column maps.");
                        }
                        else
                        {
                            logger.Info("Column map in null.  About to process based on field values.");
                            // Inference scans every row, so a leaf element that appears only in
                            // later rows is still mapped.
                            foreach (XmlNode nodeRepeatingElement in nodesRepeatingElement)
                            {
                                foreach (XmlNode child in nodeRepeatingElement.ChildNodes)
                                {
                                    // Keeps elements with at most one child node:
                                    // <my:Amount>5</my:Amount> has one text child and maps field
                                    // 'Amount' to 'my:Amount'. Elements with two or more children
                                    // are skipped.
                                    if (child.ChildNodes.Count == 0 ||
                                        child.ChildNodes.Count == 1)
                                    {
                                        string columnName = child.Name.Trim();
                                        string fieldName = getFieldName(columnName).Trim();
                                        // A field name met again in a later row keeps its first
                                        // element name.
                                        if (!columnHash.Contains(fieldName))
                                        {
                                            columnHash.Add(fieldName, columnName);
                                        }
                                    }
                                }
                            }
                            logger.Info("Processed based on field values.");
                        }

                        // 1-based row number, compared with the suffix of each attachment's Index
                        // value.
                        int index1 = 0;
                        foreach (XmlNode nodeRepeatingElement in nodesRepeatingElement)
                        {
                            ++index1;

                            SPListItem newItem = null;

                            // The key lookup runs only when the key column is also in the column
                            // map. Otherwise newItem stays null and a new item is added.
                            if (strKeyColumn != null && strKeyColumn.Length > 0)
                            {
                                logger.Info("Key Column is non-null.");
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Key Column: {0}", strKeyColumn);

                                // Supplies the internal name and the type string used in the CAML
                                // query.
                                SPField field = exportList.Fields[strKeyColumn];

                                if (columnHash[strKeyColumn] != null)
                                {
                                    logger.Info("Key column is mapped.");

                                    string value = (string)columnHash[strKeyColumn];
                                    // Keeps only the last path step, so both inferred names and
                                    // column-map entries end up as a name relative to the row.
                                    int lastIndex = value.LastIndexOf("/");
                                    if (lastIndex != -1)
                                        value = value.Substring(lastIndex + 1);

                                    if (logger.IsDebugEnabled)
                                        logger.Debug("Key column XPath: {0}", value);
                                    XmlNode node = SVCoreUtility.FindNode(nodeRepeatingElement, nsmgr, value);
                                    // The row's value is XML-escaped because it is placed directly
                                    // inside the CAML text; for example 'A&B' becomes 'A&amp;B'.
                                    string fvalue = System.Security.SecurityElement.Escape(node.InnerText);
                                    // For a key field with internal name 'Code', type Text and
                                    // value 42, this builds <Where><Eq><FieldRef Name="Code"
                                    // /><Value Type="Text">42</Value></Eq></Where>.
                                    string fieldxml = @"<Where><Eq><FieldRef Name=""" +
                                                field.InternalName + @""" /><Value Type=""" +
                                                field.TypeAsString + @""">" + fvalue + @"</Value></Eq></Where>";
                                    if (logger.IsDebugEnabled)
                                        logger.Debug("CAML: {0}", fieldxml);

                                    SPQuery query = new SPQuery();
                                    query.Query = fieldxml;

                                    SPListItemCollection items = exportList.GetItems(query);

                                    // With several matches the first returned item is updated;
                                    // with none, a new item is created below.
                                    if (items.Count > 0)
                                    {
                                        newItem = items[0];
                                    }
                                }
                            }

                            if (newItem == null)
                            {
                                logger.Info("The list item was null.  About to add a new one.");
                                // The new item is stored on the server only when Update is called
                                // at the end of the row.
                                newItem = exportList.Items.Add();
                            }

                            // Attachments are added before the field values are set, and all of
                            // them are saved by the single Update at the end of the row.
                            if (_exportAttachmnets)
                            {
                                logger.Info("Begin copy attachments.");
                                foreach (XmlNode child in nodeRepeatingElement.ChildNodes)
                                {
                                    if (child.ChildNodes.Count == 0 ||
                                        child.ChildNodes.Count == 1)
                                    {
                                        string columnBinding = child.Name.Trim();
                                        // Looks up attachment entries whose Binding equals this
                                        // leaf element's name.
                                        string xpath = "/Attachments/Attachment[@Binding='" + columnBinding + "']";
                                        XmlNodeList attachementNodes = xmlDocAttachments.SelectNodes(xpath);
                                        foreach (XmlNode attachmentNode in attachementNodes)
                                        {
                                            string index = attachmentNode.Attributes["Index"].Value.ToString();
                                            string attachmentName = attachmentNode.Attributes["Name"].Value.ToString();
                                            // The whole part after the last underscore must equal
                                            // the row number, so "_13" does not match row 3.
                                            if (index.LastIndexOf('_') < 0 || index.Substring(index.LastIndexOf('_') + 1) != index1.ToString())
                                                continue;

                                            logger.Info("About to copy a file.");
                                            if (logger.IsDebugEnabled)
                                                logger.Debug("Copy file name='{0}' binding='{1}' index='{2}'.", attachmentName, columnBinding, index);
                                            // Files are read from the source item's attachment
                                            // folder and added to the target item. A name that
                                            // already exists on the target item is skipped.
                                            if (newItem.Attachments.Cast<string>().Contains(attachmentName, StringComparer.OrdinalIgnoreCase))
                                                continue;
                                            // OpenBinary loads the whole file into memory before
                                            // it is added to the target item under the same name.
                                            SPFile file = web.GetFile(item.Attachments.UrlPrefix + attachmentName);
                                            byte[] filebinary = file.OpenBinary();
                                            newItem.Attachments.Add(attachmentName, filebinary);
                                            logger.Info("Copied the file.");
                                        }
                                    }
                                }
                                logger.Info("End copy attachments.");
                            }

                            // Each mapped field is read from the current row. A missing element
                            // stops the export, so earlier rows stay saved and this row's item is
                            // not updated.
                            foreach (string columnName in columnHash.Keys)
                            {
                                string mappedValue = (string)columnHash[columnName];
                                XmlNode node = SVCoreUtility.FindNode(nodeRepeatingElement, nsmgr, mappedValue);
                                if (node == null)
                                {
                                    string msg = String.Format(rm.GetString("Plugin.ExportRepeatingGroup.XPathNotFound"), mappedValue);
                                    throw new Exception(msg);
                                }
                                string value = node.InnerText;
                                logger.Info("About to get export list field type.");
                                if (logger.IsDebugEnabled)
                                    logger.Debug("About to get the field '{0}' from the export list.", columnName);
                                // User fields are resolved with EnsureUser on the target web, so
                                // the text must name an account. Empty text leaves the field
                                // unchanged, which keeps the old value on a matched item.
                                if (exportList.Fields[columnName].Type == SPFieldType.User)
                                {
                                    logger.Info("The field type is a user.");
                                    if (value.Length > 0)
                                    {
                                        SPUser user = spWebExportList.EnsureUser(value);
                                        SPFieldUserValue temp = new SPFieldUserValue(spWebExportList, user.ID, user.LoginName);
                                        logger.Info("About to set the value.");
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Setting to the value: {0}", temp.User.Name);
                                        newItem[columnName] = temp;
                                    }
                                }
                                else if (exportList.Fields[columnName].Type == SPFieldType.DateTime)
                                {
                                    logger.Info("The field type is a date.");
                                    if (value.Length > 0)
                                    {
                                        DateTime temp = DateTime.Parse(value);
                                        logger.Info("About to set the value.");
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Setting to the value: {0}", temp);
                                        newItem[columnName] = temp;
                                    }
                                }
                                else
                                {
                                    logger.Info("The field type is NOT a date or user.");
                                    logger.Info("About to set the value.");
                                    if (logger.IsDebugEnabled)
                                        logger.Debug("Setting to the value: {0}", value);
                                    // Every other field type receives the raw text, and an empty
                                    // string is written rather than skipped.
                                    newItem[columnName] = value;
                                }
                            }

                            // Merge values are applied after the column values, so a field that
                            // appears in both ends up with the merged value. They are selected
                            // from the whole document, so every row receives the same value.
                            foreach (string column in mergeHash.Keys)
                            {
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Processing Merge Field: {0}", column);
                                string mergeField = (string)mergeHash[column];
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Mapped Merge Field: {0}", mergeField);
                                XmlNode mergeNode = xmlDocExport.SelectSingleNode(mergeField, nsmgr);
                                if (mergeNode == null)
                                {
                                    string msg = String.Format(rm.GetString("Plugin.ExportRepeatingGroup.XPathNotFound"), mergeField);
                                    throw new Exception(msg);
                                }
                                // Same conversion rules as the mapped columns: users go through
                                // EnsureUser, dates through DateTime.Parse, and empty user or date
                                // text is skipped.
                                if (exportList.Fields[column].Type == SPFieldType.User)
                                {
                                    logger.Info("The field type is a user.");
                                    if (mergeNode.InnerText.Length > 0)
                                    {
                                        SPUser temp1 = spWebExportList.EnsureUser(mergeNode.InnerText);
                                        SPFieldUserValue temp = new SPFieldUserValue(spWebExportList, temp1.ID, temp1.LoginName);
                                        logger.Info("About to set the value.");
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Setting to the value: {0}", temp.User.Name);
                                        newItem[column] = temp;
                                    }
                                }
                                else if (exportList.Fields[column].Type == SPFieldType.DateTime)
                                {
                                    if (mergeNode.InnerText.Length > 0)
                                    {
                                        logger.Info("About to set the value.");
                                        DateTime temp = DateTime.Parse(mergeNode.InnerText);
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Setting to the value: {0}", temp);
                                        newItem[column] = temp;
                                    }
                                }
                                else
                                {
                                    logger.Info("The field type is NOT a date or user.");
                                    logger.Info("About to set the value.");
                                    if (logger.IsDebugEnabled)
                                        logger.Debug("Setting to the value: {0}", mergeNode.InnerText);
                                    newItem[column] = mergeNode.InnerText;
                                }
                            }

                            logger.Info("About to update the new item.");
                            // Saves this row's item before the loop moves on to the next row.
                            newItem.Update();
                        }
                        logger.Info("About to update the export list.");
                        // Called once after all rows, including when no row matched.
                        exportList.Update();
                    }
                    finally
                    {
                        // Only the target pair opened above is disposed here; the source pair
                        // belongs to the outer using block.
                        if (sitewebpair2 != null)
                            sitewebpair2.Dispose();
                    }
                }
            });

            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// Returns the part after the last colon: 'my:Title' gives 'Title', and a name without a
        /// colon comes back unchanged.
        /// </summary>
        private string getFieldName(string inName)
        {
            string result = "";
            int found = inName.LastIndexOf(":");
            if (found == -1)
                return inName;
            result = inName.Substring(found + 1);
            return result;
        }

        /// <summary>
        /// Returns the last path step: '/my:root/my:row/my:title' gives 'my:title', and a path
        /// ending in '/' gives an empty string.
        /// </summary>
        private string getRelativeXpath(string inName)
        {
            string result = "";
            int index = inName.LastIndexOf("/");
            if (index == -1)
                return inName;
            result = inName.Substring(index + 1);
            return result;
        }

        /// <summary>
        /// Removes every '[' and ']'; for example '[Title]' becomes 'Title'.
        /// </summary>
        private string stripEscape(string inStr)
        {
            string temp = inStr.Replace("[", "");
            temp = temp.Replace("]", "");
            return temp;
        }

        /// <summary>
        /// The loggers are named after this class, with trace entries under the 'Trace.' prefix and
        /// timer entries under 'Timer.'.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The texts of the error messages thrown above come from this resource set in the
        /// executing assembly.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
    }
}
