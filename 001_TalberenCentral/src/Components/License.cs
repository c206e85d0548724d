/*
 * Holds the licensing state for the process in one lazily created, lock-guarded instance.
 * SetProductInfo turns the calling application's name into product and group IDs and records its
 * edition and client version. SetLicenseInfo stores what the server reported, including a server
 * version parsed from its string form; DocLib reads that stored version. CheckOut and CheckIn call
 * LicenseService and choose the service method by server version. CheckOut parses the version
 * string it is given, while CheckIn uses the stored version and product ID, so SetLicenseInfo
 * should run before CheckIn. SetLicenseInfo and SetProductInfo both write the product ID, and the
 * later call wins.
 */
using System;
using System.Web.Services;
using System.Net;
using log4net;
using System.Reflection;

using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;
using Talberen.Central.Client.Common;
using Talberen.Central.Client;

namespace Talberen.Central.Components
{
    /// <summary>
    /// Class that represents the Client Application (Producer) and checks the
    /// license of the consumer
    /// </summary>
    public class License
    {
        #region "Local Field(s)"

        /// <summary>
        /// The constructor is private and only Instance calls it, so License.Instance and this
        /// refer to the same object.
        /// </summary>
        private License()
        {
        }

        /// <summary>
        /// Lock object for Instance, so that two threads asking at once cannot create two
        /// instances.
        /// </summary>
        private static readonly object padlock = new object();
        private static License mObjLicenseInstance = null;

        private bool _licence_Evaluation;
        private string _productName = string.Empty;
        private string _clientVersion = string.Empty;
        /// <summary>
        /// Starts at V101 and keeps that value until SetLicenseInfo runs. DocLib's template mapping
        /// and CheckIn both read it.
        /// </summary>
        private EnumServerVersion _serverVersion = EnumServerVersion.V101;
        private Int16 _productId;
        /// <summary>
        /// Starts at DateTime.MaxValue, so before SetLicenseInfo runs the expiry date never falls
        /// in the past.
        /// </summary>
        private DateTime _licence_ExpiryDate = DateTime.MaxValue;
        private bool _licenceUnderMaintenance;
        private Int16 _productGroupID;
        private bool _eShuttleLicenseOnly;

        #endregion

        #region "Properties"

        private EnuCallingApp _edition;
        public EnuCallingApp Edition
        {
            get { return _edition; }
            set { _edition = value; }
        }

        public Boolean Licence_Evaluation
        {
            get { return _licence_Evaluation; }
            set { _licence_Evaluation = value; }
        }

        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public string ClientVersion
        {
            get { return _clientVersion; }
            set { _clientVersion = value; }
        }

        public EnumServerVersion ServerVersion
        {
            get { return _serverVersion; }
            set { _serverVersion = value; }
        }

        public Int16 ProductId
        {
            get { return _productId; }
            set { _productId = value; }
        }

        public DateTime Licence_ExpiryDate
        {
            get { return _licence_ExpiryDate; }
            set { _licence_ExpiryDate = value; }
        }

        public Boolean LicenceUnderMaintenance
        {
            get { return _licenceUnderMaintenance; }
            set { _licenceUnderMaintenance = value; }
        }

        public Int16 ProductGroupID
        {
            get { return _productGroupID; }
            set { _productGroupID = value; }
        }

        public Boolean EShuttleLicenceOnly
        {
            get { return _eShuttleLicenseOnly; }
            set { _eShuttleLicenseOnly = value; }
        }

        #endregion

        #region "Member Functions"

