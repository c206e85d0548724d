/*
 * Wraps document operations against a site behind ISPProxy. Check-out, check-in and undo go
 * through a Lists web-service proxy built once in the constructor. Upload, download, metadata
 * writes, folder creation and folder listing go through a new FrontPage RPC WebClient on each
 * call. Metadata reads and library listing go through a WSFiles proxy that is created and disposed
 * on each call. Each public method logs start and success, and any exception inside its try block
 * is logged and rethrown as a BubbleUiException that carries the original message and the original
 * exception as inner. WSUrl supplies the relative service paths, each tagged with the UI culture's
 * LCID, which are combined with the site URL.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using HubKey.Net.FrontPageRPC;
using System.Data;
using System.Reflection;
using Talberen.Central.Client.Common;
using SPListRef = Talberen.Central.Client.SPListService;
using SPViewRef = Talberen.Central.Client.SPViewService;

namespace Talberen.Central.WebProxy
{
    /// <summary>
    /// Keeps one authentication object for its lifetime. The site URL and the Lists proxy are fixed
    /// at construction, but WebClient and WSFiles calls reread ApplicationUrl on each call. So a
    /// site switched on the authentication object after construction is seen by those calls but not
    /// by check-out, check-in or undo.
    /// </summary>
    public class SPRpc : ISPProxy
    {

        #region Private Variables
        /// <summary>
        /// Copy of ApplicationUrl taken in the constructor and used only to address the Lists and
        /// Views proxies, so setting SiteUrl afterwards does not readdress a proxy that already
        /// exists.
        /// </summary>
        private string _siteUrl;
        /// <summary>
        /// Static logger shared by all instances, named after the declaring type through
        /// reflection.
        /// </summary>
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lists proxy created by GetListService and exposed through ListSvc. Check-out, check-in
        /// and undo read it through the property, so a proxy assigned via the setter replaces it
        /// for those calls.
        /// </summary>
        private SPListRef.Lists _listSvc;
        private SPViewRef.Views _viewSvc;
        /// <summary>
        /// Source of credentials and of the application URL for every call; the constructor
        /// dereferences it at once, so it must not be null.
        /// </summary>
        IWindowsAuthentication mAuthentication = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Order matters here: the authentication object and site URL must be stored before
        /// GetListService and GetViewService run, because both build their URLs from _siteUrl and
        /// take credentials from mAuthentication. A null authentication fails with a
        /// NullReferenceException that is rethrown unchanged, while failures inside the two helpers
        /// arrive already wrapped as BubbleUiException.
        /// </summary>
        public SPRpc(IWindowsAuthentication authentication)
        {
            try
            {
                mAuthentication = authentication;
                _siteUrl = mAuthentication.ApplicationUrl.ToString();
                GetListService();
                GetViewService();
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Public Properties
        public string SiteUrl
        {
            get
            {
                return _siteUrl;
            }
            set
            {
                _siteUrl = value;
            }
        }
        /// <summary>
        /// Settable so the Lists proxy can be swapped; the check-out, check-in and undo methods
        /// always go through this property, never the field.
        /// </summary>
        public SPListRef.Lists ListSvc
        {
            get
            {
                return _listSvc;
            }
            set
            {
                _listSvc = value;
            }
        }
        #endregion

        #region Methods

        public void CheckOutDocument(string documentUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Mark a document as checked-out by the user Started Parameter documentUrl: " + documentUrl);
                // A false result from the service is turned into an exception with the localized
                // check-out failure text, which the catch below then logs and wraps like any
                // transport error.
                if (!ListSvc.CheckOutFile(documentUrl, "true", string.Empty))
                    throw new Exception(Client.Properties.Resources.IDM_CheckOutFailed);
                objLog.Debug("CENTRAL: Mark a document as checked-out by the user Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public void CheckInDocument(string documentUrl, string comment, string checkinType)
        {
            try
            {
                objLog.Debug("CENTRAL: Mark a document as checked-in by the user Started Parameter documentUrl: " + documentUrl
                    + ", comment: " + comment
                    + ", checkinType: " + checkinType);
                // The comment and check-in type go to the service unchanged; as with check-out, a
                // false result becomes an exception with the localized check-in failure text.
                if (!ListSvc.CheckInFile(documentUrl, comment, checkinType))
                    throw new Exception(Client.Properties.Resources.IDM_CheckInFailed);
                objLog.Debug("CENTRAL: Mark a document as checked-in by the user Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public void UnCheckOutDocument(string documentUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Undo the checkout of a document and cancel all changes Started. Parameter documentUrl: " + documentUrl);
                // Unlike check-out and check-in, no result of the undo is inspected here, so only
                // exceptions thrown by the service reach the caller.
                ListSvc.UndoCheckOut(documentUrl);
                objLog.Debug("CENTRAL: Undo the checkout of a document and cancel all changes Success.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public void SaveDocument(string documentUrl, string filePath, Dictionary<string, object> documentProps, bool blnCheckinOnSave, string pstrCheckinType, Guid pguidListID, string pstrListTitle)
        {
            try
            {
                objLog.Debug("CENTRAL: Upload a document into the document library and save the associated metadata Started.");
                //HubKey.Net.FrontPageRPC.WebClient.UploadDocument
                WebClient oClient = new WebClient();
                // A new WebClient is built for each call and given the current client credentials;
                // no RPC client is kept between calls.
                oClient.Credentials = mAuthentication.ClientCredentials;
                MetaInfoCollection oMeta = new MetaInfoCollection();

                // Each dictionary entry becomes one meta-info item in the dictionary's enumeration
                // order; an empty dictionary yields an empty collection.
                foreach (KeyValuePair<string, object> propItem in documentProps)
                {
                    oMeta.Add(propItem.Key, propItem.Value);
                }
                UploadDocumentResponse Response = oClient.UploadDocument(documentUrl, filePath, oMeta, mAuthentication.ApplicationUrl.ToString());
                // The RPC client reports server-side failures in the response rather than by
                // throwing, so HasError must be checked to surface them; the response's error text
                // becomes the message of the wrapped exception.
                if (Response.HasError)
                {
                    objLog.Debug("CENTRAL: upload Response Has Error");
                    throw new Exception(Response.ErrorMessage);
                }
                objLog.Debug("CENTRAL: Upload a document into the document library and save the associated metadata Success.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public Dictionary<string, object> GetDocument(string documentUrl, string filePath, string version)
        {
            try
            {
                objLog.Debug("CENTRAL: Download a document from the document library including the associated metadata Started. parameter documentUrl: " + documentUrl
                    + ", filePath: " + filePath
                    + ", version: " + version);
                WebClient oClient = new WebClient();
                oClient.Credentials = mAuthentication.ClientCredentials;
                // The version string is passed straight through, and the application URL is read
                // fresh from the authentication object at this call.
                DownloadDocumentResponse Response = oClient.DownloadDocument(documentUrl, filePath, version, mAuthentication.ApplicationUrl.ToString());
                if (Response.HasError)
                {
                    throw new Exception(Response.ErrorMessage);
                }

                Dictionary<string, object> retProps = new Dictionary<string, object>();

                Document doc = Response.Document;
                // A successful response without a Document is not treated as an error: the method
                // then returns an empty dictionary.
                if (doc == null)
                {
                    objLog.Debug("CENTRAL: document is null ");
                }
                else
                {
                    MetaInfoCollection oMeta = doc.MetaInfo;

                    foreach (MetaInfo prop in oMeta)
                    {
                        // Entries with a null or empty name are dropped. A name that appears twice
                        // makes Dictionary.Add throw ArgumentException, which surfaces as a
                        // BubbleUiException instead of a partial result.
                        if (!string.IsNullOrEmpty(prop.Name))
                        {
                            retProps.Add(prop.Name, prop.Value);
                        }
                    }
                }
                objLog.Debug("CENTRAL: Download a document from the document library including the associated metadata Success");
                return retProps;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public Dictionary<string, object> GetDocumentMetaInfo(string documentUrl)
        {
            // This start log runs before the try block, so an exception thrown while logging it is
            // not wrapped.
            objLog.Debug("CENTRAL: Retrieve the metadata associated with a document Started. parameter documentUrl: " + documentUrl);
            DataTable dtFilemetaInfo = null;
            Dictionary<string, object> retProps = new Dictionary<string, object>();

            try
            {
                // The proxy is addressed under the current application URL and disposed when the
                // block ends, even when the call throws.
                using (Client.WSFiles.WSFiles _fileSvc = new Client.WSFiles.WSFiles())
                {
                    _fileSvc.Credentials = mAuthentication.ClientCredentials;
                    _fileSvc.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(mAuthentication.ApplicationUrl.ToString(), WSUrl.FileService);     //user might have selected another site to connect, so get the recent value to base url
                    dtFilemetaInfo = _fileSvc.GetFileMataInfo(mAuthentication.ApplicationUrl.ToString(), documentUrl);
                    // Rows are read by their Key and Value columns and both are converted with
                    // ToString, so every value is a string although the dictionary is typed
                    // object, and a DBNull value becomes an empty string. A repeated Key, or a
                    // missing Key or Value column, throws ArgumentException, which is wrapped
                    // below.
                    foreach (DataRow drow in dtFilemetaInfo.Rows)
                    {
                        retProps.Add(drow["Key"].ToString(), drow["Value"].ToString());
                    }
                }
                objLog.Debug("CENTRAL: Retrieve the metadata associated with a document Success");
                return retProps;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public void SetDocumentMetaInfo(string documentUrl, Dictionary<string, object> documentProps)
        {
            try
            {
                objLog.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Started ");
                WebClient oClient = new WebClient();
                oClient.Credentials = mAuthentication.ClientCredentials;
                MetaInfoCollection oMeta = new MetaInfoCollection();

                foreach (KeyValuePair<string, object> propItem in documentProps)
                {
                    oMeta.Add(propItem.Key, propItem.Value);
                }

                // Does the metadata half of SaveDocument without uploading content; an error
                // flagged in the response is rethrown with its own message.
                SetMetaInfoResponse Response = oClient.SetMetaInfo(documentUrl, oMeta, mAuthentication.ApplicationUrl.ToString());
                if (Response.HasError)
                {
                    throw new Exception(Response.ErrorMessage);
                }
                objLog.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public bool CreateFolder(string pstrFolderPath)
        {
            try
            {
                objLog.Debug("CENTRAL: Create Folder Started . parameter pstrFolderPath: " + pstrFolderPath);
                //HubKey.Net.FrontPageRPC.WebClient.CreateFolder
                WebClient oClient = new WebClient();
                oClient.Credentials = mAuthentication.ClientCredentials;
                // The RPC client's boolean is returned unchanged rather than being turned into an
                // exception, so callers must check it; only thrown errors are wrapped.
                bool blnSuccess = oClient.CreateFolder(pstrFolderPath);
                objLog.Debug("CENTRAL: Create Folder Success . returns blnSuccess: " + blnSuccess);
                return blnSuccess;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public bool EnsureURL(string pstrFolderPath)
        {
            try
            {
                objLog.Debug("CENTRAL: Ensure URL Started . parameter pstrFolderPath: " + pstrFolderPath);
                bool blnFolderExist = true;
                //HubKey.Net.FrontPageRPC.WebClient.ListDocuments
                WebClient oClient = new WebClient();
                oClient.Credentials = mAuthentication.ClientCredentials;
                ListDocumentsResponse objDocExists = oClient.ListDocuments(pstrFolderPath, mAuthentication.ApplicationUrl.ToString());
                // Existence is judged only by whether the listing response carries a Documents
                // collection. An empty but non-null collection still counts as existing, and a
                // listing error that is thrown surfaces as BubbleUiException rather than false.
                if (objDocExists.Documents != null)
                {
                    blnFolderExist = true;
                }
                else
                {
                    blnFolderExist = false;
                }
                objLog.Debug("CENTRAL: Ensure URL Success. Returns blnFolderExists: " + blnFolderExist);
                return blnFolderExist;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public DataTable GetDocumentLibararies(string pstrWebURL)
        {
            DataTable resultDataTable = null;
            try
            {
                objLog.Debug("CENTRAL: GetDocumentLibararies . parameter pstrWebURL: " + pstrWebURL);
                using (Client.WSFiles.WSFiles _fileSvc = new Client.WSFiles.WSFiles())
                {
                    _fileSvc.Credentials = mAuthentication.ClientCredentials;
                    _fileSvc.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(mAuthentication.ApplicationUrl.ToString(), WSUrl.FileService);
                    // pstrWebURL names the web whose libraries are listed, while the proxy itself
                    // is addressed under the current application URL.
                    resultDataTable = _fileSvc.GetDoclib(pstrWebURL);

                    // Columns are renamed by position, so the service must return at least three
                    // columns in title, content-type, id order; fewer makes the column indexer
                    // throw, and that is wrapped below.
                    resultDataTable.Columns[0].ColumnName = "Title";
                    resultDataTable.Columns[1].ColumnName = "ContentTypes";
                    resultDataTable.Columns[2].ColumnName = "Id";
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
            // Runs after the using block has disposed the proxy; the returned DataTable is a local
            // object and does not depend on it.
            objLog.Debug("CENTRAL: GetDocumentLibararies Success. ");
            return resultDataTable;
        }
        #endregion Methods

        #region Private
        /// <summary>
        /// Builds the Views proxy only when none exists yet, addressed by combining the site URL
        /// with the culture-tagged view path. A failure is logged and wrapped, and because this
        /// runs from the constructor it aborts construction.
        /// </summary>
        private void GetViewService()
        {
            try
            {
                objLog.Debug("CENTRAL: Get View Service Started");
                if (_viewSvc == null)
                {
                    _viewSvc = new SPViewRef.Views();
                    _viewSvc.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.ViewService);
                    _viewSvc.Credentials = mAuthentication.ClientCredentials;
                }
                objLog.Debug("CENTRAL: Get View Service Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same pattern as GetViewService for the Lists proxy. It runs only from the constructor,
        /// so the proxy is built once against the site URL of that moment and later site changes do
        /// not readdress it.
        /// </summary>
        private void GetListService()
        {
            try
            {
                objLog.Debug("CENTRAL: Get List Service Started");
                if (_listSvc == null)
                {
                    _listSvc = new SPListRef.Lists();
                    _listSvc.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.ListService);
                    _listSvc.Credentials = mAuthentication.ClientCredentials;
                }
                objLog.Debug("CENTRAL: Get List Service Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }
        #endregion
   }

    /// <summary>
    /// Relative service paths, each ending in a CultureInfo query parameter set to the LCID of the
    /// current thread's UI culture. The list, view and authentication paths are static fields
    /// evaluated once at type initialization, on whichever thread first touches WSUrl. Every other
    /// property rebuilds its string on each read and so follows the calling thread's culture.
    /// </summary>
    public static class WSUrl
    {
        /// <summary>
        /// Captured once: a later UI culture change, or a different culture on another thread, does
        /// not change this value.
        /// </summary>
        private static string _listService = "/_vti_bin/Lists.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
        public static string ListService
        {
            get
            {
                return WSUrl._listService;
            }
        }
        private static string _viewService = "/_vti_bin/Views.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
        public static string ViewService
        {
            get
            {
                return WSUrl._viewService;
            }
        }
        private static string _authenticationService = "/_vti_bin/Authentication.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
        public static string AuthenticationService
        {
            get
            {
                return WSUrl._authenticationService;
            }
        }
        /// <summary>
        /// Rebuilt on every read, unlike the three field-backed paths above.
        /// </summary>
        public static string LicenseService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSLicense.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string LoggingService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSLogging.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string PolicyService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSPolicy.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string RolesService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSRoles.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string ServerService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSServer.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string ConfigService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSSiteConfiguration.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string ClientFeaturesService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSClientFeatures.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string WorkflowService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSWorkflow.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string FileService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSFiles.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
        public static string SchedulerService
        {
            get
            {
                return "/_vti_bin/Talberen.eShuttle/WSSchedulerService.asmx?CultureInfo=" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID.ToString();
            }
        }
    }
}
