/*
 * Wraps calls to SharePoint list, view and file web services and returns their results as ADO.NET
 * DataTables for document and task listings. The constructor records the authentication and site
 * address, then creates the Lists and Views proxies once. Methods on the Lists path use those
 * cached proxies. The file-listing and newer-version task paths build a short-lived WSFiles proxy
 * per call instead. XML results are turned into tables by loading them into a DataSet and taking
 * its second inferred table. Failures are logged and rethrown as BubbleUiException with the same
 * message, except in GetListItems_101, which logs and returns its table, normally null.
 */
using System;
using System.Net;
using System.Xml;
using System.Data;
using System.Reflection;
using log4net;
using Talberen.Central.Client.WSFiles;
using Talberen.Central.Client.SPListService;
using Talberen.Central.Client.Common;
using Talberen.Central.Client.SPViewService;
using Talberen.Central.Utilities;
using HubKey.Net.FrontPageRPC;

namespace Talberen.Central.WebProxy
{
    public class ListService
    {
        /// <summary>
        /// One logger is shared by all instances. Each method writes a Debug line when it starts
        /// and when it succeeds, and an Error line before a failure is wrapped.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The base site address is copied from the authentication at construction, and the cached
        /// list and view proxy URLs are built from it once. Assigning SiteUrl later does not
        /// repoint proxies that already exist.
        /// </summary>
        private string _siteUrl;
        private Lists _listSvc;
        private Views _viewSvc;
        /// <summary>
        /// Kept for the per-call WSFiles proxies, which read credentials and the application URL
        /// from it each time they are built.
        /// </summary>
        private IWindowsAuthentication mAuthentication;

        /// <summary>
        /// Initializes a new instance of the ListService class.
        /// </summary>
        /// <param name="authentication"></param>
        public ListService(IWindowsAuthentication authentication)
        {
            mAuthentication = authentication;
            // This must be assigned before the two proxy builders below, because both combine
            // _siteUrl with their service path. Swapping the order would hand them a null base
            // address.
            _siteUrl = authentication.ApplicationUrl.ToString();
            GetListService(authentication);
            GetViewService(authentication);
        }

        #region Properties

        public string SiteUrl
        {
            get { return _siteUrl; }
            // Only the stored string changes; the cached proxies keep the URL they were created
            // with.
            set { _siteUrl = value; }
        }

        public Talberen.Central.Client.SPListService.Lists ListSvc
        {
            get { return _listSvc; }
            // Replacing the proxy here affects every later GetListID, GetListItems and
            // GetListSchema call, since they all use whatever _listSvc holds.
            set { _listSvc = value; }
        }

        #endregion

