/*
 * Exposes workflow operations to SOAP clients running inside a SharePoint web. Callers can start,
 * complete, reassign and cancel processes on list items or form lists, query assignments, and read
 * or write list items through small XML request documents. Most methods get the current SPWeb from
 * the HTTP context, open a WFContext through a ContextWrapper, and wrap the engine calls in
 * beginTransaction and commitTransaction, rolling back on exceptions. A group of mobile-oriented
 * methods reads the files of a form template from a disk cache and turns its views, sample data
 * and schema into field descriptions and field values. The instance holds configuration read in
 * the constructor and a cabinetFileList that is filled during template extraction.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Principal;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.ComponentModel;
using Microsoft.SharePoint.Administration;
using System.Web.Services.Protocols;

using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.Form;
using srvhandler = ZenteVex.SharePoint.Impl;

namespace SVProcess
{
    [WebService(Namespace = "http:/workflow-host.example/SVProcess/")]
    public partial class SVProcess : System.Web.Services.WebService
    {
        /// <summary>
        /// Each logger is named after the declaring type: logger gets info, warnings and errors,
        /// and trace_logger, whose name starts with "Trace.", records Entering and Exiting around
        /// most methods. timer_logger uses the prefix "Timer.".
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());  
        /// <summary>
        /// Connection string used only by fetchDesign and getAllProcDef, which build their own
        /// WFContext and open it directly instead of going through a ContextWrapper.
        /// </summary>
        private string sqlconnection;
        private string pluginDir;
        /// <summary>
        /// Working directory passed to SVProcessHelper.getManifestFile when reAssignment or
        /// completeAssignment saves a submitted form into its SharePoint item.
        /// </summary>
        private string tempDir;
        /// <summary>
        /// The impersonation values are read from the web's global configuration in the
        /// constructor; the password comes from GetPValue while every other value comes from
        /// GetValue.
        /// </summary>
        private string SharePointImpersonationUsername;
        private string SharePointImpersonationDomain;
        private string SharePointImpersonationPassword;
        private string AdminEmailReturnAddress;
        /// <summary>
        /// Built from the current web's URL. Its svDT is passed to every engine query and process
        /// fetch, and GetImage uses its Url to open an elevated site/web pair.
        /// </summary>
        private SVConfigurationContext configurationContext;
        private IGlobalConfiguration configuration;
        /// <summary>
        /// Date helper bound to the current web. fetchDesign passes it when loading a process
        /// definition.
        /// </summary>
        private SVDateTime svDT;
        private IContainer components;
        /// <summary>
        /// Per-instance list of entry names found in a cabinet. Entries are added only by
        /// CabinetFile_FileFound. GetWorkflowItemData clears the list before it attaches that
        /// handler and then extracts every entry the list holds.
        /// </summary>
        private ArrayList cabinetFileList = new ArrayList();

        #region Constructor

        /// <summary>
        /// Runs for every request, so it needs a SharePoint HTTP context:
        /// SPControl.GetContextWeb(Context) supplies the web whose URL keys both the global
        /// configuration and configurationContext.
        /// </summary>
        public SVProcess()
        {
            InitializeComponent();

            SPWeb curWeb = SPControl.GetContextWeb(Context);

            // Configuration is looked up per web URL, so two webs of the same site collection can
            // resolve different connection strings and directories.
            IGlobalConfiguration config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(new SVConfigurationContext(curWeb.Url));

            sqlconnection = config.GetValue("SqlConnection");
            pluginDir = config.GetValue("PluginDirectory");
            tempDir = config.GetValue("TempDirectory");
            SharePointImpersonationPassword = config.GetPValue("SharePointImpersonationPassword");
            SharePointImpersonationDomain = config.GetValue("SharePointImpersonationDomain");
            SharePointImpersonationUsername = config.GetValue("SharePointImpersonationUsername");
            AdminEmailReturnAddress = config.GetValue("AdminEmailReturnAddress");

            // A second SVConfigurationContext is built from the same URL and kept, because later
            // methods need its svDT and Url rather than the IGlobalConfiguration.
            configurationContext = new SVConfigurationContext(curWeb.Url);
            configuration = config;
            // svDT localizes times using the current web's regional settings.
            svDT = new SVDateTime(curWeb);
        }

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Standard dispose pattern: components is disposed only for an explicit Dispose call, and
        /// the base WebService is always disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

       

        #endregion

        #region for Redirect Mobile


        [WebMethod]
        public string GetAppRedirect()
        {
            return null;
        }
        [WebMethod]
        public string GetAccessToken(string ContextToken)
        {
            return null;
        }
        /// <summary>
        /// Returns the FormXml field of the first item in listName whose Title equals itemName,
        /// ignoring case. Every item of the list is enumerated until a match is found. When no
        /// title matches, the result is the empty string. A missing list makes Lists[listName]
        /// throw, and an item whose FormXml is null makes ToString throw; both exceptions are
        /// logged and rethrown unchanged.
        /// </summary>
        [WebMethod]
        public string GetFormXmlForProcess(string listName, string itemName)
        {
            trace_logger.Entering();
            string res = string.Empty;

            #region LogCode
            try
            {
                logger.Info("Recevied parameters listName:{0}, itemName:{1}.", listName, itemName);
                #endregion LogCode

                #region MethodBody
                res = string.Empty;
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPList l = curWeb.Lists[listName];
                // l.Items enumerates the whole list, so the cost grows with the item count; the
                // break stops at the first match, so duplicate titles return the earliest item.
                foreach (SPListItem li in l.Items)
                {
                    if (li.Title.Equals(itemName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        logger.Info("List found.");
                        res = li["FormXml"].ToString();
                        break;
                    }
                }



                #endregion

                #region LogCode
                trace_logger.Exiting();
                return res;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                // A bare throw keeps the original stack trace while the error is still logged
                // here.
                throw;
            }
            #endregion LogCode
            
        }

        /// <summary>
        /// Returns the text of one file inside a form template that is stored in the "Forms"
        /// library under the display name listName. The file is read from a per-form disk cache. On
        /// a cache miss the template file is downloaded, written into the cache directory and
        /// extracted as a cabinet. The mobile methods call this with id 0, because the id is
        /// replaced by the ID of the matching Forms document before the reference id is built.
        /// </summary>
        [WebMethod]
        public string GetWorkflowItemData(string listName, int id, string fileName)
        {
            trace_logger.Entering();
            string res = string.Empty;
            #region LogCode
            try
            {
                logger.Info("Recevied parameters listName:{0}, fileName:{1}.", listName, fileName);
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPList l = curWeb.Lists[listName];
                res = String.Empty;
                SPDocumentLibrary docLib = (SPDocumentLibrary)curWeb.Lists["Forms"];
                SPFile file = null;
                logger.Info("Navigation Forms library");
                // Linear scan of the Forms library. The first document whose DisplayName equals
                // listName exactly (case-sensitive) supplies both the template file and the id.
                // When nothing matches, file stays null and id keeps the value the caller passed.
                for (int i = 0; i < docLib.Items.Count; i++)
                {
                    SPListItem myDocument = docLib.Items[i];

                    if (myDocument.DisplayName == listName)
                    {
                        logger.Info("List found.");
                        file = myDocument.File;
                        id = myDocument.ID;
                        break;
                    }
                }

                // The transaction context is tied to the site, web and list IDs of listName, even
                // though the file itself comes from the Forms library.
                ContextWrapper wrapper = SVUtility.GetContextWrapper(curWeb.Site.ID, curWeb.ID, l.ID);
                SVTransactionContext context = new SVTransactionContext(wrapper);

                SVConfigurationContext configurationContext = new SVConfigurationContext(curWeb.Url);
                // Reference id of the form cache, in the form siteGuid;webGuid;id;0. For example,
                // Forms document 7 gives "<siteGuid>;<webGuid>;7;0", so each template gets its own
                // cache directory.
                String referenceId = curWeb.Site.ID + ";" + curWeb.ID + ";" + id + ";" + 0;
                SVTransactionContextWrapper transWrapper = new SVTransactionContextWrapper(context, configurationContext);

                try
                {
                    // The transaction context is taken from the wrapper before configuration is
                    // read. The finally block disposes the wrapper on every path, including a
                    // rejected file name.
                    transWrapper.GetContext();

                    IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof (IConfigurationFactory));
                    IConfiguration config = factory.GetConfiguration(configurationContext);

                    // The cache directory is resolved from the configuration, the form identifier
                    // and the web's regional settings.
                    string formCacheDir = FormUtility.GetFormCacheDirectory(config, new FormIdentifier(referenceId), configurationContext.svDT.RegionalSettings);
                    // Forces exactly one trailing backslash. "D:\Cache\F1\\" and "D:\Cache\F1"
                    // both become "D:\Cache\F1\", so the prefix test below and the later
                    // concatenation with file.Name line up.
                    formCacheDir = formCacheDir.TrimEnd(Path.DirectorySeparatorChar) + @"\";

                    // GetFullPath resolves segments such as ".." before the comparison. With root
                    // "D:\Cache\F1\", the name "..\F10\x.xml" resolves to "D:\Cache\F10\x.xml".
                    // That path does not start with the root, because of the trailing backslash,
                    // so an ArgumentException is thrown.
                    string cacheRoot = Path.GetFullPath(formCacheDir);
                    string requestedPath = Path.GetFullPath(Path.Combine(formCacheDir, fileName));
                    if (!requestedPath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("File name is outside the form cache directory.", "fileName");
                    }

                    // Extraction happens only when the requested file itself is missing. Once a
                    // file is cached, it is served from disk without comparing it with the
                    // template in the library.
                    if (!File.Exists(requestedPath))
                    {
                        logger.Info("File not found: {0}", requestedPath);
                        Directory.CreateDirectory(formCacheDir);

                        // The whole template is read into memory. If no Forms document matched,
                        // file is null here and this call throws, which the outer catch logs and
                        // rethrows.
                        byte[] bytes = file.OpenBinary();

                        string srcFilename = formCacheDir + file.Name;

                        // FileMode.Create overwrites any copy of the template already in the cache
                        // directory. The writer is closed before the cabinet is opened from the
                        // same path.
                        FileStream stream = new FileStream(srcFilename, FileMode.Create);
                        BinaryWriter writer = new BinaryWriter(stream);
                        writer.Write(bytes);
                        writer.Close();


                        // Cleared so that entries collected by an earlier call on this instance
                        // are not extracted a second time.
                        cabinetFileList.Clear();
                        FileInfo fileInfo = new FileInfo(srcFilename);
                        CabinetFile.TCabinetFile cf = new CabinetFile.TCabinetFile();
                        cf.FileFound += new EventHandler(CabinetFile_FileFound);
                        // Extraction output goes to the directory of the downloaded template,
                        // which is the cache directory, and Name is assigned only after the
                        // FileFound handler and the options are set.
                        cf.IgnoreInsidePath = false;
                        cf.OutputDirectory = fileInfo.DirectoryName;
                        string f = fileInfo.DirectoryName;
                        cf.Name = srcFilename;

                        // Each entry recorded by CabinetFile_FileFound is extracted separately
                        // into the cache directory.
                        foreach (string fileEntry in cabinetFileList)
                        {
                            cf.Extract(fileEntry);
                        }
                    }
                    // Read after any extraction. If the requested name is not among the extracted
                    // entries, ReadAllText throws FileNotFoundException, which is logged and
                    // rethrown.
                    res = File.ReadAllText(requestedPath);
                }
                finally
                {
                    if (transWrapper != null)
                        transWrapper.Dispose();
                }

                #endregion
                #region LogCode
            
                trace_logger.Exiting();
                return res;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw;
            }
            #endregion LogCode
        }
        /// <summary>
        /// FileFound handler: the sender must be a CabinetFile.TFile, otherwise the cast throws.
        /// Its FullName is appended to cabinetFileList for the extraction loop in
        /// GetWorkflowItemData.
        /// </summary>
        void CabinetFile_FileFound(object sender, EventArgs e)
        {
            trace_logger.Entering();
            CabinetFile.TFile file = (CabinetFile.TFile)sender;
            cabinetFileList.Add(file.FullName);
            trace_logger.Exiting();

        }

        /// <summary>
        /// Lists the process definitions of the current web and keeps only those whose Status text
        /// is "Released". Each one is returned as a small XML string built by Serialize.
        /// getAllProcDef enforces publish permission and always reads the context web, whatever
        /// formsSiteUri holds. When the data set has no tables the result is null.
        /// </summary>
        [WebMethod]
        public string[] GetWorkflowXML(string formsSiteUri)
        {
            DataSet dsForReturn = getAllProcDef(formsSiteUri);

            if (dsForReturn.Tables.Count > 0)
            {
                List<WorkFlowInfo> items = new List<WorkFlowInfo>();

                for (int i = 0; i < dsForReturn.Tables[0].Rows.Count; i++)
                {
                    // Status holds the ToString of the definition's status as written by
                    // getAllProcDef, so the comparison is exact and case-sensitive.
                    if (dsForReturn.Tables[0].Rows[i]["Status"].ToString().Equals("Released"))
                        items.Add(new WorkFlowInfo()
                        {
                            Name = dsForReturn.Tables[0].Rows[i]["Name"].ToString(),
                            ListName = dsForReturn.Tables[0].Rows[i]["ListName"].ToString(),
                            Description = dsForReturn.Tables[0].Rows[i]["Description"].ToString(),
                            workflowId = (long)dsForReturn.Tables[0].Rows[i]["ID"]
                        });
                }
                // The array is sized after filtering, so it holds only released definitions and is
                // empty when none are released.
                string[] res = new string[items.Count];
                int p = 0;
                foreach (WorkFlowInfo pInfo in items)
                {
                    res[p] = Serialize<WorkFlowInfo>(pInfo);
                    p++;
                }
                return res;
            }
            return null;
        }

        /// <summary>
        /// Reflection-based XML for simple objects: a "Root" element gets one child per public
        /// property whose value is not null, named after the property, with InnerText set to the
        /// value's ToString. For example, properties A = "x" and B = null produce
        /// "&lt;Root&gt;&lt;A&gt;x&lt;/A&gt;&lt;/Root&gt;". InnerText escapes characters such as
        /// "&lt;" and "&amp;".
        /// </summary>
        public static string Serialize<T>(T objectToSerialize)
             where T : class
        {


            Type objType = objectToSerialize.GetType();
            // Child order follows GetProperties, which .NET does not guarantee to be declaration
            // order, so clients should match children by name.
            IList<PropertyInfo> props = new List<PropertyInfo>(objType.GetProperties());

            string output = string.Empty;
            XmlDocument xDoc = null;
            try
            {

                xDoc = new XmlDocument();

                XmlElement root = (XmlElement)xDoc.CreateElement("Root");

                xDoc.AppendChild(root);

                XmlElement element = null;

                object val;
                foreach (PropertyInfo prop in props)
                {
                    val = prop.GetValue(objectToSerialize, null);
                    if (val != null)
                    {
                        element = xDoc.CreateElement(prop.Name);

                        element.InnerText = val.ToString();

                        root.AppendChild(element);
                    }
                }

                output = xDoc.InnerXml.ToString();

            }
            finally
            {
                xDoc = null;
            }
            return output;
        }

        /// <summary>
        /// Finds running processes whose Name starts with workflowName, ignoring case, so "Leave"
        /// also matches "Leave Extended - 3". For each such process, the first assignment with
        /// status Assigned whose assignee login equals the current Windows identity is taken. Each
        /// matching process yields at most one ProcessInfo, and the array is never null.
        /// </summary>
        [WebMethod]
        public string[] GetProcessInfoXML(string workflowName)
        {
            List<ProcessInfo> items = new List<ProcessInfo>();

            XNamespace myManifestNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";

            try
            {
                string resultXml = this.getRunningProcessData();
                if (!String.IsNullOrEmpty(resultXml))
                {
                    // The login is taken from WindowsIdentity.GetCurrent, not from
                    // SPWeb.CurrentUser, and is compared case-insensitively with each assignee's
                    // LoginName.
                    string userName = WindowsIdentity.GetCurrent().Name;
                    XDocument doc = XDocument.Parse(resultXml);
                    ProcessInfo objProcess = null;
                    foreach (XElement p in doc.Root.Elements("Process"))
                    {
                        string name = p.Element("Name").Value;
                        if (name.StartsWith(workflowName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A ProcessInfo is created for every name match, but it is added to
                            // items only when an Assigned assignment for this user is found. The
                            // break then keeps one entry per process.
                            objProcess = new ProcessInfo();
                            foreach (XElement a in p.Element("AssignmentList").Elements("Assignment"))
                            {
                                if (a.Element("Status").Value.Equals("Assigned", StringComparison.InvariantCultureIgnoreCase)
                                    && a.Element("Assignee").Element("LoginName").Value.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    objProcess.ProcessID = p.Attribute("id").Value;
                                    objProcess.AssignmentID = a.Attribute("id").Value;
                                    objProcess.AssignmentType = a.Element("Definition").Element("Type").Value;
                                    objProcess.AssignmentName = a.Element("Definition").Element("Name").Value;
                                    items.Add(objProcess);
                                    break;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing element in the running-process XML, is rethrown
                // as a plain Exception that carries only the original message.
                throw new Exception("Error while getting data for running processes :" + ex.Message);
            }
            string[] res = new string[items.Count];
            if (res.Length > 0)
            {
                int p = 0;
                foreach (ProcessInfo pInfo in items)
                {
                    res[p] = Serialize<ProcessInfo>(pInfo);
                    p++;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the full workflow XML (return type All) for one list item. The reference id is
        /// built by SVUtility.GetReferenceId from the list's ID and the item id, so the same item
        /// always maps to the same reference id. A missing list makes Lists[listName] throw, and
        /// the exception is logged and rethrown.
        /// </summary>
        [WebMethod]
        public string getProcessData(string listName, int itemId)
        {
            #region LogCode
            trace_logger.Entering();
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);

                string returnVar = null;

                // The using block disposes the wrapper, and the WFContext it supplies, before the
                // XML is returned.
                using (ZenteVex.SharePoint.Impl.ContextWrapper contextWrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(curWeb.Url))
                {
                    ZenteVex.WorkFlow.WFContext context = contextWrapper.GetContext();
                    SPUser user = curWeb.CurrentUser;

                    SPList list = curWeb.Lists[listName];

                    string referenceId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(list.ID.ToString(), itemId.ToString());

                    // The data source implementation is resolved at run time by InstanceFactory
                    // from the interface type; this method only depends on IWorkflowXmlDataSource.
                    ZenteVex.Model.IWorkflowXmlDataSource dataSource = (ZenteVex.Model.IWorkflowXmlDataSource)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Model.IWorkflowXmlDataSource));
                    string xml = dataSource.GetXml(context, referenceId, null, null, ZenteVex.Model.WorkflowXmlDataSourceReturnType.All, this.configurationContext.svDT);
               
                    #endregion LogCode

                    #region LogCode
                    trace_logger.Exiting();

                    returnVar = xml;
                }
                return returnVar;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode
        }

        /// <summary>
        /// The running processes of the web's workflows, as the data source gives them, for the
        /// mobile metadata methods (GetProcessInfoXML, FillDataForRunningProcessesXMl).
        /// </summary>
        public string getRunningProcessData()
        {
            trace_logger.Entering();
            try
            {
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                using (ZenteVex.SharePoint.Impl.ContextWrapper contextWrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(curWeb.Url))
                {
                    ZenteVex.WorkFlow.WFContext context = contextWrapper.GetContext();
                    ZenteVex.Model.IWorkflowXmlDataSource dataSource = (ZenteVex.Model.IWorkflowXmlDataSource)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Model.IWorkflowXmlDataSource));
                    // The list filter is restricted to Running, and the two nulls leave the
                    // remaining filters of GetProcessDataXml unset.
                    string xml = dataSource.GetProcessDataXml(context, null, null, new ZenteVex.Model.WorkflowXmlDataSourceReturnType[] { ZenteVex.Model.WorkflowXmlDataSourceReturnType.Running }, this.configurationContext.svDT);

                    trace_logger.Exiting();
                    return xml;
                }
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
        }
        /// <summary>
        /// Hands the whole request document, the current user and the web to
        /// RouteHandler.MakeRoute. Any exception is logged and rethrown.
        /// </summary>
        [WebMethod]
        public void startRoute(XmlDocument xmlDoc)
        {
            trace_logger.Entering();
            #region LogCode
            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);
                SPUser user = curWeb.CurrentUser;
                RouteHandler routeInternalHandler = new RouteHandler(xmlDoc, user, curWeb);

                routeInternalHandler.MakeRoute();




                #region LogCode
                trace_logger.Exiting();
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode
        }

        /// <summary>
        /// Starts a new process on an existing list item and returns its id. The request has
        /// /SVProcess/SourceItem (ListName, ItemId), /SVProcess/Process (Definition, Name),
        /// /SVProcess/Participants/Participant (Name, Login, optional DisplayName and Email) and an
        /// optional /SVProcess/Comment. Validation runs before a transaction is opened; the
        /// process, its performers and the dirty markers then commit together.
        /// </summary>
        [WebMethod]
        public long startProcess(XmlDocument xmlDoc)
        {
            #region LogCode
            trace_logger.Entering();
            long returnVar = 0;


            #endregion LogCode

            string listName = null;
            string itemId = null;
            string procName = null;
            // Used as a set of performer names named by the participants; it is later checked
            // against the definition's performer list.
            Hashtable Swimlanes = new Hashtable();

            // Declared outside the try so the catch can roll back and the finally can close the
            // connection.
            WFContext context = null;
            #region LogCode
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);
                SPUser user = curWeb.CurrentUser;

                string pathSource = "/SVProcess/SourceItem";
                XmlNode sourceItemNode = xmlDoc.SelectSingleNode(pathSource);
                pathSource = "/SVProcess/Participants/Participant";
                XmlNodeList participantListNodes = xmlDoc.SelectNodes(pathSource);
                pathSource = "/SVProcess/Process";
                XmlNode processNode = xmlDoc.SelectSingleNode(pathSource);
                pathSource = "/SVProcess/Comment";
                XmlNode commentNode = xmlDoc.SelectSingleNode(pathSource);

                // A missing SourceItem or Process node stops the request here. A missing attribute
                // makes the .Value reads below throw NullReferenceException, which reaches the
                // outer catch.
                if (sourceItemNode == null
                    || participantListNodes == null
                    || processNode == null
                    )
                    throw new WFException("Start Process -> Not enough info to start a process");

                procName = processNode.Attributes["Definition"].Value;
                string procDisplayName = processNode.Attributes["Name"].Value;
                listName = sourceItemNode.Attributes["ListName"].Value;
                itemId = sourceItemNode.Attributes["ItemId"].Value;

                if (procName == null || listName == null || itemId == null)
                    if (sourceItemNode == null
                   || participantListNodes == null
                   || processNode == null)
                        throw new WFException("startProcess -> Definition, ListName or Item Id missing");

                // Several participants may share one performer name; the name is stored once, and
                // every participant still becomes a performer later.
                foreach (XmlNode Node in participantListNodes)
                {
                    string performerName = Node.Attributes["Name"].Value;
                    if (!Swimlanes.ContainsKey(performerName))
                    { Swimlanes.Add(performerName, performerName); }

                }

                SPList list = null;
                SPListItem item = null;

                // A missing list makes Lists[listName] throw ArgumentException, which becomes
                // WFException "'name' not found". The permission Exception thrown inside is not an
                // ArgumentException, so it propagates unchanged.
                try
                {
                    list = curWeb.Lists[listName];
                    // Form-ex lists additionally require that the current login may launch forms;
                    // other lists skip this check.
                    if (SVCoreUtility.IsFormExList(list) && !SVUtility.IsUserAllowedToLaunchForm(curWeb, curWeb.CurrentUser.LoginName))
                    {
                        logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
                        throw new Exception("User does not have permission to launch a new form process.");
                    }
                }
                catch (ArgumentException exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("startProcess -> '" + listName + "' not found");
                }

                try
                {
                    // A non-numeric ItemId and an unknown item both end up as the same "not found"
                    // WFException.
                    item = list.GetItemById(Int32.Parse(itemId));
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("startProcess -> '" + itemId.ToString() + "' not found");
                }

                using (ContextWrapper wrapper = SVUtility.GetContextWrapper(list, curWeb.Url))
                {
                    context = wrapper.GetContext();
                    VariablesSPImpl variables = new VariablesSPImpl(curWeb.Site.ID, curWeb.ID, list.ID, context);

                    // Rule: an item can carry at most one running process, so any running process
                    // id for its reference id rejects the request.
                    long[] runningProcesses = SVUtility.GetProcessIds(context, curWeb, SVUtility.GetReferenceId(item), WFProcessState.Running);

                    if ((runningProcesses != null) && (runningProcesses.Length > 0))
                        throw new WFException("startProcess -> Item '" + item.ID + "' already has a running process.");

                    // Single quotes are doubled inside the literals, so a name such as O'Brien
                    // becomes Name='O''Brien'. Definitions are matched by name, list name and the
                    // fixed Status and ProcessType values.
                    string whereString = " Name='" + procName.Replace("'", "''") + "' AND Status=3 AND DocOrForm='" + listName.Replace("'", "''") + "' AND ProcessType = 0";

                    object[] defs = WFProcessDef.query(context, whereString, configurationContext.svDT);

                    if ((defs == null) || (defs.Length == 0))
                        throw new WFException("startProcess -> '" + procName + "' not found");

                    // If several definitions match, the first one returned by query is used.
                    WFProcessDef theDef = (WFProcessDef)defs[0];

                    // Each performer of the definition needs at least one participant, except
                    // Originator and ProcessOwner, which are filled from the caller further down
                    // when they are missing.
                    foreach (WFPerformerDef p in theDef.getPerformerDefs())
                    {
                        if (!Swimlanes.ContainsKey(p.getName()) && p.getName() != "Originator" && p.getName() != "ProcessOwner")
                            throw new WFException("startProcess -> '" + p.getName().ToString() + "' has no assignments");
                    }
                    // The transaction is opened only after all validation has passed. Everything
                    // from createInstance to InsertDirtyList commits or rolls back as one unit.
                    context.beginTransaction();
                    
                    ListItemInfo info = null;
                    // Container id in the form listGuid;itemId, for example "<listGuid>;42". It
                    // becomes the process's reference id and feeds the signature's ReferenceId.
                    string containerId = list.ID + ";" + item.ID;

                    // documentVersion stays empty for ordinary lists; for document libraries it
                    // becomes the file's UIVersion.
                    string commentData = "";
                    string documentVersion = "";
                    if (list.BaseType == SPBaseType.DocumentLibrary)
                    {
                        string objectName = list.Title;
                        string objectTitle = list.Title;
                        int templateId = (int)list.BaseTemplate;

                        string objectType = SVUtility.GetListTypeName(templateId, curWeb);
                        documentVersion = item.File.UIVersion.ToString();

                        // Both branches build the same ListItemInfo with id 0 and the virtual
                        // server, site and web ids. It is serialized into objInfo and stored with
                        // the process.
                        info = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(curWeb.Site).ToString(), curWeb.Site.ID.ToString(), curWeb.ID.ToString());
                    }
                    else
                    {
                        info = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(curWeb.Site).ToString(), curWeb.Site.ID.ToString(), curWeb.ID.ToString());
                    }
                    string objInfo = SVUtility.Serialize(typeof(ListItemInfo), info);
                    string signature = null;

                    byte[] salt = null;

                    // Signatures are computed only when the definition enables them. A random salt
                    // of SALT_SIZE bytes is generated, and a calculator is chosen by the list
                    // template. When no calculator exists for the template, signature stays null
                    // but the salt is still passed to createInstance.
                    if (theDef.isSignatureEnabled() == true)
                    {
                        salt = new byte[ZenteVex.Core.Constants.SALT_SIZE];

                        SVUtility.GetRandomBytes(salt);

                        ZenteVex.Crypto.ISignatureCalculatorFactory scFactory = (ZenteVex.Crypto.ISignatureCalculatorFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Crypto.ISignatureCalculatorFactory));

                        ZenteVex.Crypto.ISignatureCalculator sc = scFactory.GetSignatureCalculator((int)list.BaseTemplate);

                        if (sc != null)
                        {
                            ReferenceId rid = new ReferenceId(containerId);
                            SPWeb web = SPControl.GetContextWeb(Context);
                            signature = sc.GetSignature(web.Url, rid, salt);
                        }
                    }

                    // Default context implementations are registered before createInstance, so the
                    // new process sees them.
                    SVUtility.AddDefaultContextImplementations(context);
                    WFProcess newProc = theDef.createInstance(context, procName, user.LoginName, containerId, documentVersion, objInfo, signature, salt, 0, null);

                    // The process is stored first, and only then are variables, disposition and
                    // performers attached. The performers are stored with newProc.getId().
                    newProc.store(context);

                    newProc.setVariableImpl(variables);

                    logger.Info("About to set the disposition impl.");
                    newProc.setDispositionInterface(new DispositionSPImpl(DispositionSPImpl.APPROVAL_TYPE));
                    logger.Info("Set the disposition impl.");
                    // Loaded once and used to fill in the display name and email of participants
                    // whose request omits them.
                    ZenteVex.SharePoint.Impl.SVUserCollection userInfoCollection = SVUtility.GetUserCollection(curWeb, true);

                    bool originatorSwimlaneFound = false;
                    bool ownerSwimlaneFound = false;

                    foreach (XmlNode node in participantListNodes)
                    {
                        string loginName = node.Attributes["Login"].Value;
                        String displayName = null;
                        String email = null;

                        // If either DisplayName or Email is missing, both values come from the
                        // user collection. For example, a node with only Email still gets the
                        // directory's email. A login that is not in the collection aborts the
                        // whole start, and the transaction is rolled back.
                        if ((node.Attributes["DisplayName"] == null) || (node.Attributes["Email"] == null))
                        {
                            ZenteVex.Model.ISVUser info1 = userInfoCollection.GetByUserName(loginName);
                            if (info1 == null)
                            {
                                logger.Error("Could not find user '{0}'.", loginName);
                                throw new WFException("startProcess -> '" + loginName + "': Invalid login name");
                            }
                            displayName = info1.Name;
                            email = info1.Email;
                        }
                        else
                        {
                            displayName = node.Attributes["DisplayName"].Value;
                            email = node.Attributes["Email"].Value;
                        }

                        string userName = displayName;
                        string emailUser = email;
                        String performerName = node.Attributes["Name"].Value;

                        // The login name fills both the login argument and the last argument of
                        // the performer.
                        WFPerformer performer = new WFPerformer(newProc.getId(), performerName, loginName, emailUser, userName, loginName);

                        performer.store(context);

                        // The names are compared case-sensitively, so "originator" does not count
                        // as the Originator swimlane.
                        if (performerName == "Originator")
                        {
                            originatorSwimlaneFound = true;
                        }
                        if (performerName == "ProcessOwner")
                        {
                            ownerSwimlaneFound = true;
                        }
                    }

                    // When the request names no Originator or ProcessOwner, the calling user fills
                    // that swimlane.
                    if (!originatorSwimlaneFound)
                    {
                        WFPerformer performer = new WFPerformer(newProc.getId(), "Originator", user.LoginName, user.Email, user.Name, user.LoginName);

                        performer.store(context);
                    }

                    if (!ownerSwimlaneFound)
                    {
                        WFPerformer performer = new WFPerformer(newProc.getId(), "ProcessOwner", user.LoginName, user.Email, user.Name, user.LoginName);

                        performer.store(context);
                    }

                    if (commentNode != null)
                    {
                        commentData = commentNode.InnerText;
                    }
                    // The process is started only after every performer has been stored, so its
                    // first activities can resolve their assignees.
                    newProc.start(context, commentData);

                    // The item and its list are marked dirty inside the same transaction as the
                    // process start.
                    SVUtility.InsertDirtyItem(context, containerId, "update");
                    SVUtility.InsertDirtyList(context, containerId);

                    // The status column is written after the commit. A failure there is logged as
                    // a warning and does not undo the started process.
                    context.commitTransaction();

                    logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");
                    try
                    {
                        ZenteVex.SharePoint.Impl.SVUtility.SetZenteVexProcessStatusRemote(curWeb.Site.ID, curWeb.ID, containerId, WFProcessState.Running);
                    }
                    catch (Exception exc)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                    }

                    logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                    returnVar = newProc.getId();
                }
                #endregion MethodBody

                #region LogCode
                trace_logger.Exiting();
                return returnVar;
                #endregion LogCode
            }

            #region CatchBlock
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                // Rollback happens only when a transaction is open, so failures during validation
                // skip it. The finally block closes the connection on both success and failure.
                if ((context != null) && (context.getTransaction() != null))
                    context.rollBackTransaction();
                throw exc;
            }
            finally
            {
                if ((context != null) && (context.getConn() != null))
                    context.closeConnection();
            }
            #endregion CatchBlock
        }

        /// <summary>
        /// Starts an already created process. The first segment of the process's reference id must
        /// be a list GUID: "&lt;listGuid&gt;;42" gives "&lt;listGuid&gt;", and a value that is not
        /// a GUID makes new Guid throw FormatException. Form-ex lists get the same
        /// launch-permission check as startProcess, and errors are logged in both the inner and the
        /// outer catch.
        /// </summary>
        [WebMethod]
        public void start(long theProcessId, string theComment)
        {
            #region LogCode
            trace_logger.Entering();
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        WFProcess proc = SVUtility.GetProcess(context, theProcessId, this.configurationContext.svDT);
                        string referenceId = proc.getReferenceId();
                        if (referenceId.Contains(";"))
                        {
                            referenceId = referenceId.Substring(0, referenceId.IndexOf(";"));
                        }
                        SPList list = curWeb.Lists[new Guid(referenceId)];
                        if (SVCoreUtility.IsFormExList(list) && !SVUtility.IsUserAllowedToLaunchForm(curWeb, curWeb.CurrentUser.LoginName))
                        {
                            logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
                            throw new Exception("User does not have permission to launch a new form process.");
                        }
                        context.beginTransaction();
                        proc.start(context, theComment);
                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        throw exc;
                    }
                }
                #endregion MethodBody

                #region LogCode
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode
        }

        /// <summary>
        /// Both processes are loaded before the transaction opens. AdoptParentProcess then runs in
        /// its own transaction, with theSyncNode passed through unchanged.
        /// </summary>
        [WebMethod]
        public void adoptParentProcess(long theProcessId, long theParentProcessId, int theSyncNode)
        {
            #region LogCode
            trace_logger.Entering();
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        WFProcess proc = SVUtility.GetProcess(context, theProcessId, this.configurationContext.svDT);
                        WFProcess parentProc = SVUtility.GetProcess(context, theParentProcessId, this.configurationContext.svDT);

                        context.beginTransaction();

                        proc.AdoptParentProcess(context, parentProc, theSyncNode);

                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        throw exc;
                    }
                }
                #endregion MethodBody

                #region LogCode
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode
        }

        /// <summary>
        /// Reassigns an activity to theActor. A performer record for the activity's performer
        /// definition is stored first, then ReAssignment runs. When theForm is given, its data is
        /// copied into the item through the list's manifest and stored in FormXml. item.Update runs
        /// only after the engine call succeeds and before the database commit.
        /// </summary>
        [WebMethod]
        public void reAssignment(long theProcessId, long theActivityId, int theTag, string theActor, string theNote, string theUserData, XmlDocument theForm)
        {
            #region LogCode
            trace_logger.Entering();
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        WFProcess proc = SVUtility.GetProcess(context, theProcessId, this.configurationContext.svDT);

                        SPListItem item = SVUtility.GetListItem(proc.getReferenceId());


                        string listName = item.ParentList.Title;

                        string manifestFilePath = null;

                        context.beginTransaction();
                        if (theForm != null)
                        {
                            // The manifest file is taken from the list named by the item's parent
                            // list title and placed under tempDir.
                            manifestFilePath = SVProcessHelper.getManifestFile(curWeb, tempDir, listName);
                            SVProcessHelper.updateSharePointItem(item, theForm, manifestFilePath);

                            item["FormXml"] = SVProcessHelper.XmlNodeToString(theForm);

                        }

                        // theTag selects the activity definition whose performer name is reused
                        // for the new performer record.
                        string performerDefName = proc.getDefinition().getActivityDef(theTag).getPerformer();

                        // Users[theActor] throws when the login is not a user of this web; the
                        // transaction is then rolled back.
                        SPUser cu = curWeb.Users[theActor];
                        WFPerformer performer = new WFPerformer(proc.getId(), performerDefName, theActor, cu.Email, cu.Name, theActor);

                        performer.store(context);

                        SVUtility.AddDefaultContextImplementations(context);

                        proc.ReAssignment(context, theTag, theActivityId, theActor, theNote, theUserData);

                        if (theForm != null)
                            item.Update();

                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        throw exc;
                    }
                }
                #endregion MethodBody

                #region LogCode
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            // Exiting is logged only on success, since every failure path rethrows.
            trace_logger.Exiting();
            #endregion LogCode
        }

        /// <summary>
        /// Completes an assignment and then keeps the item's moderation status steady while
        /// item-level permissions are applied. The XML source is set before the process is fetched,
        /// and the license hook and default implementations before CompleteAssignment. Form data is
        /// written to the item after completion. The status read before ProcessItemPermissions is
        /// put back if that call changed it. All SharePoint writes happen before the database
        /// commit.
        /// </summary>
        [WebMethod]
        public void completeAssignment(long theProcessId, long theActivityId, int theTag, bool theApprover, string theNote, String theUserData, XmlDocument theForm)
        {
            #region LogCode
            trace_logger.Entering();
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb curWeb = SPControl.GetContextWeb(Context);
                SPWeb parentWeb = curWeb;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        logger.Info("About to set the XML source.");
                        // The XML source is bound to theProcessId and set before GetProcess, so
                        // the fetched process reads through it.
                        context.setXmlSource((ZenteVex.WorkFlow.IXmlSource)new ZenteVex.SharePoint.Impl.XmlSourceProcessImpl(theProcessId, null));
                        logger.Info("Set the XML source.");
                        WFProcess proc = SVUtility.GetProcess(context, theProcessId, this.configurationContext.svDT);

                        string manifestFilePath = null;
                        context.beginTransaction();
                        logger.Info("About to set the license hook.");

                        ZenteVex.WorkFlow.ILicenseHook licenseHook = (ZenteVex.WorkFlow.ILicenseHook)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.WorkFlow.ILicenseHook));
                        proc.setLicenseHook(licenseHook);
                        logger.Info("Set the license hook.");

                        logger.Info("About to set the default context implementations.");
                        SVUtility.AddDefaultContextImplementations(context);
                        logger.Info("Set the default context implementations.");

                        logger.Info("About to complete the assignment.");
                        proc.CompleteAssignment(context, theTag, theActivityId, theApprover, theNote, theUserData);
                        logger.Info("Completed the assignment.");

                        if (theForm != null)
                        {
                            SPListItem item = SVUtility.GetListItem(proc.getReferenceId());

                            string listName = item.ParentList.Title;
                            manifestFilePath = SVProcessHelper.getManifestFile(curWeb, tempDir, listName);
                            SVProcessHelper.updateSharePointItem(item, theForm, manifestFilePath);

                            item["FormXml"] = SVProcessHelper.XmlNodeToString(theForm);
                            item.Update();
                        }

                        logger.Info("About to process the item-level permissions.");
                        // The assignment is reloaded after completion to get its actor and
                        // internal tag, which select the activity definition used for permissions.
                        WFAssignment assignment = WFAssignment.fetch(context, theActivityId, this.configurationContext.svDT);
                        string actor = assignment.getActor();

                        WFActivityDef activity = proc.getDefinition().getActivityDef(assignment.getInternalTag());

                        string currentStatus = null;

                        ZenteVex.SharePoint.Impl.ReferenceId rid = new ZenteVex.SharePoint.Impl.ReferenceId(proc.getReferenceId());

                        // The site and web GUIDs come from the definition: getContext2 gives the
                        // site and getContext gives the web.
                        Guid theSiteGuid = new Guid(proc.getDefinition().getContext2());
                        Guid theWebGuid = new Guid(proc.getDefinition().getContext());

                        // The item is read with elevated rights through a fresh site/web pair, so
                        // the caller's own permissions do not limit the read. The delegate writes
                        // the captured local currentStatus.
                        SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                        {
                            using (ZenteVex.SVCore.SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                            {
                                SPSite theSite = siteWebPair.Site;
                                SPWeb theWeb = siteWebPair.Web;

                                SPListItem theItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem(proc.getReferenceId(), theWeb);

                                if (theItem["_ModerationStatus"] != null)
                                {
                                    currentStatus = theItem["_ModerationStatus"].ToString();
                                }
                            }
                        }));

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Current Status: {0}", currentStatus);
                        }

                        // The actor is looked up in the current web. When the actor is not found,
                        // item permissions and the moderation restore are both skipped.
                        ZenteVex.SharePoint.Impl.SVUserCollection userInfoCollection = ZenteVex.SharePoint.Impl.SVUtility.GetUserCollection(parentWeb, true);
                        ZenteVex.Model.ISVUser user = userInfoCollection.GetByUserName(actor);

                        if (user != null)
                        {
                            logger.Info("User is non-null.  Going ahead with processing the item-level permissions.");
                            ZenteVex.SharePoint.Impl.SVUtility.ProcessItemPermissions(theSiteGuid, theWebGuid, new Guid(rid.GetListGuid()), rid.GetItemId(), user.LoginName, user.Name, user.Email, activity);

                            SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                            {
                                using (ZenteVex.SVCore.SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                                {
                                    SPSite theSite = siteWebPair.Site;
                                    SPWeb theWeb = siteWebPair.Web;

                                    // AllowUnsafeUpdates lets the item update below run on this
                                    // elevated web object without a form digest check.
                                    theWeb.AllowUnsafeUpdates = true;

                                    SPListItem theItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem(proc.getReferenceId(), theWeb);

                                    // The restore happens only when the status now differs from
                                    // the value read earlier, and only the Approved and Denied
                                    // values are written back. With SharePoint's enum, status "0"
                                    // (Approved) that turned into "2" (Pending) is set back to
                                    // Approved. A null currentStatus converts to 0 and is treated
                                    // as Approved.
                                    if (theItem["_ModerationStatus"] != null && theItem["_ModerationStatus"].ToString() != currentStatus)
                                    {
                                        if (Convert.ToInt32(currentStatus) == (int)SPModerationStatusType.Approved)
                                        {
                                            theItem.ModerationInformation.Status = SPModerationStatusType.Approved;
                                        }
                                        else if (Convert.ToInt32(currentStatus) == (int)SPModerationStatusType.Denied)
                                        {
                                            theItem.ModerationInformation.Status = SPModerationStatusType.Denied;
                                        }
                                        theItem.Update();
                                    }
                                }
                            }));
                        }
                        logger.Info("Processed the item-level permissions.");
                        // The commit comes last. SharePoint item updates made above stay in place
                        // even if a later step or the commit fails.
                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        throw exc;
                    }
                }
                #endregion MethodBody

                #region LogCode
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            trace_logger.Exiting();
            #endregion LogCode
        }

        /// <summary>
        /// Looks up list items by one field value and returns them as XML. The request holds
        /// /SVProcess/SearchInfo (ListName, FieldName, Key, ReturnType) and an optional
        /// /SVProcess/ChainInfo. With a chain, a field of the first hit supplies the key for a
        /// second query on another list, and the chain's ReturnType is used. The output is an XML
        /// declaration and a root named ReturnType plus "s" with one ReturnType element per item.
        /// </summary>
        [WebMethod]
        public XmlDocument getSharePointItem(XmlDocument xmlDoc)
        {
            #region LogCode
            trace_logger.Entering();
            string listName = null;
            string fieldName = null;
            string searchKey = null;
            string returnType = null;
            string chainListName = null;
            string chainFieldName = null;
            string chainSearchKey = null;

            XmlDocument xmlReturnDoc = new XmlDocument();

            // The declaration node is appended first, so the single root element follows it.
            XmlNode root = xmlReturnDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            xmlReturnDoc.AppendChild(root);

            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                string pathSearchInfo = "/SVProcess/SearchInfo";
                XmlNode searchInfoNode = xmlDoc.SelectSingleNode(pathSearchInfo);

                if (searchInfoNode == null)
                    throw new WFException("getSharePointItem -> SearchInfo not found");

                string pathChainInfo = "/SVProcess/ChainInfo";
                XmlNode chainInfoNode = xmlDoc.SelectSingleNode(pathChainInfo);

                try
                {
                    listName = searchInfoNode.Attributes["ListName"].Value;
                    fieldName = searchInfoNode.Attributes["FieldName"].Value;
                    searchKey = searchInfoNode.Attributes["Key"].Value;
                    returnType = searchInfoNode.Attributes["ReturnType"].Value;

                    if (chainInfoNode != null)
                    {
                        chainListName = chainInfoNode.Attributes["ListName"].Value;
                        chainFieldName = chainInfoNode.Attributes["FieldName"].Value;
                        chainSearchKey = chainInfoNode.Attributes["Key"].Value;
                        // With a chain, the chain's ReturnType replaces the SearchInfo one for the
                        // element names of the output.
                        returnType = chainInfoNode.Attributes["ReturnType"].Value;
                    }

                    SPList list = null;
                    string[] sFields = null;

                    try
                    {
                        list = curWeb.Lists[listName];
                        sFields = SVProcessHelper.getListField(list);
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        throw new WFException("getSharePointItem -> '" + listName + "' not found");
                    }



                    SPQuery query = new SPQuery();
                    // CAML equality on a Text value. SecurityElement.Escape turns characters such
                    // as < and & into entities, so the field name and key cannot break the query
                    // XML.
                    query.Query = "<Where><Eq><FieldRef Name='" + System.Security.SecurityElement.Escape(fieldName)
                + "' /><Value Type='Text'>"
                + System.Security.SecurityElement.Escape(searchKey) + "</Value></Eq></Where>";

                    SPListItemCollection listitems = list.GetItems(query);

                    if (chainInfoNode != null)
                    {

                        // When the first query finds nothing, the chain list is not queried. The
                        // result is then an empty root element.
                        if (listitems.Count > 0)
                        {
                            query = new SPQuery();
                            query.Query = "<Where><Eq><FieldRef Name='" + System.Security.SecurityElement.Escape(chainFieldName)
                           + "' /><Value Type='Text'>"
                           + System.Security.SecurityElement.Escape(Convert.ToString(listitems[0][chainSearchKey])) + "</Value></Eq></Where>";

                            list = curWeb.Lists[chainListName];
                            sFields = SVProcessHelper.getListField(list);

                            listitems = list.GetItems(query);
                        }
                        listName = chainListName;
                    }

                    XmlElement element1 = xmlReturnDoc.CreateElement("", returnType + "s", "");
                    xmlReturnDoc.AppendChild(element1);

                    foreach (SPListItem nextListItem in listitems)
                    {

                        // Each item element starts with ItemId and Modified, followed by one child
                        // per field returned by getListField.
                        XmlElement element = xmlReturnDoc.CreateElement("", returnType, "");
                        element1.AppendChild(element);

                        XmlElement element2 = xmlReturnDoc.CreateElement("", "ItemId", "");
                        element2.InnerText = nextListItem.ID.ToString();
                        element.AppendChild(element2);

                        XmlElement element3 = xmlReturnDoc.CreateElement("", "Modified", "");
                        // Modified must be a DateTime, and dates are written in the sortable "s"
                        // format, for example 2015-03-09T14:05:00.
                        DateTime dt = (DateTime)nextListItem["Modified"];
                        element3.InnerText = dt.ToString("s");
                        element.AppendChild(element3);

                        foreach (string f in sFields)
                        {
                            XmlElement tmp = xmlReturnDoc.CreateElement("", f, "");
                            element.AppendChild(tmp);
                            // Null field values leave an empty element, so every item element has
                            // the same child names.
                            if (nextListItem[f] != null)
                            {
                                if (nextListItem[f] is DateTime)
                                {
                                    DateTime tdt = (DateTime)nextListItem[f];
                                    tmp.InnerText = tdt.ToString("s");

                                }
                                else tmp.InnerText = nextListItem[f].ToString();
                            }
                        }
                    }
                    XmlDocument xmlReturn = xmlReturnDoc;
                    return xmlReturn;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    // Every failure inside this block, including the more specific WFException for
                    // a missing list, is replaced by this one generic message.
                    throw new WFException("getSharePointItem -> ListName/fieldName/searchKey not found");
                }
                #region LogCode
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;



            }
            #endregion LogCode
        }
        /// <summary>
        /// Writes field values into list items. /SVProcess/SourceItem names the list, and each
        /// element child of /SVProcess/UpdateData describes one item through its ItemId child plus
        /// one child per internal field name. ItemId -1 adds a new item. Each item is saved with
        /// its own Update, so items saved before a failure stay saved.
        /// </summary>
        [WebMethod]
        public void updateSharePointItem(XmlDocument xmlDoc)
        {
            #region LogCode
            trace_logger.Entering();
            string listName = null;
            string itemId = null;
            string pathSource = "/SVProcess/SourceItem";
            // The node is selected before the try, so a null xmlDoc throws without the error being
            // logged.
            XmlNode sourceItemNode = xmlDoc.SelectSingleNode(pathSource);

            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                if (sourceItemNode == null)
                    throw new WFException("updateSharePointItem -> SourceItem not found");

                try
                {
                    listName = sourceItemNode.Attributes["ListName"].Value;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("updateSharePointItem -> ListName/ItemId not found");
                }

                SPList list = null;
                SPListItem item = null;


                try
                {
                    list = curWeb.Lists[listName];
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("updateSharePointItem -> '" + listName + "' not found");
                }

                pathSource = "/SVProcess/UpdateData";
                XmlNode updateNode = xmlDoc.SelectSingleNode(pathSource);
                // A request without UpdateData makes updateNode null, and ChildNodes then throws
                // into the catch.
                foreach (XmlNode node in updateNode.ChildNodes)
                {
                    // Element children other than SourceItem are treated as items. Elements
                    // without an ItemId child are skipped silently.
                    if (node.NodeType == XmlNodeType.Element && node.Name != "SourceItem")
                    {
                        XmlNode itemNode = node.SelectSingleNode("ItemId");
                        if (itemNode != null)
                        {
                            itemId = itemNode.InnerText;

                            try
                            {
                                // -1 is the marker for a new item. Any other value must parse and
                                // name an existing item, otherwise the request fails with "not
                                // found".
                                if (Int32.Parse(itemId) == -1)
                                {
                                    item = list.Items.Add();
                                }
                                else
                                {
                                    item = list.GetItemById(Int32.Parse(itemId));
                                }

                            }
                            catch (Exception exc)
                            {
                                logger.Error("Exception thrown: {0}", exc.ToString());
                                throw new WFException("updateSharePointItem -> Item '" + itemId.ToString() + "' not found");
                            }

                            foreach (XmlNode childNode in node.ChildNodes)
                            {
                                // ItemId and Modified are skipped, so the same item elements that
                                // getSharePointItem returns can be sent back unchanged.
                                if (childNode.Name != "Modified" && childNode.Name != "ItemId")
                                {
                                    // Fields[name] throws for an unknown field. DateTime fields
                                    // are parsed with the current culture, which accepts the "s"
                                    // format written by getSharePointItem.
                                    if (list.Fields[childNode.Name].Type==SPFieldType.DateTime) 
                                        item[childNode.Name] = DateTime.Parse(childNode.InnerText);
                                    else                                
                                        item[childNode.Name] = childNode.InnerText;
                                }
                            }
                            item.Update();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            trace_logger.Exiting();
        }


        /// <summary>
        /// Forces the first running process of the item named in /SVProcess/SourceItem to
        /// completion in its own transaction and records the current user's name. The list, item
        /// and running-process checks each raise their own WFException message.
        /// </summary>
        [WebMethod]
        public void completeFormProcess(XmlDocument xmlDoc, XmlDocument theForm)
        {
            #region LogCode
            trace_logger.Entering();
            string listName = null;
            string itemId = null;

            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                string pathSource = "/SVProcess/SourceItem";
                XmlNode sourceItemNode = xmlDoc.SelectSingleNode(pathSource);

                if (sourceItemNode == null)
                    throw new WFException("completeFormProcess -> SourceItem not found");

                try
                {
                    listName = sourceItemNode.Attributes["ListName"].Value;
                    itemId = sourceItemNode.Attributes["ItemId"].Value;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeFormProcess -> ListName/ItemId not found");
                }

                SPList list = null;
                SPListItem item = null;


                try
                {
                    list = curWeb.Lists[listName];
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeFormProcess -> '" + listName + "' not found");
                }

                try
                {
                    item = list.GetItemById(Int32.Parse(itemId));
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeFormProcess -> '" + itemId.ToString() + "' not found");
                }
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();
                    try
                    {
                        long[] processes = SVUtility.GetProcessIds(context, curWeb, SVUtility.GetReferenceId(item), WFProcessState.Running);
                        if (processes == null || processes.Length == 0)
                            throw new WFException("completeFormProcess -> Item '" + item.ID.ToString() + "' has no running process");

                        WFProcess proc = SVUtility.GetProcess(context, processes[0], this.configurationContext.svDT);

                        context.beginTransaction();

                        proc.ForcedComplete(context, true, user.Name, "");

                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        throw exc;
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Starts a form process without checking that every swimlane has a participant.
        /// </summary>
        [WebMethod]
        public long startFormProcessStandard(XmlDocument theProcess, XmlDocument theForm)
        {
            #region LogCode
            trace_logger.Entering();
            long retValue = 0;
            #endregion LogCode

            retValue = InternalStartFormProcess(theProcess, theForm, false);
            #region LogCode
            trace_logger.Exiting();
            return retValue;
            #endregion LogCode
        }

        /// <summary>
        /// String variant of startFormProcessStandard. Malformed XML in either argument makes
        /// LoadXml throw XmlException before any logging catch.
        /// </summary>
        [WebMethod]
        public long startFormProcessStandardText(string theProcessText, string theFormText)
        {
            #region LogCode
            trace_logger.Entering();
            long retValue = 0;
            #endregion LogCode

            XmlDocument theProcess = new XmlDocument();
            theProcess.LoadXml(theProcessText);

            XmlDocument theForm = new XmlDocument();
            theForm.LoadXml(theFormText);

            retValue = InternalStartFormProcess(theProcess, theForm, false);

            #region LogCode
            trace_logger.Exiting();
            return retValue;
            #endregion LogCode
        }
        /// <summary>
        /// Kept as an alias: it delegates to startFormProcess, which validates swimlanes.
        /// </summary>
        [WebMethod]
        public long createFormProcess(XmlDocument theProcess, XmlDocument theForm)
        {
            return this.startFormProcess(theProcess, theForm);
        }


        /// <summary>
        /// Starts a form process by simulating a form submission rather than by creating the
        /// process directly. Participants and the current user are turned into keyed form
        /// parameters, and FillOutFormPage.ProcessFormLoad processes them. The new process id is
        /// then read from the page result. theValidateSwimlanes decides whether every performer
        /// other than Originator and ProcessOwner needs a participant.
        /// </summary>
        private long InternalStartFormProcess(XmlDocument theProcess, XmlDocument theForm, bool theValidateSwimlanes)
        {
            #region LogCode
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process XML: {0}", ZenteVex.SharePoint.Impl.SVUtility.GetString(theProcess));
                logger.Debug("Form XML: {0}", ZenteVex.SharePoint.Impl.SVUtility.GetString(theForm));
                logger.Debug("Validate Swimlanes: {0}", theValidateSwimlanes);
            }

            long retValue = 0;
            #endregion LogCode

            #region Parameters

            string listName = null;
            string itemId = null;
            string procName = null;
            Hashtable Swimlanes = new Hashtable();

            WFContext context = null;
            #endregion Parameters
            #region LogCode
            try
            {
                #endregion LogCode

                #region MethodBody

                SPWeb web = SPControl.GetContextWeb(Context);
                SPWeb curWeb = web;
                // The configuration context here is built from the site and web IDs, and it is
                // used for the form lookup and for reading the last process id.
                SVConfigurationContext svContextConf = new SVConfigurationContext(curWeb.Site.ID, curWeb.ID);
                SPUser user = web.CurrentUser;
                // The launch-form permission is checked for every list here, before the request is
                // even parsed.
                if (!SVUtility.IsUserAllowedToLaunchForm(curWeb, user.LoginName))
                {
                    logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
                    throw new Exception("User does not have permission to launch a new form process.");
                }
                SPUser realUser = user;
                string pathSource = "/SVProcess/SourceItem";
                XmlNode sourceItemNode = theProcess.SelectSingleNode(pathSource);
                pathSource = "/SVProcess/Participants/Participant";
                XmlNodeList participantListNodes = theProcess.SelectNodes(pathSource);
                pathSource = "/SVProcess/Process";
                XmlNode processNode = theProcess.SelectSingleNode(pathSource);
                string commentData = "";
                pathSource = "/SVProcess/Comment";
                XmlNode commentNode = theProcess.SelectSingleNode(pathSource);

                if (sourceItemNode == null
                    || participantListNodes == null
                    || processNode == null
                    || theForm == null
                    )
                    throw new WFException("startFormProcess -> Not enough info to start a form process");

                procName = processNode.Attributes["Definition"].Value;
                string procDisplayName = processNode.Attributes["Name"].Value;
                listName = sourceItemNode.Attributes["ListName"].Value;

                if (procName == null || listName == null || itemId == null)
                    if (sourceItemNode == null
                   || participantListNodes == null
                   || processNode == null)
                        throw new WFException("startFormProcess -> Definition, ListName or Item Id missing");

                if (participantListNodes != null)
                {
                    foreach (XmlNode Node in participantListNodes)
                    {
                        string performerName = Node.Attributes["Name"].Value;
                        if (!Swimlanes.ContainsKey(performerName))
                        { Swimlanes.Add(performerName, performerName); }

                    }
                }

                SPList list = null;

                try
                {
                    list = web.Lists[listName];
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("startFormProcess -> '" + listName + "' not found");
                }
                // Only form-ex lists are accepted; other lists are rejected with a plain
                // Exception.
                if (!SVCoreUtility.IsFormExList(list))
                {
                    throw new Exception("startFormProcess -> '" + listName + "' is not a ZenteVex Form list");
                }

                string formResult = "";
                long processId = 0;
                ZenteVex.SharePoint.Impl.SVUserCollection userInfoCollection = SVUtility.GetUserCollection(web, true);

                try
                {
                    string defId = "";
                    long definitionId = 0;
                    Hashtable hash = new Hashtable();
                    KeyValuePairCollectionHashtableImpl formParameters = new KeyValuePairCollectionHashtableImpl(hash);

                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(web.Url))
                    {
                        WFContext defContext = wrapper.GetContext();
                        // The definition query is limited to the current web by setting the
                        // context's container to the web ID.
                        defContext.setContainer(web.ID.ToString());

                        // The query values are passed as named parameters in a Hashtable rather
                        // than concatenated into a where clause.
                        Hashtable wheres = new Hashtable();
                        wheres["@Status"] = 3;
                        wheres["@ProcessType"] = 0;
                        wheres["@DocOrForm"] = listName;
                        wheres["@Name"] = procName;

                        object[] defs = WFProcessDef.Query(defContext, wheres, configurationContext.svDT);

                        if (defs != null && defs.Length > 0)
                        {
                            WFProcessDef theDef = (WFProcessDef)defs[0];
                            defId = theDef.getId().ToString();
                            definitionId = theDef.getId();

                            if (theValidateSwimlanes)
                            {
                                foreach (WFPerformerDef p in theDef.getPerformerDefs())
                                {
                                    if (!Swimlanes.ContainsKey(p.getName()) && p.getName() != "Originator" && p.getName() != "ProcessOwner")
                                    {
                                        logger.Error("'" + p.getName().ToString() + "' has missing assignments for the swimlane '" + p.getName() + "'.");
                                        throw new Exception("'" + p.getName().ToString() + "' has missing assignments for the swimlane '" + p.getName() + "'.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new WFException("There were no process definitions for site '" + web.Url + "' with list '" + listName + "' with a process name of '" + procName + "'.");
                        }

                        string currentUserLoginName = user.LoginName;
                        string currentUserId = user.ID.ToString();
                        string currentUserName = user.Name;
                        string currentUserEmail = user.Email;

                        foreach (XmlNode node in participantListNodes)
                        {
                            bool lookupId = true;
                            bool lookupName = true;
                            bool lookupEmail = true;

                            string loginName = node.Attributes["Login"].Value;
                            string performerName = node.Attributes["Name"].Value;
                            // performerId ties the performer name to this definition, and
                            // recipientId is a hash of the login. Both go into the parameter keys,
                            // for example Performer_<performerId>_<defId> and
                            // RecipientEmail_<recipientId>_<performerId>_<defId>.
                            string performerId = WFPerformerDef.GetUniqueIdentifier(performerName, definitionId);
                            string recipientId = SVUtility.GetLoginNameHash(loginName);

                            formParameters.SetValue("Performer_" + performerId + "_" + defId, performerName);
                            formParameters.SetValue("RecipientId_" + performerId + "_" + defId, recipientId);

                            // The Originator's user id is never looked up. When the Originator
                            // node also carries DisplayName and Email, no directory lookup runs at
                            // all, and CurrentUserID below becomes null.
                            if (performerName == "Originator")
                            {
                                lookupId = false;
                            }

                            string displayName = null;
                            string email = null;
                            string userId = null;

                            if (node.Attributes["DisplayName"] != null)
                            {
                                displayName = node.Attributes["DisplayName"].Value;
                                lookupName = false;
                            }
                            if (node.Attributes["Email"] != null)
                            {
                                email = node.Attributes["Email"].Value;
                                lookupEmail = false;
                            }

                            ZenteVex.Model.ISVUser info = null;
                            // The directory is queried only when at least one of id, name or email
                            // is still needed, and an unknown login then aborts the start.
                            if (lookupId || lookupEmail || lookupName)
                            {
                                info = userInfoCollection.GetByUserName(loginName);
                                if (info == null)
                                {
                                    logger.Error("Could not find user '{0}'.", loginName);
                                    throw new Exception("startProcess -> '" + loginName + "': Invalid login name");
                                }
                            }
                            if (lookupId)
                            {
                                userId = info.ID.ToString();
                            }
                            if (lookupName)
                            {
                                displayName = info.Name;
                            }
                            if (lookupEmail)
                            {
                                email = info.Email;
                            }

                            formParameters.SetValue("RecipientFullName_" + recipientId + "_" + performerId + "_" + defId, displayName);
                            formParameters.SetValue("RecipientLoginName_" + recipientId + "_" + performerId + "_" + defId, loginName);
                            formParameters.SetValue("RecipientEmail_" + recipientId + "_" + performerId + "_" + defId, email);

                            // An Originator participant replaces the calling user as the form's
                            // current user; otherwise the caller's own values are used.
                            if (performerName == "Originator")
                            {
                                currentUserName = displayName;
                                currentUserEmail = email;
                                currentUserId = userId;
                                currentUserLoginName = loginName;
                            }
                        }

                        formParameters.SetValue("CurrentUserName", currentUserName);
                        formParameters.SetValue("CurrentUserID", currentUserId);
                        formParameters.SetValue("CurrentUserLoginName", currentUserLoginName);
                        formParameters.SetValue("CurrentUserEmail", currentUserEmail);
                    }

                    if (commentNode != null)
                    {
                        commentData = commentNode.InnerText;
                    }

                    // These fixed values describe a fresh approval submission that has no
                    // assignment, reference or parent process yet.
                    formParameters.SetValue("SVLibraryName", listName);
                    formParameters.SetValue("Operation", "approve");
                    formParameters.SetValue("AssignmentId", "");
                    formParameters.SetValue("ReferenceId", "");
                    formParameters.SetValue("SVParentProcessId", "0");
                    formParameters.SetValue("SVCopyForm", "");
                    formParameters.SetValue("SVInheritanceLabel", "");
                    formParameters.SetValue("SVState", "");

                    // A fresh GUID identifies this submission, and the form XML is stored under
                    // the key formed by that GUID plus "_xml".
                    string formId = Guid.NewGuid().ToString();
                    formParameters.SetValue("SVFormId", formId);
                    formParameters.SetValue(formId + "_xml", SVProcessHelper.XmlNodeToString(theForm));
                    formParameters.SetValue("SVComments", commentData);
                    formParameters.SetValue("SVFormName", "");
                    formParameters.SetValue("SVFormCompletionDelegator", "");
                    formParameters.SetValue("ProcessDefinitionId", defId);
                    formParameters.SetValue("Source", "");

                    IFormSourceFactory formSourceFactory = (IFormSourceFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                    IFormSource formSource = formSourceFactory.GetFormSource(curWeb.Url);
                    IForm form = formSource.GetForm(svContextConf, listName);

                    // The form reference comes from the list's form source, and the form is opened
                    // in the ZenteVexPreProcessView view.
                    formParameters.SetValue("SVFormReference", form.GetFormIdentifier().ToString());
                    formParameters.SetValue("SVPreferredView", "ZenteVexPreProcessView");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Hashtable: {0}", ZenteVex.Core.LogUtility.GetString(formParameters.GetHashtable()));
                    }

                    ZenteVex.SharePoint.Page.FillOutFormPage page = new ZenteVex.SharePoint.Page.FillOutFormPage(curWeb, new SVUserSPUserImpl(realUser));
                    page.SetConfigurationContext(new SVConfigurationContext(curWeb));
                    // Runs the simulated form load for the real calling user. The process id is
                    // then extracted from the returned result text.
                    formResult = page.ProcessFormLoad(formParameters, true, false, curWeb, new ArrayList());
                    processId = SVUtility.GetLastProcessId(formResult, svContextConf);

                    retValue = processId;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("startFormProcess -> can't create item");
                }
                #endregion MethodBody
            }
            #region CatchBlock
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                if ((context != null) && (context.getTransaction() != null))
                    context.rollBackTransaction();
                throw exc;
            }
            finally
            {
                if ((context != null) && (context.getConn() != null))
                    context.closeConnection();
            }
            #endregion CatchBlock  
            #region LogCode
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", retValue);
            }
            trace_logger.Exiting();
            return retValue;
            #endregion LogCode
        }

        /// <summary>
        /// Public entry point that starts a form process and requires a participant for every
        /// swimlane other than Originator and ProcessOwner.
        /// </summary>
        [WebMethod]
        public long startFormProcess(XmlDocument theProcess, XmlDocument theForm)
        {
            #region LogCode
            trace_logger.Entering();
            long retValue = 0;
            #endregion LogCode

            retValue = InternalStartFormProcess(theProcess, theForm, true);

            #region LogCode
            trace_logger.Exiting();
            return retValue;
            #endregion LogCode
        }

        /// <summary>
        /// Cancels the first running process of the item named in /SVProcess/SourceItem. The
        /// current user's name is recorded, and the default context implementations are registered
        /// before the process is loaded.
        /// </summary>
        [WebMethod]
        public void cancelProcess(XmlDocument xmlDoc)
        {
            #region LogCode
            trace_logger.Entering();
            string listName = null;
            string itemId = null;

            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                string pathSource = "/SVProcess/SourceItem";
                XmlNode sourceItemNode = xmlDoc.SelectSingleNode(pathSource);

                if (sourceItemNode == null)
                    throw new WFException("cancelProcess -> SourceItem not found");

                try
                {
                    listName = sourceItemNode.Attributes["ListName"].Value;
                    itemId = sourceItemNode.Attributes["ItemId"].Value;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("cancelProcess -> ListName/ItemId not found");
                }

                SPList list = null;
                SPListItem item = null;


                try
                {
                    list = curWeb.Lists[listName];
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("cancelProcess -> '" + listName + "' not found");
                }

                try
                {
                    item = list.GetItemById(Int32.Parse(itemId));
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("cancelProcess -> '" + itemId.ToString() + "' not found");
                }

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    SVUtility.AddDefaultContextImplementations(context);

                    try
                    {
                        long[] processes = SVUtility.GetProcessIds(context, curWeb, SVUtility.GetReferenceId(item), WFProcessState.Running);
                        if (processes == null || processes.Length == 0)
                            throw new WFException("cancelProcess -> Item '" + item.ID.ToString() + "' has no running process");

                        WFProcess proc = SVUtility.GetProcess(context, processes[0], this.configurationContext.svDT);

                        context.beginTransaction();

                        proc.CancelProcess(context, user.Name, "");

                        context.commitTransaction();

                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        throw exc;
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Same steps as completeFormProcess: the first running process of the named item is
        /// force-completed in its own transaction.
        /// </summary>
        [WebMethod]
        public void completeProcess(XmlDocument xmlDoc)
        {
            #region LogCode
            trace_logger.Entering();
            string listName = null;
            string itemId = null;

            try
            {
                #endregion LogCode
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                string pathSource = "/SVProcess/SourceItem";
                XmlNode sourceItemNode = xmlDoc.SelectSingleNode(pathSource);

                if (sourceItemNode == null)
                    throw new WFException("completeProcess -> SourceItem not found");

                try
                {
                    listName = sourceItemNode.Attributes["ListName"].Value;
                    itemId = sourceItemNode.Attributes["ItemId"].Value;
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeProcess -> ListName/ItemId not found");
                }

                SPList list = null;
                SPListItem item = null;


                try
                {
                    list = curWeb.Lists[listName];
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeProcess -> '" + listName + "' not found");
                }

                try
                {
                    item = list.GetItemById(Int32.Parse(itemId));
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw new WFException("completeProcess -> '" + itemId.ToString() + "' not found");
                }
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        long[] processes = SVUtility.GetProcessIds(context, curWeb, SVUtility.GetReferenceId(item), WFProcessState.Running);
                        if (processes == null || processes.Length == 0)
                            throw new WFException("completeProcess -> Item '" + item.ID.ToString() + "' has no running process");

                        WFProcess proc = SVUtility.GetProcess(context, processes[0], this.configurationContext.svDT);

                        context.beginTransaction();

                        proc.ForcedComplete(context, true, user.Name, "");

                        context.commitTransaction();
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        if (context.getTransaction() != null)
                            context.rollBackTransaction();
                        throw exc;
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs the assignment query theExp, with the open flag, against the current web's workflow
        /// context. The resulting table is returned as an XmlDocument built from
        /// WFAssignmentHelper.toXML.
        /// </summary>
        [WebMethod]
        public XmlDocument getAssignmentsXml(string theExp, bool open)
        {
            #region LogCode
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Expression: {0}", theExp);
                logger.Debug("Open: {0}", open);
            }

            XmlDocument theReturn = new XmlDocument();

            try
            {
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    DataTable dt = WFAssignmentHelper.query(context, theExp, open);

                    string xml = WFAssignmentHelper.toXML(dt);

                    theReturn = new XmlDocument();
                    theReturn.LoadXml(xml);
                }
                #endregion LogCode

                #region LogCode
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Return: {0}", ZenteVex.Core.LogUtility.GetString(theReturn));
                }
                trace_logger.Exiting();
                return theReturn;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode  
        }

        /// <summary>
        /// Returns the same query result as getAssignmentsXml as a DataSet.
        /// </summary>
        [WebMethod]
        public DataSet getAssignmentsDataSet(string theExp, bool open)
        {
            #region LogCode
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Expression: {0}", theExp);
                logger.Debug("Open: {0}", open);
            }

            DataSet theReturn = null;

            try
            {
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                SPUser user = curWeb.CurrentUser;

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(curWeb.Url))
                {
                    WFContext context = contextWrapper.GetContext();

                    DataTable dt = WFAssignmentHelper.query(context, theExp, open);

                    // A DataTable can belong to only one DataSet, so a new set is created only for
                    // a table without one; otherwise the table's own set is returned.
                    if (dt.DataSet == null)
                    {
                        theReturn = new DataSet();
                        theReturn.Tables.Add(dt);
                    }
                    else
                    {
                        theReturn = dt.DataSet;
                    }
                }
                #endregion LogCode

                #region LogCode
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Return: {0}", ZenteVex.Core.LogUtility.GetString(theReturn));
                }
                trace_logger.Exiting();
                return theReturn;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            #endregion LogCode
        }

        /// <summary>
        /// Describes the input fields of a workflow's default form view for a mobile client. The
        /// design, sample data, manifest and schema are loaded first, and the manifest's default
        /// view name selects a view. That view's transform XSL is read from the template cache, and
        /// each field is serialized with Serialize. Fields are found only when the manifest names a
        /// default view that exists.
        /// </summary>
        [WebMethod]
        public string[] GetAllInputFields(long pworkflowId, string plistName)
        {
            PhoneWorkFlowInfo theInfo = new PhoneWorkFlowInfo();
            theInfo.ListName = plistName;
            this.PopulateCurrentWorkflow(pworkflowId, theInfo);
            List<FieldInfo> fieldsInCurView = null;


            XNamespace myManifestNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
            XElement viewsNode = theInfo.ManifestXml.Root.Element(myManifestNamespace + "views");
            string strDefaultView = viewsNode.Attribute("default").Value;
            XElement viewNodeDefault = viewsNode.Elements(myManifestNamespace + "view").FirstOrDefault(x => x.Attribute("name").Value == strDefaultView);
            if (viewNodeDefault != null)
            {
                // Id 0 is enough because GetWorkflowItemData replaces it with the ID of the Forms
                // document.
                string xsl = this.GetWorkflowItemData(theInfo.ListName, 0, viewNodeDefault.Element(myManifestNamespace + "mainpane").Attribute("transform").Value);
                XDocument xsltDoc = XDocument.Parse(xsl);

                fieldsInCurView = this.GetFieldsInCurrentView(xsltDoc, theInfo.SampleForm, theInfo);
            }
            string[] output = new string[fieldsInCurView.Count];
            int j = 0;
            foreach (FieldInfo objField in fieldsInCurView)
            {
                output[j] = Serialize<FieldInfo>(objField);
                j++;
            }
            return output;
        }

        /// <summary>
        /// Fills in each document of the workflow info that is still null, so a caller may supply
        /// some of them in advance. The design comes from fetchDesign, which needs publish
        /// permission. The other three documents are the template files sampledata.xml,
        /// manifest.xsf and myschema.xsd from the form cache.
        /// </summary>
        private void PopulateCurrentWorkflow(long workflowId, PhoneWorkFlowInfo mobjCurrentWorkflow)
        {
            if (mobjCurrentWorkflow.DesignXml == null)
            {
                XmlNode node = this.fetchDesign("context", workflowId);
                mobjCurrentWorkflow.DesignXml = XDocument.Parse(node.OuterXml);
            }
            if (mobjCurrentWorkflow.SampleForm == null)
            {
                mobjCurrentWorkflow.SampleForm = XDocument.Parse(this.GetWorkflowItemData(mobjCurrentWorkflow.ListName, 0, "sampledata.xml"));
            }
            if (mobjCurrentWorkflow.ManifestXml == null)
            {
                mobjCurrentWorkflow.ManifestXml = XDocument.Parse(this.GetWorkflowItemData(mobjCurrentWorkflow.ListName, 0, "manifest.xsf"));
            }
            if (mobjCurrentWorkflow.SchemaXsd == null)
            {
                mobjCurrentWorkflow.SchemaXsd = XDocument.Parse(this.GetWorkflowItemData(mobjCurrentWorkflow.ListName, 0, "myschema.xsd"));
            }
        }

        /// <summary>
        /// Loads a process definition's design XML. The caller needs publish permission. The method
        /// opens its own WFContext on sqlconnection, limits it to the current web and fetches the
        /// definition by id. The connection is closed in the finally block, whether the load
        /// succeeds or fails.
        /// </summary>
        public XmlNode fetchDesign(string context, long id)
        {
            XmlDocument xmlDoc = null;

            ZenteVex.WorkFlow.WFProcessDef procDef = null;

            ZenteVex.WorkFlow.WFContext szContext = new ZenteVex.WorkFlow.WFContext();

            try
            {
                SPWeb curWeb = SPControl.GetContextWeb(Context);

                if (!HasPublishPermission())
                    throw new ZenteVex.WorkFlow.WFException("WFWorkflow - Insufficient access rights");

                szContext.setSqlConnection(sqlconnection);

                // Only the opening of the connection runs under the database impersonator; later
                // calls use the connection that is already open.
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    szContext.openConnection();
                }
                szContext.setContainer(curWeb.ID.ToString());

                procDef = ZenteVex.WorkFlow.WFProcessDef.fetch(szContext, id, this.svDT);

                string theDesign = procDef.getDesign(szContext);

                #region LogCode
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ID: {0}", id);
                    logger.Debug("XML: {0}", theDesign);
                }
                #endregion LogCode

                // Leading characters before the first '<' are dropped before parsing. For example,
                // "  <Design/>" becomes "<Design/>". A design with no '<' at all ends up empty,
                // and LoadXml then throws.
                while (theDesign.Length > 0 && theDesign[0] != '<')
                    theDesign = theDesign.Substring(1);

                #region LogCode
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("XML after strip: {0}", theDesign);
                }
                #endregion LogCode

                xmlDoc = new XmlDocument();

                // Whitespace is preserved so the design returns with its original formatting.
                xmlDoc.PreserveWhitespace = true;

                xmlDoc.LoadXml(theDesign);

                #region LogCode
                trace_logger.Exiting();

                return xmlDoc;
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                szContext.closeConnection();
            }
            #endregion LogCode
        }
        /// <summary>
        /// Decides whether the current user may read process definitions. Site and web
        /// administrators pass at once. Everyone else is checked, with elevated rights, against the
        /// role assignments of the web. A role assignment counts when its role definition name
        /// appears in the comma-separated PublisherPermissionSets setting and its member is the
        /// user, or a group the user belongs to.
        /// </summary>
        private bool HasPublishPermission()
        {
            #region LogCode
            trace_logger.Entering();
            #endregion LogCode
            #region MethodBody
            SPWeb theWeb = SPControl.GetContextWeb(Context);
            bool theReturn = theWeb.UserIsSiteAdmin || theWeb.UserIsWebAdmin;

            #region LogCode
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Admin check: {0}", theReturn);
            }
            #endregion LogCode
            SPSecurity.CodeToRunElevated elevatedCode = null;
            if (!theReturn)
            {
                logger.Info("About to check for PublisherPermissionSets.");
                if (elevatedCode == null)
                {
                    elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        // The role assignments are read through an elevated site/web pair, while
                        // theWeb, captured from the request, still supplies the calling user.
                        using (ZenteVex.SVCore.SiteWebPair siteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(theWeb.Url))
                        {
                            SPSite temp_Site = siteWebPair.Site;
                            SPWeb temp_Web = siteWebPair.Web;
                            IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                            SVConfigurationContext theConf = new SVConfigurationContext(theWeb.Url);
                            IConfiguration config = factory.GetConfiguration(theConf);
                            string permSets = config.GetValue("PublisherPermissionSets", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null);

                            #region LogCode

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Permission Sets String: {0}", permSets);
                            }
                            #endregion LogCode

                            // The setting is split on commas without trimming. "Full
                            // Control,Design" matches both roles, but "Full Control, Design"
                            // produces " Design", which matches no role named Design.
                            String[] permArray = permSets.Split(',');

                            #region LogCode

                            if (logger.IsDebugEnabled)
                            {
                                if (theWeb.CurrentUser != null)
                                {
                                    logger.Debug("Current User: {0}", theWeb.CurrentUser.LoginName);
                                }
                                else
                                {
                                    logger.Warn("Current user was null.  This could be because anonymous Web access is turned on.");
                                }
                            }
                            #endregion LogCode

                            System.Collections.Hashtable permHash = new System.Collections.Hashtable();
                            for (int j = 0; j < permArray.Length; j++)
                            {
                                permHash[permArray[j]] = true;
                            }

                            bool found = false;

                            for (int i = 0; i < temp_Web.RoleAssignments.Count; i++)
                            {
                                for (int j = 0; j < temp_Web.RoleAssignments[i].RoleDefinitionBindings.Count; j++)
                                {
                                    #region LogCode
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("About to check the permission set: {0}", temp_Web.RoleAssignments[i].RoleDefinitionBindings[j].Name);
                                    }
                                    #endregion LogCode
                                    // The hashtable yields null for role names that are not
                                    // listed, so only the listed roles are considered.
                                    if (permHash[temp_Web.RoleAssignments[i].RoleDefinitionBindings[j].Name] != null)
                                    {
                                        if (temp_Web.RoleAssignments[i].Member is SPUser)
                                        {
                                            SPUser assignmentUser = (SPUser)temp_Web.RoleAssignments[i].Member;

                                            #region LogCode

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Considering user: {0}", assignmentUser.LoginName);
                                            }
                                            #endregion LogCode

                                            // Logins are compared case-insensitively. A null
                                            // CurrentUser, such as an anonymous caller, never
                                            // matches.
                                            if (theWeb.CurrentUser != null &&
                                                assignmentUser.LoginName.ToLower().Equals(theWeb.CurrentUser.LoginName.ToLower()))
                                            {
                                                #region LogCode
                                                logger.Info("Current user is in the specified permission set.  Exiting.");
                                                #endregion LogCode

                                                // The delegate sets the captured theReturn, which is
                                                // read after RunWithElevatedPrivileges has been
                                                // called.
                                                theReturn = true;
                                                found = true;
                                                break;

                                            }
                                        }
                                        else if (temp_Web.RoleAssignments[i].Member is SPGroup)
                                        {
                                            #region LogCode
                                            logger.Info("Member is an SPGroup.");
                                            #endregion LogCode

                                            SPGroup assignmentGroup = (SPGroup)temp_Web.RoleAssignments[i].Member;

                                            #region LogCode
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Group: {0}", assignmentGroup.Name);
                                            }
                                            #endregion LogCode

                                            if (theWeb.CurrentUser != null)
                                            {
                                                foreach (SPGroup userGroup in theWeb.CurrentUser.Groups)
                                                {
                                                    #region LogCode
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Considering group: {0}", userGroup.Name);
                                                    }
                                                    #endregion DebugCode

                                                    if (userGroup.Name.ToLower().Equals(assignmentGroup.Name.ToLower()))
                                                    {
                                                        #region LogCode
                                                        logger.Info("Current user is in the specified permission set.  Exiting.");
                                                        #endregion LogCode

                                                        theReturn = true;
                                                        found = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // found ends both loops as soon as one matching assignment is
                                    // seen.
                                    if (found)
                                    {
                                        break;
                                    }
                                }
                                if (found)
                                {
                                    break;
                                }
                            }
                        }
                    });
                }
                ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
            }
            #endregion MethodBody

            #region LogCode
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
            #endregion LogCode
        }

        /// <summary>
        /// Builds the field data for one running process assigned to userName, a value the caller
        /// passes rather than the caller's own identity. The process is located by id, and its name
        /// must start with workflowName. The Assigned assignment gives the activity, whose FormView
        /// selects a manifest view. The form XML comes from the workflowName list, and the view's
        /// fields and their current values are returned as a Root element of Fields entries. The
        /// result is empty when any of these lookups finds nothing.
        /// </summary>
        [WebMethod]
        public string FillDataForRunningProcessesXMl(string workflowName, long processId, long pworkflowId, string plistName, string userName)
        {
            string strDataXml = string.Empty;
            PhoneWorkFlowInfo theInfo = new PhoneWorkFlowInfo();
            theInfo.ListName = plistName;
            this.PopulateCurrentWorkflow(pworkflowId, theInfo);
            XNamespace myManifestNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";


            try
            {
                string resultXml = getRunningProcessData();
                if (!String.IsNullOrEmpty(resultXml))
                {
                    string userNameLogIn = userName;
                    XDocument doc = XDocument.Parse(resultXml);

                    XElement proecssNode = null;
                    foreach (XElement p in doc.Root.Elements("Process"))
                    {
                        if (p.Attribute("id").Value.Equals(processId.ToString()))
                        {
                            proecssNode = p;
                            break;
                        }
                    }
                    if (proecssNode != null)
                    {
                        string runingProcessName = proecssNode.Element("Name").Value;
                        if (runingProcessName.StartsWith(workflowName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ProcessInfo objProcess = new ProcessInfo();
                            bool blnFound = false;
                            foreach (XElement a in proecssNode.Element("AssignmentList").Elements("Assignment"))
                            {
                                if (a.Element("Status").Value.Equals("Assigned", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (a.Element("Assignee").Element("LoginName").Value.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        objProcess.ProcessID = proecssNode.Attribute("id").Value;
                                        objProcess.AssignmentID = a.Attribute("id").Value;
                                        objProcess.AssignmentType = a.Element("Definition").Element("Type").Value;
                                        objProcess.AssignmentName = a.Element("Definition").Element("Name").Value;
                                        blnFound = true;
                                        break;
                                    }
                                }
                            }
                            if (blnFound)
                            {
                                // The design node is matched by its Activity Name against the
                                // assignment name, and its FormView attribute names the manifest
                                // view to use.
                                XElement curActivity = theInfo.DesignXml.Root.Elements("Node").FirstOrDefault(x => x.Element("Activity").Attribute("Name").Value == objProcess.AssignmentName);

                                string strView = curActivity.Element("Activity").Attribute("FormView").Value;
                                XElement viewsNode = theInfo.ManifestXml.Root.Element(myManifestNamespace + "views");
                                XElement viewNode = viewsNode.Elements(myManifestNamespace + "view").FirstOrDefault(x => x.Attribute("name").Value == strView);
                                // The item title is taken from after the first '-' plus one more
                                // character. "Leave - Request 17" has '-' at index 6, so the
                                // substring starts at 8 and gives "Request 17". Without a '-', it
                                // starts at index 1.
                                string strTest = runingProcessName.Substring(runingProcessName.IndexOf('-') + 2);
                                // workflowName is used here as the list name, and the derived
                                // title selects the item whose FormXml is read.
                                objProcess.FormXml = GetFormXmlForProcess(workflowName, strTest);
                                XElement rootnode = new XElement("row",
                                                                new XAttribute("processId", objProcess.ProcessID),
                                                                new XAttribute("type", objProcess.AssignmentType),
                                                                new XAttribute("approved", "false"));

                                if (viewNode != null)
                                {
                                    string xsl = this.GetWorkflowItemData(theInfo.ListName, 0, viewNode.Element(myManifestNamespace + "mainpane").Attribute("transform").Value);
                                    objProcess.Fields = GetFieldsInCurrentView(XDocument.Parse(xsl), theInfo.SampleForm, theInfo);
                                    string[] fields = objProcess.Fields.Select(x => x.FieldName).ToArray();
                                    XDocument curForm = XDocument.Parse(objProcess.FormXml);
                                    // The form namespace is taken from the root attribute whose
                                    // local name is "my". First throws if no such attribute
                                    // exists.
                                    XNamespace myNamespace = curForm.Root.Attributes().First(x => x.Name.LocalName == "my").Value;
                                    string[] colleagueFields = new string[3] { "Validate", "SAPUser", "SAPPassword" }; //Ignore this three fields
                                    foreach (XElement xe in curForm.Root.Elements())
                                    {
                                        // A field whose element has children named after it plus
                                        // "_Input" or "_Output" contributes those children's
                                        // values instead of its own. For example, my:Amount with
                                        // my:Amount_Input reports the children of Amount_Input.
                                        XElement xeInput = xe.Element(xe.Name + "_Input");
                                        XElement xeOutput = xe.Element(xe.Name + "_Output");
                                        if (xeInput != null || xeOutput != null) // This field has Input/Output mappings.
                                        {
                                            #region Inputs
                                            if (xeInput != null)
                                            {
                                                foreach (XElement xeInputChild in xeInput.Elements())
                                                {
                                                    // A value is reported only when its name is one of
                                                    // the fields of the current view and not one of the
                                                    // three excluded names.
                                                    if (!colleagueFields.Contains(xeInputChild.Name.LocalName) && fields.Contains(xeInputChild.Name.LocalName))
                                                        rootnode.Add(new XElement("field", new XAttribute("name", xeInputChild.Name.LocalName), xeInputChild.Value));
                                                }
                                            }
                                            #endregion Inputs
                                            #region Outputs
                                            if (xeOutput != null)
                                            {
                                                foreach (XElement xeOutputChild in xeOutput.Elements())
                                                {
                                                    if (!colleagueFields.Contains(xeOutputChild.Name.LocalName) && fields.Contains(xeOutputChild.Name.LocalName))
                                                        rootnode.Add(new XElement("field", new XAttribute("name", xeOutputChild.Name.LocalName), xeOutputChild.Value));
                                                }
                                            }
                                            #endregion Outputs

                                        }
                                        else if (!colleagueFields.Contains(xe.Name.LocalName) && fields.Contains(xe.Name.LocalName))
                                        {
                                            rootnode.Add(new XElement("field", new XAttribute("name", xe.Name.LocalName), xe.Value));
                                        }
                                    }
                                }
                                // The row element is serialized and parsed again as root, which
                                // the value lookups below read.
                                objProcess.DataXml = rootnode.ToString();
                                XElement root = null;
                                //Now the dataXml has only form fields as in existing dataXml of element
                                root = XElement.Parse(objProcess.DataXml);
                                List<PhoneFieldInfo> theList = new List<PhoneFieldInfo>();
                                // Fields is set only when the view was found; otherwise no Fields
                                // entries are built and the result stays empty.
                                if (objProcess.Fields != null)
                                {
                                    XElement xmlDoc = new XElement("Root");
                                    foreach (FieldInfo field in objProcess.Fields)
                                    {
                                        PhoneFieldInfo fieldInfo = new PhoneFieldInfo();
                                        fieldInfo.FieldName = field.FieldName;
                                        // Fields with a list of possible values become
                                        // "MultiSelect" with their choices; all others become
                                        // "Text". The value is the first row field with the same
                                        // name, or null when there is none.
                                        if (field.PossibleValues != null && field.PossibleValues.Count > 0)
                                        {
                                            fieldInfo.FieldType = "MultiSelect";
                                            fieldInfo.PossibleValues = field.PossibleValues;
                                            fieldInfo.FieldValue = root.Elements("field").Where(x => x.Attribute("name").Value == field.FieldName).Select(x => x.Value).FirstOrDefault();
                                            theList.Add(fieldInfo);
                                            XElement messageNode = new XElement("Fields",
                                                                                new XElement("FieldName", fieldInfo.FieldName), new XElement("FieldType", fieldInfo.FieldType), new XElement("FieldValue", fieldInfo.FieldValue)
                                                                                , new XElement("PossibleValues", psbleval(fieldInfo.PossibleValues)));
                                            strDataXml += messageNode.ToString();
                                        }
                                        else
                                        {
                                            fieldInfo.FieldType = "Text";
                                            fieldInfo.FieldValue = root.Elements("field").Where(x => x.Attribute("name").Value == field.FieldName).Select(x => x.Value).FirstOrDefault();
                                            theList.Add(fieldInfo);
                                            XElement messageNode = new XElement("Fields",
                                                                               new XElement("FieldName", fieldInfo.FieldName), new XElement("FieldType", fieldInfo.FieldType), new XElement("FieldValue", fieldInfo.FieldValue));
                                            strDataXml += messageNode.ToString();

                                        }
                                    }
                                   
                                    // The entries are concatenated as strings and wrapped in a
                                    // single Root element once, after the loop.
                                    strDataXml = "<Root>" + strDataXml +"</Root>";

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
               throw;
            }
            return strDataXml;
        }

        /// <summary>
        /// Wraps each string in its own "val" element, keeping the list's order.
        /// </summary>
        private List<XElement> psbleval(List<string> list)
        {
            List<XElement> psblelist = new List<XElement>();
            XElement psble;
            foreach (string t in list)
            {
                psble = new XElement("val", t);
                psblelist.Add(psble);
            }
            return psblelist;
        }
        /// <summary>
        /// Collects the editable-looking controls of one view transform. Each element carrying
        /// xd:xctname has its xd:binding evaluated against the sample form. A matched field name is
        /// used once. Only dropdown, combobox and PlainText controls are kept, with the read-only
        /// flag, the required flag from the schema, and any inline option values.
        /// </summary>
        private List<FieldInfo> GetFieldsInCurrentView(XDocument docView, XDocument docSampleForm, PhoneWorkFlowInfo mobjCurrentWorkflow)
        {
            List<FieldInfo> lstFields = new List<FieldInfo>();
            XNamespace xmlns = "http://www.w3.org/2000/xmlns/";
            // The "my" prefix is resolved from the xmlns:my declaration on the view's root, so
            // bindings use the same namespace as the sample form.
            XNamespace myNamespace = docView.Root.Attribute(xmlns + "my").Value;
            XNamespace xsl = "http://www.w3.org/1999/XSL/Transform";
            XNamespace xd = "http://schemas.microsoft.com/office/infopath/2003";
            XNamespace myManifestNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
            XNamespace myXsdNamespace = "http://www.w3.org/2001/XMLSchema";
            System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
            nsMgr.AddNamespace("my", myNamespace.NamespaceName);
            nsMgr.AddNamespace("xsl", xsl.NamespaceName);

            List<string> processedBinding = new List<string>();
            IEnumerable<XElement> xForms = docView.Descendants().Where(x => x.Attribute(xd + "xctname") != null);
            FieldInfo f = null;

            foreach (XElement xe in xForms)
            {
                try
                {
                    string strXPath = xe.Attribute(xd + "binding").Value;
                    // Parent steps are removed because the binding is evaluated from the sample
                    // form's root. For example, "../my:Amount" becomes "my:Amount".
                    strXPath = strXPath.Replace("../", string.Empty);
                    XElement node = docSampleForm.Root.XPathSelectElement(strXPath, nsMgr);
                    // Duplicates are detected by local name only, so a second control bound to the
                    // same field, or to a field with the same local name elsewhere, is skipped.
                    if (node != null && !processedBinding.Contains(node.Name.LocalName))
                    {
                        string strControlType = xe.Attribute(xd + "xctname").Value;
                        if (strControlType == "dropdown" || strControlType == "combobox" || strControlType == "PlainText")
                        {
                            f = new FieldInfo() { FieldName = node.Name.LocalName, XPathNotation = strXPath };
                            processedBinding.Add(node.Name.LocalName);
                            // A control is read-only only when xd:disableEditing is exactly "yes".
                            f.ReadOnly = xe.Attribute(xd + "disableEditing") != null && xe.Attribute(xd + "disableEditing").Value.Equals("yes");
                            //Check if the field is marked required
                            XElement fieldInSchemaNode = mobjCurrentWorkflow.SchemaXsd.Root.Elements(myXsdNamespace + "element").FirstOrDefault(x => x.Attribute("name").Value == node.Name.LocalName);
                            if (fieldInSchemaNode != null)
                            {
                                // A field counts as required when its schema element's type
                                // contains ":requiredString". Elements that are not declared at
                                // the top level of the schema keep the default.
                                f.Required = fieldInSchemaNode.Attribute("type").Value.Contains(":requiredString");
                            }

                            if (strControlType == "dropdown" || strControlType == "combobox")
                            {
                                //Choices coming from an external data source (list adapter or web service adapter)
                                if (xe.Element(xsl + "choose") != null)
                                {
                                    XElement forEachNode = xe.Element(xsl + "choose").Element(xsl + "when").Element(xsl + "for-each");

                                    if (forEachNode != null)
                                    {
                                        #region Load Possible Values
                                        string strListName = forEachNode.Attribute("select").Value;
                                        //Get the data object name from the for-each select expression
                                        string pattern = @"^xdXDocument:GetDOM\(""(.+)""\)/(.+)$";
                                        // The pattern splits a select such as
                                        // xdXDocument:GetDOM("Countries")/dfs:myFields/tns:Item
                                        // into the data object name "Countries" and the remaining
                                        // path.
                                        Match m = System.Text.RegularExpressions.Regex.Match(strListName, pattern);
                                        if (m.Groups.Count == 3)
                                        {
                                            strListName = m.Groups[1].Value;
                                            XElement dtObjNode = mobjCurrentWorkflow.ManifestXml.Root.Element(myManifestNamespace + "dataObjects");
                                            XElement dataObjectNode = dtObjNode.Elements().FirstOrDefault(x => x.Attribute("name").Value == strListName);

                                            //Check for List Adapter data
                                            XElement dsAdapterNode = dataObjectNode.Element(myManifestNamespace + "query").Element(myManifestNamespace + "sharepointListAdapter");
                                            if (dsAdapterNode != null)
                                            {
                                                string selectXPath = forEachNode.Element("option").Element(xsl + "value-of").Attribute("select").Value;
                                                selectXPath = selectXPath.TrimStart('@');

                                                XElement fieldNode = dsAdapterNode.Elements(myManifestNamespace + "field").FirstOrDefault(x => x.Attribute("infopathName").Value == selectXPath);
                                                if (fieldNode != null)
                                                {
                                                    string strFieldShareptName = fieldNode.Attribute("sharepointName").Value;
                                                    string strSiteUrl = dsAdapterNode.Attribute("siteUrl").Value;
                                                }
                                            }

                                            //Check for Webservice data
                                            dsAdapterNode = dataObjectNode.Element(myManifestNamespace + "query").Element(myManifestNamespace + "webServiceAdapter");
                                            if (dsAdapterNode != null)
                                            {
                                                string methodName = m.Groups[2].Value;
                                                methodName = methodName.Substring(methodName.IndexOf("tns:"));
                                                string soapAction = dsAdapterNode.Element(myManifestNamespace + "operation").Attribute("soapAction").Value;
                                                string serviceUrl = dsAdapterNode.Element(myManifestNamespace + "operation").Attribute("serviceUrl").Value;
                                                string soapContent = dsAdapterNode.Element(myManifestNamespace + "operation").Element(myManifestNamespace + "input").Attribute("source").Value;
                                            }
                                        }
                                        #endregion Load Possible Values
                                    }
                                }

                                //Fields which define their possible values themselves
                                else
                                {
                                    // Inline choices come from direct option children that have a
                                    // value attribute. PossibleValues stays null when there are
                                    // none, which the caller treats as a Text field.
                                    foreach (XElement optionNode in xe.Elements("option"))
                                    {
                                        if (optionNode.Attribute("value") != null)
                                        {
                                            if (f.PossibleValues == null)
                                            {
                                                f.PossibleValues = new List<string>();
                                            }
                                            f.PossibleValues.Add(optionNode.Attribute("value").Value);
                                        }
                                    }
                                }
                            }
                            // Every kept control is added, including dropdowns whose choices come
                            // from an external data source.
                            lstFields.Add(f);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error for any control aborts the whole scan and is rethrown with only
                    // the original message.
                    throw new Exception("Error while getting fields in current view: " + ex.Message);
                }
            }
            return lstFields;
        }

        /// <summary>
        /// Renders one form view of an item as HTML bytes. The caller must be able to view the item
        /// in their own context. The rendering itself runs elevated: the item's form XML,
        /// attachments and process data are packaged as an MHTML temp file, the HTML part is
        /// extracted and the temp file deleted. Every exception, including a permission failure, is
        /// logged and leads to a null result.
        /// </summary>
        [WebMethod]
        public byte[] GetImage(string listName, int itemId, string ReferenceId, string ViewName)
        {
            SPSecurity.CodeToRunElevated elevatedCode = null;
            {
                #region LogCode
                trace_logger.Entering();
                #endregion

                byte[] theContents = null;

                try
                {
                    if ((elevatedCode == null))
                    {
                        elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        // The item id is the last ';'-separated segment of ReferenceId, for
                        // example "...;42" gives 42, and it replaces the itemId argument.
                        itemId = Convert.ToInt32(ReferenceId.Substring(ReferenceId.LastIndexOf(';') + 1));
                        using (ZenteVex.SVCore.SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(configurationContext.Url))
                        {
                            SPSite curSite = siteWebPair.Site;
                            SPWeb curWeb = siteWebPair.Web;
                            SPList list = curWeb.Lists[listName];
                            SPListItem item = list.GetItemById(itemId);
                            string xml = item["FormXml"].ToString();
                            string attachmentXml = SVCoreUtility.GetValidatedAttachmentXML(item);
                            IForm form = ZenteVex.Form.FormUtility.GetForm(curSite.ID.ToString(), curWeb.ID.ToString(), ReferenceId);

                            if (form != null)
                            {
                                logger.Info("Got the form.  About to get the view collection.");

                                FormViewCollection viewCollection = form.GetViewCollection();

                                FormView view = viewCollection.GetView(ViewName, true);

                                if (view != null)
                                {
                                    #region LogCode
                                    logger.Info("Got the form view.  About to create the MHT file.");
                                    #endregion

                                    ZenteVex.Package.IFormPackager packager = ZenteVex.Package.FormPackagerFactory.GetInstance().GetFormPackager("mhtml");

                                    string processControlXslPath = null;
                                    string documentContent = null;

                                    // The process data is read through the stored
                                    // configurationContext. When it is empty, no process-control
                                    // XSL path is passed to the packager.
                                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext))
                                    {
                                        WFContext context = wrapper.GetContext();

                                        IWorkflowXmlDataSource dataSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));

                                        documentContent = dataSource.GetXml(context, ReferenceId, null, null, WorkflowXmlDataSourceReturnType.All, this.configurationContext.svDT);
                                    }

                                    if (documentContent != null && documentContent.Length > 0)
                                    {
                                        IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                                        SVConfigurationContext managedConfigurationContext = configurationContext;
                                        IConfiguration theConfig = configFactory.GetConfiguration(managedConfigurationContext);

                                        // Both settings have defaults. The XSL file name is made
                                        // culture-specific and then joined to the configuration
                                        // directory.
                                        string svConfigDirectory = theConfig.GetValue("ZenteVexConfigDirectory", @"\Program Files\ZenteVex\config");

                                        processControlXslPath = SVUtility.GetUICultureFilename(theConfig.GetValue("ProcessControlXsl", "ZenteVexProcessControl.xsl"));
                                        processControlXslPath = SVUtility.MakePath(svConfigDirectory, processControlXslPath);
                                    }

                                    ZenteVex.Package.FormPackagerResults theResult = packager.CreatePackageFromXml(configurationContext.Url, xml, attachmentXml, documentContent, processControlXslPath, ReferenceId, ViewName, true, true, true);

                                    string tempFileName = theResult.MainFile;

                                    byte[] contents = SVUtility.ReadFileBinary(tempFileName);

                                    string decodedContent = System.Text.Encoding.UTF8.GetString(contents, 0, contents.Length);

                                    MHTMLParser theParser = new MHTMLParser(decodedContent);

                                    string stuff = theParser.getHTMLText();

                                    // The HTML is returned as ASCII bytes, so any non-ASCII
                                    // character becomes '?'.
                                    theContents = System.Text.Encoding.ASCII.GetBytes(stuff);

                                    if (File.Exists(tempFileName))
                                    {
                                        #region LogCode
                                        logger.Info("BRANCH: About to delete the temp file.");

                                        if ((logger.IsDebugEnabled))
                                        {
                                            logger.Debug("Temp File name: {0}", tempFileName);
                                        }
                                        #endregion LogCode                                      

                                        // The temp file is deleted only on this success path; a
                                        // failure earlier leaves it in place.
                                        File.Delete(tempFileName);

                                        #region LogCode
                                        logger.Info("Deleted the temp file.");
                                        #endregion LogCode

                                    }
                                }
                                else
                                {
                                    #region LogCode
                                    logger.Info("BRANCH: The form view came back null from the form.");
                                    #endregion LogCode
                                }
                            }
                            else
                            {
                                #region LogCode
                                logger.Info("BRANCH: The form came back null from the form source.");
                                #endregion LogCode
                            }

                        }
                    });
                    }

                    // This check runs with the caller's rights, before the elevated delegate is
                    // executed; without ViewListItems permission nothing is rendered.
                    SPListItem userItem = SPControl.GetContextWeb(Context).Lists[listName].GetItemById(Convert.ToInt32(ReferenceId.Substring(ReferenceId.LastIndexOf(';') + 1)));
                    if (!userItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                        throw new UnauthorizedAccessException("User does not have permission to view this item.");

                    ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                }

                #region LogCode
                trace_logger.Exiting();
                return theContents;
                #endregion LogCode
            }
        }
        /// <summary>
        /// Builds a data set of process definitions for the current web. Publish permission is
        /// required. A private WFContext is opened on sqlconnection and limited to the web's ID,
        /// and each definition becomes a row with Name, ListName, Status, Date, Version, ID and
        /// Description. The table is added even when the query returns null, so the result always
        /// holds one table. Failures are logged and rethrown wrapped, and the connection is closed
        /// in finally.
        /// </summary>
        private DataSet getAllProcDef(string context)
        {
            #region LogCode
            trace_logger.Entering();
            #endregion LogCode

            SPWeb curWeb = SPControl.GetContextWeb(Context);

            if (!HasPublishPermission())
                throw new WFException("WFWorkflow - Insufficient access right");



            // A local svDT for the current web is used, instead of the field, to localize the
            // creation dates.
            ZenteVex.SVCore.SVDateTime svDT = new ZenteVex.SVCore.SVDateTime(curWeb);



            ZenteVex.WorkFlow.WFProcessDef procDef = null;

            ZenteVex.WorkFlow.WFContext szContext = new ZenteVex.WorkFlow.WFContext();

            bool blRemoveUsers = false;

            szContext.setRemoveSharePointUsers(blRemoveUsers);

            DataSet theData = new DataSet("ZenteVexWorkFlow");

            DataTable theProcDefs = new DataTable("Process Definitions");

            #region LogCode
            // ReadOnly columns can still be filled on new rows before they are added to the table,
            // which is how the rows below are built.
            DataColumn theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.String");
            theColumn.ColumnName = "Name";
            theColumn.ReadOnly = true;
            theColumn.Caption = "Name";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.String");
            theColumn.ColumnName = "ListName";
            theColumn.ReadOnly = true;
            theColumn.Caption = "ListName";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);


            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.String");
            theColumn.ColumnName = "Status";
            theColumn.ReadOnly = true;
            theColumn.Caption = "Status";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.String");
            theColumn.ColumnName = "Date";
            theColumn.ReadOnly = true;
            theColumn.Caption = "Date";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.Int32");
            theColumn.ColumnName = "Version";
            theColumn.ReadOnly = true;
            theColumn.Caption = "Version";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.Int64");
            theColumn.ColumnName = "ID";
            theColumn.ReadOnly = true;
            theColumn.Caption = "ID";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            theColumn = new DataColumn();
            theColumn.DataType = System.Type.GetType("System.String");
            theColumn.ColumnName = "Description";
            theColumn.ReadOnly = true;
            theColumn.Caption = "Description";
            theColumn.AutoIncrement = false;
            theColumn.Unique = false;
            theProcDefs.Columns.Add(theColumn);

            #endregion LogCode
            try
            {
                szContext.setSqlConnection(sqlconnection);

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    szContext.openConnection();
                }
                szContext.setContainer(curWeb.ID.ToString());

                // Name like '%' selects every definition name; only the fixed ProcessType filter
                // narrows the result.
                string whereClause = " Name like '%' AND ProcessType = 0";

                logger.Info("Optimized query in");

                Object[] es = ZenteVex.WorkFlow.WFProcessDef.queryOptimized(szContext, whereClause, svDT);
                logger.Info("Optimized query completed");
                if (es == null)
                {
                    theData.Tables.Add(theProcDefs);
                }
                else
                {
                    foreach (Object o in es)
                    {
                        procDef = (ZenteVex.WorkFlow.WFProcessDef)o;

                        DataRow myProcDefRow = theProcDefs.NewRow();

                        myProcDefRow["ID"] = procDef.getId();
                        myProcDefRow["Name"] = procDef.getName();
                        // Date holds a localized string rather than a DateTime.
                        myProcDefRow["Date"] = svDT.GetLocalizedTime(procDef.getCreationDate(), "");
                        myProcDefRow["Description"] = procDef.getDesc();

                        myProcDefRow["Version"] = procDef.getVersion();

                        // Status is the ToString of the definition's status, the text that
                        // GetWorkflowXML compares with "Released".
                        myProcDefRow["Status"] = procDef.getStatus().ToString();

                        myProcDefRow["ListName"] = procDef.getDocTitle();

                        theProcDefs.Rows.Add(myProcDefRow);
                    }

                    theData.Tables.Add(theProcDefs);
                }
                #region LogCode
                trace_logger.Exiting();
                return theData;
            }
            catch (Exception exc)
            {
                logger.Error("Exception thrown: {0}", exc.ToString());
                // The original exception is kept as the inner exception of the one that is
                // rethrown.
                Exception ye = new Exception(exc.Message, exc);
                theData = null;
                throw ye;
            }
            finally
            {
                // The private connection is closed on every path, including the permission
                // failure.
                szContext.closeConnection();
            }
            #endregion LogCode
        }
        #endregion
    }

}
