/*
 * Wraps the license, configuration and site-configuration web services of a SharePoint site,
 * calling each with the URL and credentials of the authentication object given to the constructor.
 * The constructor makes ApplicationUrl end in a slash, writing it back onto that shared object,
 * before any method combines service paths with it. Autheticate asks the license service whether
 * the user is licensed, then reads the server version, roles and the SharePoint proxy to use from
 * the same DataSet. License checkout, checkin and connection checks pick an older or newer service
 * method by comparing the EnumServerVersion argument against version thresholds. Each method
 * creates its own service object per call; the only instance state is the authentication object.
 */
using Talberen.Central.Client.Common;
using Talberen.Central.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using log4net;
using System.IO;
using Talberen.Central.Components;
using Talberen.Central.WebProxy;
using Talberen.Central.Utilities;

namespace Talberen.Central.Client
{
    public class SiteConfigurationAdapter
    {

        /// <summary>
        /// This is the caller's own authentication object, not a copy, so the slash the constructor
        /// adds to ApplicationUrl is seen by the caller too.
        /// </summary>
        IWindowsAuthentication mauthentication;

        public SiteConfigurationAdapter(IAuthentication authentication)
        {
            // The cast throws InvalidCastException unless the object implements
            // IWindowsAuthentication, whose ClientCredentials the service calls below need.
            mauthentication = (IWindowsAuthentication)authentication;
            // For example, a site URL ending in "/sites/a" becomes "/sites/a/". A URL that already
            // ends in "/" is left unchanged.
            if (!mauthentication.ApplicationUrl.ToString().EndsWith("/"))
            {
                string strUrl = mauthentication.ApplicationUrl.ToString() + "/";
                mauthentication.ApplicationUrl = new Uri(strUrl);
            }
        }

