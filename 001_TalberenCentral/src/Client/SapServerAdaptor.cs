/*
 * Manages SAP server configuration records and related user data through ConfigurationService and
 * ServerRunner. It lists, deletes and saves server records, reads the current user's SAP
 * credentials and lists users for a system and client. Each method creates a new service object
 * from the Windows authentication stored at construction. Table results are converted to typed
 * objects with Helpers.Global.MapRows.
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
    public class SapServerAdaptor
    {
        private  IWindowsAuthentication mauthentication;
        
        #region "Constructors"
        
        /// <summary>
        /// The cast throws InvalidCastException for any authentication that is not an
        /// IWindowsAuthentication.
        /// </summary>
        public SapServerAdaptor(IAuthentication authentication)
        {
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
            // Deletion is by the configuration's SapServerConfigurationId alone; no other field of
            // the passed object is used.
            sapSrviceConfigurationList.DeleteSAPServer(sapServerConfiguration.SapServerConfigurationId);
            log.Debug("Exiting.");

        }

        public void SaveSapServer(ISapServerConfiguration sapServerConfiguration)
        {
            log.Debug("Save Sap Server.");
            ConfigurationService sapSrviceConfigurationList = new ConfigurationService(mauthentication);
            // Converts the configuration object into a DataTable. The table is named "SapServer"
            // before it is sent to AddSAPServers.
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
            // Credentials are requested for the user name held by the stored authentication.
            DataTable dt = sapSrviceConfigurationList.GetUserSAPCredentials(((IAuthentication)mauthentication).UserName);
          

            iEnumSapCredential = Helpers.Global.MapRows<SapCredential>(dt.CreateDataReader());

            log.Debug("Exiting.");
            return iEnumSapCredential;
        }

        #endregion

        #region SAP Post Service and Users API's


        /// <summary>
        /// Asks ServerRunner for users tied to the server's SystemId and Client. If ServerRunner
        /// returns no table, this method returns null rather than an empty sequence, so callers
        /// must check for null.
        /// </summary>
        public IEnumerable<IUser> GetSystemPostUsers(ISapServerConfiguration server)
        {
            Talberen.Central.Components.ServerRunner objerun = new Central.Components.ServerRunner(mauthentication);
            IEnumerable<User> iEnumPostUsers = null;
            DataTable dt = objerun.GetUsersOfRoleHavingRoleAndCredential(server.SystemId, server.Client);
            if (dt != null)
            {
                iEnumPostUsers = Helpers.Global.MapRows<User>(dt.CreateDataReader());
            }
            log.Debug("Exiting.");
            return iEnumPostUsers;
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
