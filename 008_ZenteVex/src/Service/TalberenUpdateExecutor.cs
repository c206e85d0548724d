/*
 * Runs a configured web service call for one workflow process and writes the results back into the
 * form XML stored on a SharePoint list item. Execute first checks the WFASSIGNMENT rows for the
 * executor's ProcessId and Tag. If the entry counts as invalid, it removes the matching
 * SVSERVICESANITY row and stops. Otherwise it builds a DynamicWebServiceProxy from the WSDL, fills
 * its parameters and public header fields from the form XML, invokes it and maps the result and
 * headers back into the XML. It then saves the item and completes the assignment. A repeating
 * group makes one call per repeating node, scoped to that node; otherwise one call reads the whole
 * document. WebServiceName must be set before Execute runs, and all work happens inside one
 * elevated delegate that shares a single WFContext, which is rolled back on any failure.
 */
using System;
using System.Collections;
using System.EnterpriseServices;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Xml.XPath;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.SVRemotable;
using ZenteVex.PluginHelper;

namespace ZenteVex.Service
{
    /// <summary>
    /// Talberen Update Service Executor
    /// </summary>
    public class TalberenUpdateExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// Initialize Logger
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Paired Entering/Exiting trace calls mark where Execute, UpdateExportFields and
        /// GetPluginSync start and finish.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Resource lookup used only for the "UseSAPCredentials" display text that goes into the
        /// credential validation error messages.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #region IServiceExecutor Members

        /// <summary>
        /// String variable to store web service name that is returned from publishing form
        /// </summary>
        private string webServiceName;

        /// <summary>
        /// Get/Set the value of WebServiceName variable
        /// </summary>
        public string WebServiceName
        {
            // Holds the raw name as set by the caller. Execute does not use it directly: it copies
            // it into a local and resolves it through ArgumentProcessor against the list item and
            // form XML before searching the published services.
            get
            {
                return webServiceName;
            }
            set
            {
                webServiceName = value;
            }
        }

