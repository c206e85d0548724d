namespace ZenteVex.WFDatabaseConfigurator
{
    /// <summary>
    /// All constants are defined in this class - mainly encryption key, magic prefix and configuration keys
    /// </summary>
    public class ConfigurationConstants
    {
        /// <summary>
        /// Keys under which values are stored in the SharePoint farm properties. The impersonation
        /// keys below get "_" and the web application GUID appended, so each web application has
        /// its own set.
        /// </summary>
        public const string RALTAFENDEFAULTWEBAPPLICATIONID = "RaltaFenID";
        public const string DATABASEIMPERSONATIONUSERNAME = "DatabaseImpersonationUsername";
        public const string DATABASEIMPERSONATIONPASSWORD = "DatabaseImpersonationPassword";
        public const string DATABASEIMPERSONATIONDOMAIN = "DatabaseImpersonationDomain";
        public const string CONNECTIONSTRING = "RaltaFenConnectionString";

        /// <summary>
        /// The key is the one SharepointFarmInteractions encrypts with (as RaltaFen's DBConnection
        /// reads them); the prefix is only declared here.
        /// </summary>
        public const string MAGICPREFIX = "!~@/";
        public const string ENCRYPTIONKEY = "ENCRYPTION_KEY_PLACEHOLDER";

        public const string RALTAFENVERSION = "TalberenWFVersion";
        public const string SHAREPOINTIMPERSONATIONPASSWORD = "SharePointImpersonationPassword";
        public const string SHAREPOINTIMPERSONATIONUSERNAME = "SharePointImpersonationUsername";
        public const string SHAREPOINTIMPERSONATIONDOMAIN = "SharePointImpersonationDomain";
    }
}