        /// <summary>
        /// Sets calling application name, type, and version
        /// </summary>
        /// <param name="pstrAppName"></param>
        /// <param name="pobjenuCallingApp"></param>
        /// <param name="pstrClientVersion"></param>
        public void SetProductInfo(string pstrAppName, EnuCallingApp pobjenuCallingApp, string pstrClientVersion)
        {
            try
            {
                objLog.Debug("CENTRAL: Setting Product info Started, Parameters pstrAppName : " + pstrAppName + "pobjenuCallingApp" + pobjenuCallingApp.ToString());

                // Matching ignores case and surrounding spaces: "  runShuttle " becomes
                // "RUNSHUTTLE", which gives product 1002 and group 1001. A null name throws
                // NullReferenceException here, which comes out as BubbleUiException.
                pstrAppName = pstrAppName.Trim().ToUpperInvariant();

                // A name matching no case leaves the product name, ID and group unchanged.
                // EXPERTSHUTTLE sets only the name and ID 3001, so its group keeps the previous
                // value, which is 0 on a new instance.
                switch (pstrAppName)
                {
                    case "TRANSACTIONSHUTTLE":
                        _productName = pstrAppName;
                        _productId = 1001;
                        _productGroupID = ProductGroupIDs.TransactionSHUTTLE;
                        break;
                    case "RUNSHUTTLE":
                        _productName = pstrAppName;
                        _productId = 1002;
                        // 1001 is the same value as ProductGroupIDs.TransactionSHUTTLE, so
                        // RUNSHUTTLE is grouped with TRANSACTIONSHUTTLE. XSHUTTLE likewise shares
                        // group 1003 with QUERYSHUTTLE.
                        _productGroupID = 1001; //RunSHUTTLE Belongs to 1001 - License no issue with 1002
                        break;
                    case "QUERYSHUTTLE":
                        _productName = pstrAppName;
                        _productId = 1003;
                        _productGroupID = 1003;
                        break;

                    case "XSHUTTLE":
                        _productName = pstrAppName;
                        _productId = 1004;
                        _productGroupID = 1003;
                        break;
                    case "EXPERTSHUTTLE":
                        _productName = pstrAppName;
                        _productId = 3001;
                        break;
                    case "DIRECT":
                        _productName = pstrAppName;
                        _productId = 1006;
                        _productGroupID = 1006;
                        break;
                    case "WORKFLOW":
                        _productName = pstrAppName;
                        _productId = 2001;
                        _productGroupID = 2001;
                        break;
                }

                objLog.Debug("CENTRAL: Setting Product info : Success");
                // Edition and client version are stored even when the name matched no case.
                _edition = pobjenuCallingApp;
                _clientVersion = pstrClientVersion;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Stores license info to License class for quick future reference.
        /// </summary>
        /// <param name="pstrLicence_Evaluation">string</param>
        /// <param name="pdtLicence_ExpiryDate">System.DateTime</param>
        /// <param name="pblnLicenceUnderMaintenance">bool</param>
        /// <param name="pshtProductId">short</param>
        /// <param name="pstrServerVersion">string</param>
        public void SetLicenseInfo(Boolean pstrLicence_Evaluation, DateTime pdtLicence_ExpiryDate, Boolean pblnLicenceUnderMaintenance, Int16 pshtProductId, string pstrServerVersion, bool pblnEShuttleLicOnly)
        {
            try
            {
                objLog.Debug("CENTRAL: Setting license info Started, Parameters pstrLicence_Evaluation: " + pstrLicence_Evaluation + " ,pdtLicence_ExpiryDate: " + pdtLicence_ExpiryDate + ", pblnLicenceUnderMaintenance: " + pblnLicenceUnderMaintenance + ", pshtProductId: " + pshtProductId + ", pstrServerVersion: " + pstrServerVersion + ", pblnEShuttleLicOnly: " + pblnEShuttleLicOnly);
                _licence_Evaluation = pstrLicence_Evaluation;
                _licence_ExpiryDate = pdtLicence_ExpiryDate;
                _licenceUnderMaintenance = pblnLicenceUnderMaintenance;
                // Replaces the product ID chosen by SetProductInfo; whichever of the two runs last
                // decides the value CheckIn sends.
                _productId = pshtProductId;
                // An unknown or null version string is stored as V108; see PopulateServerVerion.
                _serverVersion = PopulateServerVerion(pstrServerVersion);
                _eShuttleLicenseOnly = pblnEShuttleLicOnly;
                objLog.Debug("CENTRAL: Setting license info : Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public void GetLicenseInfo()
        {
        }

        /// <summary>
        /// Checks out license for the specified user name
        /// </summary>
        /// <param name="pstrSiteUrl">string</param>
        /// <param name="pstrUserName">string</param>
        /// <param name="pshtProductId">short</param>
        /// <param name="pobjCredentials">System.Net.ICredentials</param>
        /// <param name="pIsUserAuthenticated">Ref bool</param>
        /// <param name="pstrServerVersion">string</param>
        public void CheckOut(string pstrSiteUrl, string pstrUserName, Int16 pshtProductId, ICredentials pobjCredentials, ref Boolean pIsUserAuthenticated, string pstrServerVersion)
        {
            try
            {
                objLog.Debug("CENTRAL: license check out Started Parameters ");
                LicenseService objLicFile = new LicenseService(pstrSiteUrl, pobjCredentials);
                bool useLimits = false;
                // The client version recorded by SetProductInfo is sent to the newer service
                // methods. If SetProductInfo has not run, it is an empty string.
                string app = _clientVersion;
                // Parsed from the argument only. The stored ServerVersion is neither read nor
                // updated, so the branch chosen here can differ from the one CheckIn will later
                // use.
                EnumServerVersion serverVersion = PopulateServerVerion(pstrServerVersion);
                // Branches are tested from newest to oldest, comparing underlying enum values. For
                // example "10.4" becomes V104 and calls CheckedOutAfter104, and "10.3" reaches
                // CheckedOutAfter103. Only the oldest call omits the client version.
                if (serverVersion >= EnumServerVersion.V104)
                {
                    useLimits = objLicFile.CheckedOutAfter104(pstrUserName, pshtProductId, app);
                }
                else if (serverVersion >= EnumServerVersion.V103)
                {
                    useLimits = objLicFile.CheckedOutAfter103(pstrUserName, pshtProductId, app);
                }
                else
                {
                    useLimits = objLicFile.CheckedOut(pstrUserName, pshtProductId);
                }
                // The service result is passed straight to the ref flag. If the service throws,
                // the flag is left as the caller set it and BubbleUiException is raised.
                if (!useLimits)
                {
                    objLog.Debug("CENTRAL: license not checked out ");
                    pIsUserAuthenticated = false;
                }
                else
                {
                    pIsUserAuthenticated = true;

                }
                objLog.Debug("CENTRAL: license check out: Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks in license for the specified user name
        /// </summary>
        /// <param name="pstrSiteUrl">string</param>
        /// <param name="pstrUserName">string</param>
        /// <param name="pobjCredentials">System.Net.ICredentials</param>
        public void CheckIn(string pstrSiteUrl, string pstrUserName, ICredentials pobjCredentials)
        {
            try
            {
                objLog.Debug("CENTRAL: license checkin Started Parameters pstrSiteUrl: " + pstrSiteUrl + " ,pstrUserName: " + pstrUserName);
                LicenseService objLicFile = new LicenseService(pstrSiteUrl, pobjCredentials);
                // Reads the stored product ID, which comes from SetLicenseInfo or SetProductInfo,
                // whichever ran last. With the eShuttle-only flag set, 5001 is sent instead.
                int productID = License.Instance._productId;
                if (Instance._eShuttleLicenseOnly)
                {
                    objLog.Debug("CENTRAL: eShuttle license only");
                    productID = 5001;
                }
                // Uses the stored server version, which is V101 if SetLicenseInfo never ran,
                // unlike CheckOut, which uses its own argument.
                if (License.Instance.ServerVersion >= EnumServerVersion.V104)
                {
                    objLicFile.CheckInAfterV104(pstrUserName, pstrSiteUrl, productID);
                }
                else
                {
                    objLicFile.CheckIn(pstrUserName, pstrSiteUrl, productID);
                }
                objLog.Debug("CENTRAL: license checkin: Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets maintenance info for current product saved in License.Instance
        /// </summary>
        /// <returns>bool</returns>
        public bool GetLicenseMaintenanceInfo()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting license maintenance info Staretd");
                bool blnMaintenanceInfo = false;
                // Evaluation licences always report false, whatever the stored maintenance flag
                // says.
                if (Instance.Licence_Evaluation == false)
                {
                    objLog.Debug("CENTRAL: Not evaluation License");
                    blnMaintenanceInfo = Instance.LicenceUnderMaintenance;
                }

                objLog.Debug("CENTRAL: Getting license maintenance info : Success");
                return blnMaintenanceInfo;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region "Static Member Functions"
        /// <summary>
        /// Instance for singleton license class
        /// </summary>
        public static License Instance
        {
            get
            {

                // The lock is taken on every read, not only on first creation. The first call
                // creates the instance with all fields at their defaults.
                lock (padlock)
                {
                    if (mObjLicenseInstance == null)
                    {
                        mObjLicenseInstance = new License();
                    }

                    return mObjLicenseInstance;
                }
            }
        }

        #endregion

        #region "private Functions"

        private EnumServerVersion PopulateServerVerion(string pstrServerVersion)
        {
            objLog.Debug("CENTRAL: PopulateServerVerion pstrServerVersion:" + pstrServerVersion);

            // V108 is the fallback, so a null, empty or unlisted string gives V108. Matching is
            // exact, so "10.4 " with a trailing space also gives V108.
            EnumServerVersion serverVersion = EnumServerVersion.V108;
            switch (pstrServerVersion)
            {
                case "10.0":
                    serverVersion = EnumServerVersion.V100;
                    break;
                case "10.1":
                    serverVersion = EnumServerVersion.V101;
                    break;
                case "10.2":
                    serverVersion = EnumServerVersion.V102;
                    break;
                case "10.3":
                    serverVersion = EnumServerVersion.V103;
                    break;
                // The three-part "10.3.1" is the only string mapped to V1032, the value DocLib's
                // template check compares against.
                case "10.3.1":
                    serverVersion = EnumServerVersion.V1032;
                    break;
                //Server 10.3.1 and below does not support new products xSHUTTLE, DIRECT
                case "10.4":
                    serverVersion = EnumServerVersion.V104;
                    break;
                case "10.5":
                    serverVersion = EnumServerVersion.V105;
                    break;
                // "10.6" maps to V108, the same as the fallback; no string maps to any other value
                // above V105.
                case "10.6":
                    serverVersion = EnumServerVersion.V108;
                    break;
            }
            objLog.Debug("CENTRAL: PopulateServerVerion Success");
            return serverVersion;
        }

        #endregion

        #region "Enumeration(s)"

        //These are enums used to identify the calling applications
        public enum EnuCallingApp
        {
            /// <summary>
            /// Values are not consecutive: application families start at 0, 15, 30, 40 and 50, and
            /// None is -1.
            /// </summary>
            transactionSHUTTLE = 0,
            runSHUTTLE = 1,
            TxRunnerAddIn2000 = 2,
            TxRunnerAddIn2002 = 3,
            TxRunnerAddIn2003 = 4,
            TxRunnerAddIn2007 = 5,
            TxRunnerAddIn2010 = 6,
            querySHUTTLE = 15,
            xSHUTTLE = 16,
            QsRunnerAddIn2000 = 17,
            QsRunnerAddIn2002 = 18,
            QsRunnerAddIn2003 = 19,
            QsRunnerAddIn2007 = 20,
            QsRunnerAddIn2010 = 21,
            Direct = 30,
            Workflow = 40,
            others = 50,
            None = -1
        }
        public enum EnuCallingProduct
        {
            transactionSHUTTLE = 0,
            runSHUTTLE = 1,
            querySHUTTLE = 2,
            xSHUTTLE = 3
        }

        /// <summary>
        /// The group IDs SetProductInfo assigns; apart from TransactionSHUTTLE it writes them as
        /// number literals with the same values rather than through these constants.
        /// </summary>
        public struct ProductGroupIDs
        {
            //Support new Server with older installation
            //If only transactionSHUTTLE is licensed, user can use runSHUTTLE
            public const short TransactionSHUTTLE = 1001;

            public const short QuerySHUTTLE = 1003;
            public const short Direct = 1006;
            public const short Workflow = 2001;
        }

        #endregion
        /// <summary>
        /// Logger named after License; a static field initializer runs in the type initializer, so
        /// DeclaringType is License.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
