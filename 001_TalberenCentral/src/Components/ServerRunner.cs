/*
 * Gives the client access to the BrineRio server runners configured on the Central site: it
 * publishes transaction or query scripts as web services, lists and deletes published services,
 * and builds service proxies for other callers. Runner URLs come either from the site
 * configuration table, where each row's ProductID picks the transaction or query runner, or from
 * dedicated configuration lookups in the Get...ServiceObject methods. The license edition and
 * server version decide which publish parameters are filled in. DocFile, when set before
 * publishing, supplies the script name and query file details. Each call builds fresh
 * configuration and service objects, so no connection state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Talberen.Central.Client.Common;
using System.Web.Services.Protocols;
using System.Data;
using log4net;
using System.Reflection;
using Talberen.Central.Utilities;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using System.Data.SqlClient;
using System.Security;
using BrineRio.ClientTools.WcfProxies;
using Talberen.Central.WebProxy;
using BrineRio.ClientTools.WcfProxies.TransactionServiceReference;
using Talberen.Central.Documents;
using BrineRio.ClientTools.WcfProxies.MetaServiceReference;
using BrineRio.ClientTools.WcfProxies.QueryServiceReference;

namespace Talberen.Central.Components
{
    public partial class ServerRunner
    {
        /// <summary>
        /// Windows authentication passed to every UserService and ConfigurationService created
        /// here; its ClientCredentials also go to the proxies built by the Get...ServiceObject
        /// methods.
        /// </summary>
        private IWindowsAuthentication mAthentication;
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Document being published; the CallToBrineRioPublish overload with explicit arguments
        /// reads its file name, and for query scripts casts it to QueryFileDoc, so it must be set
        /// before that call if script details should be sent.
        /// </summary>
        private Document _doc;
        public Document DocFile
        {
            get { return _doc; }
            set { _doc = value; }
        }
        public ServerRunner(IWindowsAuthentication winAuth)
        {
            mAthentication = winAuth;
        }

        /// <summary>
        /// Fetches the users who hold the named role definition and credentials for one SAP server
        /// and client, through UserService. Any failure is logged and rethrown as BubbleUiException
        /// carrying the same message, with the original as inner exception.
        /// </summary>
        public DataTable GetUsersOfRoleHavingCredential(string pstrServerId, string pstrClientId, string pstrRoleDefinitionName)
        {
            try
            {
                objLog.Debug("CENTRAL: Get Users Of specific Role Having Credential Started. parameter pstrServerId: " + pstrServerId + ", pstrClientId: " + pstrClientId + ", pstrRoleDefinitionName: " + pstrRoleDefinitionName);
                UserService objUserService = new UserService(mAthentication);
                DataTable dtResult = objUserService.GetUsersOfRoleHavingCredential(pstrServerId, pstrClientId, pstrRoleDefinitionName);
                objLog.Debug("CENTRAL: Get Users Of specific Role Having Credential : Success");
                return dtResult;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same lookup fixed to the "System Web Service Developer" role; it runs through a second
        /// ServerRunner sharing this instance's authentication, so DocFile plays no part.
        /// </summary>
        public DataTable GetUsersOfRoleHavingRoleAndCredential(string pstrServerId, string pstrClientId)
        {
            ServerRunner objServerRunner = new ServerRunner(mAthentication);
            return objServerRunner.GetUsersOfRoleHavingCredential(pstrServerId, pstrClientId, "System Web Service Developer");
        }

        /// <summary>
        /// The server runner rows (ProductID, SERVERRUNNERURL) configured on the site.
        /// </summary>
        private DataTable GetServerRunnerConfig()
        {
            // Each call queries the configuration service again; nothing is cached, so publish,
            // list and delete each read the configuration as it is at that moment.
            ConfigurationService objConfigService = new ConfigurationService(mAthentication);
            return objConfigService.GetServerRunnerConfiguration();
        }

        public void ShowManageTimerJobs()
        {
        }

        public void PublishToBrineRio(byte[] paByteDoc, System.Web.UI.Control pCntrlParent)
        {
        }

        /// <summary>
        /// Publishes a script to the runner at the given URL, choosing parameters by license
        /// edition: Workflow sends a transaction publish, querySHUTTLE a query publish, and any
        /// other edition returns an empty string without a publish call. Otherwise the string
        /// returned by the service's Publish is passed back unchanged.
        /// </summary>
        public string CallToBrineRioPublish(string pstrServerRunnerUrl, string pstrSAPSystem, string pstrSAPClient, string pstrServiceName, string pstrServiceDesc, Byte[] pabytFile, string pstrSapUser, bool pblnEnableCache, int pintCacheTimeOut, bool pblnOverwriteEnabled, bool pblnGenerateAsynMethod)
        {
            ServiceConfiguration objServiceConfiguration = new ServiceConfiguration(pstrServerRunnerUrl);

            // The cast requires the connection's credentials to be a NetworkCredential; any other
            // ICredentials type throws InvalidCastException here.
            objServiceConfiguration.UserCredentials = (NetworkCredential)Connection.Instance.Credentials;
            String retString = string.Empty;

            if (License.Instance.Edition == License.EnuCallingApp.Workflow)
            {
                TransactionPublishParameters objScriptPublishParameters = new TransactionPublishParameters();
                objScriptPublishParameters.CentralUrl = Connection.Instance.SiteUrl.ToLowerInvariant();
                objScriptPublishParameters.SapSystem = pstrSAPSystem;
                objScriptPublishParameters.SapClient = pstrSAPClient;
                objScriptPublishParameters.SapUser = pstrSapUser;
                objScriptPublishParameters.ServiceName = pstrServiceName;
                objScriptPublishParameters.ServiceDescription = pstrServiceDesc;
                objScriptPublishParameters.TxRFile = pabytFile;
                // Without DocFile no script name is sent. A local file path is reduced to its file
                // name, so C:\scripts\order.txr becomes order.txr, while a server file name is
                // sent unchanged.
                if (DocFile != null)
                {
                    if (!CommonFunctions.IsServerFile(DocFile.FileName))
                    {
                        objScriptPublishParameters.TxrScriptName = Path.GetFileName(DocFile.FileName);
                    }
                    else
                    {
                        objScriptPublishParameters.TxrScriptName = DocFile.FileName;
                    }
                }
                // Overwrite and async-method flags are set only for servers at Version2009 or
                // later, as the enum ordering decides; for older servers the parameter object is
                // sent without them.
                if (License.Instance.ServerVersion >= EnumServerVersion.Version2009)
                {
                    objScriptPublishParameters.OverwriteEnabled = pblnOverwriteEnabled;
                    objScriptPublishParameters.GenerateAsyncMethods = pblnGenerateAsynMethod;
                }
                var objTalberenTxServerService = new TransactionService(objServiceConfiguration);
                const string pstrServiceType = "TalberenTransaction";
                // The 2014 SP1 server version is copied onto the configuration only for that exact
                // license version; for any other version it is not set here.
                if (License.Instance.ServerVersion == EnumServerVersion.Version2014SP1)
                    objServiceConfiguration.ServerVersion = BrineRio.ClientTools.WcfProxies.ServerVersion.Version2014SP1;
                retString = objTalberenTxServerService.Publish(objScriptPublishParameters, pstrServiceType);

            }
            else if (License.Instance.Edition == License.EnuCallingApp.querySHUTTLE)
            {
                QueryPublishParameters objScriptPublishParameters = new QueryPublishParameters();
                objScriptPublishParameters.CentralSiteUrl = Connection.Instance.SiteUrl.ToLowerInvariant();
                objScriptPublishParameters.SapSystem = pstrSAPSystem;
                objScriptPublishParameters.SapClient = pstrSAPClient;
                objScriptPublishParameters.SapUser = pstrSapUser;
                objScriptPublishParameters.ServiceName = pstrServiceName;
                objScriptPublishParameters.ServiceDescription = pstrServiceDesc;
                objScriptPublishParameters.QueryStream = pabytFile;
                // Cache settings exist only in the query branch; pblnEnableCache and
                // pintCacheTimeOut are ignored for the Workflow edition.
                objScriptPublishParameters.EnableCache = pblnEnableCache;
                objScriptPublishParameters.CacheTimeout = pintCacheTimeOut;
                if (License.Instance.ServerVersion >= EnumServerVersion.Version2009)
                {
                    objScriptPublishParameters.OverwriteEnabled = pblnOverwriteEnabled;
                    objScriptPublishParameters.GenerateAsyncMethods = pblnGenerateAsynMethod;
                }

                if (DocFile != null)
                {
                    // DocFile must be a QueryFileDoc in this edition, or the cast throws
                    // InvalidCastException. From Version2009 the system usage level is sent as
                    // text; older servers get the script version instead.
                    objScriptPublishParameters.QueryScriptUrl = ((QueryFileDoc)DocFile).FilePath;
                    if (License.Instance.ServerVersion >= EnumServerVersion.Version2009)
                        objScriptPublishParameters.SystemUsageLevel = ((QueryFileDoc)DocFile).SystemUsageLevel.ToString();
                    else
                        objScriptPublishParameters.QueryScriptVersion = ((QueryFileDoc)DocFile).Version;

                }
                var objTalberenQsServerService = new QueryService(objServiceConfiguration);
                retString = objTalberenQsServerService.Publish(objScriptPublishParameters);

            }
                        
            return retString;


        }

        /// <summary>
        /// Publishes from a ScriptPublish object, looking up the runner URL in the site
        /// configuration by the object's ProductID instead of taking it as an argument. It returns
        /// an empty string when the configuration is null, no URL is configured for the product, or
        /// the ProductID is neither transaction nor query.
        /// </summary>
        public string CallToBrineRioPublish(ScriptPublish pobjScriptPublish)
        {
            string retString = string.Empty;
            DataTable dtRunnerConfiguration = GetServerRunnerConfig();
            if (dtRunnerConfiguration != null)
            {
                String strTransactionServiceUrl = string.Empty;
                String strQueryServiceUrl = string.Empty;

                if (dtRunnerConfiguration != null && dtRunnerConfiguration.Rows.Count > 0 && dtRunnerConfiguration.Columns.Contains("ProductID"))
                {
                    // When several rows share a ProductID the last one wins, and rows with other
                    // ProductIDs are ignored. A ProductID value that Convert.ToInt16 cannot
                    // convert, such as DBNull, throws and ends the publish.
                    foreach (DataRow dr in dtRunnerConfiguration.Rows)
                    {
                        if (Convert.ToInt16(dr["ProductID"]) == ProductID.TransactionSHUTTLE)   //SapTransaction - Constant productID for 1001. 
                        {
                            strTransactionServiceUrl = dr["SERVERRUNNERURL"].ToString();
                        }
                        else if (Convert.ToInt16(dr["ProductID"]) == ProductID.QuerySHUTTLE)  //SapQbserver - Constant productID for 1003. 
                        {
                            strQueryServiceUrl = dr["SERVERRUNNERURL"].ToString();
                        }
                    }
                }

                if (pobjScriptPublish.ProductID == ProductID.TransactionSHUTTLE)
                {
                    if (!string.IsNullOrEmpty(strTransactionServiceUrl))
                    {
                        ServiceConfiguration objServiceConfiguration = new ServiceConfiguration(strTransactionServiceUrl);

                        // Credentials come from the connection, as in the other overload, so the
                        // same NetworkCredential cast rule applies.
                        objServiceConfiguration.UserCredentials = (NetworkCredential)Connection.Instance.Credentials;

                        TransactionPublishParameters objScriptPublishParameters = new TransactionPublishParameters();
                        objScriptPublishParameters.CentralUrl = Connection.Instance.SiteUrl.ToLowerInvariant();
                        objScriptPublishParameters.SapSystem = pobjScriptPublish.SapSystem;
                        objScriptPublishParameters.SapClient = pobjScriptPublish.SapClient;
                        objScriptPublishParameters.SapUser = pobjScriptPublish.SapUser;
                        objScriptPublishParameters.ServiceName = pobjScriptPublish.ServiceName;
                        objScriptPublishParameters.ServiceDescription = pobjScriptPublish.ServiceDescription;
                        objScriptPublishParameters.TxRFile = pobjScriptPublish.ScriptStream;
                        // Unlike the DocFile overload, the script name is sent exactly as
                        // supplied, with no reduction to a file name.
                        objScriptPublishParameters.TxrScriptName = pobjScriptPublish.ScriptName;
                        if (License.Instance.ServerVersion >= EnumServerVersion.Version2009)
                        {
                            objScriptPublishParameters.OverwriteEnabled = pobjScriptPublish.OverwriteEnabled;
                            objScriptPublishParameters.GenerateAsyncMethods = pobjScriptPublish.GenerateAsyncMethods;
                        }
                        var objTalberenTxServerService = new TransactionService(objServiceConfiguration);
                        const string pstrServiceType = "TalberenTransaction";
                        retString = objTalberenTxServerService.Publish(objScriptPublishParameters, pstrServiceType);
                    }
                }
                else if (pobjScriptPublish.ProductID == ProductID.QuerySHUTTLE)
                {
                    if (!string.IsNullOrEmpty(strQueryServiceUrl))
                    {
                        ServiceConfiguration objServiceConfiguration = new ServiceConfiguration(strQueryServiceUrl);

                        objServiceConfiguration.UserCredentials = (NetworkCredential)Connection.Instance.Credentials;

                        QueryPublishParameters objScriptPublishParameters = new QueryPublishParameters();
                        objScriptPublishParameters.CentralSiteUrl = Connection.Instance.SiteUrl.ToLowerInvariant();
                        objScriptPublishParameters.SapSystem = pobjScriptPublish.SapSystem;
                        objScriptPublishParameters.SapClient = pobjScriptPublish.SapClient;
                        objScriptPublishParameters.SapUser = pobjScriptPublish.SapUser;
                        objScriptPublishParameters.ServiceName = pobjScriptPublish.ServiceName;
                        objScriptPublishParameters.ServiceDescription = pobjScriptPublish.ServiceDescription;
                        objScriptPublishParameters.QueryStream = pobjScriptPublish.ScriptStream;
                        objScriptPublishParameters.EnableCache = pobjScriptPublish.EnableCache;
                        objScriptPublishParameters.CacheTimeout = pobjScriptPublish.CacheTimeout;
                        if (License.Instance.ServerVersion >= EnumServerVersion.Version2009)
                        {
                            objScriptPublishParameters.OverwriteEnabled = pobjScriptPublish.OverwriteEnabled;
                            objScriptPublishParameters.GenerateAsyncMethods = pobjScriptPublish.GenerateAsyncMethods;
                        }

                        // The script name doubles as the query script URL, and the usage level is
                        // sent whatever the server version, unlike the DocFile overload, which
                        // sends the script version to servers older than Version2009.
                        objScriptPublishParameters.QueryScriptUrl = pobjScriptPublish.ScriptName;
                        objScriptPublishParameters.SystemUsageLevel = pobjScriptPublish.Qs_SystemUsageLevel;

                        var objTalberenQsServerService = new QueryService(objServiceConfiguration);
                        retString = objTalberenQsServerService.Publish(objScriptPublishParameters);
                    }
                }
            }
            return retString;
        }

        /// <summary>
        /// Lists the services published on the transaction and query runners for this site. Each
        /// runner with a configured URL is asked in turn through one shared request whose ProductId
        /// is switched between the calls. The PublishedServiceData array is returned as object[],
        /// and may be null.
        /// </summary>
        public object[] GetPublishedWebServices()
        {
            string strTransactionServiceUrl = string.Empty;
            string strQueryServiceUrl = string.Empty;
           
            string strCreatedUser = string.Empty;
            DataTable dtRunnerConfiguration = GetServerRunnerConfig();
            if (dtRunnerConfiguration != null && dtRunnerConfiguration.Rows.Count > 0 && dtRunnerConfiguration.Columns.Contains("ProductID"))
            {
                foreach (DataRow dr in dtRunnerConfiguration.Rows)
                {
                    if (Convert.ToInt16(dr["ProductID"]) == ProductID.TransactionSHUTTLE)   //SapTransaction - Constant productID for 1001.  
                    {
                        strTransactionServiceUrl = dr["SERVERRUNNERURL"].ToString();
                    }
                    else if (Convert.ToInt16(dr["ProductID"]) == ProductID.QuerySHUTTLE)  //SapQbserver - Constant productID for 1003. 
                    {
                        strQueryServiceUrl = dr["SERVERRUNNERURL"].ToString();
                    }
                }
            }

            string strSiteURL = Connection.Instance.SiteUrl;

            ServiceConfiguration objServiceConfiguration = null;
            MetaService objMetaService = null;

            // CreatedUser and ServiceName are sent as empty strings; only the site URL and, per
            // call, the product are filled in.
            GetPublishedServiceData objGetPublishedServiceData = new GetPublishedServiceData();
            objGetPublishedServiceData.CreatedUser = strCreatedUser;
            objGetPublishedServiceData.CentralUrl = strSiteURL;
            objGetPublishedServiceData.ServiceName = string.Empty;

            PublishedServiceData[] svcWorkFlowPayLoadCollection = null;
            PublishedServiceData[] svcQueryPayLoadCollection = null;
            PublishedServiceData[] svcCollection = null;
            int iCount = 0;


            if (!string.IsNullOrEmpty(strTransactionServiceUrl))
            {
                objServiceConfiguration = new ServiceConfiguration(strTransactionServiceUrl);

                objMetaService = new MetaService(objServiceConfiguration);
                objGetPublishedServiceData.ProductId = ProductEnum.SAPTransaction;
                svcWorkFlowPayLoadCollection = objMetaService.GetPublishedServicesList(objGetPublishedServiceData);
            }
            if (!string.IsNullOrEmpty(strQueryServiceUrl))
            {
                objServiceConfiguration = new ServiceConfiguration(strQueryServiceUrl);
                objMetaService = new MetaService(objServiceConfiguration);
                objGetPublishedServiceData.ProductId = ProductEnum.SAPQuery;
                svcQueryPayLoadCollection = objMetaService.GetPublishedServicesList(objGetPublishedServiceData);
            }
            // In the Workflow edition both lists are merged, transaction services first. Example:
            // 3 transaction and 2 query services give iCount 3, then 5; since 5 > 2 the array is
            // resized to 5 and the query entries are copied from index 3. With no transaction
            // services and 2 query services, iCount is 2, not above 2, so a new 2-element array
            // holds just the query entries.
            if (License.Instance.Edition == License.EnuCallingApp.Workflow)
            {
                if (svcWorkFlowPayLoadCollection != null && svcWorkFlowPayLoadCollection.Length > 0)
                {
                    iCount = svcWorkFlowPayLoadCollection.Length;

                    svcCollection = new PublishedServiceData[iCount];

                    svcWorkFlowPayLoadCollection.CopyTo(svcCollection, 0);
                }
                if (svcQueryPayLoadCollection != null && svcQueryPayLoadCollection.Length > 0)
                {
                    iCount = iCount + svcQueryPayLoadCollection.Length;

                    if (iCount > svcQueryPayLoadCollection.Length)
                    {
                        Array.Resize<PublishedServiceData>(ref svcCollection, iCount);
                        svcQueryPayLoadCollection.CopyTo(svcCollection, svcWorkFlowPayLoadCollection.Length);
                    }
                    else
                    {
                        svcCollection = new PublishedServiceData[iCount];
                        svcQueryPayLoadCollection.CopyTo(svcCollection, 0);
                    }
                }

            }
            else if (svcWorkFlowPayLoadCollection != null)
            {
                svcCollection = svcWorkFlowPayLoadCollection;
            }
            else if (svcQueryPayLoadCollection != null)
            {
                svcCollection = svcQueryPayLoadCollection;
            }
            return svcCollection;

        }

        /// <summary>
        /// Deletes a published service by name from the runner matching the product, passing the
        /// connection's user name. The service's boolean result is returned unchanged.
        /// </summary>
        public bool DeletePublishedWebService(string pstrServiceName, ProductEnum objProductEnum)
        {
            string strSiteURL = Connection.Instance.SiteUrl;
            string strRunnerURL = string.Empty;

            string strTransactionServiceUrl = string.Empty;
            string strQueryServiceUrl = string.Empty;

            DataTable dtRunnerConfiguration = GetServerRunnerConfig();
            if (dtRunnerConfiguration != null && dtRunnerConfiguration.Rows.Count > 0 && dtRunnerConfiguration.Columns.Contains("ProductID"))
            {
                foreach (DataRow dr in dtRunnerConfiguration.Rows)
                {
                    if (Convert.ToInt16(dr["ProductID"]) == ProductID.TransactionSHUTTLE)   //SAPTransaction - Constant productID for 1001.    
                    {
                        strTransactionServiceUrl = dr["SERVERRUNNERURL"].ToString();
                    }
                    else if (Convert.ToInt16(dr["ProductID"]) == ProductID.QuerySHUTTLE)  //SAPQuery - Constant productID for 1003. 
                    {
                        strQueryServiceUrl = dr["SERVERRUNNERURL"].ToString();
                    }
                }
            }

            // Any product other than SAPTransaction or SAPQuery leaves strRunnerURL empty; it also
            // stays empty when the configuration has no row for the chosen product.
            if (objProductEnum == ProductEnum.SAPTransaction)
            {
                strRunnerURL = strTransactionServiceUrl;
            }
            else if (objProductEnum == ProductEnum.SAPQuery)
            {
                strRunnerURL = strQueryServiceUrl;
            }
            bool blnRetString = false;
            string strUsername = Connection.Instance.UserName;
            ServiceConfiguration objServiceConfiguration = new ServiceConfiguration(strRunnerURL);

            MetaService objMetaService = new MetaService(objServiceConfiguration);
            blnRetString = objMetaService.DeletePublishedService(pstrServiceName, objProductEnum, strUsername);
            return blnRetString;
        }


        /// <summary>
        /// Builds a TransactionService for the transaction runner URL from the configuration
        /// service, authenticated with this instance's client credentials rather than the
        /// connection's. Returns null when no URL is configured, so callers must check before use.
        /// </summary>
        public TransactionService GetTransactionServiceObject()
        {
            var objConfigService = new ConfigurationService(mAthentication);

            var txConfigUrl = objConfigService.GetTxServerRunnerConfiguration();
            TransactionService objTalberenTxServerService = null;



            if (!string.IsNullOrEmpty(txConfigUrl))
            {
                var objServiceConfiguration = new ServiceConfiguration(txConfigUrl) { UserCredentials = mAthentication.ClientCredentials };

                objTalberenTxServerService = new TransactionService(objServiceConfiguration);
            }
            return objTalberenTxServerService;
        }

        /// <summary>
        /// Same pattern for the query runner: returns null when no query runner URL is configured.
        /// </summary>
        public QueryService GetQueryServiceObject()
        {
            var objConfigService = new ConfigurationService(mAthentication);

            var queryConfigUrl = objConfigService.GetQSServerRunnerConfiguration();
            QueryService objTalberenTxServerService = null;
            if (!string.IsNullOrEmpty(queryConfigUrl))
            {
                var objServiceConfiguration = new ServiceConfiguration(queryConfigUrl) { UserCredentials = mAthentication.ClientCredentials };
                objTalberenTxServerService = new QueryService(objServiceConfiguration);
            }
            return objTalberenTxServerService;
        }

        /// <summary>
        /// Returns a MetaService for the transaction or query runner; null for any other product or
        /// when that runner has no configured URL.
        /// </summary>
        public MetaService GetMetaServiceObject(ProductEnum objProductEnum)
        {
            var objConfigService = new ConfigurationService(mAthentication);
            MetaService objMetaService = null;
            string serverUrl = string.Empty;

            if (objProductEnum == ProductEnum.SAPTransaction)
            {
                serverUrl = objConfigService.GetTxServerRunnerConfiguration();
            }
            else if (objProductEnum == ProductEnum.SAPQuery)
            {
                serverUrl = objConfigService.GetQSServerRunnerConfiguration();
            }
            if (!string.IsNullOrEmpty(serverUrl))
            {
                var objServiceConfiguration = new ServiceConfiguration(serverUrl) { UserCredentials = mAthentication.ClientCredentials };
                objMetaService = new MetaService(objServiceConfiguration);
            }
            return objMetaService;
        }

    }
}