        /// <summary>
        /// Delegates to GetListItems_101 with the stored authentication. That method swallows its
        /// own failures and returns null, so a null result here can mean either a service error or
        /// a response with fewer than two inferred tables.
        /// </summary>
        public DataTable GetFileList(string listDisplayName, string viewDisplayName, string pstrFolder)
        {
            DataTable objTable = null;

            try
            {
                objLog.Debug("CENTRAL: Get File List Started Parameter listDisplayName: " + listDisplayName + ", viewDisplayName: " + viewDisplayName + ", pstrFolder: " + pstrFolder);
                objTable = GetListItems_101(listDisplayName, pstrFolder, mAuthentication);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

            return objTable;
        }

        /// <summary>
        /// Appends one row per file in the "Query Input Files" library under pstrUrl. Returns true
        /// only when at least one row was added. Because GetFileList can return null on service
        /// failure, such failures surface here as false rather than as an exception.
        /// </summary>
        public bool GetFileListFromURL(string pstrUrl, ref DataTable pdtblServerFilePaths)
        {
            ListService objService;
            IWindowsAuthentication winAuth;
            winAuth = mAuthentication;
            try
            {
                // A second ListService is built from the same authentication, so its constructor
                // creates its own list and view proxies just for this lookup.
                objService = new ListService(winAuth);
                DataTable objDataTable;
                objDataTable = objService.GetFileList("Query Input Files", "All Documents", pstrUrl);
                objLog.Debug("CENTRAL:  Gets the list of files from url of a folder and fills the server path in the datatable Started ");
                string strFileName;
                strFileName = "";
                // A null table or one with zero rows returns false and leaves pdtblServerFilePaths
                // untouched.
                if (objDataTable != null)
                {
                    if (objDataTable.Rows.Count > 0)
                    {
                        foreach (DataRow objDataRow in objDataTable.Rows)
                        {
                            DataRow objFileRow;
                            objFileRow = pdtblServerFilePaths.NewRow();
                            strFileName = objDataRow["ows_FileRef"].ToString();

                            // Keeps only the text after the last slash. For example,
                            // "Shared/Queries/a.xml" becomes "a.xml". With no slash, LastIndexOf
                            // gives -1, the start index becomes 0, and the whole value is kept.
                            strFileName = strFileName.Substring(((strFileName.LastIndexOf("/")) + 1));
                            // The server path is rebuilt from the caller's folder URL plus the
                            // bare file name, not from the full ows_FileRef value.
                            strFileName = CommonFunctions.CombineUrl(pstrUrl, strFileName);

                            // The caller's table must already have ServerPath and LocalPath
                            // columns. If one is missing, the indexer throws, and the exception is
                            // wrapped below. Rows are appended, never cleared, so repeated calls
                            // accumulate.
                            objFileRow["ServerPath"] = strFileName;
                            objFileRow["LocalPath"] = string.Empty;
                            pdtblServerFilePaths.Rows.Add(objFileRow);
                        }
                        objLog.Debug("CENTRAL:  Gets the list of files from url of a folder and fills the server path in the datatable Success Return True ");
                        return true;
                    }
                    else
                    {
                        objLog.Debug("CENTRAL:  Gets the list of files from url of a folder and fills the server path in the datatable Success Return False ");
                        return false;
                    }
                }
                else
                {
                    objLog.Debug("CENTRAL:  Gets the list of files from url of a folder and fills the server path in the datatable Success Return False ");
                    return false;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Picks the retrieval route from the server version. The 2007 value queries the Lists
        /// service through GetListItems with UTC dates. Values at or above SHAREPOINT_2019ONLINE
        /// use the file service's per-user task call. Any other version leaves the result null.
        /// </summary>
        public DataTable GetTaskList(string listDisplayName, string viewDisplayName, EnumServerVersion serverversion, string userName)
        {
            DataTable objTable = null;

            try
            {
                objLog.Debug("CENTRAL: Get Task List Started Parameter listDisplayName: " + listDisplayName + ", viewDisplayName: " + viewDisplayName);
                if (serverversion == EnumServerVersion.SHAREPOINTVERSION2007)
                {
                    XmlDocument doc = new XmlDocument();
                    // Asks the Lists service to return date fields in UTC rather than converting
                    // them to the server's local time.
                    string strQuery = "<DateInUtc>TRUE</DateInUtc>";
                    XmlNode objQueryOptions;

                    objQueryOptions = doc.CreateNode(XmlNodeType.Element, "QueryOptions", String.Empty);
                    objQueryOptions.InnerXml = strQuery;

                    objTable = GetListItems(listDisplayName, viewDisplayName, objQueryOptions);
                }
                else if (serverversion >= EnumServerVersion.SHAREPOINT_2019ONLINE)
                {
                    objTable = GetTasksList(userName);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

            return objTable;
        }    
       
        /// <summary>
        /// Returns the Name attribute of the first View whose DisplayName matches, ignoring case.
        /// Returns an empty string when no view matches. A View element without DisplayName or Name
        /// makes GetNamedItem return null, and the resulting exception is wrapped.
        /// </summary>
        protected string GetViewID(string listId, string viewDisplayName)
        {
            string strGuidOfTask;
            try
            {
                objLog.Debug("CENTRAL: Get the GUID of a view of a list specified by its display name Started Parameter listId: " + listId + ", viewDisplayName: " + viewDisplayName );
                XmlNode objView;
                strGuidOfTask = String.Empty;

                objView = this._viewSvc.GetViewCollection(listId);

                // local-name() matches View elements regardless of the namespace the service puts
                // them in.
                foreach (XmlNode childNode in objView.SelectNodes("//*[local-name()='View']"))
                {
                    string strViewDisplayName = childNode.Attributes.GetNamedItem("DisplayName").Value;
                    if (viewDisplayName.Equals(strViewDisplayName, StringComparison.OrdinalIgnoreCase))
                    {
                        strGuidOfTask = childNode.Attributes.GetNamedItem("Name").Value;
                        break;
                    }
                }
                objLog.Debug("CENTRAL: Get the GUID of a view of a list specified by its display name Success return viewId: " + strGuidOfTask);
                return strGuidOfTask;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the ID attribute from the list schema returned by GetList. An unknown list makes
        /// the service call fail, and a schema without ID throws on .Value; both are wrapped.
        /// </summary>
        protected string GetListID(string listDisplayName)
        {
            try
            {
                objLog.Debug("CENTRAL: Get the GUID of a list specified by its display name Started Parameter listDisplayName: " + listDisplayName );
                XmlNode objTaskList;
                string strID;

                objTaskList = this._listSvc.GetList(listDisplayName);
                strID = objTaskList.Attributes.GetNamedItem("ID").Value;
                objLog.Debug("CENTRAL: Get the GUID of a list specified by its display name Success Return strID: " + strID );
                return strID;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Get Documents List from Sharepoint
        /// </summary>
        /// <param name="listDisplayName">Document Library name</param>
        /// <param name="pstrFolderUrl">Folder url</param>
        /// <returns>Datatble containing list of files in the given library</returns>
        public DataTable GetListItems_101(string listDisplayName, string pstrFolderUrl, IWindowsAuthentication authentication)
        {
            // Lists a library folder through the WSFiles service, using the authentication passed
            // in rather than the stored one. It returns the second inferred table, or null when
            // there is none. Exceptions are logged and swallowed, not rethrown, so callers must
            // treat null as a possible failure.
            DataTable objTable = null;

            try
            {
                objLog.Debug("CENTRAL: Get List Items Started");
                // A new proxy is created for each call and disposed by the using block.
                using (WSFiles objWsFiles = new WSFiles())
                {
                    objWsFiles.Credentials = authentication.ClientCredentials;
                    objWsFiles.Url = CommonFunctions.CombineUrl(authentication.ApplicationUrl.ToString(), WSUrl.FileService);

                    // The site URL is sent as a parameter as well as being used to build the
                    // endpoint.
                    XmlNode objQueryOptions = objWsFiles.GetFileList(listDisplayName, pstrFolderUrl, authentication.ApplicationUrl.ToString());
                    XmlNodeReader objXmlReader = new XmlNodeReader(objQueryOptions);
                    DataSet objSet = new DataSet();

                    objSet.ReadXml(objXmlReader);
                    // The code treats the second inferred table as the item rows. With one or no
                    // table, for example on an empty response, the result stays null.
                    if (objSet.Tables.Count > 1)
                    {
                        objTable = objSet.Tables[1];
                    }
                    objLog.Debug("CENTRAL: Get List Items Success");
                    return objTable;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                return objTable;
            }
        }

        /// <summary>
        /// Fetches tasks for the given user from the WSFiles service, which returns a DataTable
        /// directly, so no XML conversion is needed. Failures are wrapped and rethrown, unlike in
        /// GetListItems_101.
        /// </summary>
        private DataTable GetTasksList(string pstrUserName)
        {
            DataTable objTable = null;
            try
            {
                objLog.Debug("CENTRAL: Get List Items Started" );
                
                using (WSFiles objWsFiles = new WSFiles())
                {
                    objWsFiles.Credentials = mAuthentication.ClientCredentials;
                    objWsFiles.Url = CommonFunctions.CombineUrl(mAuthentication.ApplicationUrl.ToString(), WSUrl.FileService);

                    objTable = objWsFiles.GetTasksList(mAuthentication.ApplicationUrl.ToString(), pstrUserName);

                }
                objLog.Debug("CENTRAL: Get List Items Success" );
                return objTable;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            
        }

        /// <summary>
        /// Resolves the list ID first, then the view ID only when a view name is given. Both
        /// lookups make their own service calls before GetListItems runs. The result is the second
        /// table inferred from the response, or null.
        /// </summary>
        private DataTable GetListItems(string listDisplayName, string viewDisplayName, XmlNode queryOptions)
        {
            DataTable objTable = null;
            try
            {
                objLog.Debug("CENTRAL: Get List Items Started" );
                string strListID = string.Empty;
                string strViewID = string.Empty;

                strListID = GetListID(listDisplayName);
                // When no view name is given, the view ID stays empty and view selection is left
                // to the service.
                if (!String.IsNullOrEmpty(viewDisplayName))
                {
                    strViewID = GetViewID(strListID, viewDisplayName);
                }

                XmlDocument objXmlDoc = new XmlDocument();
                // Restricts the returned columns to these internal field names. Spaces in internal
                // names are encoded as _x0020_, as in Created_x0020_Date.
                string strQuery = "<FieldRef Name=\"WorkflowLink\" />" +
                                            "<FieldRef Name=\"Status\" />" +
                                            "<FieldRef Name=\"Priority\" />" +
                                            "<FieldRef Name=\"DueDate\" />" +
                                            "<FieldRef Name=\"PercentComplete\" />" +
                                            "<FieldRef Name=\"Title\" />" +
                                            "<FieldRef Name=\"ID\" />" +
                                            "<FieldRef Name=\"UniqueId\" />" +
                                            "<FieldRef Name=\"Created_x0020_Date\" />" +
                                            "<FieldRef Name=\"Created_x0020_By\" />" +
                                            "<FieldRef Name=\"Created\" />" +
                                            "<FieldRef Name=\"DataReviewProcess\" />" +
                                            "<FieldRef Name=\"ContentType\" />";
                string objNameSpace = string.Empty;
                XmlNode objViewFields ;
                objViewFields = objXmlDoc.CreateNode(XmlNodeType.Element, "ViewFields", objNameSpace);
                objViewFields.InnerXml = strQuery;

                // Argument order: list ID, view ID, no CAML query, the field restriction, a row
                // limit of "0", the caller's query options, and no web ID.
                XmlNode objResultNode = this._listSvc.GetListItems(strListID,
                                        strViewID,
                                        null,
                                        objViewFields,
                                        "0",
                                        queryOptions,
                                        String.Empty);
                XmlNodeReader objXmlReader = new XmlNodeReader(objResultNode);
                DataSet objSet = new DataSet();

                objSet.ReadXml(objXmlReader);
                if (objSet.Tables.Count > 1)
                {
                    objTable = objSet.Tables[1];
                }
                objLog.Debug("CENTRAL: Get List Items Success" );
                return objTable;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the raw list schema node from the same GetList call that GetListID reads the ID
        /// from.
        /// </summary>
        private XmlNode GetListSchema(string listDisplayName)
        {
            try
            {
                objLog.Debug("CENTRAL: Get the schema of a list Started Parameter listDisplayName: " + listDisplayName );
                return this._listSvc.GetList(listDisplayName);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Creates the Views proxy only when the field is still null. Because this runs from the
        /// constructor, it is always created there, pointing at _siteUrl plus the view service
        /// path.
        /// </summary>
        private void GetViewService(Talberen.Central.Client.Common.IWindowsAuthentication winAuth)
        {
            try
            {
                objLog.Debug("CENTRAL: Get View Service Started" );
                if (this._viewSvc == null)
                {
                    this._viewSvc = new Views();
                    _viewSvc.Url = CommonFunctions.CombineUrl(_siteUrl, WSUrl.ViewService);
                    _viewSvc.Credentials = winAuth.ClientCredentials;
                }
                objLog.Debug("CENTRAL: Get View Service Success" );
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same lazy pattern as GetViewService, for the Lists proxy used by GetListID, GetListItems
        /// and GetListSchema.
        /// </summary>
        private void GetListService(Talberen.Central.Client.Common.IWindowsAuthentication winAuth)
        {
            try
            {
                objLog.Debug("CENTRAL: Get List Service Started" );

                if (this._listSvc == null)
                {
                    _listSvc = new Lists();
                    _listSvc.Url = CommonFunctions.CombineUrl(_siteUrl, WSUrl.ListService);
                    _listSvc.Credentials = winAuth.ClientCredentials;
                }
                objLog.Debug("CENTRAL: Get List Service Success" );
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
