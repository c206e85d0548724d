using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Data.SqlClient;
using ZenteVex.SVCore;
using System.Reflection;

namespace ZenteVex.WFDatabaseConfigurator
{
    /// <summary>
    /// This class is used to configure the database.
    /// The steps are:
    /// a) Create the database if required
    /// b) Create new installation or repair or update a existing installation
    /// c) Provide rights to corresponding user
    /// d) Update server configuration
    /// </summary>

    public class DatabaseConfigurator
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("WFDatabaseConfigurator.WFDatabaseConfigurator", Assembly.GetExecutingAssembly());

        private String strDatabaseInstance = string.Empty;
        private String strDatabaseCreatorUsername = String.Empty;
        private String strDatabaseCreatorPassword = String.Empty;
        private String strDatabaseCreatorDomain;
        private String strConfigurationFolderPath = String.Empty;

        private String strWebAppGuid = string.Empty;
        private String strDatabaseName = String.Empty;

        private String strDBAccountUsername = String.Empty;
        private String strDBAccountPassword = String.Empty;
        private String strDBAccountDomain = String.Empty;

        private bool blnIsTrustedInstallation = true;
        private bool blnIsDBAccountOntrustedInstallation = true;

        private SharepointFarmInteractions objSPFarmInteractions;

        private SQLInteractions objSQLInteractions;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pstrTargetWebAppGuid">Target web application ID</param>

        public DatabaseConfigurator(string pstrTargetWebAppGuid,
                                        string pstrDatabaseInstance, string pstrDatabaseName,
                                        string pstrDatabaseCreatorUsername, string pstrDatabaseCreatorPassword,
                                        string pstrDatabaseCreatorDomain, bool pblnIsTrustedInstallation)
        {
            objSPFarmInteractions = new SharepointFarmInteractions(pstrTargetWebAppGuid);
            strWebAppGuid = pstrTargetWebAppGuid;

            strDatabaseInstance = pstrDatabaseInstance;
            strDatabaseName = pstrDatabaseName;
            strDatabaseCreatorUsername = pstrDatabaseCreatorUsername;
            strDatabaseCreatorPassword = pstrDatabaseCreatorPassword;

            blnIsTrustedInstallation = pblnIsTrustedInstallation;
            strDatabaseCreatorDomain = pstrDatabaseCreatorDomain;
        }

