/*
 * Wraps the WSSiteConfiguration and WSServer web services so that client code can read and write
 * these items for one site: site preferences, user default paths, configuration values, SAP server
 * definitions, per-user SAP credentials and server runner URLs. The constructor reads the site URL
 * from the supplied Windows authentication. Each method then builds a short-lived proxy and sets
 * its credentials and an address made of the site URL plus a service path from WSUrl. It makes one
 * or two calls and disposes the proxy. Methods keyed by product first map RunSHUTTLE to
 * TransactionSHUTTLE and XSHUTTLE to QuerySHUTTLE. Every method except the constructor logs
 * failures and rethrows them as BubbleUiException.
 */
using System;
using System.Data;
using System.Net;
using System.Reflection;
using log4net;
using Talberen.Central.Client.Common;
using Talberen.Central.Client.WSServer;
using Talberen.Central.Components;
using Talberen.Central.Utilities;

namespace Talberen.Central.WebProxy {
    public class ConfigurationService {
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The site URL string is read at construction and forms every proxy address. It is also
        /// sent as the site argument on most calls; DeleteSAPServer and GetConfigurationByKey do
        /// not send it.
        /// </summary>
        private string _siteUrl;

        #region Private Members
        /// <summary>
        /// Supplies the credentials, the user name and the application URL for the calls, and is
        /// held for the life of the instance.
        /// </summary>
        IWindowsAuthentication mAuthentication;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigurationService(IWindowsAuthentication authentication) {
            objLog.Debug("CENTRAL: Constructor Started.");
            this.mAuthentication = authentication;
            // A null authentication or ApplicationUrl throws here, outside any try block, so that
            // failure is not wrapped in BubbleUiException.
            this._siteUrl = this.mAuthentication.ApplicationUrl.ToString();
            objLog.Debug("CENTRAL: Constructor Success.");
        }

        #endregion

        #region public methods for migrated to WCF 

        #region Client Configuration Methods

