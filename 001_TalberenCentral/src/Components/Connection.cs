/*
 * Holds one shared login session, reached through LicenseService, and the state that depends on
 * it. Open parses a marked-up connection string into a working ConnectionStructure.
 * LoginUsingConnection then runs SetCredentials, LoginUsingCredentials and PopulateConnectionData
 * in that order, building credentials, asking the service whether the user and site exist,
 * checking out a license and, on success, copying the attempt into the Connection.Instance
 * properties and setting up roles, user defaults and the proxy. Close and DisposeOffConnection
 * clear that shared state, and IsConnectionAlive re-queries the service with the stored values.
 * Nearly every method logs a failure and rethrows it as Utilities.BubbleUiException with the
 * original message.
 */
#region NameSpaces

using System;
using System.Collections;
using System.Data;
using System.Net;
using Talberen.Central.Client;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

#endregion

namespace Talberen.Central.Components
{
    /// <summary>
    /// A connection to the SharePoint  license.
    /// </summary>
    public class Connection
    {
        #region Objects

        /// <summary>
        /// One logger for the class, named after the declaring type, which is obtained by
        /// reflection when the type initializes.
        /// </summary>
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        // Thread-safe singleton pattern.
        #region Singleton  
        private static readonly object padlock = new object();
        /// <summary>
        /// Created lazily by the Instance getter under padlock. The only constructor is private and
        /// only that getter calls it, so inside this class Instance and this are the same object,
        /// which is why methods mix Instance.X and this.X.
        /// </summary>
        private static Connection mObjConnectionInstance = null;

        #endregion
        /// <summary>
        /// ConnectionStructure.
        /// </summary>
        internal struct ConnectionStructure
        {
            /// <summary>
            /// Working copy of one login attempt. It is a struct held in a field, so each Open
            /// replaces it wholesale with new ConnectionStructure(). Every field then starts at its
            /// default (null strings, Guid.Empty, false, the enums' zero values) until
            /// ReadConnectionString, SetCredentials or ShuttleUserExists fills it.
            /// </summary>
            public string SiteURL;
            public Guid SiteID;
            public EnumSPVersion SPVersion;
            public string Username;
            public string Password;
            public string DomainName;
            public EnuCredentialsType WindowsCredentialsType;
            public ICredentials Credentials;
            public short ProductId;
            /// <summary>
            /// Written through a ref argument inside License.Instance.CheckOut, or directly by
            /// LoginUsingCredentials and SiteExists; both Open overloads return it.
            /// </summary>
            public bool IsUserAuthenticated;
            /// <summary>
            /// True makes LoginUsingCredentials run the user and license checks. False only checks
            /// that the site exists, and PopulateConnectionData then skips user defaults and the
            /// reply-based roles.
            /// </summary>
            public bool CheckOutLicense;
            /// <summary>
            /// Read by CheckOutLicense: when true and a session exists, it can refuse a change of
            /// license kind, and it closes the previous session after a successful checkout.
            /// </summary>
            public bool ChangeLogon;
            /// <summary>
            /// Reply last returned by the private ShuttleUserExists(); PopulateConnectionData reads
            /// its UserDefaults, UserDefaultsInfo, UserRoles and ProficiencyLevelSettings tables.
            /// </summary>
            internal DataSet LoginResultDataSet;
        }

        /// <summary>
        /// connection structure.
        /// </summary>
        internal ConnectionStructure MobjConnectionStructure;
        /// <summary>
        /// Replaced by InitializeProxyObject after each successful login, with the type chosen from
        /// the stored SharePoint version.
        /// </summary>
        internal ISPProxy MobjISPProxy;
        /// <summary>
        /// Created in LoginUsingCredentials with the attempt's URL and credentials. SiteExists uses
        /// it, so it must be set before either ShuttleUserExists overload can fall back to
        /// SiteExists.
        /// </summary>
        private LicenseService mobjLicenseService;

        #endregion

        #region private variable

        private ICredentials _credentials;
        /// <summary>
        /// Last login error text, set in ShuttleUserExists(string) just before that method throws
        /// it.
        /// </summary>
        private string mstrConnectionError = string.Empty;
        private string _siteUrl = string.Empty;
        /// <summary>
        /// Copied from the structure by PopulateConnectionData; stays Guid.Empty unless the login
        /// reply carried a SiteID column.
        /// </summary>
        private Guid _siteID = Guid.Empty;
        /// <summary>
        /// Starting value before any login. PopulateConnectionData overwrites it with the
        /// structure's SPVersion, which InitializeProxyObject then compares against SharePoint2010.
        /// </summary>
        private EnumSPVersion _spVersion = EnumSPVersion.SharePoint2007;
        private ArrayList _alstBackgroundWorkerProcess = new ArrayList();
        private string _userName = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Backs the DomainName property, and SetQualifiedUserNameAnddomainName also writes the
        /// site host here, port included, during a network login.
        /// </summary>
        private string _domainName = string.Empty;
        private EnuCredentialsType _windowsCredentialsType;
        /// <summary>
        /// Replaced with a new SapCredentialsRepository by PopulateConnectionData on each
        /// checked-out login outside the Direct edition.
        /// </summary>
        private SapCredentialsRepository sapCredentialsRepositoryInstance = null;
        /// <summary>
        /// Built by PopulateConnectionData from the login reply's user default tables, or from two
        /// nulls when those tables are absent.
        /// </summary>
        private UserDefaults userDefaultsInstance = null;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the Credentials.
        /// </summary>
        /// <value>The Credentials.</value>
        public ICredentials Credentials
        {
            get { return _credentials; }
            set { _credentials = value; }
        }

        /// <summary>
        /// Gets or sets the SiteUrl.
        /// </summary>
        /// <value>The site URL.</value>
        public string SiteUrl
        {
            get { return _siteUrl; }
            set
            {
                if (!value.EndsWith("/"))
                    value = value + "/";
                _siteUrl = value;
            }
        }