        /// <summary>
        /// Configures database. This is a single point of contact for ZenteVex administrator to configure the database
        /// </summary>
        /// <param name="pstrDBAccountUsername">DB Account username</param>
        /// <param name="pstrDBAccountPassword">DB Account password</param>
        /// <param name="pstrDBAccountDomain">DB Account user domain</param>
        /// <param name="pstrConfigurationFolderPath">Configuration folder path where *.sql files are placed</param>
        /// <param name="pblnIsDBAccountOntrustedInstallation">Defines whether the installation would be trusted or not. If trusted, SQL authentication username and password is ignored</param>
        /// <param name="pblnIsFreshInstallation">Defines whether the installation is new or upgrade</param>
        public bool ConfigureDatabase(string pstrDBAccountUsername, string pstrDBAccountPassword, string pstrDBAccountDomain,
                                        string pstrConfigurationFolderPath,
                                        bool pblnIsDBAccountOntrustedInstallation, bool pblnIsFreshInstallation,
                                        Dictionary<string, string> pobjCustomProperties)
        {
            trace_logger.Entering();

            logger.Info("pstrDBAccountUsername" + pstrDBAccountUsername);
            logger.Info("pstrDBAccountDomain" + pstrDBAccountDomain);
            logger.Info("pstrConfigurationFolderPath" + pstrConfigurationFolderPath);
            logger.Info("pblnIsDBAccountOntrustedInstallation" + pblnIsDBAccountOntrustedInstallation.ToString());
            logger.Info("pblnIsFreshInstallation" + pblnIsFreshInstallation.ToString());

            //Initialize the local variables
            strDBAccountUsername = pstrDBAccountUsername;
            strDBAccountPassword = pstrDBAccountPassword;
            strDBAccountDomain = pstrDBAccountDomain;
            blnIsDBAccountOntrustedInstallation = pblnIsDBAccountOntrustedInstallation;
            strConfigurationFolderPath = pstrConfigurationFolderPath;

            string strConnectionString = GetConnectionString(strDatabaseName,
                                            strDatabaseInstance, strDatabaseCreatorUsername, strDatabaseCreatorPassword, blnIsTrustedInstallation);

            string strMasterConnectionString = GetConnectionString("master",
                                            strDatabaseInstance, strDatabaseCreatorUsername, strDatabaseCreatorPassword, blnIsTrustedInstallation);

            objSQLInteractions = new SQLInteractions(strConnectionString, strMasterConnectionString, blnIsTrustedInstallation,
                                                     strDatabaseCreatorUsername, strDatabaseCreatorPassword, strDatabaseCreatorDomain);

            // The check runs before any script, and its result chooses NewInstallation.sql or
            // RepairOrUpgrade.sql later on.
            bool blnIsNewDatabase = !objSQLInteractions.DoesDatabaseExists(strDatabaseName);

            //If not trusted installation, create SQLUser
            if (!pblnIsDBAccountOntrustedInstallation)
            {
                // Both creation attempts swallow their errors, so a false result here can mean the
                // login already exists. The connection test that follows decides whether setup
                // goes on.
                bool blnIsSQLUserCreate = CreateUser();

                //If could not create SQLUser
                if (!blnIsSQLUserCreate)
                {
                    //Try validating if SQLUser already exists
                    ValidateSQLUser();
                }
            }

            //Create database
            Install(blnIsNewDatabase);

            //Add farm zentevex config properties.
            AddFarmProperties();

            //Adds the configuration keys from the configuration file
            AddBulkConfigKeys();

            // This must run after Install, because the tables that receive plugins and settings
            // come from the install or upgrade script.
            AddServerConfigurationData(pobjCustomProperties, pblnIsFreshInstallation);

            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// Validates the SQL User
        /// </summary>
        /// <returns>Always false; throws an exception if the user could not log on</returns>
        private bool ValidateSQLUser()
        {
            // The method never returns true. A failed logon throws, and any other outcome returns
            // false, which the caller ignores.
            bool retValue = false;

            string connectionstring = GetConnectionString("master",
                                            strDatabaseInstance, strDBAccountUsername, strDBAccountPassword, blnIsDBAccountOntrustedInstallation);


            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {
                    conn.Open();
                }
            }
            catch (SqlException ex)
            {
                string strErrorMessage = rm.GetString("LogonFailed") + ex.Message;

                //if the user could not logon, throw an exception
                throw new Exception(strErrorMessage);
            }

            return retValue;
        }

