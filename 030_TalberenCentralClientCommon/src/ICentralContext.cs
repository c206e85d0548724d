namespace Talberen.Central.Client.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Data;
    using System.Xml;
    using BrineRio.ClientTools.WcfProxies;


    /// <summary>
    /// Represents a Central Context
    /// </summary>
    public interface ICentralContext
    {
        /// <summary>
        /// Gets current user
        /// </summary>
        ILoggedInUser CurrentUser { get; }

        #region Security

        /// <summary>
        /// The productId values come from the ProductID constants. The authentication argument can
        /// be any of the IAuthentication variants, such as Windows, forms or claims.
        /// </summary>
        void Login(IAuthentication authentication, int productId);
        /// <summary>
        /// Returns whether a licence for the product was obtained. The client version string goes
        /// with the request.
        /// </summary>
        bool CheckOutLicense(int productId, string Clientversion);
        bool CheckInLicense(int productId);
        /// <summary>
        /// Ends the session started by Login.
        /// </summary>
        void Logout();

        #endregion

        #region Document related methods

        /// <summary>
        /// Gets the available Document Libraries
        /// </summary>
        /// <returns></returns>
        IEnumerable<IDocumentLibrary> GetDocumentLibraries();

        /// <summary>
        /// Gets the contents of a folder
        /// </summary>
        /// <param name="DocLibTitle">Document library title</param>
        /// <param name="documentLibraryUrl">The folder url</param>
        /// <returns>Folder contents</returns>
        IEnumerable<IItem> GetItems(string DocLibTitle, Uri documentLibraryUrl);

        /// <summary>
        /// Gets a document from the SharePoint Site
        /// </summary>
        /// <param name="documentUrl"> The source document url</param>
        /// <param name="downloadLocalPath"> File path to save to</param>
        /// <returns></returns> 
        IFile GetDocument(Uri documentUrl, string downloadLocalPath);

        #endregion

        #region Server Configuration Methods

        /// <summary>
        /// Saves a SAP Server
        /// </summary>
        /// <param name="sapServerConfiguration">a SAPServer object</param>
        void SaveSapServer(ISapServerConfiguration sapServerConfiguration);

        /// <summary>
        /// Deletes a SAP Server item from the Servers library
        /// </summary>
        /// <param name="sapServerConfiguration">a SAPServer object</param>
        void DeleteSapServer(ISapServerConfiguration sapServerConfiguration);
        /// <summary>
        /// Gets SAP servers
        /// </summary>
        /// <returns>An IEnumerable list of SAPServers</returns>
        IEnumerable<ISapServerConfiguration> GetSapServers();

        #endregion

        #region User Preferences and settings methods

        /// <summary>
        /// Saves the whole set of defaults for one product.
        /// </summary>
        void SaveUserDefaults(IEnumerable<IDefault> Default, int productId);

        IEnumerable<IDefault> GetUserDefaults(int productId);

        /// <summary>
        /// Preferences are fetched per product id.
        /// </summary>
        IPreference GetPreferences(int productId);
        #endregion

        #region Credential Methods
        /// <summary>
        /// Saves a SAP Credential item
        /// </summary>
        /// <param name="sapCredential"></param>
        void SaveSapCredential(ISapCredential sapCredential);

        /// <summary>
        /// delete SAP Credentials for a given site and username
        /// </summary>
        /// <param name="sapCredential"></param>
        void DeleteSapCredentials(ISapCredential sapCredential);

        #endregion

        #region Workflow Methods

        /// <summary>
        /// Gets all the tasks assigned to the current user
        /// </summary>
        /// <returns>An IEnumerable list of tasks</returns> 
        IEnumerable<ITask> GetCurrentUserTasks();

        /// <summary>
        /// Checks whether a workflow is in progress for a file
        /// </summary>
        /// <param name="fileUrl">url of the file</param>
        /// <returns>True if a workflow is in progress</returns>
        bool CheckWorkFlowInProgress(string fileUrl);

        #endregion

        /// <summary>
        /// Each feature carries a FeatureKey, whose values are the ServerControlledFeturesKey
        /// constants.
        /// </summary>
        IEnumerable<IClientFeature> GetClientFeatures();

        #region Server Access Authorization Methods
        /// <summary>
        /// Gets all authorization fields
        /// </summary>
        /// <returns>An authorization fiels object</returns>
        IEnumerable<IAuthorizationFields> GetAuthorizationFields();
        IEnumerable<IServerTypeMaster> GetIServerTypeMaster();
        #endregion

        #region Generic

        /// <summary>
        /// Gets SAP Credentials from the User associated SAP Credentials library
        /// </summary>
        /// <returns>An IEnumerable list of SAP Credentials for the user</returns>  
        IEnumerable<ISapCredential> GetUserSapCredentials();

        /// <summary>
        /// The policy outcome comes back in the returned object rather than as an exception. Check
        /// canExecueAction and read Error for the reason.
        /// </summary>
        TxPolicyReturn CanRunTransaction(string pstrSystemId, string pstrClient, Dictionary<string, object> Properties);

        /// <summary>
        /// Query counterpart of CanRunTransaction. MaxResultRows in the result gives the row limit.
        /// </summary>
        QsPolicyReturn CanRunQuery(string pstrSystemId, string pstrClient, Dictionary<string, object> Properties);
        XmlDocument UserProfileXml(Int16 ProductId);

        /// <summary>
        /// Returns SAPServer.None, Production or NonProduction for the given system and client.
        /// </summary>
        SAPServer GetServerType(string pstrSapSystemId, string pstrClient);

        /// <summary>
        /// Saves both log tables in one call, tagged with the system usage level passed as text.
        /// </summary>
        void SaveQueryLog(DataTable dtRunLog, DataTable dtUnAttendedLog, string pstrSystemUsageLevel);

        /// <summary>
        /// Returns an ArrayList. Its element type is not fixed by this signature, so callers must
        /// cast.
        /// </summary>
        ArrayList SaveTransactionLog(DataSet pdsetLogValues);

        DataSet ReadLog(Int16 ProductId);

        bool SetSAPCredentials(string pstrSapSystemId, string pstrClient, string pstrConnString);

        /// <summary>
        /// Takes a local path to a zip file.
        /// </summary>
        void UploadDocument(String localZipPath);

        /// <summary>
        /// Returns whether the file exists. versioningAllowed is an out parameter and is always
        /// assigned by the callee, whatever the result.
        /// </summary>
        bool FileExists(string fileUrl, out bool versioningAllowed);

        /// <summary>
        /// The level passed in is an EnuQuerySystemUsageLevel, where NotDefined is 0 and Low to
        /// High are 1 to 3.
        /// </summary>
        ISystemUsageSetting GetSystemUsageLevelSettings(EnuQuerySystemUsageLevel pintQuerySystemUsageLevel);

        string GetUserNameFromId(string userID);

        bool IsCurentUserCreatorOfFile(string pstrCreatedBy);

        bool IsCurentUserReviewerOfFile(string strReviewer);

        /// <summary>
        /// List the files available in the specified input folder.
        /// </summary>
        /// <param name="inputFileFolderPath">folder path</param>
        /// <returns></returns>
        List<string> InputFilesList(string inputFileFolderPath);

        /// <summary>
        /// Returns an untyped ArrayList describing the licence checkout for the product id.
        /// </summary>
        ArrayList IsLicenseCheckedOut(int intProductId);

        /// <summary>
        /// Takes both the file GUID and the document library GUID along with the file URL.
        /// </summary>
        string GetTxRunLaterServerUrl(string fileUrl, Guid fileGuid, Guid docLibGuid);

        /// <summary>
        /// Returns whether the job was accepted. NextRunTimeInUtc in the argument is expected to
        /// already be in UTC.
        /// </summary>
        bool AddQueryRunLaterJobToCentral(RunLaterServerInfo objRunLaterServerInfo);

        /// <summary>
        /// Check-out, save or set-meta, then check-in is the document edit sequence this interface
        /// exposes.
        /// </summary>
        void CheckOutDocument(string documentUrl);

        /// <summary>
        /// Records the check-out state of an uploaded file, using the flags for whether it can be
        /// checked out and whether it is checked out now.
        /// </summary>
        bool UpdateUploadedFileInformation(string pstrFileURL, bool pblnCanCheckOut, bool pblnIsFileCheckedOut);

        /// <summary>
        /// The list id and title name the target library. Properties go in documentProps, keyed by
        /// field name.
        /// </summary>
        void SaveDocument(string documentUrl, string filePath, Dictionary<string, object> documentProps, Guid pguidListID, string pstrListTitle);

        void SetDocumentMetaInfo(string documentUrl, Dictionary<string, object> documentProps);

        /// <summary>
        /// Pair with CheckOutDocument. Changes made under a check-out are not final until check-in.
        /// </summary>
        void CheckInDocument(string documentUrl);

        bool IsWinshutleServerConiguredTx();

        bool IsWinshutleServerConiguredQs();

        /// <summary>
        /// Returns properties keyed by field name, in the same shape SetDocumentMetaInfo accepts.
        /// </summary>
        Dictionary<string, object> GetDocumentMetaInfo(string documentUrl);

        bool UrlExist(string strUrl);

        /// <summary>
        /// Lists users for a given server configuration.
        /// </summary>
        IEnumerable<IUser> GetSystemPostUsers(ISapServerConfiguration server);

        /// <summary>
        /// Service proxies are built per product through the product enum of the generated WCF
        /// client.
        /// </summary>
        MetaService GetMetaServiceObject(BrineRio.ClientTools.WcfProxies.MetaServiceReference.ProductEnum product);
        
        TransactionService GetTransactionServiceObject();

        QueryService GetQueryServiceObject();
        #endregion
    }
}
