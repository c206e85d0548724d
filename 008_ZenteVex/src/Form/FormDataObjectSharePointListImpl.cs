/*
 * Fills an InfoPath form's data-connection XML with rows from a SharePoint list, and answers
 * lookup queries against that list. Retrieve tries several routes in turn. First it uses the
 * object model under elevated privileges at the stored site URL. Next it calls the Lists.asmx web
 * service. Last it uses the object model with the configuration's host or URL. Every route hands
 * each row to ProcessItem, which clones a template row node, copies matching ows_ values into it
 * and appends it. ProcessLookup retries InternalProcessLookup against the same kinds of URLs; that
 * method builds a CAML query from the form's lookup control settings and gathers return and
 * display values for each item.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SharePointLists;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.Form
{
    /// <summary>
    /// Only the instance fields take part in serialization; the static loggers are rebuilt by their
    /// initializers.
    /// </summary>
    [Serializable]
    public class FormDataObjectSharePointListImpl : FormDataObjectCommon, IFormDataObject
    {
        #region Fields

        /// <summary>
        /// Exposed through Name and not read by the retrieval or lookup code in this class.
        /// </summary>
        private String name;

        /// <summary>
        /// Site URL from the InfoPath data connection. Retrieve and ProcessLookup try it first, and
        /// its path is kept when the host is swapped for the configuration's host.
        /// </summary>
        private String siteUrl;

        /// <summary>
        /// Holds either a GUID string or, when it does not parse as a Guid, a value passed to the
        /// string indexer of web.Lists as a list title. The web-service route passes it unchanged
        /// as the list argument.
        /// </summary>
        private String listGuid;

        /// <summary>
        /// Fallback list title, tried only after the lookup through listGuid fails; null turns that
        /// fallback off.
        /// </summary>
        private String listName;

        private String infoPathGroup;

        /// <summary>
        /// A value of 3 selects the element layout: a row is a d:SharePointListItem_RW element, and
        /// its child elements take the field values. Any other value uses the first child of
        /// dataFields as the row and writes the values into its attributes.
        /// </summary>
        private Int32 infoPathFormat;

        /// <summary>
        /// Each entry is an Object[] whose element 0 is the SharePoint field name, read as the ows_
        /// attribute, and whose element 1 is the attribute name on the template row for the
        /// attribute layout.
        /// </summary>
        private ArrayList fieldNodes;

        #endregion

        #region Logging Fields

        //LOGGING
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Used only for the Entering and Exiting calls. Inside a static initializer
        /// GetCurrentMethod is the type initializer, so DeclaringType names this class.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Its debug level gates SVTimerManager.Start and Stop, which time a method under the key
        /// ClassName.MethodName.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region Properties

        public String Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// May hold a list title rather than a GUID; callers try new Guid on it before choosing the
        /// indexer.
        /// </summary>
        public String ListGuid
        {
            get
            {
                return listGuid;
            }
        }

        public String ListName
        {
            get
            {
                return listName;
            }
        }

        #endregion

        #region Constructor

        //Bulk set
        public FormDataObjectSharePointListImpl(String theName, String theSiteUrl, String theListGuid, String theListName, String theInfoPathGroup, ArrayList theFieldNodes, Int32 theInfoPathFormat)
        {
            // Stores the arguments as given. fieldNodes keeps the caller's ArrayList itself, so
            // changes the caller makes to it later affect later retrievals.
            name = theName;
            siteUrl = theSiteUrl;
            listGuid = theListGuid;
            listName = theListName;
            infoPathGroup = theInfoPathGroup;
            fieldNodes = theFieldNodes;
            infoPathFormat = theInfoPathFormat;
        }

        /// <summary>
        /// Builds one form row from one SharePoint row. The template is deep-cloned, each
        /// fieldNodes entry is looked up as an ows_ attribute on theDataNode, found values are
        /// written into the clone, and the clone is appended to theAttachPoint. A field missing
        /// from the data row or from the clone keeps the template's value, so a data row with no
        /// matching attributes still adds an unchanged copy.
        /// </summary>
        private void ProcessItem(XmlNode theNodePrototype, XmlNode theDataNode, XmlNode theAttachPoint, XmlNamespaceManager theNamespaceManager)
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }

            // A deep clone copies the template's child elements too. ProcessItem never alters the
            // template itself, so the same template serves every row.
            XmlNode node = theNodePrototype.CloneNode(true);

            String value;
            XmlNode childNode;
            String attributeName;

            //Cycle over each field and check match
            foreach (Object[] triple in fieldNodes)
            {
                // SharePoint row XML prefixes each column with ows_; for example, field Title is
                // read from ows_Title.
                attributeName = "ows_" + (String)triple[0];

                //Switch field names around if they do not exist.
                if ((String)triple[0] == "Title" && theDataNode.Attributes[attributeName] == null)
                {
                    //See if there is something appropriate to replace.
                    attributeName = "ows_LinkTitle";

                    //Last option
                    if (theDataNode.Attributes[attributeName] == null)
                    {
                        // Example: a data row with no ows_Title but with an ows_LinkTitle uses
                        // that attribute. If neither exists, ows_LinkTitleNoMenu is tried, and if
                        // that is absent too the check below skips the field.
                        attributeName = "ows_LinkTitleNoMenu";
                    }
                }

                // Both checks guard against a missing attribute. The value is passed through
                // SVUtility.StripId before it is written.
                if (theDataNode.Attributes[attributeName] != null && theDataNode.Attributes[attributeName].Value != null)
                {
                    value = SVUtility.StripId(theDataNode.Attributes[attributeName].Value);

                    // In the element layout the child is found by the field name under the d
                    // prefix. That prefix must already be defined in theNamespaceManager, or the
                    // XPath query throws.
                    if (infoPathFormat.Equals(3))
                    {
                        childNode = node.SelectSingleNode("d:" + (String)triple[0], theNamespaceManager);

                        if (childNode != null)
                        {
                            childNode.InnerText = value;
                        }
                    }
                    else
                    {
                        // In the attribute layout, element 1 of the entry names the attribute.
                        // Only attributes the template already has are set; none are added.
                        if (node.Attributes[(String)triple[1]] != null)
                        {
                            node.Attributes[(String)triple[1]].Value = value;
                        }
                    }
                }
            }

            // The clone is appended only after all fields are set. In the API route theAttachPoint
            // is a document fragment; in the web-service route it is the dataFields element
            // itself.
            theAttachPoint.AppendChild(node);

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
        }

        #endregion

        #region Workers

        /// <summary>
        /// Reads the list through the server object model under elevated privileges, opening the
        /// site and web named by the GUIDs in theConfiguration's context, and rebuilds the
        /// dfs:myFields/dfs:dataFields rows from the list's default view. Exceptions from the final
        /// lookup by name and from the XML work are not caught in this method, so Retrieve treats
        /// them as a failed route.
        /// </summary>
        private void InternalRetrieveAPI(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theConfiguration)
        {
            trace_logger.Entering();

            // Everything that touches the site, web and list stays inside the delegate and the
            // using block, which disposes the SiteWebPair when the read finishes or throws.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theConfiguration.GetConfigurationContext().SiteGuid, theConfiguration.GetConfigurationContext().WebGuid))
                {
                    SPSite site = siteWebPair.Site;
                    SPWeb web = siteWebPair.Web;
                    SPList list = null;

                    // The GUID is parsed here only to decide which web.Lists indexer to use; the
                    // parsed value is thrown away.
                    Boolean isListGuidValid = false;

                    try
                    {
                        Guid listGuid = new Guid(ListGuid);
                        isListGuidValid = true;
                    }
                    catch
                    {
                        logger.Info("ListGuid is not a valid GUID.");
                    }

                    try
                    {
                        // A ListGuid that is not a GUID goes to the string indexer, so it acts as
                        // a list title. An exception from either indexer is logged and leaves list
                        // null.
                        if (isListGuidValid)
                        {
                            logger.Info("About to get the list based on the GUID.");
                            list = web.Lists[new Guid(ListGuid)];
                            logger.Info("Got the list based on the GUID.");
                        }
                        else
                        {
                            logger.Info("About to get the list based on the GUID used as a name.");
                            list = web.Lists[ListGuid];
                            logger.Info("Got the list based on the GUID used as a name.");
                        }
                        
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    }

                    //Cannot find list by guid, attempt by name
                    if (list == null && ListName != null)
                    {
                        logger.Info("About to get the list based on the name.");
                        // This last attempt is outside any try, so an exception from it leaves the
                        // method and counts as a failure of the whole route.
                        list = web.Lists[ListName];
                        logger.Info("Got the list based on the name.");
                    }

                    if (list != null) {

                        logger.Info("Retrieved the list.  About to process the items.");

                        // The rows live under dfs:myFields/dfs:dataFields. If either level is
                        // missing nothing is changed and the method still returns normally, which
                        // Retrieve counts as success.
                        XmlNode dataFieldsNode = theDataConnectionNode.SelectSingleNode("dfs:myFields", theNamespaceManager);

                        if (dataFieldsNode != null)
                        {
                            dataFieldsNode = dataFieldsNode.SelectSingleNode("dfs:dataFields", theNamespaceManager);

                            if (dataFieldsNode != null)
                            {
                                XmlNode nodePrototype = null;

                                // With format 3 the template is the named SharePointListItem_RW
                                // element; otherwise it is whatever node comes first under
                                // dataFields.
                                if (infoPathFormat.Equals(3))
                                {
                                    nodePrototype = dataFieldsNode.SelectSingleNode("d:SharePointListItem_RW", theNamespaceManager);
                                }
                                else
                                {
                                    nodePrototype = dataFieldsNode.FirstChild;
                                }

                                // Clones are first built in a fragment, so the data fields and the
                                // template row stay as they were until every row has been read.
                                XmlDocumentFragment rowsFragment = dataFieldsNode.OwnerDocument.CreateDocumentFragment();

                                // Items are read through the list's default view, so that view's
                                // filter and row limit decide which rows appear.
                                SPListItemCollection itemCollection = list.GetItems(list.DefaultView);

                                // An external list is handled through the collection's Xml text,
                                // parsed as a rowset, instead of by enumerating SPListItem objects
                                // as ProcessListRow does.
                                if (list.BaseTemplate == SPListTemplateType.ExternalList)
                                {

                                    logger.Info("External List type found");

                                    System.String items = itemCollection.Xml;

                                    XmlDocument itemsDocument = new XmlDocument();
                                    itemsDocument.LoadXml(items);

                                    // Registers z on the caller's namespace manager, so the prefix
                                    // stays defined for any later user of that manager.
                                    theNamespaceManager.AddNamespace("z", "#RowsetSchema");

                                    XmlNodeList nodes = itemsDocument.SelectNodes("//z:row", theNamespaceManager);

                                    if (nodes != null && nodes.Count > 0)
                                    {

                                        logger.Info(String.Format("Found {0} enteries in external list.", nodes.Count));

                                        String value;
                                        XmlDocument valueDocument;

                                        foreach (XmlNode node in nodes)
                                        {
                                            // Each z:row is reparsed into its own document, so
                                            // ProcessItem gets a standalone element whose ows_
                                            // attributes it reads. Rows with empty OuterXml are
                                            // skipped.
                                            value = node.OuterXml;
                                            if (value != null && !value.Length.Equals(0))
                                            {
                                                valueDocument = new XmlDocument();
                                                valueDocument.LoadXml(value);
                                                ProcessItem(nodePrototype, valueDocument.FirstChild, rowsFragment, theNamespaceManager);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        logger.Info("No data found in external list");
                                    }
                                }
                                else
                                {
                                    ProcessListRow(theNamespaceManager, web, rowsFragment, nodePrototype, itemCollection);
                                }

                                // The template is removed only after every row has been cloned, so
                                // dataFields ends with the new rows and without the template. The
                                // null check matters only when no row was processed, because
                                // ProcessItem needs a template to clone.
                                if (nodePrototype != null)
                                {
                                    nodePrototype.ParentNode.RemoveChild(nodePrototype);
                                }

                                // Appending a fragment moves its children, so the clones become
                                // children of dataFields in list order and the fragment is left
                                // empty.
                                dataFieldsNode.AppendChild(rowsFragment);
                            }
                        }
                    }
                    else
                    {
                        // No exception is raised here, so a list that resolves to null still
                        // counts as a successful retrieval in Retrieve.
                        logger.Warn("Could not retrieve the referenced list with GUID '{0}' and name '{1}' on the site '{2}'.", ListGuid, ListName, web.Url);
                    }
                }
            });

            trace_logger.Exiting();
        }

        /// <summary>
        /// Turns each SPListItem into XML through item.Xml and hands its root element to
        /// ProcessItem. theItemNode is the template and theChildNode receives the clones. Rows with
        /// empty Xml are logged by ID and skipped.
        /// </summary>
        private void ProcessListRow(XmlNamespaceManager theNamespaceManager, SPWeb theWeb, XmlNode theChildNode, XmlNode theItemNode, SPListItemCollection theListItemCollection)
        {
            XmlDocument itemDoc;
            String value;

            foreach (SPListItem item in theListItemCollection)
            {
                value = item.Xml;
                if (value != null && !value.Length.Equals(0))
                {
                    itemDoc = new XmlDocument();
                    itemDoc.LoadXml(value);

                    ProcessItem(theItemNode, itemDoc.FirstChild, theChildNode, theNamespaceManager);
                }
                else
                {
                    logger.Warn("The list with GUID '{0}' and name '{1}' on the site '{2}' has an invalid row with ID {3}.", ListGuid, ListName, theWeb.Url, item.ID);
                }
            }
        }

        /// <summary>
        /// Fallback route through the Lists.asmx SOAP service at siteUrl, signing in with the
        /// impersonation user, password and domain from theConfiguration. Rows come back as
        /// rs:data/z:row elements. Unlike the API route, each clone is appended straight into
        /// dataFields after the template has been removed.
        /// </summary>
        private void InternalRetrieveWebService(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theConfiguration)
        {
            trace_logger.Entering();

            String url = siteUrl;
            String list = ListGuid;

            //Web Service
            //-------------
            ZenteVex.Plugin.SharePointLists.Lists service = new ZenteVex.Plugin.SharePointLists.Lists();
            // StripTrailingSlash avoids a double slash: a site URL ending in /sites/a/ gives
            // .../sites/a/_vti_bin/Lists.asmx.
            service.Url = SVUtility.StripTrailingSlash(url) + "/_vti_bin/Lists.asmx";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site URL: {0}", service.Url);
            }

            //Set these using the Web Services proxy.
            String sSvcUserName = theConfiguration.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
            // The password is read through GetPValue rather than GetValue and is given no default.
            String sSvcPwd = theConfiguration.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
            String sSvcDomain = theConfiguration.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");

            service.Credentials = new NetworkCredential(sSvcUserName, sSvcPwd, sSvcDomain);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("List GUID: {0}", ListGuid);
                logger.Debug("List Name: {0}", ListName);
            }

            // node stays null if the GUID call throws and ListName is null; a later call on it
            // then throws, and the exception reaches Retrieve.
            XmlNode node = null;

            try
            {
                //trying to get list by GUID
                node = service.GetListItems(list, null, null, null, "9999999", null, null);
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());

                //If we passed a list Title, but not GUID, try _that_
                if (ListName != null)
                {
                    logger.Info("About to try the list name instead.");

                    //trying to get list by name
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("List Name: {0}", ListName);
                    }

                    // The second call has no guard, so its failure ends the method, and Retrieve
                    // moves on to the host-swap route.
                    node = service.GetListItems(ListName, null, null, null, "9999999", null, null);
                }
            }

            // Registered before the dfs:myFields query below, which would throw on an undefined
            // prefix.
            theNamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");

            // The row query below resolves rs and z through this manager, which is built from the
            // response node, rather than through the form's manager.
            XmlNamespaceManager manager = FormUtility.LoadXmlNamespace(node);

            String xml = SVUtility.GetString(node);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Retrieval XML: {0}", xml);
            }

            //Get items from the data retrieved
            XmlNodeList items = node.SelectNodes("rs:data/z:row", manager);

            XmlNode dataFields = theDataConnectionNode.SelectSingleNode("dfs:myFields", theNamespaceManager);

            if (dataFields != null)
            {
                dataFields = dataFields.SelectSingleNode("dfs:dataFields", theNamespaceManager);

                if (dataFields != null)
                {
                    // The first child of dataFields is taken as the template whatever
                    // infoPathFormat says. It is detached before the loop, so the rows appended
                    // below take its place.
                    XmlNode nodePrototype = dataFields.FirstChild;

                    if (nodePrototype != null)
                    {
                        nodePrototype.ParentNode.RemoveChild(nodePrototype);
                    }

                    // Each z:row is passed in directly. With no rows, dataFields ends empty,
                    // because the template has already been removed.
                    foreach (XmlNode childNode in items)
                    {
                        ProcessItem(nodePrototype, childNode, dataFields, theNamespaceManager);
                    }
                }
            }

            // The debug output is wrapped so that a failure while turning the nodes into text
            // cannot turn a completed retrieval into a failure.
            if (logger.IsDebugEnabled)
            {
                try
                {
                    logger.Debug("Data Connection Node: {0}", SVUtility.GetString(theDataConnectionNode));
                    logger.Debug("Data Retrieval: {0}", SVUtility.GetString(node));
                }
                catch (Exception)
                {
                    //Do nothing.
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Tries up to four routes and stops at the first that returns without throwing. In order:
        /// the object model with a configuration built from siteUrl, then the web service, then the
        /// object model with the configuration's host on siteUrl's path, and last the object model
        /// with theCurrentConfiguration itself. Only the last attempt has no guard, so its
        /// exception reaches the caller.
        /// </summary>
        public void Retrieve(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theCurrentConfiguration)
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }

            //Attempt with API

            IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

            Boolean success = false;

            try
            {
                logger.Info("About to create the SVConfigurationContext.");
                // The first configuration is built from siteUrl, so InternalRetrieveAPI opens the
                // site and web of that context rather than those of the current configuration.
                SVConfigurationContext svConfigurationContext = new SVConfigurationContext(siteUrl);
                logger.Info("Created the SVConfigurationContext.");
                logger.Info("About to create the IConfiguration.");
                IConfiguration configuration = factory.GetConfiguration(svConfigurationContext);
                logger.Info("Created the IConfiguration.");

                logger.Info("About to try retrieving SharePoint data via API with InfoPath-configured URL.");
                InternalRetrieveAPI(theXmlDocument, theDataConnectionNode, theNamespaceManager, configuration);
                logger.Info("Retrieved SharePoint data via API with InfoPath-configured URL.");
                success = true;
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                success = false;
            }

            if (!success)
            {
                //Web Service
                try
                {
                    logger.Info("About to try retrieving SharePoint data via Web Service with InfoPath-configured URL.");
                    // The web service gets theCurrentConfiguration rather than the configuration
                    // built from siteUrl, so the impersonation credentials come from the current
                    // configuration while the endpoint still comes from siteUrl.
                    InternalRetrieveWebService(theXmlDocument, theDataConnectionNode, theNamespaceManager, theCurrentConfiguration);
                    logger.Info("Retrieved SharePoint data via Web Service with InfoPath-configured URL.");
                    success = true;
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    success = false;
                }
            }

            if (!success)
            {
                //Try again with host swapping

                if (theCurrentConfiguration.GetConfigurationContext().Url.ToLower() != siteUrl)
                {
                    try
                    {
                        logger.Info("The InfoPath-based URL and the current configuration are NOT the same.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Configuration URL: {0}", theCurrentConfiguration.GetConfigurationContext().Url);
                            logger.Debug("Site URL: {0}", siteUrl);
                        }

                        // Example: a configuration URL on host B and a siteUrl on host A with path
                        // /sites/hr give host B's scheme and authority followed by /sites/hr,
                        // keeping siteUrl's query.
                        Uri configurationUrl = new Uri(theCurrentConfiguration.GetConfigurationContext().Url);
                        Uri siteUirl = new Uri(siteUrl);

                        // Replace the host of the site URL with the host from the configuration
                        String newUrl = configurationUrl.GetLeftPart(UriPartial.Authority) + siteUirl.PathAndQuery;

                        logger.Info("About to create the SVConfigurationContext.");
                        SVConfigurationContext svConfigurationContext2 = new SVConfigurationContext(newUrl);
                        logger.Info("Created the SVConfigurationContext.");
                        logger.Info("About to create the IConfiguration.");
                        IConfiguration configuration2 = factory.GetConfiguration(svConfigurationContext2);
                        logger.Info("Created the IConfiguration.");

                        logger.Info("About to try retrieving SharePoint data via API with current configuration host name.");
                        InternalRetrieveAPI(theXmlDocument, theDataConnectionNode, theNamespaceManager, configuration2);
                        logger.Info("Retrieved SharePoint data via API with current configuration host name.");

                        success = true;
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                        success = false;
                    }
                }
                else
                {
                    logger.Info("The InfoPath-based URL and the current configuration are the same.  No more action will be taken.");
                    trace_logger.Exiting();
                    return;
                }

                // Reached only after the host-swap route has failed. This call has no try, so its
                // exception ends Retrieve.
                if (!success)
                {
                    //With current configuration URL
                    logger.Info("About to try retrieving SharePoint data via API with current configuration URL.");
                    InternalRetrieveAPI(theXmlDocument, theDataConnectionNode, theNamespaceManager, theCurrentConfiguration);
                    logger.Info("Retrieved SharePoint data via API with current configuration URL.");
                }
            }

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
        }

        #endregion

        #region Lookup Processing

        /// <summary>
        /// Answers a lookup for one form field by calling InternalProcessLookup with up to three
        /// site URLs: siteUrl, then siteUrl's path under the configuration's scheme and authority,
        /// then the configuration URL. InternalProcessLookup either returns a LookupInfo or throws,
        /// so returnInfo is null only after a caught failure.
        /// </summary>
        public LookupInfo ProcessLookup(String theViewName, String theFormReference, String theField, String theSearchKey, SPListItem theCurrentListItem, String theFormElementId, String theXml, IConfiguration theConfiguration)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Form Reference: {0}", theFormReference);
                logger.Debug("Field: {0}", theField);
                logger.Debug("Search Key: {0}", theSearchKey);
                logger.Debug("Form Element ID: {0}", theFormElementId);
                logger.Debug("XML: {0}", theXml);
            }

            LookupInfo returnInfo = null;

            //With the InfoPath-configured URL
            try
            {
                logger.Info("About to retrieve via API with the InfoPath URL.");

                returnInfo = InternalProcessLookup(theViewName, theFormReference, theField, theSearchKey, theCurrentListItem, theFormElementId, theXml, siteUrl);

                logger.Info("Retrieved via API with the InfoPath URL.");
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                returnInfo = null;
            }

            if (returnInfo == null)
            {
                //Attempt host swap

                Uri configurationUrl = new Uri(theConfiguration.GetConfigurationContext().Url);
                Uri siteUirl = new Uri(siteUrl);

                // Authorities, meaning scheme, host and port, are compared ignoring case. Equal
                // authorities skip the swap, since the swapped URL would match siteUrl apart from
                // case.
                if (configurationUrl.GetLeftPart(UriPartial.Authority).ToLower() != siteUirl.GetLeftPart(UriPartial.Authority).ToLower())
                {
                    logger.Info("Authorities are different between InfoPath and the current URL.");

                    //Attempt with current host name
                    try
                    {

                        String url = configurationUrl.GetLeftPart(UriPartial.Authority) + siteUirl.PathAndQuery;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("URL for retrieval: {0}", url);
                        }

                        logger.Info("About to retrieve via API with the InfoPath path and current host name.");
                        returnInfo = InternalProcessLookup(theViewName, theFormReference, theField, theSearchKey, theCurrentListItem, theFormElementId, theXml, url);
                        logger.Info("Retrieved via API with the InfoPath path and current host name.");
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                        returnInfo = null;
                    }

                }
            }

            // The last attempt runs only when the configuration URL differs from siteUrl ignoring
            // case. It has no guard, so its exception propagates; when the URLs match, a failed
            // lookup returns null.
            if (returnInfo == null && (theConfiguration.GetConfigurationContext().Url.ToLower() != siteUrl.ToLower()))
            {
                //Attempt with current site URL
                logger.Info("Current and InfoPath URLs are different.");
                logger.Info("About to retrieve via API with the current URL.");
                returnInfo = InternalProcessLookup(theViewName, theFormReference, theField, theSearchKey, theCurrentListItem, theFormElementId, theXml, theConfiguration.GetConfigurationContext().Url);
                logger.Info("Retrieved via API with the current URL.");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", returnInfo);
            }

            trace_logger.Exiting();
            return returnInfo;
        }

        /// <summary>
        /// Opens theSiteUrl, finds the list and builds a CAML query from the lookup settings stored
        /// for theField in the form's LookupControls. For each matching item it returns one row of
        /// set-field values and one row of display values. It never returns null: every failure is
        /// thrown.
        /// </summary>
        private LookupInfo InternalProcessLookup(String theViewName, String theFormReference, String theField, String theSearchKey, SPListItem theCurrentListItem, String theFormElementId, String theXml, String theSiteUrl)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Form Reference: {0}", theFormReference);
                logger.Debug("Field: {0}", theField);
                logger.Debug("Search Key: {0}", theSearchKey);
                logger.Debug("Form Element ID: {0}", theFormElementId);
                logger.Debug("XML: {0}", theXml);
                logger.Debug("Site URL: {0}", theSiteUrl);
            }

            LookupInfo returnInfo = null;

            FormZombie formZombie = this.GetFormZombie(theViewName, theFormReference);

            // parts holds the control's settings under the keys SearchColumn, SearchOperator,
            // RawWhere, DisplayColumns and SetFields, and each is passed through SafeToString
            // before use.
            Hashtable parts = (Hashtable)formZombie.LookupControls[theField];
            String searchColumn = SVUtility.SafeToString((String)parts["SearchColumn"]);
            String searchOperator = SVUtility.SafeToString((String)parts["SearchOperator"]);

            // A single = becomes == for the expression the Evaluator parses below; other operators
            // pass through unchanged.
            if (searchOperator == "=")
            {
                searchOperator = "==";
            }

            String rawWhere = SVUtility.SafeToString((String)parts["RawWhere"]);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Search Column: {0}", searchColumn);
                logger.Debug("Search Operator: {0}", searchOperator);
                logger.Debug("Raw Where: {0}", rawWhere);

                logger.Debug("About to open site with URL '{0}'.", theSiteUrl);
            }

            // The site is opened by URL and without elevated privileges, unlike
            // InternalRetrieveAPI, which opens it by GUIDs inside RunWithElevatedPrivileges.
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteUrl))
            {
                SPSite site = siteWebPair.Site;
                SPWeb web = siteWebPair.Web;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to retrieve list with guid '{0}'.", listGuid);
                }

                // Built from the web and handed to each Evaluator below.
                SVDateTime svDateTime = new SVDateTime(web);

                SPList list = null;

                Boolean isListGuidValid = false;

                try
                {
                    Guid listGuid = new Guid(ListGuid);
                    isListGuidValid = true;
                }
                catch
                {
                    logger.Info("ListGuid is not a valid GUID.");
                }

                try
                {

                    // Unlike InternalRetrieveAPI, the name fallback is tried only when the indexer
                    // throws. With no ListName, the original exception is rethrown.
                    if (isListGuidValid)
                    {
                        list = web.Lists[new Guid(listGuid)];
                    }
                    else
                    {
                        list = web.Lists[listGuid];
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (possibly continuing): {0}", e.ToString());

                    if (ListName != null)
                    {
                        logger.Info("About to try the list name instead of the GUID.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("List Name: {0}", ListName);
                        }

                        list = web.Lists[ListName];
                    }else
                    {
                        logger.Info("The list name is null.  Throwing previous exception.");
                        throw e;
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Retrieved list name: {0}", list.Title);
                }

                String camlString = "";

                // A RawWhere setting takes precedence over the search key. Its &quot; entities are
                // turned back into quotes, the expression is compiled to CAML with type
                // information for every list field, and argument substitutions are then applied
                // using theXml and theFormElementId.
                if (rawWhere != null && rawWhere.Length > 0)
                {
                    Evaluator evaluator = new Evaluator(svDateTime);
                    Hashtable typeHash = SVUtility.GetEvaluatorTypeHashtable(list);
                    rawWhere = rawWhere.Replace("&quot;", "\"");

                    logger.Info("About to create the CAML.");
                    camlString = evaluator.GenerateCAML(rawWhere, typeHash);
                    logger.Info("Created the CAML.");

                    ArgumentProcessor argumentProcessor = new ArgumentProcessor(theXml);
                    camlString = argumentProcessor.ProcessArgumentSubstitutions(camlString, theFormElementId, true);

                    camlString = SVUtility.SafeToString(camlString);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("CAML: {0}", camlString);
                    }
                }
                else if (theSearchKey != null && searchColumn.Length > 0 && searchOperator.Length > 0)
                {
                    // Without RawWhere, a one-term expression is built from the search column,
                    // operator and key. The type table holds only that column, mapped to its .NET
                    // type and internal name, and stays empty when the field or its type cannot be
                    // resolved.
                    Evaluator evaluator = new Evaluator(svDateTime);
                    Hashtable uhsewhash = new Hashtable();

                    try
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to retrieve SPField for column '{0}'.", searchColumn);
                        }

                        SPField field = null;

                        try
                        {
                            // The indexer is tried first, and GetField is the fallback when it
                            // throws. An exception from GetField is logged by the outer catch and
                            // rethrown.
                            field = list.Fields[searchColumn];
                        }
                        catch (Exception) {
                            field = list.Fields.GetField(searchColumn);
                        }

                        if (field != null)
                        {
                            Type fieldType = SVUtility.GetTypeFromFieldType(field.Type);

                            if (fieldType != null)
                            {
                                uhsewhash[searchColumn] = new EvalSPField(fieldType, field.InternalName);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Exception thrown: {0}", e.ToString());
                        throw e;
                    }

                    // Quotes in the key are doubled. Example: column Title, operator = (now ==)
                    // and key a"b give [Title]=="a""b".
                    String awhq = "[" + searchColumn + "]" + searchOperator + "\"" + theSearchKey.Replace("\"", "\"\"") + "\"";
                    camlString = SVUtility.SafeToString(evaluator.GenerateCAML(awhq, uhsewhash));
                }

                // When there is neither RawWhere nor a complete search, camlString stays empty and
                // the query is given no Query text.
                SPQuery query = new SPQuery();

                if (camlString.Length > 0)
                {
                    query.Query = camlString;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("CAML: {0}", camlString);
                    logger.Debug("List: {0}", list.Title);
                    logger.Debug("Site: {0}", site.Url);
                    logger.Debug("Web: {0}", web.ServerRelativeUrl);
                }

                logger.Info("About to process the rows.");

                ArrayList listOfListsReturn = new ArrayList();
                ArrayList listOfListsDisplayColumns = new ArrayList();

                String displayColumns = SVUtility.SafeToString((String)parts["DisplayColumns"]);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Display Columns: {0}", displayColumns);
                }

                String[] displayColumnListArray = null;


                String[] arrayOfReturnColumns = null;
                String[] displayFields = null;
                String[] stringsToSet = null;
                String[] displayColumnsArray = null;

                if (displayColumns.Length > 0)
                {
                    // Display column names are split on commas and passed to StripBrackets; with
                    // no setting the array is empty.
                    displayColumnsArray = displayColumns.Split(',');
                    StripBrackets(displayColumnsArray);
                }
                else
                {
                    displayColumnsArray = new String[0];
                }

                // This is the same array object, not a copy. A title stored into it below also
                // changes the name used to read that column from later items.
                displayColumnListArray = displayColumnsArray;

                String setFields = SVUtility.SafeToString((String)parts["SetFields"]);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Set Fields: {0}", setFields);
                }

                // Left of each = goes to displayFields and right of it to stringsToSet. Example:
                // A=X,B=Y,C gives displayFields {A,B} and stringsToSet {X,Y}; C has no = and is
                // dropped. The two arrays stay aligned by index.
                if (setFields != null && setFields.Length > 0)
                {
                    String[] setFieldComponents = setFields.Split(',');
                    ArrayList setFieldsCollection1 = new ArrayList();
                    ArrayList setFieldsCollection2 = new ArrayList();

                    for (Int32 counter = 0; counter < setFieldComponents.Length; counter++)
                    {
                        Int32 index = setFieldComponents[counter].IndexOf("=");

                        if (index != -1)
                        {
                            setFieldsCollection2.Add(setFieldComponents[counter].Substring(0, index));
                            setFieldsCollection1.Add(setFieldComponents[counter].Substring(index + 1));
                        }
                    }
                    displayFields = (String[])setFieldsCollection2.ToArray(typeof(String));
                    stringsToSet = (String[])setFieldsCollection1.ToArray(typeof(String));
                }
                else
                {
                    displayFields = new String[0];
                    stringsToSet = new String[0];
                }

                // Items are queried only when at least one set field is configured; otherwise the
                // LookupInfo carries empty row lists.
                if (stringsToSet.Length > 0)
                {
                    SPListItemCollection items = list.GetItems(query);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("List Item Collection Count: {0}", items.Count);
                    }

                    foreach (SPListItem item in items)
                    {
                        // A new array is made for each item, because the row list keeps a
                        // reference to every array added to it.
                        arrayOfReturnColumns = new String[stringsToSet.Length];

                        for (Int32 counter = 0; counter < stringsToSet.Length; counter++)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to get the SharePoint field '{0}' from the list item into the row array.", stringsToSet[counter]);
                            }

                            arrayOfReturnColumns[counter] = SVUtility.SafeToString(item[stringsToSet[counter]]);

                            SPField field = null;
                            
                            try
                            {
                                // The field is fetched only to learn its type; only User fields
                                // have their value passed through StripId.
                                field = item.ParentList.Fields[stringsToSet[counter]];
                            } catch (Exception) {
                                field = item.ParentList.Fields.GetField(stringsToSet[counter]);
                            }

                            if (field.Type == SPFieldType.User)
                            {
                                logger.Info("Field type is User.  About to strip the id.");
                                arrayOfReturnColumns[counter] = SVUtility.StripId(arrayOfReturnColumns[counter]);
                            }
                        }

                        String[] displayArray = new String[displayColumnsArray.Length];

                        for (Int32 counter = 0; counter < displayColumnsArray.Length; counter++)
                        {

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to get the SharePoint field '{0}' from the list item into the display row array.", displayColumnsArray[counter]);
                            }

                            displayArray[counter] = SVUtility.SafeToString(item[displayColumnsArray[counter]]);

                            SPField field = null;
                            
                            try
                            {
                                field = item.ParentList.Fields[displayColumnsArray[counter]];
                            } catch (Exception) {
                                field = item.ParentList.Fields.GetField(displayColumnsArray[counter]);
                                // The column's Title is stored only when the indexer failed and
                                // GetField found the field, so that header shows the field's Title
                                // instead of the configured name.
                                displayColumnListArray[counter] = field.Title;
                            }

                            if (field.Type == SPFieldType.User)
                            {
                                logger.Info("Field type is User.  About to strip the id.");
                                displayArray[counter] = SVUtility.StripId(displayArray[counter]);
                            }
                        }
                        
                        // Both lists grow together, so entry i of the display rows and entry i of
                        // the return rows describe the same item.
                        listOfListsDisplayColumns.Add(displayArray);
                        listOfListsReturn.Add(arrayOfReturnColumns);
                    }
                }

                // Carries the return rows, display rows, display column headers and the two halves
                // of SetFields. It is built even when no items were queried.
                returnInfo = new LookupInfo(listOfListsReturn, listOfListsDisplayColumns, displayColumnListArray, displayFields, stringsToSet);
            }

            trace_logger.Exiting();

            return returnInfo;
        }

        #endregion
    }
}
