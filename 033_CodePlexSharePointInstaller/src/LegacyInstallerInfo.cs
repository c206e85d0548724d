/*
 * Gathers the settings left by an earlier installer of the product. ProcessRegistry reads a
 * machine registry key for the version, admin identifiers, numbered web identifier and config file
 * pairs, a license key, the main config file path and the install directory. ProcessConfigFile
 * parses an appSettings config file for the SQL connection string, database name and instance, and
 * SharePoint and database impersonation credentials, passing passwords through DecryptOld. Results
 * sit in private fields behind read/write properties, so callers run the two methods and then read
 * the properties. The ConfigFile path found in the registry can be the path handed to
 * ProcessConfigFile.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using ZenteVex.WFDatabaseConfigurator;
using ZenteVex.SVCore;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using CodePlex.SharePointInstaller.Resources;

namespace CodePlex.SharePointInstaller
{
    public class LegacyInstallerInfo
    {
        /// <summary>
        /// Maps each web identifier, converted to int, to its config file path; a repeated
        /// identifier overwrites the earlier entry.
        /// </summary>
        private Hashtable extendedIdentifiers = new Hashtable();

        /// <summary>
        /// Keeps every per-site config file path read from the registry in read order, duplicates
        /// included.
        /// </summary>
        private ArrayList extendedConfigFiles = new ArrayList();

        #region Class Fields

        /// <summary>
        /// ProcessRegistry sets these only when both AdminPort and AdminIdentifier exist; otherwise
        /// they stay 0.
        /// </summary>
        private int adminPortValue;
        private int adminIdentifierValue;
        /// <summary>
        /// String fields initialised here return "" until set, while configFile, installDirectory
        /// and adminIdentifier have no initialiser and stay null until ProcessRegistry fills them.
        /// </summary>
        private string _connectionString = string.Empty;

        private string configFile;
        private string databaseName = string.Empty;
        private string databaseInstance = string.Empty;

        private string strDatabaseImpersonationUsername = string.Empty;
        private string strDatabaseImpersonationPassword = string.Empty;
        private string strDatabaseImpersonationDomain = string.Empty;

        private string sharePointImpersonationDomain = string.Empty;
        private string sharePointImpersonationUsername = string.Empty;
        private string sharePointImpersonationPassword = string.Empty;

        private string installDirectory;

        private string adminIdentifier;

        private string strLicenseKey = string.Empty;

        /// <summary>
        /// Starts as the default Version 0.0 until ProcessRegistry replaces it with the four-part
        /// registry version.
        /// </summary>
        private Version objVersion = new Version();

        #endregion

        #region Class Properties

        /// <summary>
        /// The setter swaps the whole list, so ProcessRegistry appends to whichever list was
        /// assigned last.
        /// </summary>
        public ArrayList ExtendedConfigFiles
        {
            get { return extendedConfigFiles; }
            set { extendedConfigFiles = value; }
        }

        public Hashtable ExtendedIdentifiers
        {
            get { return extendedIdentifiers; }
            set { extendedIdentifiers = value; }
        }

        public string DatabaseImpersonationDomain
        {
            get { return strDatabaseImpersonationDomain; }
            set { strDatabaseImpersonationDomain = value; }
        }

        public string SharePointImpersonationDomain
        {
            get { return sharePointImpersonationDomain; }
            set { sharePointImpersonationDomain = value; }
        }

        public string SharePointImpersonationUsername
        {
            get { return sharePointImpersonationUsername; }
            set { sharePointImpersonationUsername = value; }
        }

        public string SharePointImpersonationPassword
        {
            get { return sharePointImpersonationPassword; }
            set { sharePointImpersonationPassword = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public string DatabaseInstance
        {
            get { return databaseInstance; }
            set { databaseInstance = value; }
        }

        public string DatabaseImpersonationUsername
        {
            get { return strDatabaseImpersonationUsername; }
            set { strDatabaseImpersonationUsername = value; }
        }

        public string DatabaseImpersonationPassword
        {
            get { return strDatabaseImpersonationPassword; }
            set { strDatabaseImpersonationPassword = value; }
        }


        public string AdminIdentifier
        {
            get { return adminIdentifier; }
            set { adminIdentifier = value; }
        }

        public string InstallDirectory
        {
            get { return installDirectory; }
            set { installDirectory = value; }
        }

        public string ConfigFile
        {
            get { return configFile; }
            set { configFile = value; }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public Version Version
        {
            get { return objVersion; }
            set { objVersion = value; }
        }

        public string LicenseKey
        {
            get { return strLicenseKey; }
            set { strLicenseKey = value; }
        }

        #endregion

        #region Process Registry to get the old installer info

        /// <functionScope>
        /// <summary> This function will load the registry and read the different values for the 
        /// already installed MOSS tools</summary>
        /// <scope>public</scope>
        /// <accessModifer>Public Function</accessModifer>
        /// <returnType>(void)</returnType>
        /// Error handling Performed: Errors are logged and rethrown.
        /// </functionScope>
        public void ProcessRegistry()
        {
            trace_logger.Entering();

            logger.Debug("Processing Registry for old installer");

            try
            {
                // The key is opened with write access, so the process needs write rights on it; a
                // null result means no earlier install is registered and nothing is read.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CommonUIStrings.OldRegistryPath, true);

                // If the reg key is valid, then the older installer of the product is installed.
                // Hence, we can proceed on.
                if (regKey != null)
                {
                    string currentVersion = regKey.GetValue("CurrentVersion").ToString();
                    string[] version = null;
                    version = currentVersion.Split('.');
                    objVersion = new Version(Convert.ToInt32(version[0]), Convert.ToInt32(version[1]), Convert.ToInt32(version[2]), Convert.ToInt32(version[3]));
                    if (currentVersion != null)
                    {
                        RegistryKey key = regKey.OpenSubKey(currentVersion);
                        if (key != null)
                        {
                            string adminPort = (string)key.GetValue("AdminPort");
                            adminIdentifier = (string)key.GetValue("AdminIdentifier");
                            // A non-numeric value in either entry makes Convert.ToInt32 throw.
                            if (adminPort != null && adminIdentifier != null)
                            {
                                adminPortValue = Convert.ToInt32(adminPort);
                                adminIdentifierValue = Convert.ToInt32(adminIdentifier);
                            }

                            // Pairs are numbered from 0 as WebIdentifier0 with ConfigFile0,
                            // WebIdentifier1 with ConfigFile1 and so on; the loop stops at the
                            // first missing WebIdentifier, so with entries 0, 1 and 3 only 0 and 1
                            // are read.
                            int counter = 0;

                            while (true)
                            {
                                // Get the (identifier, configFile) pair from the registry
                                string secondaryID = (string)key.GetValue("WebIdentifier" + counter.ToString());
                                if (secondaryID == null) break;

                                // configFile is reused as scratch here and is overwritten by the
                                // main ConfigFile value after the loop, so its final value never
                                // comes from a pair.
                                configFile = (string)key.GetValue("ConfigFile" + counter.ToString());
                                extendedConfigFiles.Add(configFile);
                                // The identifier text is converted to an int key, so a non-numeric
                                // identifier throws.
                                extendedIdentifiers[Convert.ToInt32(secondaryID)] = configFile;

                                counter++;
                            }
                            // Imp is read as a binary value and stored as its Base64 text; when it
                            // is absent, LicenseKey keeps its earlier value, an empty string by
                            // default.
                            byte[] key1 = (byte[])key.GetValue("Imp");
                            if (key1 != null)
                            {
                                strLicenseKey = Convert.ToBase64String(key1);
                            }

                            // Get the main config file and the install directory from the registry
                            configFile = (string)key.GetValue("ConfigFile");
                            installDirectory = (string)key.GetValue("InstallDirectory");

                            key.Close();
                        }
                    }
                    regKey.Close();
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }

            logger.Debug("Registry for old installer processed");

            trace_logger.Exiting();
        }

        #endregion

        #region Process the config file and get the values

        /// <functionScope>
        /// <summary> This function reads the values from the config file of the old installer and stores the parameters along with their values </summary>
        /// <scope>public</scope>
        /// <accessModifer>Public Function</accessModifer>
        /// <returnType>(void) </returnType>
        /// <param name="strConfigFilePath">Path of the config file from which the sharepoint installer info is to be gotten.</param>
        /// Validations Performed In This Function: Will throw an exception in case the config file is not found
        /// </functionScope>
        public void ProcessConfigFile(string strConfigFilePath)
        {
            trace_logger.Entering();

            logger.Debug("Processing Config File  for Old installer");

            // A null, empty or nonexistent path throws before any parsing, using the message from
            // CommonUIStrings.
            if (string.IsNullOrEmpty(strConfigFilePath) || !File.Exists(strConfigFilePath))
            {
                throw new Exception(CommonUIStrings.OldInstallerConfigFileErrorMessage);
            }


            XmlDocument doc = new XmlDocument();
            // Load throws if the file is not well-formed XML.
            doc.Load(strConfigFilePath);
            // The SqlConnection entry is required at exactly this path and must carry a value
            // attribute, or the next line fails on null.
            XmlNode node = doc.SelectSingleNode("/configuration/appSettings/add[@key='SqlConnection']");
            _connectionString = node.Attributes["value"].Value;

            //Get the database name and the instance from the connectionString
            SqlConnectionStringBuilder strBuilder = new SqlConnectionStringBuilder(_connectionString);
            // For "Data Source=SRV01;Initial Catalog=AppDb", DataSource gives SRV01 and
            // InitialCatalog gives AppDb.
            databaseInstance = strBuilder.DataSource;
            databaseName = strBuilder.InitialCatalog;
            // When the connection string sets integrated security, its User ID and Password are
            // copied into the database impersonation properties; the Windows-authentication block
            // below can then replace them with non-empty config values.
            if(strBuilder.IntegratedSecurity)
            {
                DatabaseImpersonationUsername = strBuilder.UserID;
                DatabaseImpersonationPassword = strBuilder.Password;
            }

            // Get the sharepoint impersonation domain
            node = doc.SelectSingleNode("//add[@key='SharePointImpersonationDomain']");
            if (node != null)
            {
                string value = node.Attributes["value"].Value;;
                sharePointImpersonationDomain = value;
            }

            // Get the sharepoint impersonation username
            node = doc.SelectSingleNode("//add[@key='SharePointImpersonationUsername']");
            if (node != null)
            {
                string value = node.Attributes["value"].Value; ;
                sharePointImpersonationUsername = value;
            }

            // Get the sharepoint impersonation password
            node = doc.SelectSingleNode("//add[@key='SharePointImpersonationPassword']");
            if (node != null)
            {
                string value = node.Attributes["value"].Value;
                // Only the SharePoint password goes through DecryptOld; the domain and username
                // are stored as written.
                SharepointFarmInteractions _sharepointFarmInteractions = new SharepointFarmInteractions(string.Empty);                
                sharePointImpersonationPassword = _sharepointFarmInteractions.DecryptOld(value);                
            }            

            // Database credentials are read from the config only when SQLInteractions, built on
            // the same connection string, reports Windows authentication; otherwise the values
            // from the connection string step remain.
            SQLInteractions _sqlInteractions = new SQLInteractions(_connectionString);
            if(_sqlInteractions.isWindowsAuthentication())
            {
                // Get the Database impersonation username
                node = doc.SelectSingleNode("//add[@key='DatabaseImpersonationUsername']");
                if (node != null)
                {
                    string value = node.Attributes["value"].Value;
                    // Empty values are skipped so they don't overwrite a value already taken from
                    // the connection string.
                    if (!string.IsNullOrEmpty(value))
                    {
                        strDatabaseImpersonationUsername = value;
                    }
                }

                // Get the database impersonation domain
                node = doc.SelectSingleNode("//add[@key='DatabaseImpersonationDomain']");
                if (node != null)
                {
                    string value = node.Attributes["value"].Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        strDatabaseImpersonationDomain = value;
                    }
                }

                // Get the Database impersonation password
                node = doc.SelectSingleNode("//add[@key='DatabaseImpersonationPassword']");
                if (node != null)
                {
                    string value = node.Attributes["value"].Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The database password, like the SharePoint one, passes through
                        // DecryptOld before it is stored.
                        SharepointFarmInteractions _sharepointFarmInteractions = new SharepointFarmInteractions(string.Empty);
                        strDatabaseImpersonationPassword = _sharepointFarmInteractions.DecryptOld(value);
                    }
                }
            }

            logger.Debug("Processed Config File  for Old installer");

            trace_logger.Exiting();
        }

        #endregion


        /// <summary>
        /// Both loggers are named from the declaring type, LegacyInstallerInfo; the trace logger
        /// uses the same name with a "Trace." prefix and records method entry and exit.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}