        /// <summary>
        /// Validates the Windows User.
        /// If the user is not validated, throws an Exception
        /// </summary>
        /// <returns>True if Windows credentials are correct</returns>
        private bool ValidateWindowsUser()
        {
            logger.Info("Verifying following windows Credentials- Domain : " + strDBAccountDomain
                                        + ", Username: " + strDBAccountUsername + ", Password: *********");

            bool recordsSaved = true;
            IntPtr lnToken = IntPtr.Zero;

            try
            {
                // This is logon type 2 (interactive) and only checks the credentials. The token it
                // returns is dropped without being closed, and the impersonation below does its
                // own logon.
                recordsSaved = WindowsImpersonator.LogonUser(strDBAccountUsername, strDBAccountDomain, strDBAccountPassword,
                                                                2,
                                                                0, ref lnToken);

                lnToken = IntPtr.Zero;

                if (recordsSaved == true)
                {
                    using (WindowsImpersonator context
                        = new WindowsImpersonator(strDBAccountUsername, strDBAccountPassword, strDBAccountDomain).Impersonate())
                    {
                        // A trusted connection string carries no user or password, so the login is
                        // tested as the impersonated Windows identity.
                        string connectionstring = GetConnectionString("master",
                                            strDatabaseInstance, strDBAccountUsername, strDBAccountPassword, blnIsDBAccountOntrustedInstallation);

                        using (SqlConnection conn = new SqlConnection(connectionstring))
                        {
                            conn.Open();
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                string strErrorMessage = rm.GetString("LogonFailed") + ex.Message;

                //if the user could not logon, throw an exception
                throw new Exception(strErrorMessage);
            }

            //if the user could not logon, throw an exception
            if (recordsSaved == false)
            {
                throw new Exception(rm.GetString("InvalidWindowsUser"));
            }

            logger.Info("Credentials successfully verified.");
            return recordsSaved;
        }

        /// <summary>
        /// Is the Install or Create function. Based on whether its a new installation or repair/upgrade it makes call to write appropriate scripts.
        /// </summary>
        /// <param name="pblnNewDatabase">If new database, pass true else false</param>
        private bool Install(bool pblnNewDatabase)
        {
            trace_logger.Entering();

            logger.Info("Is it a new database :" + pblnNewDatabase.ToString());
            logger.Info("DB Account domain is " + strDBAccountDomain + " DB Account user is " + strDBAccountUsername);

            // This version is fixed and is written into the {<RaltaFen_AssemblyVersion>}
            // placeholder of both scripts.
            string strProduceVersion = "5.0.0.0";

            //Populate hashtable to handle placeholders in SQL script
            Hashtable objPlaceholdersHash = new Hashtable();
            objPlaceholdersHash.Add("{<WFDBSCRIPT_WEBAPP_GUID>}", strWebAppGuid);
            logger.Info("Added key value pair for placeholders. Key is {<WFDBSCRIPT_WEBAPP_GUID>} and value is " + strWebAppGuid);
            objPlaceholdersHash.Add("{<RaltaFen_AssemblyVersion>}", strProduceVersion);
            logger.Info("Added key value pair for placeholders. Key is {<RaltaFen_AssemblyVersion>} and value is " + strProduceVersion);

            if (pblnNewDatabase)
            {
                logger.Info("This will create a new database.");
                //Create database
                objSQLInteractions.CreateDataBase();

                logger.Info("Database created.Going to execute file NewInstallation.sql");
                objSQLInteractions.ExecuteSqlFile(Path.Combine(strConfigurationFolderPath, "NewInstallation.sql"), objPlaceholdersHash);
                logger.Info("Installation script executed.");
            }
            else
            {
                logger.Info("Database already exists.");
                //Execute the repair or upgrade script

                objSQLInteractions.ExecuteSqlFile(Path.Combine(strConfigurationFolderPath, "RepairOrUpgrade.sql"), objPlaceholdersHash);
            }

            //Set READ_COMMITTED_SNAPSHOT
            try
            {
                logger.Info("Setting READ_COMMITTED_SNAPSHOT to ON.");
                // The identifier is bracketed, so only "]" needs escaping. A failure here is
                // logged and installation continues.
                objSQLInteractions.ExecuteSql("ALTER DATABASE [" + EscapeSqlIdentifier(objSQLInteractions.GetDataBaseName()) + "] SET READ_COMMITTED_SNAPSHOT ON");
            }
            catch (Exception ex)
            {
                logger.Error("Error occured while setting READ_COMMITTED_SNAPSHOT to ON:{0}", ex.Message);
                logger.Info("Continuing..");
            }

            //Provide user rights
            ProvideUserPermissions();

            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// Provides the database user appropriate permissions.
        /// </summary>
        private void ProvideUserPermissions()
        {
            trace_logger.Entering();

            //This will hold the user that will be getting certain permissions
            string usertoprovideadditionalpermissions = string.Empty;

            if (blnIsDBAccountOntrustedInstallation)
            {
                logger.Info("Trusted installation.");
                //DB user will be what the user has entered on the wizard screen
                usertoprovideadditionalpermissions = strDBAccountDomain + @"\" + strDBAccountUsername;
            }
            else
            {
                logger.Info("Not trusted installation.");
                //DB user will be the SQL user
                usertoprovideadditionalpermissions = strDBAccountUsername;
            }

            //Set Default Database:
            if (!blnIsDBAccountOntrustedInstallation)
            {
                // The default database can only be set on a SQL login. A Windows account gets
                // sp_grantlogin instead.
                try
                {
                    logger.Info("Changing default database for sql user.");
                    objSQLInteractions.ExecuteSql("Alter Login [" + EscapeSqlIdentifier(strDBAccountUsername) + "] with DEFAULT_DATABASE = [" + EscapeSqlIdentifier(strDatabaseName) + "]");
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message,ex);
                }
            }
            else
            {
                //Grant the Windows account access to SQL Server
                try
                {
                    logger.Info("Giving user rights to connect SQL Server");
                    objSQLInteractions.ExecuteSql("exec sp_grantlogin '" + EscapeSqlLiteral(usertoprovideadditionalpermissions) + "'");
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message,ex);
                }
            }

            //Add the account to the current database
            try
            {
                logger.Info("Executing sp_grantdbaccess");
                objSQLInteractions.ExecuteSql("exec sp_grantdbaccess '" + EscapeSqlLiteral(usertoprovideadditionalpermissions) + "'");
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message,ex);
            }

            //Add the account to the fixed database role 'db_datawriter'
            try
            {
                logger.Info("Executing db_datawriter");
                objSQLInteractions.ExecuteSql("exec sp_addrolemember 'db_datawriter', '" + EscapeSqlLiteral(usertoprovideadditionalpermissions) + "'");
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }


            //Add the account to the fixed database role 'db_datareader'
            try
            {
                logger.Info("Executing db_datareader");
                objSQLInteractions.ExecuteSql("exec sp_addrolemember 'db_datareader', '" + EscapeSqlLiteral(usertoprovideadditionalpermissions) + "'");
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

            // Every grant step has its own try block. If one fails, because the user or role
            // membership already exists, the remaining grants still run.
            try
            {
                logger.Info("Granting execute permissions.");
                objSQLInteractions.ExecuteSql("grant execute to [" + EscapeSqlIdentifier(usertoprovideadditionalpermissions) + "]");
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Creates SQL User.
        /// </summary>
        /// <returns>true if creation was successful else false</returns>
        private bool CreateUser()
        {
            trace_logger.Entering();

            bool blnStatus = false;

            try
            {
                SQLInteractions objDBSQLInteractions = new SQLInteractions(GetConnectionString("master",
                    strDatabaseInstance, strDatabaseCreatorUsername, strDatabaseCreatorPassword, blnIsTrustedInstallation), string.Empty,
                                                     blnIsTrustedInstallation, strDatabaseCreatorUsername,
                                                     strDatabaseCreatorPassword, strDatabaseCreatorDomain);

                // The leading "!!!" is sent to ExecuteSql as part of the command. Its effect
                // depends on SQLInteractions, and any failure falls back to sp_addlogin.
                string strInstallationUserLogOnCommand = "!!!CREATE LOGIN [" + EscapeSqlIdentifier(strDBAccountUsername) + "] WITH";
                strInstallationUserLogOnCommand += " PASSWORD='" + strDBAccountPassword.Replace("'", "''") + "'";
                strInstallationUserLogOnCommand += ",CHECK_POLICY=OFF";
                // The password is masked between "PASSWORD=" and ",CHECK_POLICY" before logging,
                // so the order of those fragments above must stay as it is.
                logger.Info("Executing SQL Query: {0}",
                    SVLogUtility.SearchAndHidePasswords(strInstallationUserLogOnCommand, ",CHECK_POLICY", "PASSWORD=", "PASSWORD=*********"));
                objDBSQLInteractions.ExecuteSql(strInstallationUserLogOnCommand);

                blnStatus = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
            }

            if (!blnStatus)
            {
                logger.Info("User not created.");
                //If user creation was not successful, try adding the login with sp_addlogin
                try
                {
                    logger.Info("Executing sp_addlogin");
                    // This fallback passes the target database name as the third argument,
                    // sp_addlogin's default database.
                    objSQLInteractions.ExecuteSql("exec sp_addlogin '" + EscapeSqlLiteral(strDBAccountUsername) + "', '" + EscapeSqlLiteral(strDBAccountPassword) + "', '" + EscapeSqlLiteral(objSQLInteractions.GetDataBaseName()) + "'");
                    blnStatus = true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message, ex);
                }
            }
            trace_logger.Exiting();

            return blnStatus;
        }

        /// <summary>
        /// Adds all the required ZenteVex properties at the farm level
        /// </summary>
        private void AddFarmProperties()
        {
            trace_logger.Entering();
            logger.Info("Setting connection string on Farm.");
            // The farm stores the connection string of the DB account, not of the creator. For a
            // trusted account it carries no credentials, and the account details are stored below
            // instead.
            objSPFarmInteractions.SetFarmProperty(ConfigurationConstants.CONNECTIONSTRING,
                        GetConnectionString(strDatabaseName,
                                            strDatabaseInstance,
                                            strDBAccountUsername,
                                            strDBAccountPassword,
                                            blnIsDBAccountOntrustedInstallation), true);


            objSPFarmInteractions.SetFarmProperty(ConfigurationConstants.RALTAFENDEFAULTWEBAPPLICATIONID, strWebAppGuid, false);

            if (blnIsDBAccountOntrustedInstallation)
            {
                logger.Info("Setting DBImpersonator Username on Farm.");
                objSPFarmInteractions.SetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONUSERNAME + "_" + strWebAppGuid,
                        strDBAccountUsername, true);

                logger.Info("Setting DBImpersonator Password on Farm.");
                objSPFarmInteractions.SetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONPASSWORD + "_" + strWebAppGuid,
                        strDBAccountPassword, true);

                logger.Info("Setting DBImpersonator Domain on Farm.");
                objSPFarmInteractions.SetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONDOMAIN + "_" + strWebAppGuid,
                strDBAccountDomain, true);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Reads the configuration file and sends its content to the database.
        /// A web application specific configuration file is preferred if present and is deleted after use.
        /// </summary>
        private void AddBulkConfigKeys()
        {
            trace_logger.Entering();

            string strconfigurations = string.Empty;

            try
            {
                string strConfigFileName = "zentevex.config";
                // An example of the name is "<webAppGuid>_zentevex.config". Because it is deleted
                // after reading, a rerun falls back to the shared zentevex.config.
                string strTempConfigFileNameToSearch = String.Format("{0}_{1}", strWebAppGuid, strConfigFileName);

                //Search for specific web application level configs
                if (File.Exists(Path.Combine(strConfigurationFolderPath, strTempConfigFileNameToSearch)))
                {
                    logger.Info("Updated temp config found:{0}", Path.Combine(strConfigurationFolderPath, strTempConfigFileNameToSearch));
                    strconfigurations = File.ReadAllText(Path.Combine(strConfigurationFolderPath, strTempConfigFileNameToSearch));
                    logger.Info("About to delete the temp config file.");
                    File.Delete(Path.Combine(strConfigurationFolderPath, strTempConfigFileNameToSearch)); // Delete the web app specific file after use
                }
                else
                {
                    strconfigurations = File.ReadAllText(Path.Combine(strConfigurationFolderPath, strConfigFileName));
                }

            }
            catch (FileNotFoundException)
            {
                // Only FileNotFoundException is translated. A missing folder raises
                // DirectoryNotFoundException, which passes through unchanged.
                throw new Exception("zentevex.config not found.");
            }

            objSQLInteractions.SendZentevexConfig(strconfigurations, strWebAppGuid);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Adds key and its values
        /// </summary>
        /// <param name="pstrKeyName">Config key name</param>
        /// <param name="pstrKeyValue">Config key value</param>
        private void AddConfigKey(string pstrKeyName, string pstrKeyValue)
        {
            trace_logger.Entering();
            logger.Info("Key Name is:" + pstrKeyName + " and Key Value is:" + pstrKeyValue);
            objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, pstrKeyName, pstrKeyValue);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Adds key and its values for storage in DB.
        /// This also adds plugins, form controls and participant resolvers
        /// </summary>
        /// <param name="pobjCustomProperties">Collection containing all the custome key value pairs</param>
        private void AddServerConfigurationData(Dictionary<string, string> pobjCustomProperties, bool pblnIsFreshInstallation)
        {
            trace_logger.Entering();

            string strpluginsxml = string.Empty;
            string strpluginresolverxml = string.Empty;
            string strformcontrolsxml = string.Empty;

            try
            {
                logger.Info("Reading plugin description file.");
                string strpluginfilenametosearch = "plugindesc.xml";
                // This follows the same rule as the config file: a per-web-app copy wins and is
                // deleted once read.
                string strTempPluginXML = string.Format("{0}_{1}", strWebAppGuid, strpluginfilenametosearch);
                if (File.Exists(Path.Combine(strConfigurationFolderPath, strTempPluginXML)))
                {
                    logger.Info("Updated plugin file found:{0}", Path.Combine(strConfigurationFolderPath, strTempPluginXML));
                    strpluginsxml = File.ReadAllText(Path.Combine(strConfigurationFolderPath, strTempPluginXML));
                    logger.Info("About to delete the plugin file.");
                    File.Delete(Path.Combine(strConfigurationFolderPath, strTempPluginXML)); // Delete the web app specific file after use
                }
                else
                {
                    strpluginsxml = File.ReadAllText(Path.Combine(strConfigurationFolderPath, strpluginfilenametosearch));
                }

            }
            catch (Exception ex)
            {
                logger.Error("Error while reading plugin description file.", ex);
                // "throw ex" resets the stack trace. The logged exception keeps the original
                // trace.
                throw ex;
            }

            try
            {
                logger.Info("Reading participant resolver file.");
                strpluginresolverxml = File.ReadAllText(Path.Combine(strConfigurationFolderPath, "ParticipantResolvers.xml"));
            }
            catch (Exception ex)
            {
                logger.Error("Error while reading Participant Resolver file.", ex);
                throw ex;
            }

            try
            {
                logger.Info("Reading formcontrols file.");
                strformcontrolsxml = File.ReadAllText(Path.Combine(strConfigurationFolderPath, "FormControls.xml"));
            }
            catch (Exception ex)
            {
                logger.Error("Error while reading FormControls file.", ex);
                throw ex;
            }

            logger.Info("Sending plugins.");
            objSQLInteractions.SendPluginXml(strpluginsxml, strWebAppGuid);


            logger.Info("Sending PRs.");
            objSQLInteractions.SendPRXml(strpluginresolverxml, strWebAppGuid);


            logger.Info("Sending FormControls.");
            objSQLInteractions.SendFormControlsXml(strformcontrolsxml, strWebAppGuid);

            // Directory keys and custom properties are written only on a fresh install, so an
            // upgrade keeps the values already stored.
            if (pblnIsFreshInstallation)
            {
                //Setup of configuration files
                string strSharePointRoot = objSPFarmInteractions.GetGenericSetupPath(string.Empty);

                //Config Directories
                strSharePointRoot = Path.Combine(strSharePointRoot, @"WorkflowRoot\Config");

                // An example value is "<setupPath>\WorkflowRoot\Config".
                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "ZenteVexConfigDirectory", strSharePointRoot);

                //Temp configuration values
                strSharePointRoot = string.Empty;
                strSharePointRoot = objSPFarmInteractions.GetGenericSetupPath(string.Empty);

                //Config Directories
                strSharePointRoot = Path.Combine(strSharePointRoot, @"WorkflowRoot\temp");

                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "TempDirectory", strSharePointRoot);

                string physicalrootsiteiispath = objSPFarmInteractions.GetWWWRootDirectoryPath();

                //Public TempDirectory
                strSharePointRoot = Path.Combine(physicalrootsiteiispath, "zentevex");

                logger.Debug("Adding PublicTempDirectory");
                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "PublicTempDirectory", strSharePointRoot);

                //Report Xml path
                strSharePointRoot = objSPFarmInteractions.GetGenericSetupPath(string.Empty);
                //Config Directories
                strSharePointRoot = Path.Combine(strSharePointRoot, @"WorkflowRoot\Config\ReportTemplates.xml");

                logger.Debug("Adding ReportXml");
                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "ReportXml", strSharePointRoot);

                logger.Debug("Adding LocalUrl");
                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "LocalUrl", objSPFarmInteractions.GetWebapplicationURL());