        /// <summary>
        /// Executes SAP Update service
        /// </summary>
        /// <param name="theConfig">Service Execution Configuration</param>
        /// <returns>Service Executor Return</returns>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            // Every exception inside Execute is caught before the matching Exiting call, so the
            // trace always records both entry and exit for this method.
            trace_logger.Entering();
            // Stays null unless the inner code sets an explicit result. After the elevated
            // delegate finishes, null means no invalid entry and no failure, and leads to the OK
            // result and removal of the sanity row.
            ServiceExecutorReturn theReturn = null;
            try
            {
                // The delegate is only defined here; it runs later through
                // SVCoreUtility.RunWithElevatedPrivileges. It writes its outcome into the captured
                // theReturn local, which the code after the call then inspects.
                SPSecurity.CodeToRunElevated elevatedSecurity = new SPSecurity.CodeToRunElevated(delegate()
                {
                    // The site and web are opened from HostName plus RelativeUrl, so those two
                    // must concatenate to a full site URL. The using block disposes both once all
                    // list item work is done.
                    using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(this.HostName + this.RelativeUrl))
                    {
                        SPWeb web = sitePair.Web;
                        SPSite site = sitePair.Site;
                        // Lets item.Update() write to the list later in this delegate without the
                        // request validation SharePoint normally applies to updates.
                        web.AllowUnsafeUpdates = true;
                        // ListId must be a valid GUID string; otherwise the Guid constructor
                        // throws outside the inner try, and the outer catch turns the exception
                        // into the returned failure.
                        using (ContextWrapper cw = SVUtility.GetContextWrapper(site.ID, web.ID, new Guid(this.ListId)))
                        {
                            // This one context is used for every workflow query below. It is also
                            // the transaction that the inner catch rolls back when any step fails.
                            WFContext theContext = cw.GetContext();

                            // Any exception from here down is caught below: it rolls back the
                            // context's transaction and becomes the executor's failure result.
                            try
                            {
                                // Date/time helper built for this web and handed to the assignment
                                // query.
                                SVDateTime dt = new SVDateTime(web);

                                // ProcessId and Tag are inserted into quoted SQL literals, so each
                                // value passes through EscapeSqlValue, which doubles its single
                                // quotes.
                                WFAssignment[] assignments = WFAssignment.query(theContext, "Select * from WFASSIGNMENT where ProcessID='" + EscapeSqlValue(this.ProcessId) + "' and InternalTag='" + EscapeSqlValue(this.Tag) + "'", dt);

                                // Decides whether the sanity entry is discarded as invalid without
                                // calling any web service.
                                bool deleteassignment = false;

                                // No assignment exists for this process and tag, so there is
                                // nothing to execute and the entry is treated as invalid.
                                if (assignments == null || assignments.Length == 0)
                                {
                                    deleteassignment = true;
                                    logger.Debug("No Talberen Update assignment tag entry found in WFAssignment table for processID={0}.", this.ProcessId);
                                }
                                else if (!this.GetPluginSync(theConfig.Xml))
                                {
                                    // Reached only when the configuration XML has PluginSync set
                                    // to false. The entry starts out invalid and becomes valid as
                                    // soon as one assignment is not Completed. For example,
                                    // statuses Completed then Active stop the loop at the second
                                    // row with deleteassignment false. When PluginSync is true or
                                    // missing, this branch is skipped and execution goes ahead
                                    // even if every assignment is already completed.
                                    deleteassignment = true;

                                    foreach (WFAssignment assignment in assignments)
                                    {
                                        if (assignment.getStatus() != WFAssignmentState.Completed)
                                        {
                                            deleteassignment = false;
                                            logger.Debug("An talberen update entry with WFAssignmentId={0} found for execution.", assignment.getId());
                                            break;
                                        }
                                    }
                                }

                                // An invalid entry removes its SVSERVICESANITY row and returns OK
                                // with a message, so the scheduler treats it as handled rather
                                // than failed; no web service is called.
                                if (deleteassignment)
                                {
                                    PluginUtil.RemoveRowFromSVSERVICESANITY(this.HostName + this.RelativeUrl, this.ProcessId, this.Tag);
                                    theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK, "The Talberen update entry for ProcessID=" + this.ProcessId + " and internalTag=" + this.Tag + " is invalid.");
                                    logger.Info("The Talberen update entry for ProcessID={0} and internalTag={1} is invalid.", this.ProcessId, this.Tag);
                                }
                                else
                                {
                                    // The process supplies the definition id and the list item
                                    // reference. The definition carries the collection of
                                    // published web services to search by name.
                                    WFProcess process = WFProcess.fetch(theContext, this.ProcessId, theConfig.ConfigurationContext.svDT);
                                    WFProcessDef procDef = WFProcessDef.fetch(theContext, process.getDefinitionId(), theConfig.ConfigurationContext.svDT);
                                    TalberenWebServiceDataCollection collection = procDef.getTalberenWebServices(theContext);
                                    // With no published services, nothing below runs: theReturn
                                    // stays null, so Execute returns OK and removes the sanity row
                                    // without completing the assignment.
                                    if (collection != null && collection.Count > 0)
                                    {
                                        // The process reference id identifies the list item whose
                                        // FormXml is read and later written back.
                                        string referenceId = process.getReferenceId();
                                        SPListItem item = SVUtility.GetListItem(referenceId, web);
                                        // This GUID comes from the item's own parent list. It keys
                                        // the temp directory, the timestamp lookup and the WSDL
                                        // cache, and is separate from this.ListId, which only
                                        // opens the context.
                                        string listId = item.ParentList.ID.ToString();
                                        logger.Info("About to get the FormXml.");
                                        // The whole form instance is kept as XML in the FormXml
                                        // column; it is parsed below and replaced after the call.
                                        string formXml = (string)item["FormXml"];
                                        logger.Info("Got the FormXml.");
                                        // This local shadows the field of the same name, so the
                                        // substituted value never replaces the name the caller
                                        // set.
                                        string webServiceName = WebServiceName;

                                        ArgumentProcessor processor = new ArgumentProcessor(item, formXml);
                                        // Placeholders in the name are resolved from the item and
                                        // form XML, so one configured name can select different
                                        // published services per item.
                                        webServiceName = processor.ProcessArgumentSubstitutions(webServiceName);

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Web Service Name: {0}", webServiceName);
                                        }

                                        logger.Info("About to get the Talberen data.");
                                        // An unknown name yields null. The call is then skipped
                                        // and, as with no services, Execute returns OK without
                                        // completing the assignment.
                                        TalberenWebServiceData wsData = collection.GetDataByName(webServiceName);
                                        logger.Info("Got the Talberen data.");
                                        if (wsData != null)
                                        {
                                            logger.Info("BRANCH: Web Service data is non-null.");
                                            // The parsed document is changed in place by the
                                            // output composers in both branches and serialized
                                            // back into FormXml afterwards.
                                            XmlDocument doc = new XmlDocument();
                                            doc.LoadXml(formXml);
                                            // The namespace manager supplies the "my:" prefix used
                                            // by every group, allowRun and mapping XPath below.
                                            XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(doc);
                                            // Starts as the published WSDL location; third-party
                                            // services replace it below with a cached local
                                            // location.
                                            string wsLoc = wsData.Wsdl;

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("wsdl: {0}", wsLoc);
                                            }
                                            //create temp directory
                                            SVConfigurationContext svConfig = new SVConfigurationContext(web);
                                            IGlobalConfiguration globConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svConfig);

                                            // Generated proxy assemblies go under
                                            // TempDirectory\ws\<list GUID>. For example, a
                                            // TempDirectory of D gives D\ws\<list GUID>, and each
                                            // level is created if it is missing.
                                            string tempDir = globConfig.GetValue("TempDirectory");
                                            tempDir = System.IO.Path.Combine(tempDir, "ws");
                                            if (!Directory.Exists(tempDir))
                                            {
                                                Directory.CreateDirectory(tempDir);
                                            }
                                            string instancePath = System.IO.Path.Combine(tempDir, listId);
                                            if (!Directory.Exists(instancePath))
                                            {
                                                Directory.CreateDirectory(instancePath);
                                            }

                                            // The stored timestamp for this list and process
                                            // definition drives both the cache check and the
                                            // cached assembly name.
                                            string timestampFile =
                                                WFProcessHelper.GetProcessTimeStampFromDB(theContext, listId, procDef.getName());
                                            bool clearcache = false;
                                            // Without a timestamp the cache is never cleared;
                                            // ShouldClearCache is consulted only when one exists.
                                            if (!String.IsNullOrEmpty(timestampFile))
                                            {
                                                clearcache = SVUtility.ShouldClearCache(theContext, listId, procDef.getName(), wsData, instancePath, timestampFile);
                                            }

                                            // A third-party service is called through a WSDL
                                            // location returned by GetWSDLLocation. That location
                                            // is built from the instance path and honours the
                                            // clear-cache decision.
                                            if (wsData.IsThirdPartyWSDL)
                                            {
                                                logger.Info("Processing third party WSDL");

                                                wsLoc = SVUtility.GetWSDLLocation(theContext, wsData, listId, procDef.getName(), instancePath, clearcache);
                                            }

                                            string asmVersion = string.Empty;
                                            // The timestamp is formatted as hours, minutes,
                                            // seconds, day, month and four-digit year with no
                                            // separators: a 14-digit name. A new timestamp
                                            // therefore gives the proxy a new cached assembly
                                            // name. Convert.ToDateTime returns DateTime.MinValue
                                            // for a null string and throws FormatException for
                                            // text it cannot parse; that exception lands in the
                                            // inner catch.
                                            DateTime dtVersion = Convert.ToDateTime(timestampFile);
                                            asmVersion = dtVersion.ToString("HHmmssddMMyyyy");

                                            if (clearcache)
                                            {
                                                // ClearCache reports its outcome as a string, and
                                                // that string is logged at error level whenever a
                                                // clear was requested.
                                                string error = DynamicWebServiceProxy.ClearCache(wsLoc, instancePath);
                                                logger.Error("Error occured while clearing cache: " + error);
                                            }

                                            string username = wsData.Username;
                                            string password = wsData.Password;
                                            string domain = wsData.Domain;

                                            DynamicWebServiceProxy wsProxy = new DynamicWebServiceProxy();

                                            wsProxy.CacheAssemblyName = asmVersion;
                                            // Timeout defaults to 500000. The
                                            // WebServiceProxyTimeout setting overrides it, and a
                                            // value that is not an integer falls back to the same
                                            // default.
                                            int timeout = 500000;
                                            if (!int.TryParse(globConfig.GetValue("WebServiceProxyTimeout", "500000"), out timeout))
                                            {
                                                timeout = 500000;
                                            }

                                            // The proxy modifier and assembly path must be set
                                            // before ConfiguredMethodInfo is read below, because
                                            // that read is what loads or generates the proxy.
                                            wsProxy.ProxyModifier = new ZenteVex.Form.ProxyModifierRunResponseImpl();

                                            wsProxy.AssemblyTemporaryPath = instancePath;
                                            // Remains null unless explicit credentials apply. The
                                            // later call-credential step reuses it, so the WSDL
                                            // download and the service call always use the same
                                            // identity.
                                            NetworkCredential creds = null;
                                            //if user name or password is empty then we dont want to use the username and password
                                            if (!wsData.IsWindowsAuthentication && !(username == null || username.Length == 0 || password == null))
                                            {
                                                // Explicit credentials are used only when the
                                                // service is not set to Windows authentication, the
                                                // username is non-empty and the password is
                                                // non-null; an empty password is accepted. The
                                                // domain may be empty.
                                                logger.Info("BRANCH: About to set the WSDL credentials.");

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Username: {0}", username);
                                                    if (!string.IsNullOrEmpty(domain))
                                                    {
                                                        logger.Debug("Domain: {0}", domain);
                                                    }
                                                }
                                                creds = new NetworkCredential(username, password, domain);
                                                wsProxy.WsdlCredentials = creds;
                                            }
                                            else
                                            {
                                                logger.Info("BRANCH: About to set DEFAULT WSDL credentials.");
                                                // Otherwise the WSDL is fetched with the default
                                                // network credentials of the identity running the
                                                // elevated code.
                                                wsProxy.WsdlCredentials = CredentialCache.DefaultNetworkCredentials;
                                            }

                                            // WSDL, timeout and method name must all be assigned
                                            // before ConfiguredMethodInfo is read two steps later.
                                            wsProxy.Wsdl = wsLoc;
                                            wsProxy.Timeout = timeout;

                                            if (wsData.IsThirdPartyWSDL)
                                            {
                                                // Third-party services call the operation named at
                                                // publish time. For the built-in service, the choice
                                                // is between RunWithSAPCreds and Run, depending on
                                                // the UseSAPCredentials option.
                                                wsProxy.MethodName = wsData.OperationName;
                                            }
                                            else
                                            {
                                                if (wsData.UseSAPCredentials)
                                                    wsProxy.MethodName = "RunWithSAPCreds";
                                                else
                                                    wsProxy.MethodName = "Run";
                                            }

                                            //Get Method Info
                                            MethodInfo method = wsProxy.ConfiguredMethodInfo;
                                            // The method's declared parameters drive both
                                            // composition loops, and AddParameter is called once
                                            // per parameter in this order, so the argument list
                                            // matches the signature.
                                            ParameterInfo[] paramInfos = method.GetParameters();

                                            // Call credentials mirror the WSDL credentials chosen
                                            // above.
                                            if (creds != null)
                                            {
                                                logger.Info("BRANCH: About to set the credentials.");

                                                wsProxy.Credentials = creds;
                                            }
                                            else
                                            {
                                                logger.Info("BRANCH: About to set DEFAULT credentials.");
                                                wsProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                                            }

                                            // A repeating service makes one call per repeating
                                            // node, with input and output scoped to that node. A
                                            // single request makes one call against the whole
                                            // document.
                                            if (wsData.IsRepeating)
                                            {
                                                // The first element in the document named after the
                                                // group is used; the "my" prefix comes from nsmgr.
                                                XmlNode ws = doc.SelectSingleNode("//my:" + wsData.GroupName, nsmgr);

                                                // If the group node is missing, no call is made and
                                                // the assignment is not completed, yet Execute still
                                                // returns OK and removes the sanity row.
                                                if (ws != null)
                                                {
                                                    logger.Info("BRANCH: Node with Web Service Group name is not null.");

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Web Service Group Name: {0}", wsData.GroupName);
                                                    }

                                                    // The group's first child serves as a template, and
                                                    // its XPath selects every sibling instance in the
                                                    // document. If the path comes back empty, the loop
                                                    // and CompleteAssignment are both skipped.
                                                    XmlNode wsRoot = ws.FirstChild;
                                                    string wsXpath = FormUtility.GetXPath(wsRoot, false);

                                                    if (!string.IsNullOrEmpty(wsXpath))
                                                    {
                                                        logger.Info("BRANCH: Web Service Group is Repeating.");

                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Xpath of repeating Web Service root node: {0}", wsXpath);
                                                        }

                                                        // The navigator comes from the XmlDocument itself,
                                                        // so each selected node can be turned back into an
                                                        // XmlNode of doc and edited in place.
                                                        XPathNodeIterator iterator = doc.CreateNavigator().Select(wsXpath, nsmgr);
                                                        int repeatingItemIndex = 0;
                                                        while (iterator.MoveNext())
                                                        {
                                                            // Counting starts at 1 and includes nodes skipped
                                                            // for having no children: the third matched node
                                                            // gets index 3 whatever happened to the first two.
                                                            // FileContent receives this index.
                                                            repeatingItemIndex++;

                                                            logger.Info("BRANCH: Entering in Web Service while loop for repeating section.");

                                                            XPathNavigator rootNav = iterator.Current;
                                                            if (rootNav.HasChildren)
                                                            {
                                                                // This cast works only because the navigator was
                                                                // created from an XmlDocument. wsNode is the live
                                                                // node, so output written under it lands in doc.
                                                                XmlNode wsNode = ((IHasXmlNode)rootNav).GetNode();
                                                                bool allowRun = true;
                                                                // The flag is a descendant named <group>_allowRun;
                                                                // for a group "Orders" that is my:Orders_allowRun.
                                                                // When the flag is absent the call runs, and when it
                                                                // is empty the call is skipped. Otherwise
                                                                // Convert.ToBoolean accepts "true" or "false" in any
                                                                // case and throws for other text.
                                                                XmlNode allowrunNode = wsNode.SelectSingleNode(".//my:" + wsData.GroupName + "_allowRun", nsmgr);

                                                                if (allowrunNode != null)
                                                                {
                                                                    allowRun = allowrunNode.InnerText != string.Empty ? Convert.ToBoolean(allowrunNode.InnerText) : false;
                                                                }

                                                                if (allowRun)
                                                                {
                                                                    // One argument is added per declared parameter, in
                                                                    // signature order, with the current node as the
                                                                    // source of input values.
                                                                    foreach (ParameterInfo info in paramInfos)
                                                                    {
                                                                        // An attachment source tied to the current repeating
                                                                        // index is created for every parameter and passed to
                                                                        // the composers.
                                                                        FileContent sharePointFile = null;
                                                                        if (item != null)
                                                                        {
                                                                            sharePointFile = new FileContent(item, wsData, repeatingItemIndex);
                                                                        }

                                                                        Type paramType = info.ParameterType;

                                                                        // Out parameters get a null placeholder, so
                                                                        // positions still line up with the signature.
                                                                        if (info.IsOut)
                                                                        {
                                                                            wsProxy.AddParameter(null);
                                                                        }
                                                                        else
                                                                        {
                                                                            // For ref parameters the element type is used, so
                                                                            // type checks and instance creation see the
                                                                            // underlying type rather than the by-ref type.
                                                                            if (paramType.IsByRef)
                                                                            {
                                                                                paramType = paramType.GetElementType();
                                                                            }

                                                                            string typeName = paramType.Name;
                                                                            bool isEnum = paramType.IsEnum;
                                                                            bool isArray = paramType.IsArray;

                                                                            // For arrays, the element type name decides between
                                                                            // basic and complex handling and is the name used to
                                                                            // create instances.
                                                                            if (isArray)
                                                                            {
                                                                                typeName = paramType.GetElementType().Name;
                                                                            }

                                                                            // Complex types are created from the generated proxy
                                                                            // assembly and filled from mapped XML, while basic
                                                                            // types and enums are read directly as user input.
                                                                            if (!SVCoreUtility.IsBasicType(typeName) && !isEnum)
                                                                            {
                                                                                // Instances are created by simple type name from the
                                                                                // proxy's generated assembly, so the name must exist
                                                                                // there.
                                                                                object RequestObj = wsProxy.CreateInstance(typeName);
                                                                                ArrayList mappingXmlDataItems = new ArrayList();
                                                                                ArrayList w = wsProxy.OutParameters;
                                                                                bool val = wsData.Validate;
                                                                                bool useSAPCredentials = wsData.UseSAPCredentials;

                                                                                // Input mapping is limited to the current repeating
                                                                                // node and resolved with the "my" namespace manager.
                                                                                XmlToObjectComposer inputCompose = new XmlToObjectComposer(wsNode, RequestObj, wsData.InputMappingItems, mappingXmlDataItems,
                                                                                                                                           sharePointFile, new InstanceFactoryThinktectureImpl(wsProxy), nsmgr);

                                                                                // A single object is filled in place and added. For
                                                                                // an array parameter the composer builds and returns
                                                                                // the whole array.
                                                                                if (!isArray)
                                                                                {
                                                                                    inputCompose.Compose(typeName);
                                                                                    wsProxy.AddParameter(RequestObj);
                                                                                }
                                                                                else
                                                                                {
                                                                                    object composedObject = inputCompose.ComposeArrayParameters(typeName);
                                                                                    wsProxy.AddParameter(composedObject);
                                                                                }

                                                                                // For the built-in service, a SAPCreds argument must
                                                                                // end up with non-null, non-empty SAPUser and
                                                                                // SAPPassword after composition. Otherwise the
                                                                                // thrown exception rolls back the context and
                                                                                // becomes the executor's failure.
                                                                                if (!wsData.IsThirdPartyWSDL && typeName.Equals("SAPCreds"))
                                                                                {
                                                                                    //We need to know whether SAPUser and SAPPassword fields have really been filled by user.
                                                                                    ReflectionWrapper sapCredsObject = new ReflectionWrapper(RequestObj);
                                                                                    if (sapCredsObject.GetObjectValue("SAPPassword") == null || sapCredsObject.GetObjectValue("SAPUser") == null)
                                                                                    {
                                                                                        throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + rm.GetString("UseSAPCredentials") + "\" option checked.");
                                                                                    }
                                                                                    else if (sapCredsObject.GetObjectValue("SAPPassword") != null && sapCredsObject.GetObjectValue("SAPUser") != null)
                                                                                    {
                                                                                        // The reflected values are cast to string, so a
                                                                                        // length of zero for either field counts as missing
                                                                                        // input.
                                                                                        if (((string)sapCredsObject.GetObjectValue("SAPPassword")).Length < 1 || ((string)sapCredsObject.GetObjectValue("SAPUser")).Length < 1)
                                                                                            throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + rm.GetString("UseSAPCredentials") + "\" option checked.");
                                                                                    }
                                                                                }
                                                                                else if (!wsData.IsThirdPartyWSDL && typeName.Equals("WindowsCreds"))
                                                                                {
                                                                                    // A WindowsCreds argument gets the same check for
                                                                                    // WindowsUserName and WindowsPassword: null or empty
                                                                                    // values stop the call with an exception.
                                                                                    ReflectionWrapper windowsCredsObject = new ReflectionWrapper(RequestObj);
                                                                                    if (windowsCredsObject.GetObjectValue("WindowsUserName") == null || windowsCredsObject.GetObjectValue("WindowsPassword") == null)
                                                                                    {
                                                                                        if (logger.IsDebugEnabled)
                                                                                        {
                                                                                            logger.Info("Windows credentials object is null.");
                                                                                        }
                                                                                        throw new Exception("Windows Username or Windows Password fields cannot be empty");
                                                                                    }
                                                                                    else if (windowsCredsObject.GetObjectValue("WindowsUserName") != null && windowsCredsObject.GetObjectValue("WindowsPassword") != null)
                                                                                    {
                                                                                        if (((string)windowsCredsObject.GetObjectValue("WindowsUserName")).Length < 1 || ((string)windowsCredsObject.GetObjectValue("WindowsPassword")).Length < 1)
                                                                                        {
                                                                                            if (logger.IsDebugEnabled)
                                                                                            {
                                                                                                logger.Info("Windows credentials not entered by user.");
                                                                                            }
                                                                                            throw new Exception("Windows Username and Windows Password fields cannot be empty.");
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // The parameter's own name is the key used to find
                                                                                // its value among the input mappings.
                                                                                string inputName = info.Name;

                                                                                BasicInputTypesComposer basicInputTypes =
                                                                                     new BasicInputTypesComposer(info, wsNode, sharePointFile, wsData.InputMappingItems, isEnum, nsmgr);
                                                                                // The value is converted to the unwrapped parameter
                                                                                // type, or to an array of it when isArray is set,
                                                                                // before being added in signature order.
                                                                                object retVal = basicInputTypes.GetUserInput(inputName, paramType, isArray);
                                                                                wsProxy.AddParameter(retVal);
                                                                            }
                                                                        }
                                                                    }
                                                                    //Handle Headers
                                                                    logger.Info("Going to process input header fields.");
                                                                    // Every public field of the proxy instance is
                                                                    // treated as a header. Each gets a fresh instance of
                                                                    // its field type, composed from the current node's
                                                                    // XML, and is assigned to the proxy before the call.
                                                                    FieldInfo[] inputHeaders = wsProxy.Instance.GetType().GetFields();
                                                                    foreach (FieldInfo info in inputHeaders)
                                                                    {
                                                                        string rs = info.FieldType.Name;
                                                                        object fieldinstance = wsProxy.CreateInstance(rs);
                                                                        ArrayList mappingXmlDataItemsSAPHeader = new ArrayList();
                                                                        XmlToObjectComposer inputCompose = new XmlToObjectComposer(wsNode, fieldinstance,
                                                                                                        wsData.InputMappingItems, mappingXmlDataItemsSAPHeader, null,
                                                                                                        new InstanceFactoryThinktectureImpl(wsProxy), nsmgr);

                                                                        inputCompose.Compose(rs);
                                                                        // Header objects are stored on the proxy instance;
                                                                        // after the call, the same fields are read back for
                                                                        // output mapping.
                                                                        info.SetValue(wsProxy.Instance, fieldinstance);
                                                                    }
                                                                    logger.Info("Processed input headers");
                                                                    //EndHeaders

                                                                    object res = wsProxy.InvokeCall();

                                                                    // A null result skips every write-back for this
                                                                    // node. The assignment is still completed once the
                                                                    // loop finishes.
                                                                    if (res != null)
                                                                    {
                                                                        // Return values are mapped into the current
                                                                        // repeating node, which changes doc in place.
                                                                        ObjectToXmlComposer outputCompose =
                                                                                    new ObjectToXmlComposer(res, wsNode, wsData.OutputMappingItems, nsmgr);

                                                                        outputCompose.Compose();

                                                                        //get OutRef objects
                                                                        SVUtility.ComposeOutRef(wsData, wsNode, wsProxy, nsmgr);
                                                                        //Handle Headers
                                                                        logger.Info("Going to process output header fields.");
                                                                        foreach (FieldInfo info in inputHeaders)
                                                                        {
                                                                            // Each header field is read again after the call.
                                                                            // Only output mappings whose DataType equals that
                                                                            // field's type name are applied to it; a field of
                                                                            // type X uses just the mappings with DataType "X".
                                                                            object rs = wsProxy.Instance.GetType().GetField(info.Name).GetValue(wsProxy.Instance);
                                                                            TalberenMappingDataCollection outputMappingItemsSAPHeader = new TalberenMappingDataCollection();
                                                                            foreach (TalberenMappingData wdata in wsData.OutputMappingItems)
                                                                            {
                                                                                if (wdata.DataType.Equals(info.FieldType.Name))
                                                                                {
                                                                                    outputMappingItemsSAPHeader.Add(wdata);
                                                                                }
                                                                            }
                                                                            ObjectToXmlComposer outputComposeSAPHeader = new ObjectToXmlComposer(rs, wsNode, outputMappingItemsSAPHeader, nsmgr);
                                                                            outputComposeSAPHeader.Compose();
                                                                        }
                                                                        logger.Info("Processed output headers");
                                                                        //EndHeaders

                                                                        formXml = SVUtility.GetString(doc);
                                                                        // The full document is serialized and saved once per
                                                                        // repeating node, so the item is updated as many
                                                                        // times as nodes run.
                                                                        item["FormXml"] = formXml;

                                                                        // For FormEx lists, exported form values are also
                                                                        // copied into the item's own columns before saving.
                                                                        if (SVCoreUtility.IsFormExList(item.ParentList))
                                                                        {
                                                                            UpdateExportFields(formXml, theContext, web, item);
                                                                        }

                                                                        try
                                                                        {
                                                                            // On an SPException the item is fetched again,
                                                                            // FormXml and the exported columns are applied
                                                                            // again, and Update is retried once. A second
                                                                            // failure propagates to the inner catch and rolls
                                                                            // back.
                                                                            item.Update();
                                                                        }
                                                                        catch (SPException e)
                                                                        {
                                                                            //It is possible user has already modified some fields and item.Update() will throw
                                                                            //As a workaround, lets refresh the item and re apply the changes
                                                                            logger.Error("Exception thrown while updating the list item - Again trying to refresh the list item and update back: {0}", e.ToString());
                                                                            // A fresh copy picks up any concurrent changes, so
                                                                            // the retry is not rejected for the same reason. The
                                                                            // refreshed item is also the one used for later
                                                                            // nodes.
                                                                            item = SVUtility.GetListItem(referenceId, web);

                                                                            item["FormXml"] = formXml;

                                                                            if (SVCoreUtility.IsFormExList(item.ParentList))
                                                                            {
                                                                                UpdateExportFields(formXml, theContext, web, item);
                                                                            }

                                                                            item.Update();
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // Runs once after all repeating nodes have been
                                                        // processed, whether or not any call actually ran.
                                                        CompleteAssignment(theContext, this.ProcessId, this.Tag);
                                                    }
                                                }
                                            }
                                            else //Single request
                                            {
                                                // Same parameter composition as the repeating
                                                // branch, but values come from the whole document
                                                // and FileContent has no repeating index.
                                                foreach (ParameterInfo info in paramInfos)
                                                {
                                                    FileContent sharePointFile = null;
                                                    if (item != null)
                                                    {
                                                        sharePointFile = new FileContent(item, wsData);
                                                    }

                                                    Type paramType = info.ParameterType;

                                                    if (info.IsOut)
                                                    {
                                                        wsProxy.AddParameter(null);
                                                    }
                                                    else
                                                    {
                                                        if (paramType.IsByRef)
                                                        {
                                                            paramType = paramType.GetElementType();
                                                        }

                                                        string typeName = paramType.Name;
                                                        bool isEnum = paramType.IsEnum;
                                                        bool isArray = paramType.IsArray;

                                                        if (isArray)
                                                        {
                                                            typeName = paramType.GetElementType().Name;
                                                        }

                                                        if (!SVCoreUtility.IsBasicType(typeName) && !isEnum)
                                                        {
                                                            object RequestObj = wsProxy.CreateInstance(typeName);
                                                            ArrayList mappingXmlDataItems = new ArrayList();
                                                            ArrayList w = wsProxy.OutParameters;
                                                            bool val = wsData.Validate;
                                                            bool useSAPCredentials = wsData.UseSAPCredentials;

                                                            // This composer receives doc and no namespace
                                                            // manager, unlike the repeating branch; the
                                                            // basic-type composer below does receive nsmgr.
                                                            XmlToObjectComposer inputCompose = new XmlToObjectComposer(doc, RequestObj, wsData.InputMappingItems, mappingXmlDataItems,
                                                                sharePointFile, new InstanceFactoryThinktectureImpl(wsProxy));

                                                            if (!isArray)
                                                            {
                                                                inputCompose.Compose(typeName);
                                                                wsProxy.AddParameter(RequestObj);
                                                            }
                                                            else
                                                            {
                                                                object composedObject = inputCompose.ComposeArrayParameters(typeName);
                                                                wsProxy.AddParameter(composedObject);
                                                            }

                                                            if (!wsData.IsThirdPartyWSDL && typeName.Equals("SAPCreds"))
                                                            {
                                                                //We need to know whether SAPUser and SAPPassword fields have really been filled by user.
                                                                ReflectionWrapper sapCredsObject = new ReflectionWrapper(RequestObj);
                                                                if (sapCredsObject.GetObjectValue("SAPPassword") == null || sapCredsObject.GetObjectValue("SAPUser") == null)
                                                                {
                                                                    throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + rm.GetString("UseSAPCredentials") + "\" option checked.");
                                                                }
                                                                else if (sapCredsObject.GetObjectValue("SAPPassword") != null && sapCredsObject.GetObjectValue("SAPUser") != null)
                                                                {
                                                                    if (((string)sapCredsObject.GetObjectValue("SAPPassword")).Length < 1 || ((string)sapCredsObject.GetObjectValue("SAPUser")).Length < 1)
                                                                        throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + rm.GetString("UseSAPCredentials") + "\" option checked.");
                                                                }
                                                            }
                                                            else if (!wsData.IsThirdPartyWSDL && typeName.Equals("WindowsCreds"))
                                                            {
                                                                ReflectionWrapper windowsCredsObject = new ReflectionWrapper(RequestObj);
                                                                if (windowsCredsObject.GetObjectValue("WindowsUserName") == null || windowsCredsObject.GetObjectValue("WindowsPassword") == null)
                                                                {
                                                                    if (logger.IsDebugEnabled)
                                                                    {
                                                                        logger.Info("Windows credentials object is null.");
                                                                    }
                                                                    throw new Exception("Windows Username or Windows Password fields cannot be empty");
                                                                }
                                                                else if (windowsCredsObject.GetObjectValue("WindowsUserName") != null && windowsCredsObject.GetObjectValue("WindowsPassword") != null)
                                                                {
                                                                    if (((string)windowsCredsObject.GetObjectValue("WindowsUserName")).Length < 1 || ((string)windowsCredsObject.GetObjectValue("WindowsPassword")).Length < 1)
                                                                    {
                                                                        if (logger.IsDebugEnabled)
                                                                        {
                                                                            logger.Info("Windows credentials not entered by user.");
                                                                        }
                                                                        throw new Exception("Windows Username and Windows Password fields cannot be empty.");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            string inputName = info.Name;

                                                            // Basic and enum parameters are read from the whole
                                                            // document, keyed by the parameter name.
                                                            BasicInputTypesComposer basicInputTypes =
                                                                 new BasicInputTypesComposer(info, doc, sharePointFile, wsData.InputMappingItems, isEnum, nsmgr);
                                                            object retVal = basicInputTypes.GetUserInput(inputName, paramType, isArray);
                                                            wsProxy.AddParameter(retVal);
                                                        }
                                                    }
                                                }
                                                //Handle Headers
                                                logger.Info("Going to process input headers");
                                                // Headers work as in the repeating branch: each
                                                // public proxy field is filled from document-wide
                                                // mappings before the call.
                                                FieldInfo[] inputHeaders = wsProxy.Instance.GetType().GetFields();
                                                foreach (FieldInfo info in inputHeaders)
                                                {
                                                    string rs = info.FieldType.Name;
                                                    object fieldinstance = wsProxy.CreateInstance(rs);
                                                    ArrayList mappingXmlDataItemsSAPHeader = new ArrayList();
                                                    XmlToObjectComposer inputCompose = new XmlToObjectComposer(doc, fieldinstance,
                                                                                        wsData.InputMappingItems, mappingXmlDataItemsSAPHeader, null,
                                                                                        new InstanceFactoryThinktectureImpl(wsProxy));
                                                    inputCompose.Compose(rs);
                                                    info.SetValue(wsProxy.Instance, fieldinstance);
                                                }
                                                logger.Info("Processed input headers");
                                                //EndHeaders

                                                object res = wsProxy.InvokeCall();

                                                // A null result skips the write-back and item
                                                // update, but the assignment is still completed
                                                // below.
                                                if (res != null)
                                                {
                                                    // Results are mapped into doc. The serialization
                                                    // below reads the composer's Document property
                                                    // rather than doc directly.
                                                    ObjectToXmlComposer outputCompose =
                                                                new ObjectToXmlComposer(res, doc, wsData.OutputMappingItems);

                                                    outputCompose.Compose();

                                                    //get OutRef objects
                                                    SVUtility.ComposeOutRef(wsData, doc, wsProxy);
                                                    //Handle Headers
                                                    logger.Info("Going to process output headers");
                                                    foreach (FieldInfo info in inputHeaders)
                                                    {
                                                        object rs = wsProxy.Instance.GetType().GetField(info.Name).GetValue(wsProxy.Instance);
                                                        TalberenMappingDataCollection outputMappingItemsSAPHeader = new TalberenMappingDataCollection();
                                                        foreach (TalberenMappingData wdata in wsData.OutputMappingItems)
                                                        {
                                                            if (wdata.DataType.Equals(info.FieldType.Name))
                                                            {
                                                                outputMappingItemsSAPHeader.Add(wdata);
                                                            }
                                                        }
                                                        // Header outputs are again filtered to the mappings
                                                        // whose DataType matches the field's type name.
                                                        ObjectToXmlComposer outputComposeSAPHeader = new ObjectToXmlComposer(rs, doc, outputMappingItemsSAPHeader);
                                                        outputComposeSAPHeader.Compose();
                                                    }
                                                    logger.Info("Processed output headers");
                                                    //EndHeaders

                                                    formXml = SVUtility.GetString(outputCompose.Document);
                                                    // The updated XML replaces the stored form. Exported
                                                    // columns follow for FormEx lists, and the update is
                                                    // retried once on an SPException.
                                                    item["FormXml"] = formXml;

                                                    if (SVCoreUtility.IsFormExList(item.ParentList))
                                                    {
                                                        UpdateExportFields(formXml, theContext, web, item);
                                                    }

                                                    try
                                                    {
                                                        item.Update();
                                                    }
                                                    catch (SPException e)
                                                    {
                                                        //It is possible user has already modified some fields and item.Update() will throw
                                                        //As a workaround, lets refresh the item and re apply the changes
                                                        logger.Error("Exception thrown while updating the list item - Again trying to refresh the list item and update back: {0}", e.ToString());
                                                        // The refresh and reapply make the retry work
                                                        // against the current version of the item.
                                                        item = SVUtility.GetListItem(referenceId, web);

                                                        item["FormXml"] = formXml;

                                                        if (SVCoreUtility.IsFormExList(item.ParentList))
                                                        {
                                                            UpdateExportFields(formXml, theContext, web, item);
                                                        }

                                                        item.Update();
                                                    }
                                                }

                                                // Completion is the last step. Any earlier exception
                                                // skips it, so the assignment stays open.
                                                CompleteAssignment(theContext, this.ProcessId, this.Tag);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Rolling back undoes the workflow changes made through this
                                // context. Setting theReturn means the sanity row is kept and the
                                // failure is reported.
                                theContext.rollBackTransaction();
                                logger.Error("Exception thrown - rolling back: {0}", ex.ToString());
                                theReturn = new ServiceExecutorReturn(ex);
                            }
                        } // end of contextwrapper
                    }
                });

                ////////////////////////////////////////////////////////////
                // Run the delegate using our stored perms
                SVCoreUtility.RunWithElevatedPrivileges(elevatedSecurity);

                // A null result covers both a completed call and the no-op paths (no service, no
                // group node, empty XPath). Each of these returns OK and removes the sanity row.
                if (theReturn == null)
                {
                    theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                    PluginUtil.RemoveRowFromSVSERVICESANITY(this.HostName + this.RelativeUrl, this.ProcessId, this.Tag);
                }
            }
            catch (System.Exception e)
            {
                // Catches failures outside the inner try, such as opening the site, creating the
                // context wrapper or elevating. These are reported without a rollback.
                logger.Error(e.ToString());
                theReturn = new ServiceExecutorReturn(e);
            }
            // Reached on success and on caught failures alike, since both catch blocks fall
            // through to here.
            trace_logger.Exiting();
            return theReturn;
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// Updates exported fields
        /// </summary>
        /// <param name="theFormXml">The doc</param>
        /// <param name="theContext">SV Context</param>
        /// <param name="theWeb">SPWeb</param>
        /// <param name="theListItem">SPListItem</param>
        private void UpdateExportFields(string theFormXml, WFContext theContext, SPWeb theWeb, SPListItem theListItem)
        {
            // Called only for FormEx lists, after FormXml has been assigned and before
            // item.Update, so the column values and the XML are saved together.
            trace_logger.Entering();

            try
            {
                // The form definition is found by the list's title, so the list title must match
                // the form name.
                SPList list = theListItem.ParentList;
                string formName = list.Title;

                // The form source factory is resolved through InstanceFactory by its interface
                // type, then bound to this web's URL.
                IFormSourceFactory fsFactory =
                    (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));

                logger.Info("Got the FormSourceFactory.");

                IFormSource formSource = fsFactory.GetFormSource(theWeb.Url);

                logger.Info("Got the FormSource.");

                IForm form = formSource.GetForm(theContext.GetConfigurationContext(), formName);

                // An unknown form leaves the columns unchanged and returns before the Exiting
                // trace.
                if (form == null)
                {
                    return;
                }

                logger.Info("Got the Form.");

                Hashtable parameters = new Hashtable();

                // Exported values are extracted from the XML into the hashtable; the lookup below
                // keys them by column title.
                FormUtility.ProcessExportedFields(parameters, form, theFormXml, null);

                logger.Info("Processed the Fields.");

                FormElementInfo[] finfos = form.GetFormElementInfos();

                logger.Info("Got the FormElementInfos.");

                // Only editable columns are considered: not read-only, not inherited from the base
                // type and not hidden.
                foreach (SPField field in list.Fields)
                {
                    if (!field.ReadOnlyField && !field.FromBaseType && !field.Hidden)
                    {
                        logger.Info("Found a field.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Field Name: {0}", field.Title);
                        }

                        logger.Info("About to iterate through the exported fields.");

                        // A linear search for a form element whose Field equals the column title.
                        // Only the first match is used.
                        for (int i = 0; i < finfos.Length; i++)
                        {
                            if (field.Title == finfos[i].Field)
                            {
                                logger.Info("Matched the field.");

                                object retVal = parameters[field.Title];

                                // A null value leaves the column as it was, so a missing export
                                // never clears existing data.
                                if (retVal != null)
                                {
                                    logger.Info("The value was non-null.");

                                    theListItem[field.Title] = retVal;
                                }

                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Error(e.ToString());
                // The exception is logged and rethrown to Execute's inner catch, which rolls back
                // the context.
                throw e;
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Gets Plugin sync from xml
        /// </summary>
        /// <param name="pStrXml">XML</param>
        /// <returns>Boolean value</returns>
        private bool GetPluginSync(string pStrXml)
        {
            trace_logger.Entering();
            // Defaults to true, so a missing PluginSync element, unreadable XML or an unparseable
            // value all mean the executor runs without checking assignment status.
            bool Synch = true;
            XmlDocument pXmlDoc = new XmlDocument();
            try
            {
                pXmlDoc.LoadXml(pStrXml);
                // Takes the first PluginSync element anywhere in the configuration XML, with no
                // namespace.
                XmlNode node = pXmlDoc.SelectSingleNode("//PluginSync");
                if (node != null)
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case, with surrounding
                    // whitespace. Any other text throws FormatException, which the catch below
                    // absorbs, leaving the default.
                    Synch = Convert.ToBoolean(node.InnerText);
                }
                else
                {
                    logger.Info("Node not found.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed or null XML, is logged with the stack trace
                // only and the default is returned.
                logger.Error("Error loading Plugin Xml " + ex.StackTrace);
            }
            logger.Info("Returning:" + Synch.ToString());
            trace_logger.Exiting();
            return Synch;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>Escaped text</returns>
        private static string EscapeSqlValue(object value)
        {
            // Convert.ToString turns null into an empty string, and each single quote is doubled
            // so the value stays inside its quoted literal: a'b becomes a''b.
            return Convert.ToString(value).Replace("'", "''");
        }
        #endregion
    }
}
