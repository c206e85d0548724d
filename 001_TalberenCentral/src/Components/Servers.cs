/*
 * Reports an SAP server's type for a system ID and client by reading the server-type table
 * returned by the configuration service, mapping it to Offline, Productive or NonProductive.
 */
using System;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;
using log4net;
using System.Reflection;
using Talberen.Central.Utilities;
using System.Data;

namespace Talberen.Central.Components
{
    public class Servers
    {
        private IWindowsAuthentication mAuthentication;
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Servers(IWindowsAuthentication authentication)
        {
            mAuthentication = authentication;
        }

        public bool CheckSAPServerStatus(string pstrSapSystemId,string pstrClient)
        {
            return true;
        }

        /// <summary>
        /// Returns Offline unless the first row reports the server as existing; then a
        /// SapServerType of "Production", in any letter case, gives Productive and any other text
        /// NonProductive. Example: IsServerExist true with "production" gives Productive, while
        /// IsServerExist false gives Offline whatever the type.
        /// </summary>
        public SAPServer GetServerType(string pstrSapSystemId, string pstrClient)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Server Type Started Parameters, pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " + pstrClient);
                ConfigurationService configService = new ConfigurationService(mAuthentication);
                SAPServer sapServerType = SAPServer.Offline;
                DataTable dtServerType = configService.CheckServerType(pstrSapSystemId, pstrClient);
                if (dtServerType != null && dtServerType.Rows.Count > 0)
                {
                    // Only the first row is read; Convert.ToBoolean throws on values it cannot
                    // convert, such as DBNull, and that failure is logged and rethrown as
                    // BubbleUiException.
                    bool isServerIDClientIdExists = Convert.ToBoolean(dtServerType.Rows[0]["IsServerExist"]);
                    string szServerType = dtServerType.Rows[0]["SapServerType"].ToString();

                    if (isServerIDClientIdExists)
                    {
                        if (szServerType.Equals("Production", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sapServerType = SAPServer.Productive;
                        }
                        else
                        {
                            sapServerType = SAPServer.NonProductive;
                        }
                    }
                }

               
                objLog.Debug("CENTRAL: Getting Server Type Success");
                return sapServerType;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

    }

   

}
