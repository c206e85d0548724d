/*
 * Rewrites each embedded lookup control in an InfoPath view document and gathers its settings for
 * later use. Every matching object node's param values are read into a per-control hashtable. The
 * control's data source is then resolved, either from an inline connection string or from a named
 * dataObject in the manifest. Depending on its flags, the node is replaced by a script anchor,
 * removed in favour of a generated stub function, or simply removed. Each hashtable is stored in
 * the shared lookupControls field under its binding. The field-change entries and stub functions
 * are joined into fieldChangeLookupJavascript at the end, so a call replaces both fields' earlier
 * contents.
 */
using System;
using System.Collections;
using System.Text;
using System.Resources;
using System.Web;
using System.Xml;
using System.IO;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SVCore;
using ZenteVex.SVConfig;
using ZenteVex.SVRemotable;
using ZenteVex.SharePoint.Impl;
using StructureMap;

namespace ZenteVex.Form
{
    public partial class FormProcessorInfoPathImpl : IFormProcessor
    {
        /// <summary>
        /// Changes theXmlDocument in place; theXmlPrefix qualifies unprefixed field names, and
        /// theManifest is searched for named data sources. It throws on the first control that is
        /// malformed or whose data source cannot be resolved.
        /// </summary>
        private void ProcessLookupControls(XmlDocument theXmlDocument, XmlNamespaceManager theManager, FormView theFormView, string theXmlPrefix, XmlDocument theManifest)
        {
            trace_logger.Entering();

            if ( logger.IsDebugEnabled )
            {
                logger.Debug("View Name: {0}", theFormView.Viewname);
                logger.Debug("Xml Prefix: {0}", theXmlPrefix);
            }

            // Two buffers are kept apart because they end up in different parts of the output:
            // builder holds the array literal of field-change entries, and function_writer holds
            // the stub functions for RunQueryOnly controls, appended after the array.
            StringWriter function_writer = new StringWriter();
            StringWriter builder = new StringWriter();
            builder.WriteLine("var SVFormInternalFieldChangeLookups =");
            builder.WriteLine("[");

            // Lookup controls are recognised only by this classid on an object element, at any
            // depth in the view.
            XmlNodeList anodes = theXmlDocument.SelectNodes("//object[@classid='clsid:ed8a9c11-ba06-484b-8f87-902d6d002746']", theManager);
            // A fresh table is created on every call, so controls recorded for an earlier view do
            // not carry over.
            lookupControls = new Hashtable();
            bool found_field_change = false;
            // SelectNodes yields a list that may be empty. In that case the block is still
            // entered, so the directory-depth check below can still throw even when the view has
            // no lookup controls.
            if (anodes != null)
            {
                logger.Info("Found one or more Lookup Controls.  About to process.");
                if (logger.IsDebugEnabled)
                    logger.Debug("Lookup Node Count: {0}", anodes.Count);
                // viewname is the last four segments of the view file's directory. For example,
                // C:\a\b\c\d\e has backslashes before a, b, c, d and e. Four backward searches
                // stop at the one before b, giving b\c\d\e.
                FileInfo viewFileInfo = new FileInfo(theFormView.Filename);
                string directory = viewFileInfo.Directory.ToString();
                string viewname = null;
                int pos = directory.LastIndexOf("\\");
                if (pos != -1)
                {
                    pos = directory.LastIndexOf("\\", pos - 1);
                    if (pos != -1)
                    {
                        pos = directory.LastIndexOf("\\", pos - 1);
                        if (pos != -1)
                        {
                            pos = directory.LastIndexOf("\\", pos - 1);
                            if (pos != -1)
                                viewname = directory.Substring(pos + 1);
                        }
                    }
                }

                // Fewer than four backslashes in the directory path leave viewname null, and the
                // view is rejected.
                if (viewname == null)
                    throw new Exception(rm.GetString("Form.FormDefaultImpl.ViewDirectoryFormatError"));

                // Counts only dropdown-style controls (InteractiveType 1) across this view. Each
                // such control passes its index to SVFormPopulateLookupDropdownList and then
                // increments it.
                int fieldChangeIndex = 0;
                foreach (XmlNode node in anodes)
                {
                    // A lookup must be bound to a field. A missing or empty xd:binding aborts the
                    // whole view, not just this control.
                    if (node.Attributes["xd:binding"] == null || node.Attributes["xd:binding"].Value == null || node.Attributes["xd:binding"].Value.Length == 0)
                    {
                        throw new Exception(string.Format(rm.GetString("Form.FormDefaultImpl.LookupControlFormatError"), "Zentevex.Lookup"));
                    }
                    // A missing xd:bindingProperty becomes an empty string, so it falls into the
                    // warning below rather than failing.
                    string bindingProperty = (node.Attributes["xd:bindingProperty"] == null) ? "" : node.Attributes["xd:bindingProperty"].Value;
                    string binding = node.Attributes["xd:binding"].Value;
                    if ( logger.IsDebugEnabled )
                        logger.Debug("About to process Lookup Control with binding '{0}'.", binding);

                    // Anything but "Value" is only logged as a warning; the control is still
                    // processed with its binding.
                    if (bindingProperty != "Value")
                    {
                        string warningMessage = string.Format(rm.GetString("Form.FormProcessorInfoPathImpl.BindingPropertyWarning"), binding, bindingProperty, "clsid:ed8a9c11-ba06-484b-8f87-902d6d002746");
                        logger.Warn(warningMessage);
                    }

                    // Only params whose NAME exactly matches a key in this list are copied. An
                    // absent param leaves its key out of the table, so later lookups of that key
                    // return null.
                    Hashtable hashtable = new Hashtable();
                    foreach (string key in new ArrayList() {
                    "FieldChange", "DataSourceName", "Table", "DisplayColumns", "SearchOperator", "SearchColumn", "AutoRunAtStart", "AutoRunAtEnd", "RunQueryOnly", "Interactive", "InteractiveType", 
                    "AutoWildcardStart", "AutoWildcardEnd", "MinimumSearchKeySize", "DropDownList", "RawWhere", "AutorunLockouts", "AllowMultiple", "Append", "WindowTitle", "TableTitle", "WindowWidth", "WindowHeight",
                    "Ordinal", "ImageUrl", "ClearWhenEmpty" })
                    {
                        // The key is spliced straight into the XPath, which works for these fixed
                        // names because none contains a quote.
                        XmlNode namenode = node.SelectSingleNode("param[@NAME='" + key + "']", theManager);
                        if (namenode != null)
                        {
                            string namevalue = namenode.Attributes["VALUE"].Value;
                            if (logger.IsDebugEnabled)
                                logger.Debug("Key: {0}, Value: {1}", key, namevalue);

                            if (namevalue != null)
                            {
                                // A DropDownList name without a prefix is qualified with
                                // theXmlPrefix. With prefix my and value Cities, the stored value
                                // becomes my:Cities. The element bound to my:Cities then gets a
                                // fresh SVLookupGuid attribute. A value that already contains a
                                // colon is stored as given and marks no element.
                                if (namevalue.Length > 0 && key == "DropDownList" && namevalue.IndexOf(":") == -1)
                                {
                                    namevalue = theXmlPrefix + ":" + namevalue;

                                    XmlNode foundNode = theXmlDocument.SelectSingleNode("//*[@xd:binding='" + namevalue + "']", theManager);
                                    if (foundNode != null)
                                    {
                                        XmlAttribute theAttribute = theXmlDocument.CreateAttribute("SVLookupGuid");
                                        theAttribute.Value = Guid.NewGuid().ToString();
                                        foundNode.Attributes.Append(theAttribute);
                                    }
                                }
                                // Each key appears once in the fixed list, so Add cannot meet a
                                // duplicate here.
                                hashtable.Add(key, namevalue);
                            }
                        }
                    }
                    bool runQueryOnly;
                    // A missing RunQueryOnly is stored as "0" so the table always carries the
                    // flag. Any other value, such as "-1", turns run-query-only mode on.
                    if (hashtable["RunQueryOnly"] == null)
                    {
                        hashtable["RunQueryOnly"] = "0";
                    }
                    string runQueryFunctionName = "";
                    runQueryOnly = hashtable["RunQueryOnly"] != null && (string)hashtable["RunQueryOnly"] != "0";
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Run Query Only: {0}", runQueryOnly);
                    }

                    // Doubled braces collapse to single ones, so a stored value of {{x}} becomes
                    // {x} before it is used as a name or connection string.
                    string dsn = (string)hashtable["DataSourceName"];
                    dsn = dsn.Replace("{{", "{");
                    dsn = dsn.Replace("}}", "}");
                    hashtable["DataSourceName"] = dsn;

                    // These three params hold comma-separated field references that are made into
                    // absolute XPaths. Items without a slash get the prefix if they lack a colon,
                    // then a leading //. With prefix my, the value Name,my:Id,/my:a/my:b becomes
                    // //my:Name,//my:Id,/my:a/my:b. Empty values are not stored.
                    foreach (string key in new ArrayList() { "SearchKeyField", "SetFields", "FieldChangeField" })
                    {
                        XmlNode namenode = node.SelectSingleNode("param[@NAME='" + key + "']", theManager);
                        if (namenode != null)
                        {
                            string namevalue = namenode.Attributes["VALUE"].Value;
                            if (logger.IsDebugEnabled)
                                logger.Debug("Key: {0}, Value: {1}", key, namevalue);
                            if (namevalue != null && namevalue.Length > 0)
                            {
                                string[] values = namevalue.Split(new char[] { ',' });
                                for (int i = 0; i < values.Length; ++i)
                                {
                                    namevalue = values[i];
                                    if ( namevalue.IndexOf("/") == -1 )
                                    {
                                        if ( namevalue.IndexOf(":") == -1 )
                                            namevalue = theXmlPrefix + ":" + namevalue;
                                        namevalue = "//" + namevalue;
                                    }

                                    values[i] = namevalue;
                                }
                                namevalue = string.Join(",", values);

                                hashtable.Add(key, namevalue);
                            }
                        }
                    }
                    // Stays false unless a data source is resolved below. A control left
                    // unprocessed makes the method throw after its hashtable has been stored.
                    bool processed = false;
                    if (hashtable["DataSourceName"] != null && ((string)hashtable["DataSourceName"]).Length > 0)
                    {
                        logger.Info("Got the DataSourceName.");
                        string dataSourceName = (string)hashtable["DataSourceName"];
                        if (logger.IsDebugEnabled)
                            logger.Debug("Data Source Name: {0}", dataSourceName);

                        XmlNode dataSourceNode = null;

                        XmlNamespaceManager manifestManager = FormUtility.LoadXmlNamespace(theManifest);
                        // An equals sign marks an inline connection string; otherwise the name
                        // refers to a dataObject in the manifest. For an inline string, Table is
                        // required and the query reads the whole table. For example, Table Orders
                        // gives select * from Orders.
                        if (dataSourceName.IndexOf("=") != -1)
                        {
                            logger.Info("Has =.  Assuming ODBC connection string.");
                            string tableName = (string)hashtable["Table"];
                            if (tableName == null || tableName.Length == 0)
                                throw new Exception(rm.GetString("Form.FormDefaultImpl.LookupControlMissingTableError"));
                            string connectionString = dataSourceName;
                            hashtable["ConnectionString"] = connectionString;
                            string commandText = "select * from " + tableName;
                            hashtable["CommandText"] = commandText;
                            processed = true;
                        }
                        else
                        {
                            logger.Info("Does not have =.  Assuming an InfoPath configured data source.");
                            // The manifest lookup is by exact dataObject name, using the
                            // manifest's own namespace manager rather than the view's.
                            dataSourceNode = theManifest.SelectSingleNode("//xsf:dataObject[@name='" + dataSourceName + "']", manifestManager);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Data Source Name: {0}", dataSourceName);
                            }
                            if (dataSourceNode != null)
                            {
                                logger.Info("Got the DataSource node.");
                                // Only an ADO adapter supplies a connection string and command
                                // here. SharePoint list and web service adapters are accepted
                                // later, without these values.
                                XmlNode adapterNode = dataSourceNode.SelectSingleNode("xsf:query/xsf:adoAdapter", manifestManager);
                                if (adapterNode != null)
                                {
                                    logger.Info("Got the adapter node.");
                                    if (adapterNode.Attributes["connectionString"] != null && adapterNode.Attributes["connectionString"].Value != null)
                                    {
                                        string connectionString = adapterNode.Attributes["connectionString"].Value;
                                        if (connectionString != null && connectionString.Length > 0)
                                        {
                                            logger.Info("Got the connection string.");
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Connection String: {0}", connectionString);
                                            }

                                            hashtable["ConnectionString"] = connectionString;
                                            string commandText = adapterNode.Attributes["commandText"].Value;
                                            // processed becomes true only when both the connection
                                            // string and the command text are non-empty.
                                            if (commandText != null && commandText.Length > 0)
                                            {
                                                logger.Info("Got the connection string.");
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Command Text: {0}", commandText);
                                                }
                                                hashtable["CommandText"] = commandText;

                                                // The search column's data type is looked up only
                                                // when both a SearchKeyField and a SearchColumn are
                                                // set. It is looked up with the same connection and
                                                // command text and stored as SearchFieldType.
                                                if (hashtable["SearchKeyField"] != null && ((string)hashtable["SearchKeyField"]).Length > 0 && hashtable["SearchColumn"] != null && ((string)hashtable["SearchColumn"]).Length > 0)
                                                {
                                                    logger.Info("Found a SearchKeyField and SearchColumn.");
                                                    ADODB.DataTypeEnum searchFieldType = GetSearchColumnType(connectionString, commandText, (string)hashtable["SearchColumn"]);
                                                    hashtable.Add("SearchFieldType", searchFieldType);
                                                }
                                                processed = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    logger.Info("No adapter node found.");
                                }
                            }
                        }
                        // A missing Interactive value is null, which is not "0", so a control
                        // without this param is treated as interactive.
                        if ((string)hashtable["Interactive"] != "0")
                        {
                            logger.Info("Interactive is non-zero.");
                            // Built as literal text; for binding my:City it is
                            // {my:City/@SVFormElementId}. It is only used in the anchor's href,
                            // not in the stub function.
                            string bindingXPath = "{" + binding + "/@SVFormElementId}";
                            string argumentFunctionName = "";
                            string lastArguments = "";
                            // InteractiveType 1 fills a dropdown list, named by DropDownList, with
                            // the control's index. Any other value, including a missing one, opens
                            // the popup lookup window.
                            if ((string)hashtable["InteractiveType"] == "1")
                            {
                                logger.Info("InteractiveType is 1.");
                                argumentFunctionName = "SVFormPopulateLookupDropdownList";
                                lastArguments = ", '" + (string)hashtable["DropDownList"] + "', " + fieldChangeIndex++;
                            }
                            else
                            {
                                logger.Info("InteractiveType is not 1.");
                                argumentFunctionName = "SVFormPopLookup";
                                // These flags count as true only when the param is exactly "-1"; a
                                // missing or other value means false.
                                bool allowMultiple = (string)hashtable["AllowMultiple"] == "-1";
                                bool clearWhenEmpty = (string)hashtable["ClearWhenEmpty"] == "-1";
                                bool append = (string)hashtable["Append"] == "-1";
                                string autorunLockouts = SVUtility.SafeToString((string)hashtable["AutorunLockouts"]);
                                string windowTitle = SVUtility.SafeToString((string)hashtable["WindowTitle"]);
                                // Defaults are applied when values are empty: the page title comes
                                // from resources, the width is 250 and the height is 200.
                                if (windowTitle.Length == 0)
                                    windowTitle = rm.GetString("Lookup.PageTitle");
                                string tableTitle = SVUtility.SafeToString((string)hashtable["TableTitle"]);
                                string windowWidth = SVUtility.SafeToString((string)hashtable["WindowWidth"]);
                                if (windowWidth.Length == 0)
                                    windowWidth = "250";
                                string windowHeight = SVUtility.SafeToString((string)hashtable["WindowHeight"]);
                                if (windowHeight.Length == 0)
                                    windowHeight = "200";

                                // Width and height are written unquoted, so they must be numeric
                                // script literals. A typical result is , true, false, '',
                                // 'Lookup', '', 250, 200. Titles pass through
                                // SPEncode.ScriptEncode, but the lockouts string is inserted as
                                // is.
                                lastArguments = ", " + allowMultiple.ToString().ToLower() + ", " + append.ToString().ToLower() + ", '"
                                     + autorunLockouts + "', '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(windowTitle) + "', '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(tableTitle) + "', "
                                    + windowWidth + ", " + windowHeight;

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Allow Multiple: {0}", allowMultiple);
                                    logger.Debug("Clear When Empty: {0}", clearWhenEmpty);
                                    logger.Debug("Append: {0}", append);
                                    logger.Debug("Autorun Lockouts: {0}", autorunLockouts);
                                    logger.Debug("Window Title: {0}", windowTitle);
                                    logger.Debug("Window Width: {0}", windowWidth);
                                    logger.Debug("Window Height: {0}", windowHeight);
                                    logger.Debug("Last Arguments: {0}", lastArguments);
                                }
                            }
                            // SearchKeyField is the //-prefixed list built earlier, or empty if it
                            // was not set.
                            string searchKeyField = SVUtility.SafeToString(hashtable["SearchKeyField"]);
                            string minimumSearchKeySize = SVUtility.SafeToString(hashtable["MinimumSearchKeySize"]);
                            // An empty minimum size becomes 0, because it is inserted unquoted
                            // into the call.
                            if (minimumSearchKeySize.Length == 0)
                                minimumSearchKeySize = "0";
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Search Key Field: {0}", searchKeyField);
                                logger.Debug("Minimum Search Key Size: {0}", minimumSearchKeySize);
                            }

                            // In normal mode, the object node is replaced by a clickable anchor
                            // that calls the lookup directly. In run-query-only mode, it is
                            // replaced by a named stub function and the node is just removed.
                            if (!runQueryOnly)
                            {
                                // The arguments run in this order: binding, the four-segment view
                                // directory, search key fields, the view's Viewname, the
                                // element-id expression, the minimum key size, then the
                                // mode-specific arguments.
                                string theJavascript = argumentFunctionName + "('" + SVUtility.ScriptEncode(binding) + "', '" + SVUtility.ScriptEncode(viewname) + "', '" + SVUtility.ScriptEncode(searchKeyField) + "', '" + SVUtility.ScriptEncode(theFormView.Viewname) + "', '" + bindingXPath + "', " + minimumSearchKeySize + lastArguments + ")";
                                logger.Info("About to create the 'a' element.");
                                // The anchor and its attributes are created by theXmlDocument so
                                // they can be inserted into that same document. Each is created
                                // without a namespace.
                                XmlElement anchorElement = theXmlDocument.CreateElement("a");
                                logger.Info("Created the 'a' element.");
                                logger.Info("About to create the 'SVType' attribute.");
                                // SVType identifies the anchor as a lookup trigger on the client
                                // side.
                                XmlAttribute anchorType = theXmlDocument.CreateAttribute("SVType");
                                logger.Info("Created the 'SVType' attribute.");
                                anchorType.Value = "SVLookup";
                                logger.Info("About to append the attribute.");
                                anchorElement.Attributes.Append(anchorType);
                                logger.Info("Appended the attribute.");
                                logger.Info("About to create the 'href' attribute.");
                                XmlAttribute anchorHref = theXmlDocument.CreateAttribute("href");
                                logger.Info("Created the 'href' attribute.");
                                logger.Info("About to set the href value.");
                                // The whole generated call runs as a javascript: URL when the
                                // anchor is followed.
                                anchorHref.Value = "javascript:" + theJavascript + ";";
                                logger.Info("Set the href value.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("href value: {0}", anchorHref.Value);
                                }
                                logger.Info("About to append the attribute.");
                                anchorElement.Attributes.Append(anchorHref);
                                logger.Info("Appended the attribute.");

                                logger.Info("About to create the 'id' attribute.");
                                XmlAttribute anchorId = theXmlDocument.CreateAttribute("id");
                                logger.Info("Created the 'id' attribute.");
                                logger.Info("About to set the id value.");
                                // A new GUID gives each anchor a unique id, different on every
                                // processing run.
                                anchorId.Value = Guid.NewGuid().ToString();
                                logger.Info("Set the id value.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("id value: {0}", anchorId.Value);
                                }
                                logger.Info("About to append the attribute.");
                                anchorElement.Attributes.Append(anchorId);
                                logger.Info("Appended the attribute.");

                                logger.Info("About to create the 'onmousedown' attribute.");
                                XmlAttribute anchorOnMouseDown = theXmlDocument.CreateAttribute("onmousedown");
                                logger.Info("Created the 'onmousedown' attribute.");
                                logger.Info("About to set the attribute.");
                                // These handlers are attached as attribute strings; the functions
                                // they name must exist in the page's script.
                                anchorOnMouseDown.Value = "javascript:SVFormInternalOnMouseDown(this)";
                                logger.Info("Set the attribute.");
                                logger.Info("About to append the attribute.");
                                anchorElement.Attributes.Append(anchorOnMouseDown);
                                logger.Info("Appended the attribute.");

                                logger.Info("About to create the 'onfocus' attribute.");
                                XmlAttribute anchorOnFocus = theXmlDocument.CreateAttribute("onfocus");
                                logger.Info("Created the 'onfocus' attribute.");
                                logger.Info("About to set the attribute.");
                                anchorOnFocus.Value = "javascript:SVFormInternalOnSetFocus(this)";
                                logger.Info("Set the attribute.");
                                logger.Info("About to append the attribute.");
                                anchorElement.Attributes.Append(anchorOnFocus);
                                logger.Info("Appended the attribute.");

                                logger.Info("About to create the 'img' element.");
                                XmlElement imageElement = theXmlDocument.CreateElement("img");
                                logger.Info("Created the 'img' element.");

                                logger.Info("About to create the 'src' attribute.");
                                XmlAttribute imageSrcAttribute = theXmlDocument.CreateAttribute("src");
                                logger.Info("Created the 'src' attribute.");
                                logger.Info("About to set the 'src' attribute value.");
                                // A non-empty ImageUrl param replaces the default lookup icon
                                // under /_layouts/images.
                                if ( hashtable["ImageUrl"] != null && ((string)hashtable["ImageUrl"]).Length > 0 )
                                {
                                    logger.Info("Using the specific image.");
                                    imageSrcAttribute.Value = (string)hashtable["ImageUrl"];
                                }
                                else
                                {
                                    logger.Info("Using the default image.");
                                    imageSrcAttribute.Value = "/_layouts/images/zentevex_lookup.png";
                                }
                                logger.Info("Set the 'src' attribute value.");
                                logger.Info("About to append the 'src' attribute.");
                                imageElement.Attributes.Append(imageSrcAttribute);
                                logger.Info("Appended the 'src' attribute.");

                                logger.Info("About to create the 'border' attribute.");
                                XmlAttribute imageBorderAttribute = theXmlDocument.CreateAttribute("border");
                                logger.Info("Created the 'border' attribute.");
                                logger.Info("About to set the 'border' attribute value.");
                                imageBorderAttribute.Value = "0";
                                logger.Info("Set the 'border' attribute value.");
                                logger.Info("About to append the 'border' attribute.");
                                imageElement.Attributes.Append(imageBorderAttribute);
                                logger.Info("Appended the 'border' attribute.");

                                logger.Info("About to make the final HTML changes.");
                                anchorElement.AppendChild(imageElement);
                                // The anchor takes the object node's place in its parent. After
                                // this the node is detached, and only binding and the hashtable
                                // are used from here on.
                                node.ParentNode.ReplaceChild(anchorElement, node);
                                logger.Info("Made the final HTML changes.");
                            }
                            else
                            {
                                // Same call as the anchor uses, except that the element id comes
                                // from the stub's local formElementId variable and not from the
                                // bound expression.
                                string theJavascript = argumentFunctionName + "('" + SVUtility.ScriptEncode(binding) + "', '" + SVUtility.ScriptEncode(viewname) + "', '" + SVUtility.ScriptEncode(searchKeyField) + "', '" + SVUtility.ScriptEncode(theFormView.Viewname) + "', formElementId, " + minimumSearchKeySize + lastArguments + ")";
                                // The GUID is formatted as 32 hex digits without hyphens. Behind
                                // the letter prefix, this yields a valid, unique function name.
                                runQueryFunctionName = "SVFormInternalStub" + Guid.NewGuid().ToString("N");
                                function_writer.Write("function ");
                                function_writer.Write(runQueryFunctionName);
                                // The stub receives an XPath at run time. It finds that node in
                                // the form's XML document, reads its SVFormElementId, and then
                                // makes the lookup call with it.
                                function_writer.Write("(xpath) { var theFormId = SVFormInternalGetFormId(); var theXmlDocument = SVFormInternalGetXmlNode(theFormId); var theNode = theXmlDocument.selectSingleNode(xpath); var formElementId = theNode.getAttribute('SVFormElementId'); ");
                                function_writer.Write(theJavascript);
                                function_writer.WriteLine("; }");
                                // With no anchor to show, the object element is dropped from the
                                // view.
                                node.ParentNode.RemoveChild(node);
                            }
                        }
                        else
                        {
                            logger.Info("Interactive zero.");
                            // Interactive "0" means no visible trigger. The settings are still
                            // stored below for server-side use.
                            node.ParentNode.RemoveChild(node);
                        }
                        logger.Info("About to add the hashtable.");
                        // The indexer overwrites, so if two controls share a binding, the later
                        // one's settings replace the earlier one's.
                        lookupControls[binding] = hashtable;
                        logger.Info("Added the hashtable.");
                        if (!processed)
                        {
                            logger.Info("Was not processed.");
                            // An unresolved control is still accepted when its manifest dataObject
                            // uses a SharePoint list adapter (read-only or read-write) or a web
                            // service adapter. Its settings are kept without ConnectionString or
                            // CommandText.
                            if (dataSourceNode != null)
                            {
                                if (dataSourceNode.SelectSingleNode("xsf:query/xsf:sharepointListAdapter", manifestManager) != null || dataSourceNode.SelectSingleNode("xsf:query/xsf:sharepointListAdapterRW", manifestManager) != null || dataSourceNode.SelectSingleNode("xsf:query/xsf:webServiceAdapter", manifestManager) != null)
                                {
                                    processed = true;
                                }
                            }
                        }
                    }
                    // Also reached when DataSourceName was empty, since the whole resolution block
                    // above was skipped. The message names the field by the text after the
                    // binding's last colon. For example, my:City gives City, and a binding without
                    // a colon is used whole.
                    if (!processed)
                    {
                        string errorMessage = string.Empty;
                        string fieldName = binding.Substring(binding.LastIndexOf(":") + 1);
                        string dataSourceName = ((string)hashtable["DataSourceName"]).Trim();
                        // Two different resource messages are used: one for an empty data source
                        // name, and one that includes the unresolved name.
                        if (string.IsNullOrEmpty(dataSourceName))
                        {
                            errorMessage = string.Format(rm.GetString("Form.FormDefaultImpl.LookupControlEmptyError"), theFormView.Caption, fieldName );
                        }
                        else
                        {
                            errorMessage = string.Format(rm.GetString("Form.FormDefaultImpl.LookupControlError"), dataSourceName, theFormView.Caption, fieldName);
                        }
                        logger.Error("About to throw the exception: {0}", errorMessage);
                        throw new Exception(errorMessage);
                    }
                    // A missing FieldChange is null and counts as enabled. An entry is only
                    // written if FieldChangeField is also non-empty.
                    if ((string)hashtable["FieldChange"] != "0")
                    {
                        logger.Info("FieldChange is non-zero.");
                        string fieldChangeXPath = (string)hashtable["FieldChangeField"];
                        if (fieldChangeXPath != null && fieldChangeXPath.Length > 0)
                        {
                            logger.Info("Field change field is non-null.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Field Change Field: {0}", fieldChangeXPath);
                            }
                            // A separating comma is written before every entry except the first,
                            // so the array has no trailing comma.
                            if (found_field_change) builder.WriteLine(",");
                            // The // added earlier is removed so the entry holds a relative path,
                            // for example //my:City becomes my:City. Only the leading one is
                            // removed, so for a list //my:A,//my:B becomes my:A,//my:B.
                            if (fieldChangeXPath.StartsWith("//"))
                                fieldChangeXPath = fieldChangeXPath.Substring(2);
                            string searchKeyXPath = SVUtility.SafeToString(hashtable["SearchKeyField"]);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Search Key Field: {0}", searchKeyXPath);
                            }
                            if (searchKeyXPath.StartsWith("//"))
                                searchKeyXPath = searchKeyXPath.Substring(2);
                            // An entry reads like { path: 'my:City', searchKeyField: 'my:Zip',
                            // lookupXPath: 'my:Lookup' }. Values are written between single quotes
                            // without escaping.
                            builder.Write("\t{ path: '");
                            builder.Write(fieldChangeXPath);
                            builder.Write("', searchKeyField: '");
                            builder.Write(searchKeyXPath);
                            builder.Write("', lookupXPath: '");
                            builder.Write(binding);
                            builder.Write("'");
                            // runQueryFunctionName is set only in the stub branch. A
                            // run-query-only control with Interactive "0" therefore gets runQuery:
                            // ''.
                            if (runQueryOnly)
                                builder.Write(", runQuery: '" + runQueryFunctionName + "'");
                            builder.Write(" }");
                            found_field_change = true;
                        }
                    }
                }
            }
            // With no entries the result is an empty array literal whose brackets are separated by
            // a blank line.
            builder.WriteLine("");
            builder.WriteLine("];");
            builder.Close();
            function_writer.Close();

            // The array declaration comes first, then two newlines, then any stub functions. Both
            // are joined into the one field that carries the generated script.
            fieldChangeLookupJavascript = builder.ToString() + "\n\n" + function_writer.ToString();

            trace_logger.Exiting();
        }
    }
}
