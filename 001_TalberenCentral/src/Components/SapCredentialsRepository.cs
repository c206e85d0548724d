/*
 * Caches, per instance, the SAP server list and the current user's SAP credentials as DataTables.
 * Both are fetched lazily from ConfigurationService on the first property read. Every service call
 * is made with a null IWindowsAuthentication, and user data is keyed by
 * Connection.Instance.UserName. SetUserSAPCredentials writes through the service and then reloads
 * the credentials cache, while the server list is loaded once and kept for the instance's life.
 * CanManageSapServers reads the static role flags that Roles.FillUserRoles fills, so its answer
 * reflects the last role load.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Components
{
    public partial class SapCredentialsRepository
    {
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Filled on the first SapServers read. If the service returns null, the field stays null
        /// and the next read calls the service again.
        /// </summary>
        private DataTable sapServers;
        /// <summary>
        /// The field is not static, so each new repository instance fetches the credentials afresh.
        /// </summary>
        private DataTable loggedInUserSAPCredentials;
        /// <summary>
        /// Gets the SAP Systems list
        /// </summary>
        public DataTable SapServers
        {
            get
            {
                if (sapServers == null)
                {
                    sapServers = GetSAPServers();
                }
                return sapServers;
            }
        }

        /// <summary>
        /// Returns the credentials associated with currently loggedin user.
        /// </summary>
        public DataTable LoggedInUserSAPCredentials
        {
            get
            {
                if (loggedInUserSAPCredentials == null)
                {
                    loggedInUserSAPCredentials = GetUserSAPCredentials();
                }
                return loggedInUserSAPCredentials;
            }
        }

        /// <summary>
        /// changes the credentials of current user, it could be either new association or updation or deletion.
        /// </summary>
        public void SetUserSAPCredentials(string pstrSapSystemId, string pstrClient, string pstrConnString)
        {
            try
            {
                objLog.Debug("CENTRAL: Setting User SAPCredentials Started, Parameters pstrSapSystemId " + pstrSapSystemId + ", pstrClient " + pstrClient);
                IWindowsAuthentication authentication = null;

                ConfigurationService objConfigService = new ConfigurationService(authentication);
                // The credentials are stored for the connection's user name; none of the arguments
                // selects the user.
                bool boolDone = objConfigService.SetSAPCredentials(Connection.Instance.UserName, pstrSapSystemId, pstrClient, pstrConnString);
                objConfigService = null;
                //Reset the User SAP Credentials so that on change of loggedin user it will retrieve new credentials
                loggedInUserSAPCredentials = GetUserSAPCredentials();

                objLog.Debug("CENTRAL: Setting User SAPCredentials: Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public bool CanManageSapServers()
        {
            bool boolReturn = false;
            try
            {
                 // Before FillUserRoles has run, this reads the flag of the default UserRoles
                 // object.
                 boolReturn = Roles.CurrentUersRoles.EShuttleSiteAdmin ;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            return boolReturn;
        }

        public void AddSAPServer(DataTable pdtblSAPServerDetails)
        {

        }
        public void DeleteSAPServer(int pintSapServerConfigId)
        {

        }

        /// <summary>
        /// Does no caching itself; the SapServers getter keeps the result.
        /// </summary>
        private DataTable GetSAPServers()
        {
            try
            {
                objLog.Debug("CENTRAL: Get the SAP servers Started");
                IWindowsAuthentication authentication = null;

                ConfigurationService objConfigService = new ConfigurationService(authentication);
                DataTable dtblSAPServers = objConfigService.GetSAPServers();
                objLog.Debug("CENTRAL: Get the SAP servers Success");
                return dtblSAPServers;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        private DataTable GetUserSAPCredentials()
        {
            try
            {
                objLog.Debug("CENTRAL: Get the current user Credentials Started");
                IWindowsAuthentication authentication = null;

                ConfigurationService objConfigService = new ConfigurationService(authentication);
                // Called both by the lazy getter and after every SetUserSAPCredentials, so a save
                // is followed by a fresh read.
                DataTable dtblUserSAPCredentials =
                    objConfigService.GetUserSAPCredentials(Connection.Instance.UserName);
                objLog.Debug("CENTRAL: Get the current user Credentials Success");
                return dtblUserSAPCredentials;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


    }
}