                logger.Debug("Going to set SharepoinRoot key");
                objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, "SharePointRoot", objSPFarmInteractions.GetGenericSetupPath(string.Empty));

                //Add custom properties to the config key.
                logger.Debug("Added individual keys  successfully.Going to add custom properties if any.");

                // A null pobjCustomProperties throws here, but only on a fresh install.
                foreach (string key in pobjCustomProperties.Keys)
                {
                    string value = pobjCustomProperties[key].ToString();
                    logger.Info(string.Format("Going to add value for key {0}", key));
                    objSQLInteractions.InsertUpdateGlobalConfiguration(strWebAppGuid, key, value);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Gets the connection string based on the parameters being passed
        /// </summary>
        /// <param name="pstrDBName">Database</param>
        /// <param name="pstrDBInstanceName">Instance name where the database is created or going to be created</param>
        /// <param name="pstrUsername">SQL Username</param>
        /// <param name="pstrPassword">SQL Password</param>
        /// <param name="pblnIsTrusted">Is a trusted connection</param>
        public String GetConnectionString(String pstrDBName,
                                            String pstrDBInstanceName,
                                            String pstrUsername,
                                            String pstrPassword,
                                            bool pblnIsTrusted)
        {
            trace_logger.Entering();

            logger.Info("Database Name:" + pstrDBName);
            logger.Info("Database Instance Name:" + pstrDBInstanceName);
            logger.Info("Database Username:" + pstrUsername);
            logger.Info("Is Trusted:" + pblnIsTrusted);



            // Values are joined in without escaping. A ";" in a password or name would break the
            // string.
            String connStr = "Persist Security Info=False;";

            if (pblnIsTrusted)
            {
                connStr += "Integrated Security=SSPI;";
            }
            else
            {
                // Example: "Persist Security Info=False;Trusted_Connection=false;User
                // Id=u;Password=p;database=db;server=srv;Connect Timeout=30".
                connStr += "Trusted_Connection=false;User Id="
                                    + pstrUsername + ";Password="
                                    + pstrPassword + ";";
            }

            connStr += "database=" + pstrDBName + ";server="
                            + pstrDBInstanceName + ";Connect Timeout=30";

            logger.Info("Returning:" + SVLogUtility.HidePasswordSQLConnection(connStr));
            trace_logger.Exiting();

            return connStr;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal
        /// </summary>
        private static string EscapeSqlLiteral(string pstrValue)
        {
            // Only single quotes are doubled, so the result is valid only inside '...'.
            return pstrValue == null ? null : pstrValue.Replace("'", "''");
        }

        /// <summary>
        /// Escapes a value for use inside a bracketed SQL identifier
        /// </summary>
        private static string EscapeSqlIdentifier(string pstrValue)
        {
            // Only "]" is doubled, so the result is valid only inside [...].
            return pstrValue == null ? null : pstrValue.Replace("]", "]]");
        }
    }
}
