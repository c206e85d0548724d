using System;
using System.Data;
using Talberen.Central.Utilities;
using log4net;
using System.Net;
using System.Reflection;
using Talberen.Central.Client.Common;

namespace Talberen.Central.Components
{
    /// <summary>
    /// This class defines action methods to manage Server Version for CENTRAL web application.
    /// </summary>
    public class ServerVersion
    {
        /// <summary>
        /// Leading and trailing commas let each entry be matched as ",x,", so "10.1" matches but
        /// "0.1" or "10" do not.
        /// </summary>
        private const string SupportedServerVersions = ",10.0,10.1,10.2,10.3,";

        /// <summary>
        /// Server versions by their minor number (10.2, 10.3, 10.6), for comparison with
        /// License.ServerVersion.
        /// </summary>
        public const EnumServerVersion Version2 = EnumServerVersion.V102;
        public const EnumServerVersion Version3 = EnumServerVersion.V103;
        public const EnumServerVersion Version6 = EnumServerVersion.V106;
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Get the server version.
        /// </summary>
        /// <param name="dsetUserDetails">dataset consisting the user details which needs to fetch server version.</param>
        /// <param name="strSiteUrl">This parameter will be the value of site url.</param>
        /// <param name="objCredentials">This parameter will be the value of credential instance.</param>
        /// <returns>Server version as string.</returns>
        public string GetServerVersion(DataSet dsetUserDetails, string strSiteUrl, ICredentials objCredentials)
        {
           
            try
            {
                objLog.Debug("CENTRAL:  Getting Server Version :Started ");
                string strVersion = string.Empty;
                // Reads the first row of the first table; an empty data set throws, and the error
                // is rethrown as BubbleUiException. The site URL and credentials are not used.
                strVersion = dsetUserDetails.Tables[0].Rows[0]["serverversion"].ToString();
                objLog.Debug("CENTRAL:  Getting Server Version : Successs Return strVersion: " + strVersion);
                return strVersion;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            
        }

        public bool IsVersionSupported(string pstrVersion)
        {
            try
            {
                objLog.Debug("CENTRAL:Checking Version Supported :Started Parameter pstrVersion :" + pstrVersion);
                // A null version becomes ",," in the concatenation, which is not in the list, so
                // null gives false instead of throwing.
                bool blnVersionSupported = SupportedServerVersions.Contains("," + pstrVersion + ",");
                objLog.Debug("CENTRAL:Checking Version Supported :Success, Return blnVersionSupported :" + blnVersionSupported);
                return blnVersionSupported;

            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            

        }
    }
}