        /// <summary>
        /// Gets or sets the spVersion.
        /// </summary>
        /// <value>The SpVersion.</value>
        public EnumSPVersion SpVersion
        {
            get { return _spVersion; }
            set { _spVersion = value; }
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Gets or sets the domain name.
        /// </summary>
        /// <value>The domain name.</value>
        public string DomainName
        {
            get { return _domainName; }
            set { _domainName = value; }
        }

        public EnuCredentialsType WindowsCredentialsType
        {
            get { return _windowsCredentialsType; }
            set { _windowsCredentialsType = value; }
        }

        public SapCredentialsRepository SapCredentialsRepositoryInstance
        {
            get { return sapCredentialsRepositoryInstance; }
            set { sapCredentialsRepositoryInstance = value; }
        }

        public UserDefaults UserDefaultsInstance
        {
            get { return userDefaultsInstance; }
            set { userDefaultsInstance = value; }
        }

        #endregion

        #region Public Delegate

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value></value>
        public static Connection Instance
        {
            get
            {
                // The lock covers both the null test and the creation, so concurrent first calls
                // create a single instance; every later call still takes the lock.
                lock (padlock)
                {
                    if (mObjConnectionInstance == null)
                    {
                        mObjConnectionInstance = new Connection();
                    }
                    return mObjConnectionInstance;
                }
            }
        }

        
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Connection"/> class.
        /// </summary>
        private Connection()
        {
        }

        #region Public Methods

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <returns></returns>
        public bool Open(bool pblnChange, string pstrConnectionString)
        {
            try
            {
              #region Logger

                objLog.Debug("CENTRAL: Connection Open function started, Parameters pblnChange: " + pblnChange);

                #endregion

                #region structure

                // A fresh structure discards any values left by an earlier attempt before the
                // string is parsed.
                this.MobjConnectionStructure = new ConnectionStructure();

                // This overload always requests a license checkout and records whether the caller
                // is switching users.
                this.MobjConnectionStructure.CheckOutLicense = true;
                this.MobjConnectionStructure.ChangeLogon = pblnChange;

                #endregion structure

                this.ReadConnectionString(pstrConnectionString);

                // Only the Network credential type leads to a login here. For any other type,
                // including an empty string where ReadConnectionString sets nothing, no service is
                // contacted and the structure's IsUserAuthenticated stays false.
                if (this.MobjConnectionStructure.WindowsCredentialsType == EnuCredentialsType.Network)
                {
                  #region Logger

                    objLog.Debug("CENTRAL: Credential Type Network");

                    #endregion

                    // The nested overload builds its own fresh structure from the same string,
                    // with CheckOutLicense true, and runs the whole login. Its return value is not
                    // used; the outcome is read from MobjConnectionStructure afterwards.
                    Open(pstrConnectionString, true);
                }

                if (!this.MobjConnectionStructure.IsUserAuthenticated)
                {
                    objLog.Debug("CENTRAL: User is not authenticated ");
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // Failures already wrapped by lower methods are wrapped again with the same
                // message, so the UI receives the innermost text while each level logs it.
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
            #region Logger

            objLog.Debug("CENTRAL: Connection Open function : Success");
            
            #endregion

            return this.MobjConnectionStructure.IsUserAuthenticated;
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <returns></returns>
        public bool Open(string pstrConnectionString, bool pblnCheckOutLicense)
        {
            try
            {

                #region Logger

                    objLog.Debug("CENTRAL: Connection Open function started, Parameters pblnCheckOutLicense: " + pblnCheckOutLicense);
                
                #endregion

                #region structure

                // A fresh structure per call; the caller decides whether a license is checked out,
                // and when false LoginUsingCredentials only confirms that the site exists.
                this.MobjConnectionStructure = new ConnectionStructure();
                this.MobjConnectionStructure.CheckOutLicense = pblnCheckOutLicense;
                
                #endregion structure

                    this.ReadConnectionString(pstrConnectionString);

                    // Builds credentials, runs the service checks and, only when authenticated,
                    // copies the attempt into the shared properties.
                    LoginUsingConnection(false);
                    #region Logger

                    objLog.Debug("CENTRAL: Connection Open function  : Success");

                    #endregion

                    return this.MobjConnectionStructure.IsUserAuthenticated;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Closes connection to SharePoint.
        /// </summary>
        public void Close()
        {
            try
            {
                #region logger

                objLog.Debug("CENTRAL: Connection Close started");

                #endregion

                // Nothing is checked in when no site URL is stored. Because the SiteUrl setter
                // turns string.Empty into "/", _siteUrl holds "/" rather than an empty string
                // after this method clears it.
                if (!string.IsNullOrEmpty(_siteUrl))
                {
                    Talberen.Central.Components.SitePrefrence.SiteSetting = null;

                    // Check-in uses the current URL, user name and credentials, so it has to run
                    // before those fields are cleared below.
                    License.Instance.CheckIn(_siteUrl, _userName, _credentials);
                    Instance.UserName = string.Empty;
                    Instance.Password = string.Empty;
                    Instance.DomainName = string.Empty;
                    Instance.SiteUrl = string.Empty;
                    Instance.Credentials = null;
                    Instance.WindowsCredentialsType = Talberen.Central.WebProxy.EnuCredentialsType.Default;
                    // Cached roles and server-controlled features belong to the session being
                    // closed and are dropped with it.
                    Talberen.Central.Components.Roles.RolesList = null;
                    Talberen.Central.Components.ServerControlledFeatures.ServerControlledFeature = null;
                }
                #region logger

                objLog.Debug("CENTRAL: Connection Close : Success");

                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sign in as a different user when a user is already logged in.
        /// </summary>
        /// <returns></returns>
        public void SignInAsDifferentUser()
        {
           try
            {
                // An empty connection string leaves the fresh structure's fields at their
                // defaults. Whether a login follows therefore depends on the default
                // WindowsCredentialsType value. ChangeLogon is passed as true.
                this.Open(true, string.Empty);
              
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// connection check.
        /// </summary>
        /// <returns></returns>
        public ArrayList IsConnectionAlive()
        {
            try
            {
                #region Logger

                    objLog.Debug("CENTRAL: Check Connection alive Started");
                    
                #endregion
                // Cached roles, site settings and server features are cleared first so that later
                // reads reload them after this check.
                Roles.RolesList = null;
                Talberen.Central.Components.SitePrefrence.SiteSetting = null;
                Talberen.Central.Components.ServerControlledFeatures.ServerControlledFeature = null;
                ArrayList objList = new ArrayList(2);

                short productId = License.Instance.ProductId;
                // An eShuttle-only license is checked under product id 5001 instead of the
                // licensed id, the same id CheckOutLicense uses for such licenses outside the
                // Direct edition.
                if (License.Instance.EShuttleLicenceOnly)
                {
                #region Logger

                    objLog.Debug("CENTRAL: Only eSHUTTLE license ");
                #endregion
                    productId = 5001;
                }

                // Uses the values stored on the singleton by PopulateConnectionData, not the
                // working structure.
                LicenseService proxy = new LicenseService(_siteUrl, _credentials);
                // Servers at V10_4 or later get CheckConnectionAfterV104 and older ones
                // CheckConnection; both take the same user name and product id, and the list they
                // return replaces the one created above.
                if (License.Instance.ServerVersion >= EnumServerVersion.V10_4)
                {
                    objList = proxy.CheckConnectionAfterV104(_userName, productId);
                }
                else
                {
                    objList = proxy.CheckConnection(_userName, productId);
                }

                #region Logger

                    objLog.Debug("CENTRAL: Check Connection alive : Success");

                #endregion
                return objList;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message, ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Get Connection for  for Eshuttle.
        /// </summary>
        /// <returns></returns>
        public string GetEshuttleCredentialString()
        {
           #region Logger

                objLog.Debug("CENTRAL: Get Eshuttle Credential String Started");

           #endregion

            string connectioNString = "#_ECDT_#" + Instance.WindowsCredentialsType.ToString() + "#_EUSER_#" + Instance.UserName + "#_EPWD_#" + Instance.Password + "#_EURL_#" + Instance.SiteUrl;

            #region Logger

           
                objLog.Debug("CENTRAL: Get Eshuttle Credential String : Success");
                
            #endregion

            return connectioNString;
        }

        /// <summary>
        /// Get Eshuttle Connection.
        /// </summary>
        /// <param name="pstrUserName">The user name.</param>
        /// <param name="pstrPassword">The password.</param>
        /// <returns>An eshuttle connection string.</returns>
        public string GetEshuttleCredentialString(string pstrUserName, string pstrPassword)
        {
            #region try
            try
            {
                #region Logger

                objLog.Debug("CENTRAL: Get Eshuttle Credential String Started, Parameters pstrUserName: " + pstrUserName);
                
                #endregion

                // Only when both arguments are empty is the Default type written; if either has
                // text the Network type is written with both values as given. A null argument
                // throws at Length and is rethrown wrapped.
                String connectioNString = string.Empty;

                //if credentails are not passed than default credentials are used
                if (pstrUserName.Length == 0 && pstrPassword.Length == 0)
                {
                    #region Logger

                    objLog.Debug("CENTRAL: Username Password Empty Default Credential used");
                
                    #endregion
                    // When parsed, a Default string yields only its URL, so the empty user and
                    // password here just fill the format. The URL comes from the current session
                    // either way.
                    connectioNString = "#_ECDT_#" + EnuCredentialsType.Default.ToString() + "#_EUSER_#" + pstrUserName + "#_EPWD_#" + pstrPassword + "#_EURL_#" + Instance.SiteUrl;
                }
                else
                {
                    #region Logger

                   
                        objLog.Debug("CENTRAL: Network Credential used");
                
                    #endregion

                    connectioNString = "#_ECDT_#" + EnuCredentialsType.Network.ToString() + "#_EUSER_#" + pstrUserName + "#_EPWD_#" + pstrPassword + "#_EURL_#" + Instance.SiteUrl;
                }
                #region Logger

                objLog.Debug("CENTRAL: Get Eshuttle Credential String : Success");
                #endregion
                return connectioNString;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                
                throw new Utilities.BubbleUiException(ex.Message, ex);

            }
            #endregion
        }

        /// <summary>
        /// Disposes off connection: used by secure connect mode
        /// </summary>
        public void DisposeOffConnection()
        {
            // Clears the same session fields as Close and resets the working structure, but does
            // not call License.Instance.CheckIn or clear Roles and ServerControlledFeatures.
            if (Talberen.Central.Components.Connection.Instance != null)
            {
                Talberen.Central.Components.Connection.Instance.UserName = string.Empty;
                Talberen.Central.Components.Connection.Instance.Password = string.Empty;
                Talberen.Central.Components.Connection.Instance.DomainName = string.Empty;
                // As in Close, the setter stores "/" for string.Empty.
                Talberen.Central.Components.Connection.Instance.SiteUrl = string.Empty;
                Talberen.Central.Components.Connection.Instance.Credentials = null;
                Talberen.Central.Components.Connection.Instance.WindowsCredentialsType = Talberen.Central.WebProxy.EnuCredentialsType.Default;
                Talberen.Central.Components.SitePrefrence.SiteSetting = null;
                this.MobjConnectionStructure = new ConnectionStructure();
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Login using credentials.
        /// </summary>
        internal void LoginUsingConnection(bool pblnChangeLogin)
        {
            try
            {
                #region logger

                    // Credentials must exist before LoginUsingCredentials, which builds its
                    // LicenseService from them.
                    SetCredentials();
                    
                #endregion

                LoginUsingCredentials();

                // PopulateConnectionData runs only for an authenticated attempt; otherwise the
                // shared session properties are not reassigned from the structure.
                if (MobjConnectionStructure.IsUserAuthenticated)
                {
                    #region Logger

                    objLog.Debug("CENTRAL: User authenticated");
                    
                    #endregion

                    PopulateConnectionData();
                }
                #region Logger

                objLog.Debug("CENTRAL: Login Using Connection : Success");

                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the credentials.
        /// </summary>
        private void SetCredentials()
        {
            try
            {
                #region logger

                    objLog.Debug("CENTRAL: Set Credentials Started");
                
                #endregion

                // The license's product id is the starting point; ShuttleUserExists(string) may
                // replace it according to the calling application.
                MobjConnectionStructure.ProductId = License.Instance.ProductId;
                if (MobjConnectionStructure.WindowsCredentialsType == EnuCredentialsType.Default)
                {
                    #region logger

                    objLog.Debug("CENTRAL: Default Credential used"); 
                    
                    #endregion

                    this.MobjConnectionStructure.Credentials = CredentialCache.DefaultCredentials;
                    MobjConnectionStructure.Username = Environment.UserName;
                    MobjConnectionStructure.DomainName = Environment.UserDomainName;
                    MobjConnectionStructure.Password = string.Empty;
                    MobjConnectionStructure.WindowsCredentialsType = Talberen.Central.WebProxy.EnuCredentialsType.Default;
                    SetQualifiedUserNameAnddomainName();
                }
                else
                {
                    #region logger

                    objLog.Debug("CENTRAL: Network Credential used");

                    #endregion

                    if (!MobjConnectionStructure.Username.Contains("\\"))
                    {
                        SetQualifiedUserNameAnddomainName();
                    }

                    string strUserName = string.Empty;
                    string strdomainName = string.Empty;
                    int index = this.MobjConnectionStructure.Username.IndexOf("\\");
                    if (index > -1)
                    {
                        // The name is cut at backslashes by way of commas: dom\bob gives domain
                        // dom and user bob. A comma inside the name also splits it, so dom\a,b
                        // gives user a, and only the first two pieces are used.
                        string str = this.MobjConnectionStructure.Username.Replace("\\", ",");
                        string[] strArray = str.Split(new char[] { ',' });
                        strdomainName = strArray[0].ToString();
                        strUserName = strArray[1].ToString();
                        strArray = null;
                    }
                    // The structure keeps the qualified name in Username while the
                    // NetworkCredential gets the split parts; DomainName is overwritten with the
                    // part before the backslash.
                    this.MobjConnectionStructure.Credentials = new NetworkCredential(strUserName, MobjConnectionStructure.Password, strdomainName);
                    this.MobjConnectionStructure.DomainName = strdomainName;

                }
                #region logger

                    objLog.Debug("CENTRAL: Set Credentials: Success");
               

                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the connection string.
        /// </summary>
        /// <param name="pstrConnectionString">The connection string.</param>
        private void ReadConnectionString(string pstrConnectionString)
        {
            #region Logger
                objLog.Debug("CENTRAL: Read Connection String Started");
           #endregion
            
            // An empty string leaves the structure unchanged, so the caller's fresh structure
            // keeps its defaults.
            if (pstrConnectionString.Length > 0)
            {
                #region logger

                objLog.Debug("CENTRAL: Connection String not empty");
                
                #endregion

                // Each marker is found with IndexOf, and the parsing assumes all four are present
                // in the order type, user, password, URL. A missing marker gives -1, and the
                // Substring arithmetic below then throws or takes other text. A value that itself
                // contains a marker is cut at it.
                int indexStart = pstrConnectionString.IndexOf("#_ECDT_#");
                int indexUser = pstrConnectionString.IndexOf("#_EUSER_#");
                int indexPwd = pstrConnectionString.IndexOf("#_EPWD_#");
                int indexURL = pstrConnectionString.IndexOf("#_EURL_#");

                MobjConnectionStructure.SiteURL = pstrConnectionString.Substring(indexURL + 8);
                string strCredentialType = pstrConnectionString.Substring(indexStart + 8, (indexUser - indexStart) - 8);

                // The URL is taken for every type, but user and password only for Network. Any
                // other type text, compared without regard to case, leaves WindowsCredentialsType
                // at its default.
                if (strCredentialType.Equals(EnuCredentialsType.Network.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    #region logger

                    objLog.Debug("CENTRAL: Network Credential used");

                    #endregion

                    //default credentials ignore the username password 
                    MobjConnectionStructure.WindowsCredentialsType = Talberen.Central.WebProxy.EnuCredentialsType.Network;
                    MobjConnectionStructure.Username = pstrConnectionString.Substring(indexUser + 9, (indexPwd - indexUser) - 9);
                    MobjConnectionStructure.Password = pstrConnectionString.Substring(indexPwd + 8, (indexURL - indexPwd) - 8);
                }
            }
#region logger

            objLog.Debug("CENTRAL: Read Connection String : Success");
                
#endregion
}

  /// <summary>
  /// This function sets the qualified user name and domain name.
  /// </summary>
        private void SetQualifiedUserNameAnddomainName()
        {
            #region Logger

            objLog.Debug("CENTRAL: Set Qualified User Name And domainName Started");
                
            #endregion

            // Starts with the Windows domain of the process; for Network logins it is replaced by
            // the site host.
            MobjConnectionStructure.DomainName = Environment.UserDomainName;
            if (MobjConnectionStructure.WindowsCredentialsType == Talberen.Central.WebProxy.EnuCredentialsType.Network)

            {
                #region Logger

                    objLog.Debug("CENTRAL: Network Credential used");
                
                #endregion

                string strURLModified = MobjConnectionStructure.SiteURL;
                strURLModified = strURLModified.Substring(strURLModified.IndexOf("//") + 2);
                // The host, port included, also goes to the instance's _domainName field, which
                // backs the shared DomainName property even before the login succeeds.
                _domainName = strURLModified.Substring(0, strURLModified.IndexOf("/", StringComparison.InvariantCultureIgnoreCase));
                MobjConnectionStructure.DomainName = _domainName;
                // The port is removed from the structure's copy only: server:8180 becomes server
                // there, while _domainName keeps server:8180.
                int indexOf = _domainName.IndexOf(":");
                if (indexOf > -1)
                {
                    #region Logger

                        objLog.Debug("CENTRAL: server name is servershuttle:8180 types");
                    
                    #endregion

                    MobjConnectionStructure.DomainName = MobjConnectionStructure.DomainName.Substring(0, indexOf);
                }
            }

            // A name that already contains a backslash is kept as given. Otherwise bob becomes
            // server\bob for Network logins, or the Windows domain followed by the user for
            // default credentials.
            if (!MobjConnectionStructure.Username.Contains("\\"))
            {
                #region Logger
                    objLog.Debug("CENTRAL: fully qualified name is not specified.");
                
                #endregion

                MobjConnectionStructure.Username = MobjConnectionStructure.DomainName + "\\" + MobjConnectionStructure.Username;
            }
            #region Logger

                objLog.Debug("CENTRAL: Set Qualified User Name And domainName :Success");

            #endregion
        }

        /// <summary>
        /// Login using credentials.
        /// </summary>
        private void LoginUsingCredentials()
        {
            try
            {
                #region Logger

                    objLog.Debug("CENTRAL: Login Using Credentials Started");

                #endregion
                string strSiteUrl = MobjConnectionStructure.SiteURL;
                // Kept in mobjLicenseService so that SiteExists, reached from either branch, talks
                // to the same URL with the same credentials.
                mobjLicenseService = new LicenseService(strSiteUrl, MobjConnectionStructure.Credentials);

                // With a checkout requested, ShuttleUserExists(string) either authenticates and
                // checks out the license or throws; without one, a reachable site counts as
                // authentication.
                if (MobjConnectionStructure.CheckOutLicense)
                {
                    #region Logger
                    objLog.Debug("CENTRAL: License Checked Out");
                    #endregion

                    ShuttleUserExists(strSiteUrl);

                    if (MobjConnectionStructure.IsUserAuthenticated)
                    {
                        #region Logger

                            objLog.Debug("CENTRAL: User Authenticated");
                        
                        #endregion

                        #region Shuttle User
                        // Unless the licensed product id is 2001, Save is called on a new
                        // ShuttleUser_xml after a successful login.
                        if (License.Instance.ProductId != 2001)
                        {
                            ShuttleUser_xml _objShuttleUser_xml = new ShuttleUser_xml();


                            _objShuttleUser_xml.Save();
                            _objShuttleUser_xml = null;
                        }

                        #endregion
                    }
                }
                else
                {
                    // SiteExists throws when the service reports the site as missing, and returns
                    // false only when the service returned no list, leaving IsUserAuthenticated
                    // false.
                    if (SiteExists())
                    {
                        MobjConnectionStructure.IsUserAuthenticated = true;
                    }
                }
                #region Logger

                    objLog.Debug("CENTRAL: Login Using Credentials Success");
                
                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// check Shuttle User Exists.
        /// </summary>
        /// <returns></returns>
        void ShuttleUserExists(string strSiteUrl)
        {
            try
            {
                #region Logger
                    objLog.Debug("CENTRAL: Shuttle User Exists Started");
                
                #endregion

                // blnAuthenticated and blnIsESLOnly come from the authenticated and
                // eShuttleLicenseOnly columns of the first row of the first table in the service
                // reply.
                bool blnAuthenticated = false;
                DataSet dsetShutleUserExists = null;
                bool blnIsESLOnly = false;

                // The calling edition picks the product id used in the service query. Editions
                // whose case only logs, and any edition not listed such as Direct, leave
                // blnAuthenticated false. Their only query then happens in the fallback block
                // below, with the product id set by SetCredentials.
                switch (License.Instance.Edition)
                {
                    #region TxShuttle/RunShuttle
                    case License.EnuCallingApp.transactionSHUTTLE:
                    case License.EnuCallingApp.runSHUTTLE:
                        {
                            #region Logger

                                objLog.Debug("CENTRAL: Calling app TxShuttle or Run Shuttle");
                            
                            #endregion
                            break;
                        }
                    #endregion

                    #region TransactionRunner
                    case License.EnuCallingApp.TxRunnerAddIn2000:
                    case License.EnuCallingApp.TxRunnerAddIn2002:
                    case License.EnuCallingApp.TxRunnerAddIn2003:
                    case License.EnuCallingApp.TxRunnerAddIn2007:
                    case License.EnuCallingApp.TxRunnerAddIn2010:
                        {
                            #region Logger

                            objLog.Debug("CENTRAL: Calling app Excel");
                            
                            #endregion
                            // Add-in callers first try product id 1002. If the user is not
                            // authenticated for it, or the license is eShuttle-only, the id
                            // becomes 1001 and the fallback block queries again with that id.
                            MobjConnectionStructure.ProductId = 1002;
                            dsetShutleUserExists = ShuttleUserExists();

                            if (dsetShutleUserExists != null)
                            {
                                #region Logger

                                objLog.Debug("CENTRAL: Shuttle userr exist");
                                
                                #endregion
                                // Convert.ToBoolean on a string accepts True or False in any case;
                                // other text such as 1 throws FormatException, which is caught and
                                // wrapped below.
                                blnAuthenticated = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["authenticated"].ToString());

                                if (dsetShutleUserExists.Tables[0].Columns.Contains("eShuttleLicenseOnly"))
                                {
                                    #region Logger

                                    objLog.Debug("CENTRAL: eShuttle license only");
                                    
                                    #endregion
                                    blnIsESLOnly = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["eShuttleLicenseOnly"].ToString());
                                }
                            }
                            if (!blnAuthenticated || blnIsESLOnly)
                            {
                                #region Logger
                                    objLog.Debug("CENTRAL: TxShuttle license");
                                
                                #endregion
                                MobjConnectionStructure.ProductId = 1001;
                            }
                            break;
                        }
                    #endregion

                    #region query Shuttle
                    case License.EnuCallingApp.querySHUTTLE:
                    case License.EnuCallingApp.xSHUTTLE:
                        {
                            #region Logger

                                objLog.Debug("CENTRAL: calling app queryShuttle or xShuttle");
                            
                            #endregion
                            break;
                        }
                    #endregion

                    #region query Manager
                    case License.EnuCallingApp.QsRunnerAddIn2000:
                    case License.EnuCallingApp.QsRunnerAddIn2002:
                    case License.EnuCallingApp.QsRunnerAddIn2003:
                    case License.EnuCallingApp.QsRunnerAddIn2007:
                    case License.EnuCallingApp.QsRunnerAddIn2010:
                        {
                            #region Logger

                                objLog.Debug("CENTRAL: calling app query Addin");
                            
                            #endregion
                            // Same two-step scheme as the Excel add-ins: product id 1004 first,
                            // then 1003 if not authenticated or eShuttle-only.
                            MobjConnectionStructure.ProductId = 1004;
                            dsetShutleUserExists = ShuttleUserExists();

                            if (dsetShutleUserExists != null)
                            {
                                #region Logger

                                objLog.Debug("CENTRAL: Shuttle user exists");
                                
                                #endregion
                                blnAuthenticated = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["authenticated"].ToString());

                                if (dsetShutleUserExists.Tables[0].Columns.Contains("eShuttleLicenseOnly"))
                                {
                                    #region Logger

                                    objLog.Debug("CENTRAL: eShuttle license only");
                                    #endregion
                                    blnIsESLOnly = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["eShuttleLicenseOnly"].ToString());
                                }
                            }
                            if (!blnAuthenticated || blnIsESLOnly)
                            {
                                #region Logger

                                objLog.Debug("CENTRAL: queryShuttle license");
                                
                                #endregion
                                MobjConnectionStructure.ProductId = 1003;
                            }
                            break;
                        }
                    #endregion

                    #region Workflow
                    case License.EnuCallingApp.Workflow:
                        {
                            // Workflow queries with product id 2001 only; if not authenticated,
                            // the fallback query repeats with the same id.
                            MobjConnectionStructure.ProductId = 2001;
                            dsetShutleUserExists = ShuttleUserExists();
                            if (dsetShutleUserExists != null)
                            {
                                #region Logger

                                objLog.Debug("CENTRAL: Shuttle user exists");
                                #endregion
                                

                                blnAuthenticated = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["authenticated"].ToString());
                            }

                            break;
                        }
                    #endregion
                }

                #region For Unauthenticated Sites
                // Fallback query with whatever ProductId the switch left. blnIsESLOnly is not
                // reread here, so for an eShuttle-only add-in login this second query always runs,
                // and its authenticated value decides the outcome.
                if (!blnAuthenticated || blnIsESLOnly)
                {
                    dsetShutleUserExists = ShuttleUserExists();
                    if (dsetShutleUserExists != null)
                    {
                        #region Logger

                        objLog.Debug("CENTRAL: Shuttle user exists");
                        #endregion
                        blnAuthenticated = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["authenticated"].ToString());
                    }
                }
                #endregion

                // Get Server Version.
                ServerVersion _objServerVersion = new ServerVersion();
                // The server version is worked out from the reply, the URL and the credentials,
                // and then passed on to the license checkout.
                string strServerVersion = _objServerVersion.GetServerVersion(dsetShutleUserExists, strSiteUrl, MobjConnectionStructure.Credentials);

                if (blnAuthenticated)
                {
                    #region Logger

                    objLog.Debug("CENTRAL: Shuttle user exists");
                    
                    #endregion


                    // Only an authenticated user reaches checkout; IsUserAuthenticated itself is
                    // set inside CheckOutLicense, not here.
                    CheckOutLicense(strSiteUrl, dsetShutleUserExists, strServerVersion);
                }
                else
                {
                    if (dsetShutleUserExists != null)
                    {
                        // The reply's error column supplies the message when there is a reply,
                        // otherwise a resource text is used. The thrown Exception is caught just
                        // below and rethrown as BubbleUiException with the same message.
                        mstrConnectionError = dsetShutleUserExists.Tables[0].Rows[0]["error"].ToString();
                    }
                    else
                    {
                        mstrConnectionError = eShuttleResources.IDM_ErrorUnauthorised;
                    }
                    throw new Exception(mstrConnectionError);
                }
                #region Logger

                    objLog.Debug("CENTRAL: Shuttle User Exists: Success");

                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
       }

        /// <summary>
        /// Checks out the license.
        /// </summary>
        /// <param name="pstrSiteUrl">The site URL.</param>
        /// <param name="dsetShutleUserExists">The login result.</param>
        /// <param name="pstrServerVersion">The server version.</param>
        void CheckOutLicense(string pstrSiteUrl, DataSet dsetShutleUserExists, string pstrServerVersion)
        {
            try
            {
                #region Logger

                objLog.Debug("CENTRAL: CheckOutLicense started, Parameters pstrSiteUrl: " + pstrSiteUrl + ", dsetShutleUserExists: " + dsetShutleUserExists + ", pstrServerVersion: " + pstrServerVersion);
                
                #endregion
  
                bool _blnEshuttlelicensonly = false;
                // A local copy, so the 5001 substitution below affects only the CheckOut call;
                // SetLicenseInfo still receives the structure's ProductId.
                short productId = MobjConnectionStructure.ProductId;
                // Add User to Shuttle Users
                if (License.Instance.ProductId != 2001)
                {
                    // The test reads License.Instance.ProductId, not the id chosen for this login.
                    // The Windows account, qualified login name, URL and credential type are
                    // passed to AddShuttleUser.
                    ShuttleUser_xml _objShuttleUser_xml = new ShuttleUser_xml();
                    _objShuttleUser_xml.AddShuttleUser(Environment.UserName, MobjConnectionStructure.Username, pstrSiteUrl, MobjConnectionStructure.WindowsCredentialsType);
                    _objShuttleUser_xml = null;
                }
                // A reply without the eShuttleLicenseOnly column counts as not eShuttle-only.
                if (dsetShutleUserExists.Tables[0].Columns.Contains("eShuttleLicenseOnly"))
                {
                    #region Logger
                    objLog.Debug("CENTRAL: eShuttle license only");
                    
                    #endregion

                    _blnEshuttlelicensonly = Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["eShuttleLicenseOnly"].ToString());
                }

                // For the standalone editions and Direct, a user switch while a session exists
                // (Instance.Credentials not null) is refused when the new login's eShuttle-only
                // flag differs from the license currently held. The message names the current
                // product.
                if (License.Instance.Edition == License.EnuCallingApp.transactionSHUTTLE || License.Instance.Edition == License.EnuCallingApp.runSHUTTLE || License.Instance.Edition == License.EnuCallingApp.querySHUTTLE || License.Instance.Edition == License.EnuCallingApp.xSHUTTLE || License.Instance.Edition == License.EnuCallingApp.Direct)
                {
                    #region Logger

                        objLog.Debug("CENTRAL: Don't let User to sign in as a different user from eshuttle license to a product license and vice-versa ");
                        
                    #endregion


                    // Don't let User to sign in as a different user from eshuttle license to a product license and 
                    // vice-versa
                    if (MobjConnectionStructure.ChangeLogon)
                    {
                        if (Instance.Credentials != null)
                        {

                            if (License.Instance.EShuttleLicenceOnly != _blnEshuttlelicensonly)
                            {
                                throw new Exception(string.Format(Talberen.Central.Client.eShuttleResources.IDM_EshuttleLicenseLoginFailed, License.Instance.ProductName));
                            }
                        }
                    }
                }
                // Outside the Direct edition, an eShuttle-only license is checked out under
                // product id 5001.
                if (_blnEshuttlelicensonly == true)
                {
                    if (License.Instance.Edition != License.EnuCallingApp.Direct)
                    {
                        #region Logger

                        objLog.Debug("CENTRAL: eShuttle license only");

                        #endregion

                        productId = 5001;
                    }
                }
                #region Logger

                    objLog.Debug("CENTRAL:License.Instance.CheckOut");

                #endregion

                    // IsUserAuthenticated is passed by ref as a field of the struct field, so
                    // CheckOut writes its result straight into MobjConnectionStructure.
                    License.Instance.CheckOut(MobjConnectionStructure.SiteURL, MobjConnectionStructure.Username, productId, MobjConnectionStructure.Credentials, ref MobjConnectionStructure.IsUserAuthenticated, pstrServerVersion);
                
                if (MobjConnectionStructure.IsUserAuthenticated)
                {
                    #region Logger

                    objLog.Debug("CENTRAL: User Authenticated");

                    #endregion

                    // When switching users, the old session is closed after the new checkout
                    // succeeds but before PopulateConnectionData overwrites the shared fields, so
                    // Close still checks in the previous user's license.
                    if (MobjConnectionStructure.ChangeLogon)
                    {
                        Instance.Close();
                    }
                    // License details come from the first row. evaluation goes through Int32
                    // first, so 0 or 1 is expected; maintenance is parsed as True or False;
                    // expirydate goes through GetExpiryDate.
                    License.Instance.SetLicenseInfo(Convert.ToBoolean(Convert.ToInt32(dsetShutleUserExists.Tables[0].Rows[0]["evaluation"].ToString())), GetExpiryDate(dsetShutleUserExists.Tables[0].Rows[0]["expirydate"]), Convert.ToBoolean(dsetShutleUserExists.Tables[0].Rows[0]["maintenance"].ToString()), MobjConnectionStructure.ProductId, pstrServerVersion, _blnEshuttlelicensonly);
                }
                #region Logger

                objLog.Debug("CENTRAL: CheckOutLicense : Success");

                #endregion
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: "+ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the expiry date.
        /// </summary>
        /// <param name="objExpirydate">The obj expirydate.</param>
        /// <returns></returns>
        DateTime GetExpiryDate(object objExpirydate)
        {
            DateTime dtExpiryDate;
            try
            {
                // The value is parsed first with the en-ZW culture and, if that throws, with
                // en-US. A value neither culture accepts throws from the second attempt and is
                // wrapped by CheckOutLicense.
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-ZW");
                dtExpiryDate = Convert.ToDateTime(objExpirydate, culture);
            }
            catch (Exception ex)
            {
                #region Logger

                objLog.Debug(ex.Message);
                
                #endregion

                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-us");
                dtExpiryDate = Convert.ToDateTime(objExpirydate, culture);
            }

            return dtExpiryDate;
        }

        /// <summary>
        /// Check for Site Reachable
        /// </summary>
        /// <param name="pstrSiteUrl">The site URL.</param>
        bool SiteReachable(string pstrSiteUrl)
        {
            try
            {
                #region Logger
                    objLog.Debug("CENTRAL: SiteReachable started, Parameters, pstrSiteUrl: " + pstrSiteUrl);
                
                #endregion
       
                bool blnRetValue = true;
                // The URL must be non-empty, start with http ignoring case, and contain //; each
                // failing rule throws with its own resource text.
                if (pstrSiteUrl.Length == 0)
                {
                    throw new Exception(eShuttleResources.IDM_NoSiteName);
                }
                else if (!pstrSiteUrl.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) || !pstrSiteUrl.Contains("//"))
                {
                    #region Logger

                    objLog.Debug("CENTRAL: site name with http");
                    
                    #endregion

                    throw new Exception(eShuttleResources.IDM_SiteNameWithHTTP);
                }
                try
                {
                    if (System.Globalization.CultureInfo.CurrentCulture.ToString().ToLower() != "fr-fr" || System.Globalization.CultureInfo.CurrentCulture.ToString().ToLower() != "de-de")
                    {
                        #region Logger

                         objLog.Debug("CENTRAL: french or German culture");

                        #endregion

                        HttpWebRequest request;
                        HttpWebResponse response;
                        // Redirects are followed. blnRetValue is already true, so the status test
                        // does not change the result.
                        request = (HttpWebRequest)WebRequest.Create(pstrSiteUrl);
                        request.AllowAutoRedirect = true;
                        response = (HttpWebResponse)request.GetResponse();
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            blnRetValue = true;
                        }
                    }
                    else
                    {
                        blnRetValue = true;
                    }
                }
                catch (Exception e)
                {
                    #region Logger
                    objLog.Error("CENTRAL :" + e.Message, e);

                    #endregion

                    // Only name-resolution and send failures end the check with an exception. Any
                    // other error, such as an HTTP error status or a timeout, is logged and the
                    // method still returns true.
                    if (e is WebException)
                    {
                        if (((WebException)e).Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            blnRetValue = false;
                            throw new Exception(eShuttleResources.IDM_Error + e.Message);
                        }
                        if (((WebException)e).Status == WebExceptionStatus.SendFailure)
                        {
                            blnRetValue = false;
                            throw new Exception(eShuttleResources.IDM_SiteNotReachable, e);
                        }
                    }
                }

                #region Logger

                 objLog.Debug("CENTRAL: SiteReachable: success");
                
                #endregion

                return blnRetValue;
            }

            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " +ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Check for Shuttle User Exists.
        /// </summary>
        ///<returns></returns>
        private DataSet ShuttleUserExists()
        {
            DataSet dsetShutleUserExists = null;
            try
            {
                #region Logger
                    objLog.Debug("CENTRAL: ShuttleUserExists started");
                
                #endregion

                // Queries with the qualified user name and the current ProductId, and keeps the
                // reply in LoginResultDataSet for PopulateConnectionData.
                LicenseService proxy = new LicenseService(MobjConnectionStructure.SiteURL, MobjConnectionStructure.Credentials);
                dsetShutleUserExists = proxy.ShuttleUserExists(MobjConnectionStructure.Username, MobjConnectionStructure.ProductId);
                MobjConnectionStructure.LoginResultDataSet = dsetShutleUserExists;
                // When the reply has a SiteExists table, its first row decides. A false SiteExists
                // is retried against the SiteExistsv15 column when present, and a false or absent
                // v15 value throws with the SiteExistsErrorv15 text. When the site exists by
                // either test, SiteID and SPVersion are read if their columns exist.
                if (dsetShutleUserExists.Tables.Contains("SiteExists"))
                {
                    if (!Convert.ToBoolean(dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteExists"]))
                    {
                        if (dsetShutleUserExists.Tables["SiteExists"].Columns.Contains("SiteExistsv15"))
                        {
                            if (!Convert.ToBoolean(dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteExistsv15"]))
                            {
                                string siteexistserror15 = dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteExistsErrorv15"].ToString();
                                throw new Utilities.BubbleUiException(siteexistserror15);
                            }
                            else
                            {
                                if (dsetShutleUserExists.Tables["SiteExists"].Columns.Contains("SiteID"))
                                {
                                    // The SiteID cell is unboxed directly, so it must hold a Guid;
                                    // any other type throws InvalidCastException.
                                    MobjConnectionStructure.SiteID = (System.Guid)dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteID"];
                                }
                                if (dsetShutleUserExists.Tables["SiteExists"].Columns.Contains("SPVersion"))
                                {
                                    string _strVersion = dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SPVersion"].ToString();
                                    // Versions starting with 14 map to SharePoint2010 and those
                                    // starting with 15 to SharePoint2013; any other text leaves
                                    // SPVersion as it was.
                                    if (_strVersion.StartsWith("14", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        MobjConnectionStructure.SPVersion = EnumSPVersion.SharePoint2010;
                                    }
                                    if (_strVersion.StartsWith("15", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        MobjConnectionStructure.SPVersion = EnumSPVersion.SharePoint2013;
                                    }
                                }
                            }
                        }
                        else
                        {
                            string siteexistserror = dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteExistsErrorv15"].ToString();
                            throw new Utilities.BubbleUiException(siteexistserror);
                        }
                    }
                    else
                    {
                        if (dsetShutleUserExists.Tables["SiteExists"].Columns.Contains("SiteID"))
                        {
                            MobjConnectionStructure.SiteID = (System.Guid)dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SiteID"];
                        }
                        if (dsetShutleUserExists.Tables["SiteExists"].Columns.Contains("SPVersion"))
                        {
                            string _strVersion = dsetShutleUserExists.Tables["SiteExists"].Rows[0]["SPVersion"].ToString();
                            if (_strVersion.StartsWith("14", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MobjConnectionStructure.SPVersion = EnumSPVersion.SharePoint2010;
                            }
                            if (_strVersion.StartsWith("15", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MobjConnectionStructure.SPVersion = EnumSPVersion.SharePoint2013;
                            }
                        }
                    }
                }
                else
                {
                    // Without a SiteExists table, the site is checked through mobjLicenseService
                    // instead; its boolean result is discarded, but a missing site still throws.
                    SiteExists();
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" +ex.Message,ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
            #region Logger

                objLog.Debug("CENTRAL: ShuttleUserExists Successfull.");
                    
            #endregion

            return dsetShutleUserExists;
        }

        /// <summary>
        /// Check for Site exists. returns true if yes, else false.
        /// </summary>
        ///<returns></returns>
        private bool SiteExists()
        {
            try
            {
                #region Logger
                    objLog.Debug("CENTRAL: check Site Exists started");
                
                #endregion

                bool blnRetValue = false;
                ArrayList arlAlerts = null;
                // The service returns a list whose item 0 is the existence flag and whose item 1
                // is the message used when the site is missing.
                arlAlerts = mobjLicenseService.SiteExists();
                // A null list returns false without throwing.
                if (arlAlerts != null)
                {
                    blnRetValue = Convert.ToBoolean(arlAlerts[0]);
                    if (!blnRetValue)
                    {
                        MobjConnectionStructure.IsUserAuthenticated = false;
                        throw new Exception(Convert.ToString(arlAlerts[1]));
                    }
                }
                #region Logger

                    objLog.Debug("CENTRAL: check Site Exists finish. blnRetValue" + blnRetValue.ToString());

                #endregion
 
                return blnRetValue;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Populates the connection data.
        /// </summary>
        private void PopulateConnectionData()
        {
            #region Logger

            objLog.Debug("CENTRAL: Populate Connection Data started");
            
            #endregion

            // Copies the successful attempt into the singleton's properties; the SiteUrl setter
            // adds a trailing slash on the way.
            Instance.UserName = MobjConnectionStructure.Username;
            Instance.Password = MobjConnectionStructure.Password;
            Instance.DomainName = MobjConnectionStructure.DomainName;
            Instance.SiteUrl = MobjConnectionStructure.SiteURL;
            Instance.Credentials = MobjConnectionStructure.Credentials;
            Instance.WindowsCredentialsType = MobjConnectionStructure.WindowsCredentialsType;
            Instance._siteID = MobjConnectionStructure.SiteID;
            Instance._spVersion = MobjConnectionStructure.SPVersion;
            // Must follow the _spVersion assignment, because InitializeProxyObject reads
            // SpVersion.
            InitializeProxyObject();

            // The Direct edition skips user defaults, the SapCredentialsRepository and roles
            // entirely.
            if (License.Instance.Edition != License.EnuCallingApp.Direct)
            {
                #region Userdefauls
                // With a checkout, LoginResultDataSet is always set here, because authentication
                // only comes from a reply of the private ShuttleUserExists. Missing tables become
                // null arguments for UserDefaults and the proficiency settings.
                if (MobjConnectionStructure.CheckOutLicense)
                {
                    if (MobjConnectionStructure.LoginResultDataSet.Tables.Contains("UserDefaults"))
                    {
                        if (MobjConnectionStructure.LoginResultDataSet.Tables.Contains("UserDefaultsInfo"))
                        {
                            Instance.UserDefaultsInstance = new UserDefaults(MobjConnectionStructure.LoginResultDataSet.Tables["UserDefaults"], MobjConnectionStructure.LoginResultDataSet.Tables["UserDefaultsInfo"]);
                        }
                        else
                        {
                            Instance.UserDefaultsInstance = new UserDefaults(MobjConnectionStructure.LoginResultDataSet.Tables["UserDefaults"], null);
                        }
                    }
                    else
                    {
                        Instance.UserDefaultsInstance = new UserDefaults(null, null);
                    }
                    #endregion

                    #region New List
                    Instance.SapCredentialsRepositoryInstance = new SapCredentialsRepository();
                    // Roles are reset before loading, so a reply without a UserRoles table leaves
                    // RolesList null.
                    Roles.RolesList = null;

                    DataTable dtblProficiencyLevelSettings = null;
                    if (MobjConnectionStructure.LoginResultDataSet.Tables.Contains("UserRoles"))
                    {
                        Roles.RolesList = MobjConnectionStructure.LoginResultDataSet.Tables["UserRoles"];
                    }
                    if (MobjConnectionStructure.LoginResultDataSet.Tables.Contains("ProficiencyLevelSettings"))
                    {
                        dtblProficiencyLevelSettings = MobjConnectionStructure.LoginResultDataSet.Tables["ProficiencyLevelSettings"];
                    }
                    Roles.FillUserRoles(dtblProficiencyLevelSettings);
                }
                else
                {
                    // Without a checkout there is no reply to read, so roles are cleared and the
                    // parameterless FillUserRoles is used.
                    Roles.RolesList = null;
                    Roles.FillUserRoles();
                }
                #endregion
            }

            #region Logger

                objLog.Debug("CENTRAL: Populate Connection Data :Success");
                
            #endregion
        }

        /// <summary>
        /// Initializes the proxy object.
        /// </summary>
        private void InitializeProxyObject()
        {
            // Both proxy types receive a null windows-authentication argument.
            IWindowsAuthentication windowsAuthentication = null;
            // The choice relies on the enum's declared order: SharePoint2010 and any later member
            // get SPClient, anything before it SPRpc.
            if (Instance.SpVersion >= EnumSPVersion.SharePoint2010)
            {
                MobjISPProxy = new SPClient(windowsAuthentication);
            }
            else
            {
                MobjISPProxy = new SPRpc(windowsAuthentication);
            }
        }
        #endregion
    }
}
