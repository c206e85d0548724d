/*
 * Gives clients access to SAP server configuration and to the service objects built by
 * ServerRunner. Its server list, delete, save and credential methods follow the same steps as
 * SapServerAdaptor: each creates a new ConfigurationService and converts table results with
 * Helpers.Global.MapRows. The meta, transaction and query accessors each build a new ServerRunner
 * from the stored Windows authentication and return what it creates. Nothing is cached between
 * calls.
 */
using System.Collections.Generic;
using AutoMapper;
using System.Data;
using Talberen.Central.WebProxy;
using Talberen.Central.Client;
using System.Reflection;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;
using BrineRio.ClientTools.WcfProxies;
using BrineRio.ClientTools.WcfProxies.MetaServiceReference;
using log4net;

namespace Talberen.Central.Client
{
    public class ServerRunnerAdaptor
    {
        private IWindowsAuthentication mauthentication;
        #region "Constructors"

        public ServerRunnerAdaptor(IAuthentication authentication)
        {
            // Any authentication that is not an IWindowsAuthentication throws InvalidCastException
            // here.
            mauthentication = (IWindowsAuthentication)authentication; 
        }

        #endregion
        #region Server Sap Configuration API's

        public IEnumerable<ISapServerConfiguration> GetSapServerList()
        {
            log.Debug("Entering Sap Server Adaptor.");
            WSSapServerProxy proxysp = new WSSapServerProxy(mauthentication);
            IEnumerable<SapServerConfiguration> iEnumSapServers = new List<SapServerConfiguration>();
            ConfigurationService sapSrviceConfigurationList = new ConfigurationService(mauthentication);

            DataTable dt = sapSrviceConfigurationList.GetSAPServers();
            iEnumSapServers = Helpers.Global.MapRows<SapServerConfiguration>(dt.CreateDataReader());

            log.Debug("Exiting.");
            return iEnumSapServers;
        }
        public void DeleteSapServer(ISapServerConfiguration sapServerConfiguration)
        {
            log.Debug("Deleting Sap Server.");
            ConfigurationService sapSrviceConfigurationList = new ConfigurationService(mauthentication);
            // Only SapServerConfigurationId identifies the record to delete.
            sapSrviceConfigurationList.DeleteSAPServer(sapServerConfiguration.SapServerConfigurationId);

            log.Debug("Exiting.");

        }

        public void SaveSapServer(ISapServerConfiguration sapServerConfiguration)
        {
            log.Debug("Save Sap Server.");
            ConfigurationService sapSrviceConfigurationList = new ConfigurationService(mauthentication);
            // The configuration object becomes a DataTable named "SapServer" before AddSAPServers
            // receives it.
            DataTable dtServerList = CommonFunctions.GetDataTableFromCustomObject(sapServerConfiguration);
            dtServerList.TableName = "SapServer";
            sapSrviceConfigurationList.AddSAPServers(dtServerList);
            log.Debug("Exiting.");
        }

        public IEnumerable<ISapCredential> GetUserSapCredentials()
        {
            log.Debug("Geting Sap Server type master List.");
            WSSapServerProxy proxysp = new WSSapServerProxy(mauthentication);
            IEnumerable<SapCredential> iEnumSapCredential = new List<SapCredential>();
            ConfigurationService sapSrviceConfigurationList = new ConfigurationService(mauthentication);
            // The user name comes from the stored authentication.
            DataTable dt = sapSrviceConfigurationList.GetUserSAPCredentials(((IAuthentication)mauthentication).UserName);
            iEnumSapCredential = Helpers.Global.MapRows<SapCredential>(dt.CreateDataReader());

            log.Debug("Exiting.");
            return iEnumSapCredential;
        }

        #endregion

        #region MetaService API's

        /// <summary>
        /// The product value is passed unchanged to ServerRunner.GetMetaServiceObject.
        /// </summary>
        public MetaService GetMetaServiceObject(ProductEnum product)
        {

            Talberen.Central.Components.ServerRunner ServerRunner = new Central.Components.ServerRunner(mauthentication);
            return ServerRunner.GetMetaServiceObject(product);
        }
        #endregion

        #region Transaction Service API's

        /// <summary>
        /// Returns the service object created by a new ServerRunner on each call.
        /// </summary>
        public TransactionService GetTransactionServiceObject()
        {
            Talberen.Central.Components.ServerRunner sr = new Central.Components.ServerRunner(mauthentication);
            return sr.GetTransactionServiceObject();
        }

        #endregion

        #region Query Service API's

        /// <summary>
        /// Works like the transaction accessor, for the query service.
        /// </summary>
        public QueryService GetQueryServiceObject()
        {

            Talberen.Central.Components.ServerRunner objerun = new Central.Components.ServerRunner(mauthentication);
            return objerun.GetQueryServiceObject();
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
