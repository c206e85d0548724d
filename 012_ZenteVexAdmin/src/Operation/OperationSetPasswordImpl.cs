using System.Security;
using System.Security.Principal;
using System.Collections;
using System.Xml.Serialization;
using System.Net.Mail;
using System.Data.OleDb;
using RaltaFen.DataAccessLayer;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Handle the set-password operation.
    /// </summary>
    public class OperationSetPasswordImpl : OperationCommon, ZenteVex.Admin.Operation.IOperation
    {
        SVConfigurationContext configurationContext = null;
        string webAppUrl = null;
        string key = null;
        SecureString password = null;
        bool all = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OperationSetPasswordImpl(ZenteVex.SVCore.SVConfigurationContext theConfigurationContext, string theWebAppUrl, string theKey, System.Security.SecureString thePassword, bool theAll)
        {
            configurationContext = theConfigurationContext;
            webAppUrl = theWebAppUrl;
            key = theKey;
            password = thePassword;
            all = theAll;
        }

        /// <summary>
        /// Execute the set password operation.
        /// </summary>
        public void Execute()
        {
            // The password is encrypted once up front, so every web application in the list
            // receives the same encrypted value.
            string epassword = Protect.EncryptSring(password);
            ArrayList webAppIdList = new ArrayList();

            //
            // Figure out if we should use a specific web app URL
            // or all the Web Apps where ZenteVex is installed.
            // The all flag takes precedence over the URL.
            //
            if (all)
            {
                // With the all flag set, the URL is ignored entirely.
                webAppIdList = SVCoreUtility.GetWorkflowConfiguredWebAppsGuids();
            }
            else
            {
                // The lookup by URL runs under the SharePoint impersonator; it is disposed before
                // any configuration is written.
                using (ISVCoreImpersonator impersonator = SVCoreUtility.GetSharePointImpersonator())
                {
                    SPWebApplication webApp = SVCoreUtility.GetWebAppByUrl(webAppUrl);
                    // An unknown URL leaves the list empty, so the loop below writes nothing and
                    // no error is reported.
                    if (webApp != null)
                    {
                        webAppIdList.Add(webApp.Id.ToString());
                    }
                }
            }

            //
            // Loop over our web app list GUIDs, creating WFServerConfigurations
            // and setting the global password in each.
            //
            foreach (string webAppId in webAppIdList)
            {
                //
                // Create a new WF configuration.
                //
                WFServerConfiguration cfg = new WFServerConfiguration(webAppId);

                //
                // Update the global configuration.
                //    The key must be in the form: WFSettings.AppID.<Priv|Pub|Obj>Key
                //
                cfg.UpdateGlobalConfiguration(0, key, epassword);
            }
        }
    }
}
