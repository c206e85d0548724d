/*
 * Copies field values from the workflow's source SharePoint list item into a list on another site,
 * through the SharePoint Lists SOAP web service, as an insert, update, delete or upsert.
 * OnWorkFlowEvent parses and validates the arguments and resolves credentials. Then, under
 * elevated privileges, it reads the source item, resolves the target list by title and, for every
 * operation but insert, turns the query argument into CAML to find target item IDs. Each target
 * becomes a Method in one Batch document built by newBatchXml, addCommand and addField, with
 * CopyFields adding the values. The batch goes out in a single UpdateListItems call, and each
 * returned ErrorCode is checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Net;
using System.Security;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using Thinktecture.Tools.Web.Services.DynamicProxy;

using ZenteVex.WorkFlow.Eval;

using ZenteVex.Plugin.SharePointLists;

using ZenteVex.PluginHelper;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    public class UpdateSharePointListViaWebServicePlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// Static loggers named after the declaring type's full name; trace_logger carries the
        /// Trace. prefix and records method entry and exit.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Exception messages are read by key from the DalsaLin resource set in this assembly, and
        /// some are formatted with the offending value.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());
        /// <summary>
        /// Cached namespace manager, created on first use by NameSpaceMgr and shared by every
        /// instance of the class.
        /// </summary>
        private static XmlNamespaceManager _nsmgr;

        #region CopyRecord Methods


        /// <summary>
        /// copies the appropriate fields from SPList A, specified by workflow plugin creator, to SPList B.
        /// Hidden, read-only and base type fields as well as ID and Title are skipped.
        /// </summary>
        /// <param name="theSourceListItem">SharePoint List Item containing the item to source information from</param>
        /// <param name="theListWebService">Proxied Lists web service of the destination site</param>
        /// <param name="thedestinationListName">Name of destination SharePoint List</param>
        /// <param name="newBatchXml">Batch XML the fields are written to</param>
        /// <param name="newCommand">Method element that receives the fields</param>
        void CopyFields(SPListItem theSourceListItem, SharePointLists.Lists theListWebService, string thedestinationListName,
            XmlDocument newBatchXml, XmlElement newCommand)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source List: {0}", theSourceListItem.ParentList.Title);
                logger.Debug("Destination List: {0}", thedestinationListName);
            }


            // The destination schema is fetched again on every call, so a batch with several
            // targets issues one GetList per target. Fields are matched by display name: the
            // source item is indexed with the destination field's DisplayName, so only columns
            // whose display names exist on both lists are copied.
            XmlNode ListInfoNode = theListWebService.GetList(thedestinationListName);
            string svValue;

            foreach (XmlElement SPFieldNode in ListInfoNode.SelectNodes("wss:Fields/wss:Field", NameSpaceMgr))
            {
                // A field is skipped when Hidden is exactly TRUE (case-sensitive), when ReadOnly
                // or FromBaseType is true in any case, or when its display name is ID or Title in
                // any case. GetAttribute returns an empty string for a missing attribute, so a
                // field lacking these attributes passes. ID and Title are written by
                // OnWorkFlowEvent instead, Title only when a title argument is given.
                if ((SPFieldNode.GetAttribute("Hidden") == null || !(SPFieldNode.GetAttribute("Hidden") == "TRUE")) &&
                    (SPFieldNode.GetAttribute("ReadOnly") == null || !(SPFieldNode.GetAttribute("ReadOnly").ToLower() == "true")) &&
                    (SPFieldNode.GetAttribute("FromBaseType") == null || !(SPFieldNode.GetAttribute("FromBaseType").ToLower() == "true")) &&
                    !(SPFieldNode.GetAttribute("DisplayName").ToLower() == "id") &&
                    !(SPFieldNode.GetAttribute("DisplayName").ToLower() == "title"))
                {
                    // Failures are handled per field: a source column that does not exist throws
                    // from the indexer, and a null value throws from ToString. Either way a
                    // warning is logged and the loop goes on, leaving that field out of the
                    // Method.
                    try
                    {
                        logger.Info("About to get the value from the source list item.");
                        if (logger.IsDebugEnabled)
                            logger.Debug("Field Display Name: {0}", SPFieldNode.GetAttribute("DisplayName"));
                        svValue = theSourceListItem[SPFieldNode.GetAttribute("DisplayName")].ToString();
                        logger.Info("Got the value from the source list item.");
                        if (logger.IsDebugEnabled)
                            logger.Debug("Retrieved value: {0}", svValue);
                        logger.Info("About to add the field to the XML.");
                        // The value is written as its ToString text; addField stores it as inner
                        // text, so markup characters are escaped rather than parsed.
                        addField(newBatchXml, newCommand, SPFieldNode.GetAttribute("DisplayName"), svValue);
                        logger.Info("Added the field to the XML.");
                    }
                    catch (Exception exception)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", exception.ToString());
                    }
                }
            }
            trace_logger.Exiting();
        }

        #endregion

        /// <summary>
        /// Checks the parsed arguments before any SharePoint work and throws with a resource
        /// message on the first problem. operation is substituted and lowercased, so Update passes
        /// as update, and it must be insert, update, delete or upsert. site and list must be
        /// present. query is required for every operation except insert.
        /// </summary>
        private void ValidateArguments(Hashtable theArgumentsHashtable)
        {
            trace_logger.Entering();

            if (theArgumentsHashtable["operation"] == null)
            {
                throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.OperationRequired"));
            }
            string theOperation = ProcessArgumentSubstitutions((string)theArgumentsHashtable["operation"]);
            theOperation = theOperation.ToLower();

            if (theOperation != "insert" && theOperation != "update" && theOperation != "delete" && theOperation != "upsert")
            {
                throw new Exception(string.Format(rm.GetString("Plugin.UpdateSharePointListPlugin.InvalidOperation"), theOperation));
            }

            if (theArgumentsHashtable["site"] == null)
            {
                throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.SiteRequired"));
            }
            if (theArgumentsHashtable["list"] == null)
            {
                throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.ListRequired"));
            }
            if (theArgumentsHashtable["onmultiple"] != null)
            {
                string onMultipleArgument = (string)theArgumentsHashtable["onmultiple"];
                // onmultiple is compared raw, before substitution and case-sensitively, so First
                // is rejected here; OnWorkFlowEvent substitutes it later.
                if (onMultipleArgument != "first" && onMultipleArgument != "all" && onMultipleArgument != "error")
                {
                    throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.OnMultipleArgumentError"));
                }
            }

            switch (theOperation)
            {
                case "update":
                case "delete":
                case "upsert":
                    if (theArgumentsHashtable["query"] == null)
                    {
                        throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.QueryArgumentError"));
                    }
                    break;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs the action; it returns true once the batch has been accepted and throws on any
        /// validation, lookup or batch error, so the only value it returns is true.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", System.AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            // Arguments are parsed once. site, list, title, operation and onmultiple go through
            // ProcessArgumentSubstitutions, while query is kept raw because its parameters are
            // filled from the source item when the CAML is built.
            Hashtable theArgumentsHashtable = ParseArguments(this.arguments);
            ValidateArguments(theArgumentsHashtable);

            string theSiteArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["site"]);
            string theListArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["list"]);

            string theTitleArgument = null;
            if (theArgumentsHashtable["title"] != null)
            {
                theTitleArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["title"]);
            }

            string theQueryArgument = (string)theArgumentsHashtable["query"];
            string theOperationArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["operation"]);
            theOperationArgument = theOperationArgument.ToLower();

            // onmultiple defaults to first, so a query matching several items touches only the
            // first returned ID unless all or error is given.
            string theOnMultipleArgument = (string)theArgumentsHashtable["onmultiple"];
            if (theOnMultipleArgument != null)
            {
                theOnMultipleArgument = ProcessArgumentSubstitutions(theOnMultipleArgument);
            }
            else
            {
                theOnMultipleArgument = "first";
            }

            // Default impersonation credentials come from the global configuration for this host
            // and site URL; the password is read through GetPValue rather than GetValue.
            SVCore.SVConfigurationContext theConfigurationContext = new ZenteVex.SVCore.SVConfigurationContext(this.hostName + this.relativeURL);
            SVCore.IGlobalConfiguration theGlobalConfiguration = SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
            string username = theGlobalConfiguration.GetValue("SharePointImpersonationUsername");
            string password = theGlobalConfiguration.GetPValue("SharePointImpersonationPassword");
            string domain = theGlobalConfiguration.GetValue("SharePointImpersonationDomain");

            // get workflow arguments
            if (theArgumentsHashtable.Contains("un"))
            {
                // Each of un, pw (or password when pw is absent) and domain overrides its default
                // when present. The value is substituted against the form XML; if it is non-empty
                // it is also looked up with GetPValue, and a non-empty lookup result replaces it.
                // Example: un=svcacct with no matching entry stays svcacct. A present argument
                // that substitutes to an empty string replaces the default with that empty value.
                username = ProcessArgumentSubstitutions((string)theArgumentsHashtable["un"], this.FormXml);
                if (username != null && username.Length > 0)
                {
                    string uTest = theGlobalConfiguration.GetPValue(username);
                    if (null != uTest && uTest.Length > 0)
                    {
                        username = uTest;
                    }
                }
            }
            if (theArgumentsHashtable.Contains("pw"))
            {
                password = ProcessArgumentSubstitutions((string)theArgumentsHashtable["pw"], this.FormXml);
                if (password != null && password.Length > 0)
                {
                    string pwTest = theGlobalConfiguration.GetPValue(password);
                    if (null != pwTest && pwTest.Length > 0)
                    {
                        password = pwTest;
                    }
                }
            }
            if (theArgumentsHashtable.Contains("pw"))
            {
                password = ProcessArgumentSubstitutions((string)theArgumentsHashtable["pw"], this.FormXml);
                if (password != null && password.Length > 0)
                {
                    string pwTest = theGlobalConfiguration.GetPValue(password);
                    if (null != pwTest && pwTest.Length > 0)
                    {
                        password = pwTest;
                    }
                }
            }
            else if (theArgumentsHashtable.Contains("password"))
            {
                password = ProcessArgumentSubstitutions((string)theArgumentsHashtable["password"], this.FormXml);
                if (password != null && password.Length > 0)
                {
                    string pwTest = theGlobalConfiguration.GetPValue(password);
                    if (null != pwTest && pwTest.Length > 0)
                    {
                        password = pwTest;
                    }
                }
            }
            if (theArgumentsHashtable.Contains("domain"))
            {
                domain = ProcessArgumentSubstitutions((string)theArgumentsHashtable["domain"], this.FormXml);
                if (domain != null && domain.Length > 0)
                {
                    string domainTest = theGlobalConfiguration.GetPValue(domain);
                    if (null != domainTest && domainTest.Length > 0)
                    {
                        domain = domainTest;
                    }
                }
            }

            // All SharePoint work runs inside one elevated delegate; the SiteWebPair is disposed
            // when the using block ends.
            SVCore.SVCoreUtility.RunWithElevatedPrivileges(delegate
                    {
                        using (SVCore.SiteWebPair theSiteWebPair = SVCore.SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
                        {
                            SPSite theSPSite = theSiteWebPair.Site;
                            SPWeb theSPWeb = theSiteWebPair.Web;
                            // The source item is read through the local object model from the
                            // workflow's list GUID and item ID. new Guid throws if listId is not
                            // GUID text, and GetItemById throws if the item no longer exists.
                            SPList theSPList = theSPWeb.Lists[new Guid(listId)];
                            SPListItem theSourceListItem = theSPList.GetItemById(itemId);

                            // The destination is reached over the Lists web service at the site
                            // argument plus /_vti_bin/Lists.asmx, authenticating with the resolved
                            // username, password and domain, so the destination can be a different
                            // site from the source.
                            SharePointLists.Lists theListWebService = new Lists();
                            theListWebService.Url = theSiteArgument + "/_vti_bin/Lists.asmx";
                            NetworkCredential myCredential = new NetworkCredential(username, password, domain);
                            theListWebService.Credentials = myCredential;
                            theListWebService.PreAuthenticate = true;

                            // The list argument is a title; FindListName turns it into the Name
                            // value the web service takes, and GetList returns the schema used
                            // both for the query fields and by CopyFields.
                            string listName = FindListName(theListArgument, theListWebService, theSiteArgument);
                            XmlNode ListInfoNode = theListWebService.GetList(listName);

                            ArrayList items = new ArrayList();
                            Evaluator eval;
                            Hashtable htSPFields;
                            StringBuilder sbFieldRefs;
                            string columnName;
                            string displayName;
                            ArrayList parms;
                            string tCAML;
                            string par;
                            int[] intArray;
                            XmlDocument newBatchXml;
                            XmlElement newCommand;
                            int i;
                            XmlNode resultsNode;
                            XmlNodeList nodeList;
                            int result;

                            switch (theOperationArgument)
                            {
                                case "insert":
                                    // just add 0 and it should be processed for insert
                                    items.Add(0);
                                    break;
                                case "upsert":
                                case "update":
                                case "delete":
                                    // For the other operations, the query argument is compiled
                                    // into CAML against a map of the destination's visible fields.
                                    eval = new Evaluator(theConfigurationContext.svDT);
                                    htSPFields = new Hashtable();
                                    sbFieldRefs = new StringBuilder();

                                    logger.Info("About to process the SPFields.");
                                    foreach (XmlElement SPFieldNode in ListInfoNode.SelectNodes("wss:Fields/wss:Field", NameSpaceMgr))
                                    {
                                        // htSPFields maps each non-hidden field's display name to
                                        // an EvalSPField holding its CLR type and internal name,
                                        // so GenerateCAML can resolve names used in the query. A
                                        // Computed field gets its internal name appended: for
                                        // example, display name Edit with Name Edit becomes Edit
                                        // (Edit). sbFieldRefs collects the same internal names as
                                        // ViewFields.
                                        columnName = SPFieldNode.GetAttribute("Name");
                                        displayName = SPFieldNode.GetAttribute("DisplayName");
                                        if ("Computed" == SPFieldNode.GetAttribute("Type"))
                                        {
                                            displayName += " (" + columnName + ")";
                                        }
                                        // skip hidden fields
                                        if (!(SPFieldNode.GetAttribute("Hidden") == "TRUE"))
                                        {
                                            GetTypeFromFieldType(SPFieldNode.GetAttribute("Type"));
                                            sbFieldRefs.AppendFormat("<FieldRef Name=\"{0}\"/>", columnName);
                                            // A later field with the same display name overwrites
                                            // the earlier entry in the map.
                                            htSPFields[displayName] = new EvalSPField(GetTypeFromFieldType(SPFieldNode.GetAttribute("Type")), columnName);
                                        }
                                    }
                                    logger.Info("Processed the SPFields.");

                                    logger.Info("About to create the CAML.");
                                    // Each query parameter has its @ removed, and that token is
                                    // replaced in the CAML text with the source item's value,
                                    // escaped for XML by SecurityElement.Escape; the same token
                                    // without brackets names the source field. Example: parameter
                                    // @[Status] gives token [Status] and reads field Status, so a
                                    // value of A&B goes in as A&amp;B. A missing field or a null
                                    // value throws and ends the action.
                                    parms = eval.GetParameters(theQueryArgument);
                                    tCAML = eval.GenerateCAML(theQueryArgument, htSPFields);
                                    foreach (string parameter in parms)
                                    {
                                        par = parameter.Replace("@", "");
                                        tCAML = tCAML.Replace(par, SecurityElement.Escape(theSourceListItem[par.Replace("[", "").Replace("]", "")].ToString()));
                                    }
                                    if (tCAML == null)
                                    {
                                        tCAML = "";
                                    }
                                    logger.Info("Created the CAML.");
                                    if (logger.IsDebugEnabled)
                                        logger.Debug("CAML: {0}", tCAML);
                                    logger.Info("About to query the SPList.");
                                    // getListItemIDs runs the CAML on the destination list and
                                    // returns every matching ID, or an empty array when nothing
                                    // matches.
                                    intArray = getListItemIDs(theListWebService, listName, ListInfoNode, tCAML, sbFieldRefs, theSPWeb.ID.ToString("B"));
                                    if (intArray != null && intArray.Length > 0)
                                    {
                                        // Choosing targets: with IDs [5, 9], first keeps [5],
                                        // error throws with the query in the message, and all
                                        // keeps [5, 9]. A single match is always kept. Any
                                        // onmultiple text other than first or error behaves like
                                        // all here.
                                        if (intArray.Length == 1 || theOnMultipleArgument == "first")
                                        {
                                            items.Add(intArray[0]);
                                        }
                                        else if (intArray.Length > 1 && theOnMultipleArgument == "error")
                                        {
                                            throw new Exception(string.Format(rm.GetString("Plugin.UpdateSharePointListPlugin.MultipleItems"), theQueryArgument));
                                        }
                                        else
                                        {
                                            foreach (int ID in intArray)
                                            {
                                                items.Add(ID);
                                            }
                                        }
                                    }
                                    break;
                                default:
                                    // do nothing
                                    break;
                            }

                            // An upsert that matched nothing falls back to inserting one new item.
                            // Update and delete with no matches leave items empty, and a Batch
                            // with no Method elements is still sent.
                            if (items.Count == 0 && theOperationArgument == "upsert")
                            {
                                items.Add(0);
                            }

                            newBatchXml = this.newBatchXml();
                            newCommand = null;

                            // Each target becomes one Method whose ID attribute is the loop index,
                            // so Method IDs run 0, 1, 2 even when the item IDs are, for example, 5
                            // and 9.
                            for (i = 0; i < items.Count; i++)
                            {
                                switch (theOperationArgument)
                                {
                                    case "upsert":
                                    case "update":
                                    case "insert":
                                        // The 0 placeholder produces a New command with ID New,
                                        // plus Title when a non-empty title argument was given; a
                                        // positive ID produces an Update of that item. In both
                                        // cases CopyFields then appends the copied values, so
                                        // insert, update and upsert differ only in which IDs they
                                        // target.
                                        if ((int)items[i] == 0)
                                        {
                                            newCommand = addCommand(newBatchXml, CommandType.New, i);
                                            addField(newBatchXml, newCommand, "ID", "New");
                                            if (theTitleArgument != null && theTitleArgument.Length > 0)
                                            {
                                                addField(newBatchXml, newCommand, "Title", theTitleArgument);
                                            }
                                        }
                                        else
                                        {
                                            newCommand = addCommand(newBatchXml, CommandType.Update, i);
                                            addField(newBatchXml, newCommand, "ID", items[i].ToString());
                                        }
                                        this.CopyFields(theSourceListItem, theListWebService, listName,
                                            newBatchXml, newCommand);
                                        break;
                                    case "delete":
                                        // Delete writes only the ID field; the guard skips the 0
                                        // placeholder, which the selection above never adds for a
                                        // delete.
                                        if ((int)items[i] > 0)
                                        {
                                            newCommand = addCommand(newBatchXml, CommandType.Delete, i);
                                            addField(newBatchXml, newCommand, "ID", items[i].ToString());
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            logger.Info("About to update the item.");
                            if (logger.IsDebugEnabled)
                                logger.Debug("Batch XML: {0}", PluginUtil.GetString(newBatchXml));
                            // All methods go to the server in one call. With OnError=Continue the
                            // server keeps processing after a failing method, so failures show up
                            // only in the returned ErrorCode elements.
                            resultsNode = theListWebService.UpdateListItems(listName, newBatchXml);
                            if (logger.IsDebugEnabled)
                                logger.Debug("Return XML: {0}", PluginUtil.GetString(resultsNode));
                            nodeList = resultsNode.SelectNodes("//wss:ErrorCode", NameSpaceMgr);
                            foreach (XmlNode element in nodeList)
                            {
                                // ErrorCode text is parsed as hexadecimal: 00000000 gives 0 and
                                // passes, and any non-zero code throws. Other methods in the same
                                // batch may already have been applied when that exception is
                                // raised.
                                result = Convert.ToInt32(element.InnerText.Trim(), 16);
                                if (result != 0)
                                {
                                    throw new Exception(rm.GetString("Plugin.UpdateSharePointListPlugin.BatchUpdateFailed"));
                                }
                            }
                            logger.Info("Updated the item.");
                        }
                    }
            );

            trace_logger.Exiting();
            return true;
        }

        #region helper methods

        /// <summary>
        /// Builds the static prefix map on first access: wss for list schemas and the batch result,
        /// rs and z for the rowset returned by GetListItems, plus s and dt. The XPath queries on
        /// web-service results depend on these prefixes.
        /// </summary>
        private static XmlNamespaceManager NameSpaceMgr
        {
            get
            {
                if (_nsmgr == null)
                {
                    _nsmgr = new XmlNamespaceManager(new NameTable());
                    _nsmgr.AddNamespace("wss", "http://schemas.microsoft.com/sharepoint/soap/");
                    _nsmgr.AddNamespace("s", "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882");
                    _nsmgr.AddNamespace("dt", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882");
                    _nsmgr.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
                    _nsmgr.AddNamespace("z", "#RowsetSchema");
                }
                return _nsmgr;
            }
        }    

        /// <summary>
        /// Creates an empty Batch root with OnError=Continue; addCommand and addField then append
        /// to it.
        /// </summary>
        private XmlDocument newBatchXml()
        {
            trace_logger.Entering();

            XmlDocument batchXML = new XmlDocument();
            XmlElement batch = batchXML.CreateElement("Batch");
            batch.SetAttribute("OnError", "Continue");
            batchXML.AppendChild(batch);

            trace_logger.Exiting();

            return batchXML;
        }

        /// <summary>
        /// Appends a Method element to the Batch, with ID set to idx and Cmd set to the string form
        /// of cmd, and returns it so fields can be added to it. The Batch is found with an
        /// unprefixed //Batch query, so batchXML must be a document created by newBatchXml.
        /// </summary>
        private XmlElement addCommand(XmlDocument batchXML, CommandType cmd, int idx)
        {
            trace_logger.Entering();

            XmlNode batch = batchXML.SelectSingleNode("//Batch");
            XmlElement method = batchXML.CreateElement("Method");
            method.SetAttribute("ID", idx.ToString());
            method.SetAttribute("Cmd", cmd.ToString());
            batch.AppendChild(method);

            trace_logger.Exiting();

            return method;
        }

        /// <summary>
        /// Appends a Field element named theFieldName to the given Method. The value becomes inner
        /// text, so characters such as &lt; and &amp; are escaped in the output.
        /// </summary>
        private void addField(XmlDocument batchXML, XmlElement commandXml, string theFieldName, string theValue)
        {
            trace_logger.Entering();

            XmlNode batch = batchXML.SelectSingleNode("//Batch");
            XmlElement fieldElement = batchXML.CreateElement("Field");
            fieldElement.SetAttribute("Name", theFieldName);
            fieldElement.InnerText = theValue;
            commandXml.AppendChild(fieldElement);

            trace_logger.Exiting();
        }
        #endregion

        #region ContextHelper Methods
        /// <summary>
        /// Looks up the list whose Title equals theFilter in the site's list collection and returns
        /// its Name attribute, which the other Lists calls take. The comparison is exact and
        /// case-sensitive. No match throws with the filter and site in the message; with several
        /// matches, the first in document order is used.
        /// </summary>
        private string FindListName(string theFilter, SharePointLists.Lists lists, string site)
        {
            trace_logger.Entering();

            XmlNode ListCollectionNode = lists.GetListCollection();
            XmlElement ListNode = (XmlElement)ListCollectionNode.SelectSingleNode(string.Format("wss:List[@Title={0}]", XPathLiteral(theFilter)), NameSpaceMgr);
            if (ListNode == null)
            {
                throw new Exception(string.Format(rm.GetString("Plugin.UpdateSharePointListPlugin.ListNotFound"), theFilter, site));
            }
            string theList = ListNode.GetAttribute("Name");

            trace_logger.Exiting();

            return theList;
        }

        /// <summary>
        /// Builds an XPath string literal for any input. Text without apostrophes is wrapped in
        /// single quotes. Text with apostrophes but no double quotes uses double quotes, so Bob's
        /// gives "Bob's". Text with both is split on apostrophes inside concat, so a'b"c gives
        /// concat('a',"'",'b"c').
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value.IndexOf('\'') < 0) return "'" + value + "'";
            if (value.IndexOf('"') < 0) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Runs theCAML as the Query and fieldRefs as the ViewFields against list lName, with a row
        /// limit of 999999 and the given web ID, then parses ows_ID from each returned z:row. Both
        /// elements are created in ListInfoNode's document. A row whose ows_ID is missing or not an
        /// integer throws.
        /// </summary>
        private int[] getListItemIDs(SharePointLists.Lists theList, string lName, XmlNode ListInfoNode, string theCAML, StringBuilder fieldRefs, string theWebId)
        {
            trace_logger.Entering();

            ArrayList itemIDsAL = new ArrayList();

            XmlElement query = ListInfoNode.OwnerDocument.CreateElement("Query");
            query.InnerXml = theCAML;

            XmlElement viewFields = ListInfoNode.OwnerDocument.CreateElement("ViewFields");
            viewFields.InnerXml = fieldRefs.ToString();

            XmlNode resultsNode = theList.GetListItems(lName, null, query, viewFields, "999999", null, theWebId);

            int id;
            foreach (XmlElement row in resultsNode.SelectNodes("rs:data/z:row", NameSpaceMgr))
            {
                id = int.Parse(row.Attributes["ows_ID"].Value);
                itemIDsAL.Add(id);
            }

            trace_logger.Exiting();

            return itemIDsAL.ToArray(typeof(int)) as int[];
        }

        /// <summary>
        /// Maps a SharePoint field type name to the CLR type used by the query evaluator: DateTime
        /// to DateTime, Integer and Counter to int, Number to float, and anything else, such as
        /// Choice or a null type, to string.
        /// </summary>
        public Type GetTypeFromFieldType(string type)
        {
            Type theType = null;

            switch (type)
            {
                case "DateTime":
                    theType = typeof(DateTime);
                    break;
                case "Integer":
                    theType = typeof(int);
                    break;
                case "Number":
                    theType = typeof(float);
                    break;
                case "Counter":
                    theType = typeof(int);
                    break;
                default:
                    theType = typeof(string);
                    break;
            }
            return theType;
        }

        #endregion

    }
}
