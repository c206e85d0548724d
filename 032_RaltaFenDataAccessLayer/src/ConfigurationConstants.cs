using System.Data.SqlClient;

namespace RaltaFen.DataAccessLayer
{
    /// <summary>
    /// This file contains all the constants and configuration settings required by the Workflow
    /// </summary>
    public class ConfigurationConstants
    {
        /// <summary>
        /// Key for reading Database impersonation username details
        /// </summary>
        public const string DATABASEIMPERSONATIONUSERNAME = "DatabaseImpersonationUsername";

        /// <summary>
        /// Key for reading Database impersonation password details
        /// </summary>
        public const string DATABASEIMPERSONATIONPASSWORD = "DatabaseImpersonationPassword";

        /// <summary>
        /// Key for reading Database impersonation Domain details
        /// </summary>
        public const string DATABASEIMPERSONATIONDOMAIN = "DatabaseImpersonationDomain";

        /// <summary>
        /// Key for reading Database connection string details
        /// </summary>
        public const string CONNECTIONSTRING = "RaltaFenConnectionString";

        /// <summary>
        /// Key for reading the default web application id
        /// </summary>
        public const string RALTAFENDEFAULTWEBAPPLICATIONID = "RaltaFenID";

        /// <summary>
        /// Magic Prefix
        /// </summary>
        public const string MAGICPREFIX = "!~@/";

        /// <summary>
        /// Encryption and Decryption key
        /// </summary>
        public const string ENCRYPTIONKEY = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Key for reading Sharepoint Adaptor Impersonation Password
        /// </summary>
        public const string SHAREPOINTIMPERSONATIONPASSWORD = "SharePointImpersonationPassword";

        /// <summary>
        /// Key for reading Sharepoint Adaptor Impersonation Username
        /// </summary>
        public const string SHAREPOINTIMPERSONATIONUSERNAME = "SharePointImpersonationUsername";

        /// <summary>
        /// Key for reading Sharepoint Adaptor Impersonation Domain
        /// </summary>
        public const string SHAREPOINTIMPERSONATIONDOMAIN = "SharePointImpersonationDomain";
    }
}
