/*
 * Wraps calls to the WSClientFeatures web service for the site held by the supplied Windows
 * authentication. The constructor reads the application URL once and keeps it as the site URL.
 * Each method then creates a fresh service proxy and gives it the authentication's credentials and
 * an address made of the site URL plus the client features service path. It makes one call that
 * passes the site URL, then disposes the proxy. Any exception is logged and rethrown as a
 * BubbleUiException that wraps the original, so callers handle one exception type.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using log4net;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;

namespace Talberen.Central.WebProxy {

    #region Public Class
    /// <summary>
    /// Wrapper class for WCF service
    /// </summary>
    public class ClientFeatureService {
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The site URL string is taken from the authentication at construction, so later changes
        /// to ApplicationUrl are not seen by this instance.
        /// </summary>
        private string _siteUrl;
        private IWindowsAuthentication mAuthentication;
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ClientFeatureService(IWindowsAuthentication authentication) {
            objLog.Debug("CENTRAL: Constructor Started.");
            this.mAuthentication = authentication;
            // A null authentication or ApplicationUrl throws here, outside any try block, so that
            // failure is not wrapped in BubbleUiException.
            this._siteUrl = this.mAuthentication.ApplicationUrl.ToString();
            objLog.Debug("CENTRAL: Constructor Success.");
        }

        #endregion

        #region Public Methods

        #region Client Feature Methods

        /// <summary>
        /// Calls GetClientFeaturesValueBySite from WSClientFeatures
        /// Gets  list of  Client features Status based on urlname
        /// </summary>
        /// <returns>List of client features</returns>
        public DataSet GetClientFeaturesListBySite() {
            try {
                objLog.Debug("CENTRAL: Getting ClientFeatures List By Site Started.");

                DataSet dtsClientFeatures = null;

                using (Client.WSClientFeatures.WSClientFeatures objWSClientFeatures = new Client.WSClientFeatures.WSClientFeatures()) {
                    // Credentials and Url are both set before the call. The proxy is disposed when
                    // the using block ends, after the result has been stored in the local.
                    objWSClientFeatures.Credentials = this.mAuthentication.ClientCredentials;
                    objWSClientFeatures.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ClientFeaturesService);
                    dtsClientFeatures = objWSClientFeatures.GetClientFeaturesValueBySite(this._siteUrl);
                }
                
                objLog.Debug("CENTRAL: Getting ClientFeatures List By Site Success.");

                return dtsClientFeatures;
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // The message and the inner exception are kept, so the UI layer can show the
                // service's message text and still reach the cause.
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region System Usage Levels Methods

        /// <summary>
        /// Calls GetSystemUsageLevelSettings from WSClientFeatures
        /// Gets the list of system usage level property values from DB
        /// </summary>
        public ArrayList GetSystemUsageLevelSettings(int pintQuerySystemUsageLevel) {
            try {

                objLog.Debug("CENTRAL: Getting System Usage Level Settings Started. parameter pintQuerySystemUsageLevel: " + pintQuerySystemUsageLevel);

                ArrayList alSystemUsageLevel = null;
                object[] objSystemUsageLevel = null;

                using (Client.WSClientFeatures.WSClientFeatures objWSClientFeatures = new Client.WSClientFeatures.WSClientFeatures()) {
                    objWSClientFeatures.Credentials = this.mAuthentication.ClientCredentials;
                    objWSClientFeatures.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ClientFeaturesService);
                    objSystemUsageLevel = objWSClientFeatures.GetSystemUsageLevelSettings(this._siteUrl, pintQuerySystemUsageLevel);
                    // ArrayList.Adapter wraps the returned array rather than copying it, so the
                    // list has a fixed size equal to the array length and Add throws. A null array
                    // makes Adapter throw ArgumentNullException, which is wrapped below.
                    alSystemUsageLevel = ArrayList.Adapter(objSystemUsageLevel);
                }
                
                objLog.Debug("CENTRAL: Getting System Usage Level Settings Success.");

                return alSystemUsageLevel;

            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region SmartRegion Methods

        /// <summary>
        /// Gets the authorization tables
        /// </summary>
        /// <returns>Data Table which contains all Authorization Levels</returns>
        public DataTable GetAuthorizationTable() {
            try {
                objLog.Debug("CENTRAL: Getting Authorization Table Started.");

                DataSet dtsAuthorization = null;

                using (Client.WSClientFeatures.WSClientFeatures objWSClientFeatures = new Client.WSClientFeatures.WSClientFeatures()) {
                    objWSClientFeatures.Credentials = this.mAuthentication.ClientCredentials;
                    objWSClientFeatures.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.ClientFeaturesService);
                    dtsAuthorization = objWSClientFeatures.GetAuthorizationTable(this._siteUrl);
                }

                objLog.Debug("CENTRAL: Getting Authorization Table Started.");

                // Only the first table of the returned set is handed back. A null set, or a set
                // with no tables, makes this line throw, and the failure surfaces as
                // BubbleUiException.
                return dtsAuthorization.Tables[0];
            } catch (Exception ex) {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        #endregion

        #endregion
    }

    #endregion
}