        /// <summary>
        /// Calls GetSitePrefrences from WSSiteConfiguration
        /// Gets the Status from the database for a particular site by siteURL.
        /// </summary>
        /// <returns>
        /// Returns a Datarow based on the Preferences.
        /// </returns>
        public DataRow GetSitePrefrences(int productId) {
            try {
                objLog.Debug("CENTRAL: Getting SitePrefrences for a site particular site Started.");

                DataSet dtsSitePrefrences;
                DataRow dr = null;

                // RunSHUTTLE is sent as TransactionSHUTTLE and XSHUTTLE as QuerySHUTTLE. For
                // example, a call with ProductID.XSHUTTLE reads QuerySHUTTLE's preferences, and
                // any other id is passed on unchanged.
                if (productId == ProductID.RunSHUTTLE) {
                    productId = ProductID.TransactionSHUTTLE;
                } else if (productId == ProductID.XSHUTTLE) {
                    productId = ProductID.QuerySHUTTLE;
                }

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // The service receives the mapped id, so the row that comes back may be filed
                    // under a different product than the one the caller passed.
                    dtsSitePrefrences = objWSSiteConfiguration.GetSitePrefrencesByProductType(this._siteUrl, productId);
                    // Only the first row of the first table is returned. When that table is empty
                    // the method returns null, so callers must test for null before reading
                    // columns. A set with no tables throws and is wrapped.
                    if (dtsSitePrefrences.Tables[0].Rows.Count > 0) {
                        dr = dtsSitePrefrences.Tables[0].Rows[0];
                    }
                }

                objLog.Debug("CENTRAL: Getting SitePrefrences for a site particular site Success.");

                return dr;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // The original exception is logged with its stack and then wrapped with the same
                // message, so callers catch one exception type and can still reach the inner
                // cause.
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region Server Configuration Wrapper Methods

        /// <summary>
        /// Calls CheckServerType from WSServer
        /// Method to Get whether the server is a Production server or not
        /// </summary>
        public DataTable CheckServerType(string pstrSapSystemId, string pstrClient) {
            try {
                objLog.Debug("CENTRAL: Check if server is defined as Production or NonProduction Started. Parameter pstrSapSystemId: " + pstrSapSystemId + ", pstrClient:" + pstrClient);

                DataSet dtsResult = null;

                // A new proxy is created for each call and disposed at the end of the using block,
                // so no connection state carries over between methods.
                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // The SAP system id and client are forwarded exactly as given. The first table
                    // of the result is returned whole, and callers interpret its rows themselves.
                    dtsResult = objWSServer.CheckServerType(this._siteUrl, pstrSapSystemId, pstrClient);
                }

                objLog.Debug("CENTRAL: Check if server is defined as Production or NonProduction Success.");

                // A null set, or a set without tables, makes this line throw after the proxy has
                // been disposed, and the failure surfaces as BubbleUiException.
                return dtsResult.Tables[0];
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// GetSystemUsageLevelList from WSSiteConfiguration
        /// gets the list of system usage levels
        /// </summary>
        /// <returns>Returns the DataTable, of the list of system usage levels</returns>
        public DataTable GetSystemUsageLevelList() {
            try {
                objLog.Debug("CENTRAL: Getting System Usage Level List Started");

                DataSet dtsReturn;
                DataTable dtbl = new DataTable();

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    // Credentials here come from Connection.Instance rather than from the
                    // authentication passed to the constructor. The call therefore runs with
                    // whatever credentials that shared connection holds, while the address is
                    // still built from this instance's site URL.
                    objWSSiteConfiguration.Credentials = Connection.Instance.Credentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    dtsReturn = objWSSiteConfiguration.GetSystemUsageLevelsList(this._siteUrl);
                    // The empty DataTable created above is replaced by the service's first table.
                    // A set with no tables throws here and is wrapped.
                    dtbl = dtsReturn.Tables[0];
                }

                objLog.Debug("CENTRAL: Getting System Usage Level List Success");

                return dtbl;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        #endregion

        #region Server Management Methods

        #region Method for Multiuser release 2

        /// <summary>
        /// Calls GetSapServers from WSServer
        /// Gets the sap servers configured in the database
        /// </summary>
        /// <returns>a Datatable which contains the set of Server IP addresses and Server names</returns>
        public DataTable GetSAPServers() {
            try {
                objLog.Debug("CENTRAL: Get SAP Servers Started");

                DataSet dtsResult = null;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    dtsResult = new DataSet();
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // The first table of this set is returned. A set without tables throws after
                    // the proxy has been disposed and is wrapped like any other failure.
                    dtsResult = objWSServer.GetSapServers(this._siteUrl);
                }

                objLog.Debug("CENTRAL: Get SAP Servers Success");

                return dtsResult.Tables[0];
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls AddSAPServer from WSServer
        /// Saves the new server details in the database
        /// </summary>
        /// <returns>returns true or false</returns>
        public bool AddSAPServers(DataTable pdtblServers) {
            try {
                objLog.Debug("CENTRAL: Add SAP Servers Started");

                bool blnResult = false;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // The whole table of server rows is sent in one call. The boolean comes
                    // straight from the service, so false means the service reported no save, not
                    // that an exception occurred.
                    blnResult = objWSServer.AddSAPServer(this._siteUrl, pdtblServers);
                }

                objLog.Debug("CENTRAL: Add SAP Servers Success");

                return blnResult;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls DeleteSAPServer from WSServer
        /// Deletes the server based on the premises server id
        /// </summary>
        /// <returns>True or false</returns>
        public bool DeleteSAPServer(int pintSapServerConfigId) {
            try {
                objLog.Debug("CENTRAL: Delete SAP Servers Started");

                bool blnResult = false;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // Only the configuration id is sent, with no site URL, so the id alone decides
                    // which row the service deletes. The boolean result is the service's own
                    // answer.
                    blnResult = objWSServer.DeleteSAPServer(pintSapServerConfigId);
                }

                objLog.Debug("CENTRAL: Delete SAP Servers Success");

                return blnResult;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region SAP Credential Methods

        /// <summary>
        /// Calls SetSAPCredentials from WSServer
        /// Sets SAP Credentials of the User for he particular server
        /// </summary>
        public bool SetSAPCredentials(string pstrUserName, string pstrSapSystemId, string pstrClient,
            string pstrConnString) {
            try {
                objLog.Debug("CENTRAL: Set SAP Credentials Started parameter pstrUserName: " + pstrUserName + ", pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " + pstrClient);

                bool blnResult = false;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // Set, Exists and Update all take the same user name, SAP system id and client
                    // as the key. The connection string is sent to the service but left out of the
                    // debug message above.
                    blnResult = objWSServer.SetSAPCredentials(this._siteUrl, pstrUserName, pstrSapSystemId, pstrClient,
                        pstrConnString);
                }

                objLog.Debug("CENTRAL: Set SAP Credentials Success");

                return blnResult;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls SAPCredentialsExists from WSServer
        /// Checks if SAP credential for the Server exists
        /// </summary>
        /// <param name="pstrUserName">
        /// User name
        /// </param>
        /// <param name="pstrSapSystemId">
        /// SAP system ID
        /// </param>
        /// <param name="pstrClient">
        /// SAP client
        /// </param>
        public bool SAPCredentialsExists(string pstrUserName, string pstrSapSystemId, string pstrClient) {
            try {
                objLog.Debug("CENTRAL: SAP Credentials Exists Started parameter pstrUserName: " + pstrUserName + ", pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " + pstrClient);

                bool blnResult = false;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // The true or false answer for the user, system id and client is taken
                    // straight from the service, and service failures surface as exceptions rather
                    // than false.
                    blnResult = objWSServer.SAPCredentialsExists(this._siteUrl, pstrUserName, pstrSapSystemId,
                        pstrClient);
                }

                objLog.Debug("CENTRAL: SAP Credentials Exists Success");

                return blnResult;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls UpdateSAPCredentials from WSServer
        /// Updates the user credentials for the particular server in the database
        /// </summary>
        public bool UpdateSAPCredentials(string pstrUserName, string pstrSapSystemId, string pstrClient,
            string pstrConnString) {
            try {
                objLog.Debug("CENTRAL: Update SAP Credentials Started parameter pstrUserName: " + pstrUserName + ", pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " + pstrClient);

                bool blnResult = false;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // Takes the same key and connection string arguments as SetSAPCredentials, so
                    // an existing entry is changed with the same four values that would create it.
                    blnResult = objWSServer.UpdateSAPCredentials(this._siteUrl, pstrUserName, pstrSapSystemId,
                        pstrClient, pstrConnString);
                }

                objLog.Debug("CENTRAL: Update SAP Credentials Success");

                return blnResult;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls GetUserSapCredentials from WSServer
        /// Gets the SAP credentials the user for a particular server, from database
        /// </summary>
        /// <returns>DataTable containing the user credentials for a parrticular sap server</returns>
        public DataTable GetUserSAPCredentials(string pstrUserName) {
            try {
                objLog.Debug("CENTRAL: Get User SAP Credentials Started parameter pstrUserName: " + pstrUserName);

                DataTable dtblReturn = null;

                using (Client.WSServer.WSServer objWSServer = new Client.WSServer.WSServer()) {
                    objWSServer.Credentials = this.mAuthentication.ClientCredentials;
                    objWSServer.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ServerService);
                    // The service returns a DataTable directly here rather than a DataSet. It is
                    // passed back unchanged, null included.
                    dtblReturn = objWSServer.GetUserSapCredentials(this._siteUrl, pstrUserName);
                }

                objLog.Debug("CENTRAL: Get User SAP Credentials Success");

                return dtblReturn;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region User Default Paths Methods

        /// <summary>
        /// Calls GetUserDefaults from WSSiteConfiguration
        /// Gets a Datatable with  Default settings for the Site
        /// Which are used as it were for the user, based on his membership
        /// </summary>
        /// <returns>A Datatable with Columns UserId, LocalInputFileDir,
        /// LocalOutputFileDir,LocalScriptingFileDir,LocalTransactionLogDir,
        /// LocalEmailDir,LocalExportPath,LocalPreferenceDir</returns>
        public DataSet GetUsersDefaultPaths(int productId) {
            try {
                objLog.Debug("CENTRAL: Get Users Default Paths Started ");

                // Products are mapped the same way as in GetSitePrefrences: RunSHUTTLE reads
                // TransactionSHUTTLE defaults and XSHUTTLE reads QuerySHUTTLE defaults.
                if (productId == ProductID.RunSHUTTLE) {
                    productId = ProductID.TransactionSHUTTLE;
                } else if (productId == ProductID.XSHUTTLE) {
                    productId = ProductID.QuerySHUTTLE;
                }

                DataSet dtsDefault = null;

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // The user name comes from the authentication, not from a parameter, so
                    // defaults are always read for that user. The whole DataSet is returned,
                    // including any tables beyond the first.
                    dtsDefault = objWSSiteConfiguration.GetUserDefaults(this.mAuthentication.UserName, this._siteUrl,
                        productId);
                }

                objLog.Debug("CENTRAL: Get Users Default Paths Success ");

                return dtsDefault;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls SaveUserDefaults from WSSiteConfiguration
        /// Method for saving the members default Paths
        /// Overwrites the previously set data.
        /// </summary>
        public void SaveUsersDefaultPaths(DataSet pdsetUsersDefaultPaths, int productId) {
            try {
                objLog.Debug("CENTRAL: Saves user's default path settings to eSHUTTLE Started ");

                // Products are mapped exactly as in GetUsersDefaultPaths. Defaults saved under
                // RunSHUTTLE are therefore read back by a later call with either RunSHUTTLE or
                // TransactionSHUTTLE.
                if (productId == ProductID.RunSHUTTLE) {
                    productId = ProductID.TransactionSHUTTLE;
                } else if (productId == ProductID.XSHUTTLE) {
                    productId = ProductID.QuerySHUTTLE;
                }

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // The save returns nothing, so success is shown only by the absence of an
                    // exception. The data is stored under the authentication's user name.
                    objWSSiteConfiguration.SaveUserDefaults(this.mAuthentication.UserName, this._siteUrl,
                        pdsetUsersDefaultPaths, productId);
                }

                objLog.Debug("CENTRAL: Saves user's default path settings to eSHUTTLE Success ");
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region Site Configuration Methods

        /// <summary>
        /// Calls GetConfigurationValue from WSSiteConfiguration
        /// Gets the value from SHUTTLEWEBSITECONFIGURATION table
        /// based on the key
        /// </summary>
        /// <param name="strKey">Parameter that is needed to search the Configuration</param>
        /// <returns>Value for the requested configuration KEY</returns>
        public string GetConfigurationByKey(string strKey) {
            try {
                objLog.Debug("CENTRAL: Getting configuration settings Started ");

                string strReturn = string.Empty;

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // Only the key is sent, without the site URL, and the returned string is
                    // passed back as it is.
                    strReturn = objWSSiteConfiguration.GetConfigurationValue(strKey);
                }

                objLog.Debug("CENTRAL: Getting configuration settings Success ");

                return strReturn;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls GetWorkFlowPackageApprovalPrefrence from WSSiteConfiguration
        /// Method to check if the Package needs approval or not before upload
        /// </summary>
        /// <returns>Returns a boolean based on the Package needs approval or not</returns>
        public bool GetWorkflowPackageApprovalPreference() {
            bool blnReturn = false;
            try {
                objLog.Debug("CENTRAL: Getting configuration settings Started ");

                string strReturn = string.Empty;

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    strReturn = objWSSiteConfiguration.GetWorkFlowPackageApprovalPrefrence(this._siteUrl);
                    // Convert.ToBoolean accepts "True" or "False" in any letter case, ignores
                    // surrounding white space and turns a null string into false. Any other text,
                    // such as "1" or "yes", throws FormatException, which is wrapped as
                    // BubbleUiException.
                    blnReturn = Convert.ToBoolean(strReturn);
                }

                objLog.Debug("CENTRAL: Getting configuration settings Success ");

                return blnReturn;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region Server Runner Methods

        /// <summary>
        /// Calls GetServerRunnerConfiguration from WSSiteConfiguration
        /// Gets the URL for the server runner service 
        /// </summary>
        /// <returns>returns the datatable with the url</returns>
        public DataTable GetServerRunnerConfiguration() {
            try {
                objLog.Debug("CENTRAL: Get Server Runner Configuration Started");

                DataSet dtsReturn;
                DataTable dtbl = null;
                
                // The switch sits inside the using block, so in the Workflow case both calls reuse
                // one proxy with the same credentials and address before it is disposed.
                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // The licensed edition picks the query. transactionSHUTTLE, runSHUTTLE and the
                    // TxRunnerAddIn editions read the transaction runner configuration.
                    // querySHUTTLE, xSHUTTLE and the QsRunnerAddIn editions read the query
                    // configuration. Workflow reads both, and any other edition leaves the result
                    // null.
                    switch (Talberen.Central.Components.License.Instance.Edition) {
                        case License.EnuCallingApp.transactionSHUTTLE:
                        case License.EnuCallingApp.runSHUTTLE:

                        case License.EnuCallingApp.TxRunnerAddIn2000:
                        case License.EnuCallingApp.TxRunnerAddIn2002:
                        case License.EnuCallingApp.TxRunnerAddIn2003:
                        case License.EnuCallingApp.TxRunnerAddIn2007:
                        case License.EnuCallingApp.TxRunnerAddIn2010:
                            dtsReturn = objWSSiteConfiguration.GetServerRunnerConfiguration(this._siteUrl);
                            // A set with no tables leaves dtbl null, so the method can return null
                            // in this case as well.
                            if (dtsReturn.Tables.Count > 0) {
                                dtbl = dtsReturn.Tables[0];
                            }
                            break;
                        case License.EnuCallingApp.querySHUTTLE:
                        case License.EnuCallingApp.xSHUTTLE:

                        case License.EnuCallingApp.QsRunnerAddIn2000:
                        case License.EnuCallingApp.QsRunnerAddIn2002:
                        case License.EnuCallingApp.QsRunnerAddIn2003:
                        case License.EnuCallingApp.QsRunnerAddIn2007:
                        case License.EnuCallingApp.QsRunnerAddIn2010:
                            dtsReturn = objWSSiteConfiguration.GetServerRunnerConfigurationForQuery(this._siteUrl);
                            if (dtsReturn.Tables.Count > 0) {
                                dtbl = dtsReturn.Tables[0];
                            }
                            break;
                        case License.EnuCallingApp.Workflow:
                            DataTable dtblQ = null;
                            dtsReturn = objWSSiteConfiguration.GetServerRunnerConfiguration(this._siteUrl);
                            if (dtsReturn.Tables.Count > 0) {
                                dtbl = dtsReturn.Tables[0];
                                // For Workflow, each table gains a ProductID text column, and its
                                // first row is tagged with the product id as a string so that
                                // merged rows can be told apart. Only row 0 is tagged, so later
                                // rows keep a null ProductID. An empty table makes the row indexer
                                // throw.
                                dtbl.Columns.Add("ProductID");
                                dtbl.Rows[0]["ProductID"] = ProductID.TransactionSHUTTLE.ToString();

                            }
                            
                            // The query call runs even when the transaction call returned no
                            // tables, so Workflow can still return the query settings on their
                            // own.
                            dtsReturn = objWSSiteConfiguration.GetServerRunnerConfigurationForQuery(this._siteUrl);
                            if (dtsReturn.Tables.Count > 0) {
                                dtblQ = dtsReturn.Tables[0];
                                dtblQ.Columns.Add("ProductID");
                                dtblQ.Rows[0]["ProductID"] = ProductID.QuerySHUTTLE.ToString();
                                // If the transaction call gave no table, the query table is
                                // returned alone. Otherwise its rows are merged into the
                                // transaction table. For example, one transaction row tagged with
                                // TransactionSHUTTLE's id and one query row tagged with
                                // QuerySHUTTLE's id give a two-row table, provided no primary key
                                // makes the rows match.
                                if (dtbl == null) {
                                    dtbl = dtblQ;
                                } else {
                                    dtbl.Merge(dtblQ);
                                }
                            }
                            break;
                    }

                }

                objLog.Debug("CENTRAL: Get Server Runner Configuration Success");

                // The result is null when the edition matches no case or the service returned no
                // tables.
                return dtbl;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls GetServerRunnerConfiguration from WSSiteConfiguration
        /// Gets the URL for the server runner service 
        /// </summary>
        /// <returns>returns the url</returns>
        public string GetTxServerRunnerConfiguration() {
            try {
                objLog.Debug("CENTRAL: Get Server Runner Configuration Started");

                DataSet dtsReturn;
                String URL = String.Empty;
                DataTable dtbl = null;
                 

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    dtsReturn = objWSSiteConfiguration.GetServerRunnerConfiguration(this._siteUrl);
                    if (dtsReturn.Tables.Count > 0) {
                        dtbl = dtsReturn.Tables[0];
                        // SERVERRUNNERURL is read from the first row only, and a DBNull value
                        // converts to an empty string. An empty table throws and is wrapped, while
                        // a set without tables leaves the result empty.
                        URL = dtbl.Rows[0]["SERVERRUNNERURL"].ToString();
                    }

                }

                // No success message is logged before returning, unlike most other methods here.
                return URL;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls GetServerRunnerConfigurationForQuery from WSSiteConfiguration
        /// Gets the URL for the server runner service 
        /// </summary>
        /// <returns>returns the url</returns>
        public string GetQSServerRunnerConfiguration() {
            try {
                objLog.Debug("CENTRAL: Get Server Runner Configuration Started");

                DataSet dtsReturn;
                String URL = String.Empty;
                DataTable dtbl = null;


                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // Works like GetTxServerRunnerConfiguration but reads the query runner
                    // configuration. It follows the same first-row rule and the same empty-string
                    // result when no table comes back.
                    dtsReturn = objWSSiteConfiguration.GetServerRunnerConfigurationForQuery(this._siteUrl);
                    if (dtsReturn.Tables.Count > 0) {
                        dtbl = dtsReturn.Tables[0];
                        URL = dtbl.Rows[0]["SERVERRUNNERURL"].ToString();
                    }

                }

                return URL;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion
        #region SPList Method
        /// <summary>
        /// Gets SPListAccount full path 
        /// </summary>
        /// <returns>SPListAccount full path </returns>
        public Client.WSSiteConfiguration.SpListAccountSettingReturn GetSpListAccountSetting() {
            try {
                objLog.Debug("CENTRAL: Get Server Runner Configuration Started");

                Client.WSSiteConfiguration.SpListAccountSettingReturn spListSettings = null;

                using (Client.WSSiteConfiguration.WSSiteConfiguration objWSSiteConfiguration = new Client.WSSiteConfiguration.WSSiteConfiguration()) {
                    objWSSiteConfiguration.Credentials = this.mAuthentication.ClientCredentials;
                    objWSSiteConfiguration.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ConfigService);
                    // The settings object from the service is returned unchanged, null included,
                    // and no success message is logged afterwards.
                    spListSettings = objWSSiteConfiguration.GetSPListAccountSetting(this._siteUrl);
                }

                return spListSettings;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion
        #endregion
        #endregion
    }
}
