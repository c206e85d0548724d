using System.Reflection;
using log4net;
using Talberen.Central.Client.Common;
using Talberen.Central.Client.Helpers;
using Talberen.Central.Client.WSWorkflow;

namespace Talberen.Central.Client {
    /// <summary>
    /// Calls the site's WSWorkflow WCF service, at an address worked out once from the
    /// authentication's application URL (the .https.svc endpoint for an https URL).
    /// </summary>
    internal class WSWorkflowProxy {
        #region "Member Variables"

        private IAuthentication mAuthentication;
        private string mAddress = string.Empty;

        #endregion

        #region "Constructor"

        /// <summary>
        /// The address is fixed here; a later change to ApplicationUrl is not picked up by this
        /// instance.
        /// </summary>
        public WSWorkflowProxy(IAuthentication authentication) {
            this.mAuthentication = authentication;
            // ApplicationUrl must be non-null, because ToString is called on it.
            mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                @"/_vti_bin/Talberen.Central/WSWorkflow.svc/WCFService");

            // This must come after the plain .svc assignment, because for an https URL it
            // overwrites that address with the .https.svc endpoint.
            if (CommonFunctions.IsHttpsURL(this.mAuthentication.ApplicationUrl.ToString()))
                mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                    @"/_vti_bin/Talberen.Central/WSWorkflow.https.svc/WCFService");
        }

        #endregion

        #region "Methods"

        public bool CheckWorkFlowInProgress(string fileUrl) {
            // A fresh client is built for every call from the stored address and authentication.
            WSWorkflowClient client = CommonFunctions.GetWebProxyObject<WSWorkflowClient, IWSWorkflow>(mAddress, mAuthentication);
            return client.CheckWorkFlowInProgress(fileUrl);
        }

        public WorkflowTasksCollectionDC GetItemWorkflowAndTasks(string fileUrl) {
            WSWorkflowClient client = CommonFunctions.GetWebProxyObject<WSWorkflowClient, IWSWorkflow>(mAddress, mAuthentication);
            return client.GetItemWorkflowAndTasks(fileUrl);
        }

        #endregion

        private static readonly ILog log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// Holds the WSClientFeatures endpoint address, worked out once from the authentication's
    /// application URL.
    /// </summary>
    internal class WSClientFeaturesProxy {
        private IAuthentication mAuthentication;
        private string mAddress = string.Empty;

        /// <summary>
        /// Same address rule as WSWorkflowProxy: .svc first, then .https.svc when the URL is https.
        /// </summary>
        public WSClientFeaturesProxy(IAuthentication authentication) {
            this.mAuthentication = authentication;
            mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                @"/_vti_bin/Talberen.Central/WSClientFeatures.svc/WCFService");

            // The https check has to follow the first assignment, or the plain address would win.
            if (CommonFunctions.IsHttpsURL(this.mAuthentication.ApplicationUrl.ToString()))
                mAddress = CommonFunctions.CombineUrl(this.mAuthentication.ApplicationUrl.ToString(),
                    @"/_vti_bin/Talberen.Central/WSClientFeatures.https.svc/WCFService");
        }
    }
}
