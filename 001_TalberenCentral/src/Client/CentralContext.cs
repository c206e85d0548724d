/*
 * Acts as the client-side entry point to a Central server and its SharePoint document store. Login
 * validates the given authentication, asks a SiteConfigurationAdapter for the logged-in user, and
 * only then stores both Authentication and CurrentUser, which later calls read. Later calls build
 * a new adapter or web-service proxy for each request, or use the SharePoint proxy carried by
 * CurrentUser, so Login must succeed first. Most methods log failures and rethrow them as
 * BusinessException. FileExists and the creator and reviewer checks compare metadata and reviewer
 * lists with the current user's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Talberen.Central.Client;
using Talberen.Central.Client.Helpers;
using Talberen.Central.Client.Common;

using Talberen.Central.Documents;
using Talberen.Central.Components;
using System.Data;
using Microsoft.SharePoint.Client;
using System.Xml;
using Talberen.Central.WebProxy;
using BrineRio.ClientTools.WcfProxies;
using System.IO;
using System.Runtime.InteropServices;

using Talberen.Central.Utilities;

using System.Threading;

namespace Talberen.Central.Client
{
    /// <summary>
    /// Holds no state other than Authentication and CurrentUser; both stay null until Login
    /// completes, and methods that read them before then fail with a null reference, which most
    /// methods wrap.
    /// </summary>
    public class CentralContext : ICentralContext
    {
        /// <summary>
        /// One logger shared by all instances, named after this class through reflection on the
        /// running method's declaring type.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every construction calls Global.AutoMap again before the object can be used.
        /// </summary>
        public CentralContext()
        {
            Global.AutoMap();
        }

        /// <summary>
        /// Throws BusinessException("InvalidAuthentication") when Login has not stored an
        /// authentication. Only some methods call it first; the rest reach their adapter with
        /// whatever Authentication holds.
        /// </summary>
        private void GetAuthenticationValidity() {

            if (this.Authentication == null) throw new BusinessException("InvalidAuthentication"); //user tried to perform the operation without authentication.

        }

        private IAuthentication Authentication { get; set; }

        public void Logout()
        {
            
        }


        /// <summary>
        /// The product id goes to the adapter unchanged, unlike SaveUserDefaults, which remaps two
        /// ids first.
        /// </summary>
        public IEnumerable<IDefault> GetUserDefaults(int licensedProductId) {
            try
            {
                SiteConfigurationAdapter adapter = new SiteConfigurationAdapter(this.Authentication);
                return adapter.GetUserDefaults(licensedProductId);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                // The new BusinessException keeps the message, but its inner exception is
                // ex.InnerException rather than ex, so the full original exception is kept only in
                // the log entry above.
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Defaults is passed to the adapter as given; only the product id is changed before the
        /// save.
        /// </summary>
        public void SaveUserDefaults(IEnumerable<IDefault> Defaults, int productId) {
            try
            {
                
                // Saves for RunSHUTTLE under TransactionSHUTTLE and for XSHUTTLE under
                // QuerySHUTTLE, so each of these product pairs shares one set of saved defaults.
                // Any other id is used unchanged.
                if (productId == ProductID.RunSHUTTLE)
                    productId = ProductID.TransactionSHUTTLE;
                else if (productId == ProductID.XSHUTTLE)
                    productId = ProductID.QuerySHUTTLE;

                SiteConfigurationAdapter adapter = new SiteConfigurationAdapter(this.Authentication);
                adapter.SaveUserDefaults(Defaults, productId);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }

        }


        /// <summary>
        /// Filled by Login; supplies ServerVersion, SPVersion, eShuttleLicenseOnly and the
        /// SharePoint proxy MobjISPProxy that many of the methods below use.
        /// </summary>
        public ILoggedInUser CurrentUser { get; private set; }


        /// <summary>
        /// Validates, authenticates, and retries once with a changed Windows scheme if the first
        /// attempt hits a particular message-security failure. Any exception, including a failed
        /// retry, reaches the outer catch and is rethrown as BusinessException.
        /// </summary>
        public void Login(IAuthentication authentication , int productId)
        {
            try
            {
                log.Debug("CENTRAL: Login: Started");
                SiteConfigurationAdapter webProxy = null;
                // Runs before any server call, so a failed validation never contacts the server
                // and leaves Authentication unchanged.
                ValidationManager.Validate(authentication);

                try
                {
                    webProxy = new SiteConfigurationAdapter(authentication);
                    // If this throws anything other than MessageSecurityException, control goes
                    // straight to the outer catch and CurrentUser keeps its earlier value.
                    this.CurrentUser = webProxy.Autheticate(productId);
                }
                catch (System.ServiceModel.Security.MessageSecurityException msSecException)
                {
                    log.Debug("CENTRAL: MessageSecurityException occured: " + msSecException.Message);
                    // Reads the HRESULT carried by the exception so it can be compared with the
                    // one value that allows a retry.
                    int hResult = Marshal.GetHRForException(msSecException);
                    string exceptionMessage = msSecException.Message;
                    // The retry needs both the matching HRESULT and an object whose runtime type
                    // is exactly WindowsAuthentication; a subclass fails the GetType comparison
                    // and goes to the rethrow.
                    if (hResult == -2146233087 &&  authentication.GetType() == typeof(WindowsAuthentication))
                    {
                        log.Debug("CENTRAL: authentication type: WindowsAuthentication");
                        WindowsAuthentication winAuth = (WindowsAuthentication)authentication ;
                        // The scheme is taken from the exception text. "Basic" is checked first,
                        // so a message containing both words selects Basic. If neither word
                        // appears, the retry runs with the scheme unchanged.
                        if (exceptionMessage.Contains("Basic"))
                        {
                            winAuth.WindowsAuthticationType = WindowsAuthenticationType.Basic;
                            log.Debug("CENTRAL: WindowsAuthticationType type set to: Basic");
                        }
                        else if (exceptionMessage.Contains("Negotiate"))
                        {
                            winAuth.WindowsAuthticationType = WindowsAuthenticationType.Kerberose;
                            log.Debug("CENTRAL: WindowsAuthticationType type set to: Kerberose");
                        }
                        webProxy = new SiteConfigurationAdapter(winAuth);
                        // A failure on this second attempt is not retried; it goes to the outer
                        // catch.
                        this.CurrentUser = webProxy.Autheticate(productId);
                    }
                    else
                    {
                        // Rethrows the original MessageSecurityException with its stack trace; the
                        // outer catch then logs it and wraps it.
                        throw;
                    }
                    log.Debug("CENTRAL: login after MessageSecurityException: success ‎b35e5616f7f5d0f7264ef83c1347797bf66f227e");
                }
                                

                // Stored only after CurrentUser has been set, so any method that finds
                // Authentication set can also read CurrentUser.
                this.Authentication = authentication;
                log.Debug("CENTRAL: Login: Success");
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Sends the server version and the eShuttleLicenseOnly flag from CurrentUser with the
        /// request, so Login must have run first.
        /// </summary>
        public bool CheckOutLicense(int productId, string Clientversion)
        {
            try
            {
                SiteConfigurationAdapter adapter = new SiteConfigurationAdapter(this.Authentication);
                return adapter.CheckoutLicense(productId, Clientversion, this.CurrentUser.ServerVersion, this.CurrentUser.eShuttleLicenseOnly);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Counterpart of CheckOutLicense; it sends the same CurrentUser values but no client
        /// version.
        /// </summary>
        public bool CheckInLicense(int productId)
        {
            try
            {
                SiteConfigurationAdapter adapter = new SiteConfigurationAdapter(this.Authentication);
                return adapter.CheckinLicense(productId, this.CurrentUser.ServerVersion, this.CurrentUser.eShuttleLicenseOnly);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Lists libraries through a new SharePointAdapter, passing the SharePoint proxy created at
        /// Login.
        /// </summary>
        public IEnumerable<IDocumentLibrary> GetDocumentLibraries()
        {
            try
            {
                log.Debug("Geting Document Libraries.");
                SharePointAdapter proxy = new SharePointAdapter(this.Authentication);
                IEnumerable<IDocumentLibrary> list =  proxy.GetDocumentLibararies(this.CurrentUser.MobjISPProxy);
                log.Debug("Exiting.");
                return list;

            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// The Uri is converted to its string form before the call; a null documentUrl throws here
        /// and is wrapped.
        /// </summary>
        public IFile GetDocument(Uri documentUrl, string downloadPath)
        {
            try
            {
                log.Debug("Entering.");
                SharePointAdapter proxy = new SharePointAdapter(this.Authentication);
                return proxy.GetDocument(documentUrl.ToString(), downloadPath, this.CurrentUser.MobjISPProxy);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Fails with "InvalidAuthentication" before Login. The library URL is passed to
        /// WorkflowAdaptor as a string together with the user's SharePoint proxy.
        /// </summary>
        public IEnumerable<IItem> GetItems(string DocLibTitle , Uri documentLibraryUrl)
        {
            try
            {
                log.Debug("Entering.");
                log.Debug("Geting Get Items.");
                this.GetAuthenticationValidity();
                WorkflowAdaptor proxy = new WorkflowAdaptor(this.Authentication);
                IEnumerable<IItem> list = proxy.GetItems(DocLibTitle, documentLibraryUrl.ToString(), this.CurrentUser.MobjISPProxy);
                log.Debug("Exiting.");
                return list;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// A null configuration is skipped quietly: nothing is saved and no error is raised, though
        /// the authentication check has already run.
        /// </summary>
        public void SaveSapServer(ISapServerConfiguration sapServerConfiguration)
        {
            try
            {
                log.Debug("Save Sap Server.");
                this.GetAuthenticationValidity();
                if (sapServerConfiguration != null)
                {
                    SapServerAdaptor proxy = new SapServerAdaptor(this.Authentication);
                    proxy.SaveSapServer(sapServerConfiguration);
                    log.Debug("Server Saved.");
                }
                log.Debug("Exiting");
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Same pattern as SaveSapServer: a null configuration is ignored after the authentication
        /// check.
        /// </summary>
        public void DeleteSapServer(ISapServerConfiguration sapServerConfiguration)
        {
            try
            {
                log.Debug("Delete Sap Server.");
                this.GetAuthenticationValidity();
                if (sapServerConfiguration != null)
                {
                    SapServerAdaptor proxy = new SapServerAdaptor(this.Authentication);
                    proxy.DeleteSapServer(sapServerConfiguration);
                    log.Debug("Server Deleted.");
                }
                log.Debug("Exiting");
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Has no try/catch, so adapter errors, or a null CurrentUser before Login, reach the
        /// caller unwrapped.
        /// </summary>
        public IPreference GetPreferences(int ProductId)
        {
            IPreference objPreference = null;

            SiteConfigurationAdapter proxy = new SiteConfigurationAdapter(this.Authentication);

            objPreference = proxy.GetPreference(ProductId, this.CurrentUser.ServerVersion);

            return objPreference;
        }
   
        public void SaveSapCredential(ISapCredential sapCredential)
        {
            throw new NotImplementedException();
        }

        public void DeleteSapCredentials(ISapCredential sapCredential)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Also has no try/catch. The authentication check throws BusinessException itself, while
        /// adapter errors pass through unchanged.
        /// </summary>
        public IEnumerable<ISapServerConfiguration> GetSapServers()
        {
            log.Debug("Entering.");
            IEnumerable<ISapServerConfiguration> sapServerList = null;
                GetAuthenticationValidity();
                SapServerAdaptor proxy = new SapServerAdaptor(this.Authentication);
                sapServerList = proxy.GetSapServerList();
                log.Debug("Exiting");
                return sapServerList;
            
        }


        /// <summary>
        /// Uploads a local zip to the CENTRALZipFiles folder under the application URL. The file
        /// name is the current DateTime.Now.Ticks plus ".zip", so uploads made at different ticks
        /// get different names. Exceptions are not wrapped.
        /// </summary>
        public void UploadDocument(string localZipPath)
        {
            IAuthentication objSession = Authentication;
            SharePointAdapter spProxy = new SharePointAdapter(objSession);            
            string strFolderToUploadFile = Talberen.Central.Utilities.CommonFunctions.CombineUrl(objSession.ApplicationUrl.ToString(), "CENTRALZipFiles");
            string strServerUrl = Talberen.Central.Utilities.CommonFunctions.CombineUrl(strFolderToUploadFile, DateTime.Now.Ticks.ToString() + ".zip");
            Dictionary<string, object> mdictDocProps = new Dictionary<string, object>();
            string pstrReplaceDocument = "1";
            // The document is given an empty Title. The upload itself goes through the proxy held
            // by CurrentUser, with false and "1" as the flags and "Central Zip Files" as the list
            // title.
            mdictDocProps.Add("Title", "");
            //Upload the document.
            CurrentUser.MobjISPProxy.SaveDocument(strServerUrl, localZipPath, mdictDocProps, false, pstrReplaceDocument, new Guid(), "Central Zip Files");
        }

        
        /// <summary>
        /// Returns the user's tasks without those whose PercentComplete equals "1", compared
        /// ignoring case.
        /// </summary>
        public IEnumerable<ITask> GetCurrentUserTasks()
        {
            try
            {
                log.Debug("Entering.");
                IEnumerable<ITask> list = null;
                this.GetAuthenticationValidity();
                WorkflowAdaptor proxy = new WorkflowAdaptor(this.Authentication);
                list = proxy.GetCurrentUserTasks(this.CurrentUser.ServerVersion);
                // Where is deferred, so the filter runs when the caller enumerates the result,
                // outside this try block. A task whose PercentComplete is null then throws there
                // and is not wrapped.
                list = list.Where(task => !task.PercentComplete.Equals("1" , StringComparison.InvariantCultureIgnoreCase));

                log.Debug("Exiting");
                return list;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Fails with "InvalidAuthentication" before Login; otherwise passes back the list from a
        /// new ClientFeaturesAdaptor.
        /// </summary>
        public IEnumerable<IClientFeature> GetClientFeatures()
        {
            try
            {
                log.Debug("Entering.");
                log.Debug("Geting Client features.");
                IEnumerable<IClientFeature> list = null;
                this.GetAuthenticationValidity();
                ClientFeaturesAdaptor proxy = new ClientFeaturesAdaptor(this.Authentication);
                list = proxy.GetClientFeatures();
                log.Debug("Exiting.");
                return list;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Same pattern as GetClientFeatures, through another ClientFeaturesAdaptor call.
        /// </summary>
        public IEnumerable<IAuthorizationFields> GetAuthorizationFields()
        {
            try
            {
                log.Debug("Entering.");
                log.Debug("Geting Authorization Fields.");
                IEnumerable<IAuthorizationFields> list = null;
                this.GetAuthenticationValidity();
                ClientFeaturesAdaptor proxy = new ClientFeaturesAdaptor(this.Authentication);
                list = proxy.GetAuthorizationFields();
                log.Debug("Exiting.");
                return list;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Requires a stored authentication; the list comes from a new SapServerAdaptor.
        /// </summary>
        public IEnumerable<ISapCredential> GetUserSapCredentials()
        {
            try
            {
                log.Debug("Entering.");
                IEnumerable<ISapCredential> list = null;
                this.GetAuthenticationValidity();
                SapServerAdaptor proxy = new SapServerAdaptor(this.Authentication);
                list = proxy.GetUserSapCredentials();
                log.Debug("Exiting");
                return list;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Passes the system id, client, document properties, the Login-time SharePoint proxy and
        /// the SharePoint version to the policy check, and returns its result.
        /// </summary>
        public TxPolicyReturn CanRunTransaction(string pstrSystemId, string pstrClient, Dictionary<string, object> documentProps)
        {
            try
            {
                PoliciesAdaptor proxy = new PoliciesAdaptor(this.Authentication);
                return proxy.CanRunTransaction(pstrSystemId, pstrClient, documentProps, this.CurrentUser.MobjISPProxy, this.CurrentUser.SPVersion);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Query counterpart of CanRunTransaction, with the same arguments taken from CurrentUser.
        /// </summary>
        public QsPolicyReturn CanRunQuery(string pstrSystemId, string pstrClient, Dictionary<string, object> documentProps)
        {
            try
            {
                PoliciesAdaptor proxy = new PoliciesAdaptor(this.Authentication);
                return proxy.CanRunQuery(pstrSystemId, pstrClient, documentProps, this.CurrentUser.MobjISPProxy, this.CurrentUser.SPVersion);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Casts Authentication to IWindowsAuthentication; any other kind of authentication throws
        /// InvalidCastException here, which is then wrapped. The same cast appears in several
        /// methods below.
        /// </summary>
        public XmlDocument UserProfileXml(short ProductId)
        {
            try
            {
                UserProfile proxy = new UserProfile((IWindowsAuthentication)Authentication);
                return proxy.ViewUserProfile(ProductId, CurrentUser);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Builds a Servers proxy from the cast authentication and returns the server type for the
        /// system id and client.
        /// </summary>
        public SAPServer GetServerType(string pstrSapSystemId, string pstrClient)
        {
            try
            {
                Servers proxy = new Servers((IWindowsAuthentication)Authentication);
                return proxy.GetServerType(pstrSapSystemId, pstrClient);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// QsLog gets both the authentication and CurrentUser; the two tables and the usage level
        /// are passed to Save as given.
        /// </summary>
        public void SaveQueryLog(System.Data.DataTable dtRunLog, System.Data.DataTable dtUnAttendedLog, string pstrSystemUsageLevel)
        {
            try
            {
                QsLog proxy = new QsLog((IWindowsAuthentication)this.Authentication, this.CurrentUser);
                proxy.Save(dtRunLog, dtUnAttendedLog, pstrSystemUsageLevel);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Writes the whole DataSet through TxLog and returns the ArrayList that Write produces.
        /// </summary>
        public ArrayList SaveTransactionLog(DataSet pdsetLogValues)
        {
            try
            {
                TxLog proxy = new TxLog((IWindowsAuthentication)this.Authentication, this.CurrentUser);
                return proxy.Write(pdsetLogValues);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Reads the log for one product through a new LoggingService.
        /// </summary>
        public DataSet ReadLog(short ProductId)
        {
            try
            {
                LoggingService proxy = new LoggingService((IWindowsAuthentication)this.Authentication);
                return proxy.ReadLog(ProductId);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// The user name comes from the stored authentication, not from a parameter, so credentials
        /// are always set for the logged-in user.
        /// </summary>
        public bool SetSAPCredentials(string pstrSapSystemId, string pstrClient, string pstrConnString)
        {
            try
            {
                ConfigurationService proxy = new ConfigurationService((IWindowsAuthentication)this.Authentication);
                return proxy.SetSAPCredentials(Authentication.UserName, pstrSapSystemId, pstrClient, pstrConnString);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Runs the packaging steps in order (Open, CreateXMLForUpload, ZipFiles, UploadDoc) on a
        /// new CentralZipDoc, starting from an empty document list and an empty hashtable.
        /// </summary>
        public void UploadZipFile()
        {
            try
            {
                List<Document> ofilesTobeUploaded = new List<Document>();
                Hashtable oHashTable = new Hashtable();
                CentralZipDoc ocentralZipDoc = new CentralZipDoc();

                // Call create package
                ocentralZipDoc.Open(String.Empty);
                // Each step works on the CentralZipDoc opened just above, so the order of these
                // calls matters.
                ocentralZipDoc.CreateXMLForUpload(ofilesTobeUploaded);
                ocentralZipDoc.ZipFiles(oHashTable);
                ocentralZipDoc.UploadDoc();
                // Blocks the calling thread for 15 seconds after UploadDoc returns and before the
                // method returns.
                System.Threading.Thread.Sleep(15000);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }

        }

        
        /// <summary>
        /// Returns true when the document's metadata has more than one entry. versioningAllowed
        /// starts true and ends true only if the file is not a DataTemplateDoc, its linked shuttle
        /// file says RunnerRequired is false, the current user is its author, and no run is
        /// scheduled.
        /// </summary>
        public bool FileExists(String fileUrl, out bool versioningAllowed)
        {
            try
            {
                log.Debug("CENTRAL: File Exists Started");
                Dictionary<string, Object> metaInfo = null;
                versioningAllowed = true;
                FileService proxy = new FileService();
                metaInfo = new Dictionary<string, Object>();
                // The count test below treats a one-entry or empty dictionary as "file does not
                // exist". A null result would throw and be wrapped.
                metaInfo = GetDocumentMetaInfo(fileUrl);
                if (metaInfo.Count > 1)
                {
                    log.Debug("CENTRAL: metaInfo.Count > 1");
                    // Indexes ContentType directly, so metadata without that key throws
                    // KeyNotFoundException, which is wrapped.
                    if (metaInfo["ContentType"].ToString().Equals("DataTemplateDoc"))
                    {

                        log.Debug("CENTRAL: Deta template doc");
                        versioningAllowed = false;
                    }
                    else
                    {
                        // A missing or null vti_author leaves an empty author, which cannot match
                        // a non-empty user name, so versioning is then refused.
                        string authorForInput = string.Empty;
                        if (metaInfo.ContainsKey("vti_author") && metaInfo["vti_author"] != null)
                        {
                            authorForInput = metaInfo["vti_author"].ToString();
                        }

                        string shuttleFilePath = string.Empty;
                        if (metaInfo.ContainsKey("ShuttleFilePath") && metaInfo["ShuttleFilePath"] != null)
                        {
                            shuttleFilePath = metaInfo["ShuttleFilePath"].ToString();
                        }

                        if (string.IsNullOrEmpty(shuttleFilePath))
                        {
                            // Raised inside the try, so the caller receives it as a
                            // BusinessException carrying this message, not as a BubbleUiException.
                            throw new BubbleUiException(string.Format(eShuttleResources.IDM_MetadataProperty, "ShuttleFilePath"));
                        }

                        // Either date key marks a scheduled run. When both keys are present,
                        // RunDateTime decides: ScheduleDateTime "x" with RunDateTime "" gives
                        // false.
                        bool runLaterScheduled = false;
                        if (metaInfo.ContainsKey("ScheduleDateTime") && metaInfo["ScheduleDateTime"] != null)
                        {
                            runLaterScheduled = !string.IsNullOrEmpty(metaInfo["ScheduleDateTime"].ToString());

                        }
                        if (metaInfo.ContainsKey("RunDateTime") && metaInfo["RunDateTime"] != null)
                        {
                            runLaterScheduled = !string.IsNullOrEmpty(metaInfo["RunDateTime"].ToString());
                        }

                        // From here on metaInfo holds the shuttle file's metadata, not the checked
                        // file's. The values taken from the first read are already in local
                        // variables.
                        metaInfo = GetDocumentMetaInfo(shuttleFilePath);

                        // Defaults to true, so a shuttle file without RunnerRequired always blocks
                        // versioning.
                        bool runnerIsRequired = true;
                        if (metaInfo.ContainsKey("RunnerRequired") && metaInfo["RunnerRequired"] != null)
                        {
                            log.Debug("CENTRAL: meta info contains key for  RunnerRequired and not empty");
                            // Convert.ToBoolean accepts only "True" or "False" in any case. Any
                            // other text throws FormatException, which is wrapped.
                            runnerIsRequired = Convert.ToBoolean(metaInfo["RunnerRequired"].ToString());
                        }

                        string strCurrentUser = this.Authentication.UserName;
                        // On WSS the name comes from SPClient instead of the login name, because
                        // that is the form the comparison below must match.
                        if (CurrentUser.SPVersion == EnumSPVersion.WSS)
                        {
                            SPClient client = new SPClient((IWindowsAuthentication)this.Authentication);
                            strCurrentUser = client.GetCurrentUserName();
                        }
                        // The author check is an exact match after escape-sequence conversion,
                        // ignoring case, as is the creator check below. The reviewer check below
                        // looks for the whole name in the reviewer list.
                        bool isCurrentUserAuthor = Talberen.Central.Utilities.CommonFunctions.RemoveEscSeqs(authorForInput).Equals(strCurrentUser, StringComparison.InvariantCultureIgnoreCase);
                        // Any one of the three conditions clears versioningAllowed. The method
                        // still returns true, because the file exists.
                        if (runnerIsRequired || !isCurrentUserAuthor || runLaterScheduled)
                        {
                            versioningAllowed = false;
                        }
                    }
                    log.Debug("CENTRAL: return: true");
                    return true;
                }
                log.Debug("CENTRAL: return: false");
                return false;
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Requires a stored authentication. The usage level enum is passed to
        /// ClientFeaturesAdaptor unchanged.
        /// </summary>
        public ISystemUsageSetting GetSystemUsageLevelSettings(EnuQuerySystemUsageLevel pintQuerySystemUsageLevel)
        {
            try
            {
                log.Debug("Entering.");
                log.Debug("Geting GetSystemUsageLevelSettings.");
                ISystemUsageSetting objSystemUsageSetting = null;
                GetAuthenticationValidity();                
                ClientFeaturesAdaptor proxy = new ClientFeaturesAdaptor(Authentication);
                objSystemUsageSetting = proxy.GetSystemUsageLevelSettings(pintQuerySystemUsageLevel );
                log.Debug("Exiting.");
                return objSystemUsageSetting;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Equality test, ignoring case: the created-by text must be the whole user name, e.g.
        /// "DOMAIN\jdoe2" does not match "DOMAIN\jdoe". A null argument throws and is wrapped.
        /// </summary>
        public bool IsCurentUserCreatorOfFile(string pstrCreatedBy)
        {
            try
            {
                bool blnRetVal = false;

                // Same name lookup as in FileExists: the login name, or on WSS the name SPClient
                // reports.
                string strCurrentUser = this.Authentication.UserName;
                if (CurrentUser.SPVersion == EnumSPVersion.WSS)
                {
                    SPClient client = new SPClient((IWindowsAuthentication)this.Authentication);
                    strCurrentUser = client.GetCurrentUserName();
                }
                // Unlike the author check in FileExists, pstrCreatedBy is compared as given,
                // without escape-sequence conversion.
                if (pstrCreatedBy.Equals(strCurrentUser, StringComparison.OrdinalIgnoreCase))
                {
                    blnRetVal = true;
                }
                return blnRetVal;
                
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Returns true when the current user's name appears as one comma-separated entry in the
        /// reviewer text after its first '#'. An empty string skips the wrapping below and returns
        /// false.
        /// </summary>
        public bool IsCurentUserReviewerOfFile(string strReviewer)
        {
            try
            {
                bool blnRetVal = false;

                string strCurrentUser = this.Authentication.UserName;
                if (CurrentUser.SPVersion == EnumSPVersion.WSS)
                {
                    SPClient client = new SPClient((IWindowsAuthentication)this.Authentication);
                    strCurrentUser = client.GetCurrentUserName();
                }

                if (strReviewer.Length > 0)
                {
                    // Keeps the text after the first '#' and adds a comma at each end. Example:
                    // "12;#DOMAIN\jdoe,DOMAIN\asmith" becomes ",DOMAIN\jdoe,DOMAIN\asmith,", which
                    // contains ",DOMAIN\jdoe,". Without a '#', IndexOf gives -1 and the whole
                    // string is kept.
                    strReviewer = "," + strReviewer.Substring(strReviewer.IndexOf("#") + 1) + ",";
                    // Uses the private RemoveEscSeqs below, not the CommonFunctions version used
                    // in FileExists.
                    strReviewer = RemoveEscSeqs(strReviewer);
                }
                // The user name is searched between the added commas, so only a whole name in
                // the list matches.
                if (strReviewer.IndexOf("," + strCurrentUser + ",", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    blnRetVal = true;
                }
                return blnRetVal;

            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Keeps only the text before the first ';'. Example: "15;#DOMAIN\jdoe" gives "15", which
        /// is then passed to GetFullUserName. Text without ';' is passed whole, and a null id
        /// throws and is wrapped.
        /// </summary>
        public string GetUserNameFromId(string userID)
        {
            try
            {
                string strFormattedUserId = userID.Split(';')[0];

                return Talberen.Central.Utilities.CommonFunctions.GetFullUserName(strFormattedUserId, (IWindowsAuthentication)this.Authentication);

            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Turns each of seven control characters into its two-character backslash form. Example: a
        /// tab becomes the text "\t" and a backspace becomes "\b". No replacement produces a
        /// control character, so the order of the steps does not change the result.
        /// </summary>
        private string RemoveEscSeqs(string pstrValue)
        {
            try
            {
                log.Debug("CENTRAL: Remove escape sequences from string Started. Parameter pstrValue: " + pstrValue);

                pstrValue = pstrValue.Replace("\a", @"\a");
                pstrValue = pstrValue.Replace("\b", @"\b");
                pstrValue = pstrValue.Replace("\f", @"\f");
                pstrValue = pstrValue.Replace("\n", @"\n");
                pstrValue = pstrValue.Replace("\r", @"\r");
                pstrValue = pstrValue.Replace("\t", @"\t");
                pstrValue = pstrValue.Replace("\v", @"\v");

                log.Debug("CENTRAL: Remove escape sequences from string: Success");
                return pstrValue;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                // Wraps ex itself, not its inner exception. The public callers wrap it once more.
                throw new BusinessException(ex.Message, ex);
            }

        }


        /// <summary>
        /// Hands the folder path to a new WorkflowAdaptor and returns its list of names; it does
        /// not check for a stored authentication.
        /// </summary>
        public List<string> InputFilesList(string inputFileFolderPath)
        {
            try
            {
                WorkflowAdaptor proxy = new WorkflowAdaptor(this.Authentication);
                return proxy.InputFilesList(inputFileFolderPath);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Delegates to CommonFunctions with the cast Windows authentication.
        /// </summary>
        public bool CheckWorkFlowInProgress(string pstrFileName)
        {
            try
            {
                return Talberen.Central.Utilities.CommonFunctions.CheckWorkFlowInProgress(pstrFileName, (IWindowsAuthentication)Authentication);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Passes the product id and the server version from CurrentUser; the answer comes back as
        /// an ArrayList.
        /// </summary>
        public ArrayList IsLicenseCheckedOut(int intProductId)
        {
            try
            {
                SiteConfigurationAdapter adapter = new SiteConfigurationAdapter(this.Authentication);
                return adapter.IsLicenseCheckedOut(intProductId, CurrentUser.ServerVersion);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Builds the RunLaterOnServer.aspx address under the application URL and appends fileURL,
        /// FileUniqueID and ListID as given. The Guids use their default hyphenated 36-character
        /// form.
        /// </summary>
        public string GetTxRunLaterServerUrl(string fileUrl, Guid fileGuid, Guid docLibGuid)
        {
            try
            {
                string runLaterWebService = Talberen.Central.Utilities.CommonFunctions.CombineUrl(this.Authentication.ApplicationUrl.ToString(), "_layouts/Talberen.eShuttle/RunLaterOnServer.aspx");
                runLaterWebService = runLaterWebService + "?fileURL=" + fileUrl + "&FileUniqueID=" + fileGuid + "&ListID=" + docLibGuid;
                return runLaterWebService;
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        public bool AddQueryRunLaterJobToCentral(RunLaterServerInfo objRunLaterServerInfo)
        {
            try
            {
                // Changes the caller's object: UTCOffSet is the local zone's offset at the moment
                // of the call, for example 05:30:00 for UTC+5:30.
                objRunLaterServerInfo.UTCOffSet = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                SchedulingService schedSvc = new SchedulingService((IWindowsAuthentication)this.Authentication);
                // The job is filed under the stored user name and application URL, not values from
                // the argument.
                return schedSvc.AddRunLaterJob(this.Authentication.UserName, this.Authentication.ApplicationUrl.ToString(), objRunLaterServerInfo);
            }
            catch (Exception ex)
            {

                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);

            }
        }

        public void CheckOutDocument(string documentUrl)
        {
            try
            {

                // Uses the SharePoint proxy created at Login, so calling this before Login fails
                // with a wrapped null reference.
                this.CurrentUser.MobjISPProxy.CheckOutDocument(documentUrl);
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        public void CheckInDocument(string documentUrl)
        {
            try
            {
                // The two fixed arguments "nothing" and "1" are sent with every check-in.
                this.CurrentUser.MobjISPProxy.CheckInDocument(documentUrl, "nothing", "1");

            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BusinessException(ex.Message, ex.InnerException);
            }
        }


        public void SaveDocument(string documentUrl, string filePath, Dictionary<string, object> documentProps, Guid pguidListID, string pstrListTitle)
        {
            try
            {
                log.Debug("CENTRAL: Upload a document into the document library and save the associated metadata Started.");
                // Uses the same fixed flags as UploadDocument (false and "1"), but the list id and
                // title come from the caller.
                this.CurrentUser.MobjISPProxy.SaveDocument(documentUrl, filePath, documentProps, false, "1", pguidListID, pstrListTitle);
                log.Debug("CENTRAL: Upload a document into the document library and save the associated metadata Success.");
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                // From here on, several catch blocks wrap ex itself, so the original exception,
                // not only its inner one, stays attached.
                throw new BusinessException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Replaces or adds the given name/value pairs on the document through the Login-time
        /// SharePoint proxy.
        /// </summary>
        public void SetDocumentMetaInfo(string documentUrl, Dictionary<string, object> documentProps)
        {
            try
            {
                log.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Started ");
                this.CurrentUser.MobjISPProxy.SetDocumentMetaInfo(documentUrl, documentProps);                
                log.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Success");
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }
        }

        public bool UpdateUploadedFileInformation(string pstrFileURL , bool pblnCanCheckOut , bool pblnIsFileCheckedOut)
        {
            try
            {
                log.Debug("CENTRAL: Update uploaded file information in database Started . parameter pstrFileURL: " + pstrFileURL + ", pblnCanCheckOut: " + pblnCanCheckOut + ", pblnIsFileCheckedOut: " + pblnIsFileCheckedOut);
                bool blnRetVal = false;
                // The web-service client is built with the Windows credentials and the
                // file-service address under the application URL. It is disposed when the using
                // block ends, including when the call throws.
                using (WSFiles.WSFiles objWSFiles = new WSFiles.WSFiles() { Credentials = ((IWindowsAuthentication)this.Authentication).ClientCredentials, Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(this.Authentication.ApplicationUrl.ToString(), WSUrl.FileService) })
                {
                    // The application URL and user name sent here come from the stored
                    // authentication; only the file URL and the two flags come from the caller.
                    blnRetVal = objWSFiles.UpdateUploadedFileAccessInformation(Authentication.ApplicationUrl.ToString(), Authentication.UserName, pstrFileURL, pblnCanCheckOut, pblnIsFileCheckedOut);
                }
                log.Debug("CENTRAL: Update uploaded file information in database Success return blnRetVal: " + blnRetVal);
                return blnRetVal;
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }
        }
        #region  unsupported methods

        public IEnumerable<IServerTypeMaster> GetIServerTypeMaster()
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Builds a new SiteConfigurationAdapter for each call and returns its Tx configuration
        /// flag.
        /// </summary>
        public bool IsWinshutleServerConiguredTx()
        {
            try
            {
                SiteConfigurationAdapter proxy = new SiteConfigurationAdapter(this.Authentication);
                return proxy.IsWinshutleServerConiguredTx();
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Qs counterpart of IsWinshutleServerConiguredTx.
        /// </summary>
        public bool IsWinshutleServerConiguredQs()
        {
            try
            {
                SiteConfigurationAdapter proxy = new SiteConfigurationAdapter(this.Authentication);
                return proxy.IsWinshutleServerConiguredQs();
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }
        }

        /// <summary>
        /// FileExists relies on this result, treating more than one entry as proof that the
        /// document exists.
        /// </summary>
        public Dictionary<string, object> GetDocumentMetaInfo(string documentUrl)
        {
            try
            {
                return this.CurrentUser.MobjISPProxy.GetDocumentMetaInfo(documentUrl);
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }
        }

        /// <summary>
        /// No try/catch and no authentication check; any proxy error reaches the caller unchanged.
        /// </summary>
        public string PublishWebService(IScriptPublish scriptPublish)
        {
            BrineRioProxy proxy = new BrineRioProxy(this.Authentication);
            return proxy.PublishWebService(scriptPublish);
        }


        /// <summary>
        /// Also unwrapped; the server configuration is handed straight to a new SapServerAdaptor.
        /// </summary>
        public IEnumerable<IUser> GetSystemPostUsers(ISapServerConfiguration server)
        {
            SapServerAdaptor proxy = new SapServerAdaptor(this.Authentication);
            return proxy.GetSystemPostUsers(server);
        }


        public IEnumerable<IPolicy> GetPoliciesForUser(string productName, string sapSystemId, string sapClientId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unwrapped call to a new WorkflowAdaptor for the file's workflow and task data.
        /// </summary>
        public IWorkflowTasks GetItemWorkflowAndTasks(string fileUrl)
        {
            WorkflowAdaptor proxy = new WorkflowAdaptor(this.Authentication);
            return proxy.GetItemWorkflowAndTasks(fileUrl);
        }

        public bool UrlExist(string strUrl)
        {
            try
            {
                SiteConfigurationAdapter proxy = new SiteConfigurationAdapter(this.Authentication);
                return proxy.UrlExist(strUrl);
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL :" + ex.Message, ex);
                throw new BusinessException(ex.Message, ex);
            }
        }

       
        /// <summary>
        /// Each of these three accessors builds a new ServerRunnerAdaptor from the stored
        /// authentication and returns the service object it creates. None of them catches
        /// exceptions.
        /// </summary>
        public BrineRio.ClientTools.WcfProxies.MetaService GetMetaServiceObject(
            BrineRio.ClientTools.WcfProxies.MetaServiceReference.ProductEnum product)
        {
            ServerRunnerAdaptor objAdaptor = new ServerRunnerAdaptor(Authentication);
            return objAdaptor.GetMetaServiceObject(product);
        }

        /// <summary>
        /// Transaction counterpart of GetMetaServiceObject; it takes no product argument.
        /// </summary>
        public BrineRio.ClientTools.WcfProxies.TransactionService GetTransactionServiceObject()
        {
            ServerRunnerAdaptor objAdaptor = new ServerRunnerAdaptor(Authentication);
            return objAdaptor.GetTransactionServiceObject();
        }

        /// <summary>
        /// Query counterpart of GetTransactionServiceObject.
        /// </summary>
        public BrineRio.ClientTools.WcfProxies.QueryService GetQueryServiceObject()
        {
            ServerRunnerAdaptor objAdaptor = new ServerRunnerAdaptor(Authentication);
            return objAdaptor.GetQueryServiceObject();
        }
    }
}
