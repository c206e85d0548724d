/*
 * Builds the endpoint address of the SAP server WCF service from the application URL of the
 * supplied authentication, and picks the HTTPS endpoint when that URL is HTTPS.
 */
using System.Reflection;
using log4net;
using Talberen.Central.Client.Common;
using Talberen.Central.Client.Helpers;

namespace Talberen.Central.Client {
    internal class WSSapServerProxy {
        #region "Member Variables"

        private IAuthentication mAuthentication;
        private string mAddress = string.Empty;

        #endregion

        #region "Constructor"

        public WSSapServerProxy(IAuthentication authentication) {
            this.mAuthentication = authentication;
            // The plain address is computed first and replaced when the URL is HTTPS. An https
            // application URL ends as ".../WSSapServer.https.svc/WCFService" and any other ends as
            // ".../WSSapServer.svc/WCFService".
            mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                @"/_vti_bin/Talberen.Central/WSSapServer.svc/WCFService");

            if (CommonFunctions.IsHttpsURL(this.mAuthentication.ApplicationUrl.ToString()))
                mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                    @"/_vti_bin/Talberen.Central/WSSapServer.https.svc/WCFService");
        }

        #endregion

        #region "Methods"

        public void GetSapServerList() {
        }

        public void DeleteSapServer() {
        }

        #endregion

        private static readonly ILog log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