        /// <summary>
        /// This method is used to check the SharePoint credentials for the respective license
        /// </summary>
        /// <param name="ProductId">Current Product Id 1001/1002/1003/1004 etc..</param>
        /// <returns>Logged in user</returns>
        public ILoggedInUser Autheticate(int ProductId)
        {
            LicenseService objCWv2 = new LicenseService(mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
            // The first table's first row carries "authenticated", "eShuttleLicenseOnly" and
            // "error". The method needs at least one row there, or the indexers throw.
            DataSet dsAuthent = objCWv2.ShuttleUserExists(mauthentication.UserName, ProductId);
            LoggedInUser objLoggeInUser = new LoggedInUser();
            bool blnAuthent = false;
            // When "authenticated" is not a boolean string, no field is set and the user keeps
            // whatever a new LoggedInUser starts with.
            if (bool.TryParse(dsAuthent.Tables[0].Rows[0]["authenticated"].ToString(), out blnAuthent))
            {
                objLoggeInUser.Authenticated = blnAuthent;
                objLoggeInUser.UserLoginName = mauthentication.UserName;
                bool blnParsed = false;
                // TryParse sets false when the value does not parse, so an unreadable
                // "eShuttleLicenseOnly" counts as false.
                bool.TryParse(dsAuthent.Tables[0].Rows[0]["eShuttleLicenseOnly"].ToString(), out blnParsed);
                objLoggeInUser.eShuttleLicenseOnly = blnParsed;
            }
            if (objLoggeInUser.Authenticated)
            {
                ServerVersion objServerVersion = new ServerVersion();
                // The server version is worked out from the same DataSet and the site URL, then
                // turned into the version value used by the license methods below.
                string strServerVersion = objServerVersion.GetServerVersion(dsAuthent, mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
                objLoggeInUser.ServerVersion = CommonFunctions.PopulateServerVerion(strServerVersion);

                DataTable dtUserRole = dsAuthent.Tables["UserRoles"];
                // Rows of the "UserRoles" table are mapped to Role objects. The cast to
                // IEnumerable<IRole> works through interface covariance, provided Role implements
                // IRole.
                IEnumerable<Role> lstUserRoles = Helpers.Global.MapRows<Role>(dtUserRole.CreateDataReader());
                objLoggeInUser.RoleCollection = (IEnumerable<IRole>)lstUserRoles;

                //Check SharePoint version and get the Appropriate ISPProxy object SPClient/SPRpc
                objLoggeInUser.SPVersion = EnumSPVersion.Generic;
                // The defaults are the Generic version with the SPRpc proxy. They change only when
                // a "SiteExists" table reports an SPVersion starting with "14" or "15".
                objLoggeInUser.MobjISPProxy = new SPRpc(mauthentication);
                // Without a "SiteExists" table, the defaults set above are kept.
                if (dsAuthent.Tables.Contains("SiteExists"))
                {
                    if (!Convert.ToBoolean(dsAuthent.Tables["SiteExists"].Rows[0]["SiteExists"]))
                    {
                        if (dsAuthent.Tables["SiteExists"].Columns.Contains("SiteExistsv15"))
                        {
                            // A site missing by the older check but found by the v15 check goes on
                            // to the version detection. A site missing by both ends login with the
                            // server's v15 error text.
                            if (!Convert.ToBoolean(dsAuthent.Tables["SiteExists"].Rows[0]["SiteExistsv15"]))
                            {
                                string strSiteExistsErrorMessagev15 = dsAuthent.Tables["SiteExists"].Rows[0]["SiteExistsErrorv15"].ToString();
                                // The exception carries the server's message, and no LoggedInUser
                                // is returned.
                                throw new Talberen.Central.Utilities.BubbleUiException(strSiteExistsErrorMessagev15);
                            }
                            else
                            {
                                dsAuthent.Tables["SiteExists"].Columns.Contains("SiteID");
                                if (dsAuthent.Tables["SiteExists"].Columns.Contains("SPVersion"))
                                {
                                    string strSpversion = dsAuthent.Tables["SiteExists"].Rows[0]["SPVersion"].ToString();
                                    // For example, "15.0.4569" selects SharePoint2013 with
                                    // SPClient and "14.0.7015" selects SharePoint2010. A value
                                    // such as "16.0" keeps Generic with SPRpc.
                                    if (strSpversion.StartsWith("14", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        objLoggeInUser.SPVersion = EnumSPVersion.SharePoint2010;
                                        objLoggeInUser.MobjISPProxy = new SPClient(mauthentication);
                                    }
                                    if (strSpversion.StartsWith("15", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        objLoggeInUser.SPVersion = EnumSPVersion.SharePoint2013;
                                        objLoggeInUser.MobjISPProxy = new SPClient(mauthentication);
                                    }

                                }
                            }
                        }
                        else
                        {
                            // When the older check fails and there is no v15 column, the login
                            // stops with the text from the "SiteExistsErrorv15" column.
                            string strSiteExistsErrorMessagev15 = dsAuthent.Tables["SiteExists"].Rows[0]["SiteExistsErrorv15"].ToString();
                            throw new Talberen.Central.Utilities.BubbleUiException(strSiteExistsErrorMessagev15);
                        }
                    }
                    else
                    {
                        dsAuthent.Tables["SiteExists"].Columns.Contains("SiteID");
                        // This is the same version detection as in the v15 branch, applied when
                        // the site exists by the older check.
                        if (dsAuthent.Tables["SiteExists"].Columns.Contains("SPVersion"))
                        {
                            string strSpversion = dsAuthent.Tables["SiteExists"].Rows[0]["SPVersion"].ToString();
                            if (strSpversion.StartsWith("14", StringComparison.InvariantCultureIgnoreCase))
                            {
                                objLoggeInUser.SPVersion = EnumSPVersion.SharePoint2010;
                                objLoggeInUser.MobjISPProxy = new SPClient(mauthentication);
                            }
                            if (strSpversion.StartsWith("15", StringComparison.InvariantCultureIgnoreCase))
                            {
                                objLoggeInUser.SPVersion = EnumSPVersion.SharePoint2013;
                                objLoggeInUser.MobjISPProxy = new SPClient(mauthentication);
                            }

                        }
                    }
                }
            }
            else
            {
                // For an unauthenticated user the server's "error" text is returned on the object
                // instead of being thrown.
                objLoggeInUser.Error = dsAuthent.Tables[0].Rows[0]["error"].ToString();
            }
            return objLoggeInUser;
        }

        /// <summary>
        /// Check Out license to update 
        /// </summary>
        /// <param name="productId">Product Id</param>
        /// <param name="Clientversion"> Client Version </param>
        /// <param name="enuServerversion">current server version(enum)</param>
        /// <param name="eShuttleOnly">If eShuttleonly feature is activated</param>
        /// <returns>True/False</returns>
        public bool CheckoutLicense(int productId, string Clientversion, EnumServerVersion enuServerversion, bool eShuttleOnly)
        {
            try
            {
                LicenseService objCheckinAndCheckout = new LicenseService(mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
                bool blnStatus = false;
                // Thresholds are tested from newest down. A server at or above PublishUrl uses the
                // 104 method; one at or above ExecutionAttachments uses the 103 method; older
                // servers use CheckedOut, which is not sent the client version.
                if (enuServerversion >= EnumServerVersion.PublishUrl)
                {
                    blnStatus = objCheckinAndCheckout.CheckedOutAfter104(mauthentication.UserName, productId, Clientversion);
                }
                else if (enuServerversion >= EnumServerVersion.ExecutionAttachments)
                {
                    blnStatus = objCheckinAndCheckout.CheckedOutAfter103(mauthentication.UserName, productId, Clientversion);
                }
                else
                {
                    blnStatus = objCheckinAndCheckout.CheckedOut(mauthentication.UserName, productId);
                }

                return blnStatus;
            }
            catch (Exception ex)
            {
                // Any failure, including a service fault, reaches the caller as a
                // BubbleUiException that keeps the original message and inner exception.
                throw new BubbleUiException(ex.Message, ex);
            }

        }


        /// <summary>
        /// Checkin Licence to be free to another user
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="enuServerversion"></param>
        /// <param name="eShuttleOnly"></param>
        /// <returns>true/false</returns>
        public bool CheckinLicense(int productId, EnumServerVersion enuServerversion, bool eShuttleOnly)
        {
            try
            {
                bool blnResponse = false;
                LicenseService objCheckinAndCheckout = new LicenseService(mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
                // Servers at or above PublishUrl use CheckInAfterV104 and older ones use CheckIn;
                // both get the user, the slash-ended site URL and the product id.
                if (enuServerversion >= EnumServerVersion.PublishUrl)
                {
                    blnResponse = objCheckinAndCheckout.CheckInAfterV104(mauthentication.UserName, mauthentication.ApplicationUrl.ToString(), productId);
                }
                else
                {
                    blnResponse = objCheckinAndCheckout.CheckIn(mauthentication.UserName, mauthentication.ApplicationUrl.ToString(), productId);
                }

                return blnResponse;
            }
            catch (Exception ex)
            {
                // As in CheckoutLicense, every exception is rethrown as a BubbleUiException that
                // wraps the original.
                throw new BubbleUiException(ex.Message, ex);
            }

        }


        /// <summary>
        /// Checks the coonection and availability of current license ProductId
        /// </summary>
        /// <param name="intProductId">Product Id</param>
        /// <param name="enuServerversion">Server Version (SP 2007/SP 2010 etc...)</param>
        /// <returns></returns>
        public ArrayList IsLicenseCheckedOut(int intProductId, EnumServerVersion enuServerversion)
        {
            LicenseService objCheckinAndCheckout = new LicenseService(mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
            ArrayList arrReturn = new ArrayList(2);
            // Exceptions are not wrapped here. The cast throws InvalidCastException if the service
            // result is not an ArrayList, and the ArrayList created above is replaced in either
            // branch.
            if (enuServerversion >= EnumServerVersion.PublishUrl)
            {
                arrReturn = (ArrayList)objCheckinAndCheckout.CheckConnectionAfterV104(mauthentication.UserName, intProductId);
            }
            else
            {
                arrReturn = (ArrayList)objCheckinAndCheckout.CheckConnection(mauthentication.UserName, intProductId);
            }
            return arrReturn;
        }


        /// <summary>
        /// fetch user's default from the respective list and map it into  IDefault[Collection]
        /// </summary>
        /// <param name="licensedProductId"></param>
        /// <returns></returns>
        public IEnumerable<IDefault> GetUserDefaults(int licensedProductId)
        {
            ConfigurationService objConfigService = new ConfigurationService(mauthentication);
            DataSet dscustomlocation = objConfigService.GetUsersDefaultPaths(licensedProductId);
            IList<Default> defaultCollection = new List<Default>();
            Default objdefault = null;

            DataTable userDefaultsInfo = null;
            // The first table is the fallback; a table named "UserDefaultsInfo" is used in its
            // place when the DataSet has one.
            userDefaultsInfo = dscustomlocation.Tables[0];
            if (dscustomlocation.Tables.Contains("UserDefaultsInfo"))
            {
                userDefaultsInfo = dscustomlocation.Tables["UserDefaultsInfo"];
            }

            // Each row has to hold ParentLibId, Url, Type and ParentLibTitle columns. A table with
            // no rows gives an empty collection.
            for (int i = 0; i < userDefaultsInfo.Rows.Count; i++)
            {
                objdefault = new Default();
                objdefault.ParentLibId = userDefaultsInfo.Rows[i]["ParentLibId"].ToString();
                objdefault.Url = userDefaultsInfo.Rows[i]["Url"].ToString();
                objdefault.Type = userDefaultsInfo.Rows[i]["Type"].ToString();
                objdefault.ParentLibTitle = userDefaultsInfo.Rows[i]["ParentLibTitle"].ToString();
                defaultCollection.Add(objdefault);
            }
            return defaultCollection;
        }

        /// <summary>
        /// Save User's Defaults in respective list
        /// </summary>
        /// <param name="userDefaults"></param>
        /// <param name="productId"></param>
        public void SaveUserDefaults(IEnumerable<IDefault> userDefaults, int productId)
        {
            ConfigurationService objConfigService = new ConfigurationService(mauthentication);

            DataTable dtDefaultPathsForUpdate = UserDefaults.CreateDefaultPathUpdateTable();
            DataRow drDefaultPathForUpdate;
            // Only Type and Url are saved, as FileType and Path; the ParentLib fields of each
            // default are not sent.
            foreach (IDefault objdefault in userDefaults)
            {

                drDefaultPathForUpdate = dtDefaultPathsForUpdate.NewRow();
                drDefaultPathForUpdate["FileType"] = objdefault.Type;
                drDefaultPathForUpdate["Path"] = objdefault.Url;
                dtDefaultPathsForUpdate.Rows.Add(drDefaultPathForUpdate);
            }


            DataSet DefaultsInfo = new DataSet();
            // The update table is wrapped in a new DataSet because the service takes a DataSet.
            DefaultsInfo.Tables.Add(dtDefaultPathsForUpdate);
            objConfigService.SaveUsersDefaultPaths(DefaultsInfo, productId);
        }

        /// <summary>
        /// Get user's site preferences
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="ServerVersion"></param>
        /// <returns></returns>
        public IPreference GetPreference(int productId, Client.Common.EnumServerVersion ServerVersion)
        {
            ConfigurationService objConfigService = new ConfigurationService(mauthentication);
            DataRow dtConfiguredSettings = objConfigService.GetSitePrefrences(productId);

            Preference objPreferences = new Preference();
            // Only these four product ids read settings. Any other id gets a Preference with its
            // default values.
            if (productId == ProductID.RunSHUTTLE || productId == ProductID.TransactionSHUTTLE)
            {
                if (ServerVersion >= EnumServerVersion.PublishUrl)
                {
                    // AllowRevisionOfFiles is read only from servers at or above PublishUrl; older
                    // servers leave the default.
                    objPreferences.AllowRevisionOfFiles = Convert.ToBoolean(dtConfiguredSettings["AllowRevisionOfFiles"]);
                }
                // Each column read here must exist in the row and hold a value Convert.ToBoolean
                // accepts, such as true or "False". A missing column or an unconvertible value
                // throws.
                objPreferences.RunOnErrors = Convert.ToBoolean(dtConfiguredSettings["RunOnErrors"].ToString());
                objPreferences.RunReasonRequired = Convert.ToBoolean(dtConfiguredSettings["RunReasonRequired"]);
                objPreferences.TrackNoDataReviewProcess = Convert.ToBoolean(dtConfiguredSettings["TrackNoDataReviewProcess"]);
                objPreferences.AllowDesktopScheduling = Convert.ToBoolean(dtConfiguredSettings["ALLOWDESKTOPSCHEDULING"]);
            }
            else if (productId == ProductID.XSHUTTLE || productId == ProductID.QuerySHUTTLE)
            {
                objPreferences.CentralizedDataDictionaryAdmin = Convert.ToBoolean(dtConfiguredSettings["CentralizedDataDictionaryAdmin"]);
                objPreferences.EnableAdaptiveQueryThrottling = Convert.ToBoolean(dtConfiguredSettings["EnableAdaptiveQueryThrottling"]);
                objPreferences.AllowDesktopScheduling_Excel = Convert.ToBoolean(dtConfiguredSettings["AllowDesktopScheduling_Excel"]);
                objPreferences.AllowDesktopScheduling_Xml = Convert.ToBoolean(dtConfiguredSettings["AllowDesktopScheduling_Xml"]);
                objPreferences.AllowDesktopScheduling_Access = Convert.ToBoolean(dtConfiguredSettings["AllowDesktopScheduling_Access"]);
                objPreferences.AllowDesktopScheduling_Text = Convert.ToBoolean(dtConfiguredSettings["AllowDesktopScheduling_Text"]);
                bool blnIsSuccess;
                // ManageStringPadding goes through TryParse, so an empty or non-boolean value
                // becomes false instead of throwing.
                Boolean.TryParse(dtConfiguredSettings["ManageStringPadding"].ToString(), out blnIsSuccess);
                objPreferences.ManageStringPadding = blnIsSuccess;
            }

            return objPreferences;
        }

        /// <summary>
        /// Returns default query preferences
        /// </summary>
        /// <returns></returns>
        public IPreference GetQueryPreference()
        {
            // No service is called here; the caller gets a Preference with default values.
            return new Preference();
        }

        /// <summary>
        /// The BrineRio server configured for the product ("TRANSACTION" or "QUERY"); null when
        /// none is configured.
        /// </summary>
        internal IServerConfiguration GetServerConfiguration(string productName)
        {
            ConfigurationService objConfigService = new ConfigurationService(mauthentication);
            // The comparison ignores case. Any name other than QUERY, including TRANSACTION, gets
            // the transaction configuration.
            string strConfigurationUrl = productName.Equals(Product.QUERY, StringComparison.InvariantCultureIgnoreCase)
                ? objConfigService.GetQSServerRunnerConfiguration()
                : objConfigService.GetTxServerRunnerConfiguration();
            // A null or empty URL from the service means no server is configured.
            if (string.IsNullOrEmpty(strConfigurationUrl))
                return null;
            return new ServerConfiguration { ConfigurationUrl = strConfigurationUrl };
        }

        /// <summary>
        /// Check if server configuration is added
        /// </summary>
        /// <returns>true/false</returns>
        internal bool IsWinshutleServerConiguredTx()
        {
            bool blnReturn = false;

            DataSet dsReturn;
            DataTable dtReturn = null;
            // The proxy is disposed when the using block ends, after the call, and only the
            // returned DataSet is used afterwards.
            using (WSSiteConfiguration.WSSiteConfiguration objservice
                = new WSSiteConfiguration.WSSiteConfiguration())
            {
                objservice.Credentials = (System.Net.ICredentials)mauthentication.ClientCredentials;
                // The service URL is the slash-ended site URL combined with the relative
                // configuration-service path.
                objservice.Url = CommonFunctions.CombineUrl(mauthentication.ApplicationUrl.ToString(), WSUrl.ConfigService);

                dsReturn = objservice.GetServerRunnerConfiguration(mauthentication.ApplicationUrl.ToString());
            }
            if (dsReturn.Tables.Count > 0)
            {
                dtReturn = dsReturn.Tables[0];
            }

            // The result is true only when the first table has at least one row. A DataSet with no
            // tables, or an empty first table, gives false.
            if (dtReturn != null && dtReturn.Rows.Count > 0)
            {
                blnReturn = true;
            }

            return blnReturn;
        }

        /// <summary>
        /// Check if server configuration is added (Query )
        /// </summary>
        /// <returns>true/false</returns>
        internal bool IsWinshutleServerConiguredQs()
        {
            bool blnReturn = false;

            DataSet dsReturn;
            DataTable dtReturn = null;
            using (WSSiteConfiguration.WSSiteConfiguration objservice
                = new WSSiteConfiguration.WSSiteConfiguration())
            {
                objservice.Credentials = (System.Net.ICredentials)mauthentication.ClientCredentials;
                objservice.Url = CommonFunctions.CombineUrl(mauthentication.ApplicationUrl.ToString(), WSUrl.ConfigService);

                // This matches IsWinshutleServerConiguredTx except that it calls the query variant
                // of the configuration method.
                dsReturn = objservice.GetServerRunnerConfigurationForQuery(mauthentication.ApplicationUrl.ToString());
            }
            if (dsReturn.Tables.Count > 0)
            {
                dtReturn = dsReturn.Tables[0];
            }

            // A server counts as configured only when the first returned table has a row.
            if (dtReturn != null && dtReturn.Rows.Count > 0)
            {
                blnReturn = true;
            }

            return blnReturn;
        }


        /// <summary>
        /// Checks through the license service whether the given URL or folder exists
        /// </summary>
        /// <returns></returns>
        internal bool UrlExist(string url)
        {
            bool isOnline = false;
            try
            {
                LicenseService objCheckinAndCheckout = new LicenseService(mauthentication.ApplicationUrl.ToString(), mauthentication.ClientCredentials);
                // The license service is asked whether the URL or folder exists.
                isOnline = objCheckinAndCheckout.UrlOrFolderExist(url);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false, so an unreachable service and a
                // missing URL give the same result.
                log.Error("CENTRAL: " + ex.Message, ex);
                isOnline = false;
            }
            return isOnline;
        }

        /// <summary>
        /// One logger is shared by all instances; it is named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

}
