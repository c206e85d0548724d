/*
 * Loads, defaults and saves per-user settings as a DataSet of seven named DataTables, kept in an
 * XML file under the roaming application data folder. The Instance getter builds one shared object
 * under a lock, prepares the folder, moves an AppOptions.xml from a querySHUTTLE folder when the
 * new location has none, and calls ReadXML. ReadXML first builds default tables through the
 * Initialize methods, then adopts, merges or defaults each stored table, and finally wraps every
 * table in the typed options object returned by the read-only properties. WriteXML saves that
 * DataSet back, and the log4net methods take the log folder and trace flag from the loaded
 * options.
 */
using System;
using System.Data;
using System.IO;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.Component;
using System.Reflection;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Appender;

namespace Talberen.Athena.AthenaEngine.AppOptions
{
    //class holds the App Option members
    public class ApplicationOptions
    {
        //String to hold Application options XML File Path
        private static string _applicationOptionsFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalbeRen\\Query";

        //Dataset holds all application options tables
        private DataSet mdsApplicationOptions;

        //object to lock threat while accessing instances
        private static readonly object padlock = new object();
        /// <summary>
        /// Shared logger for this class. The AppOptionsException thrown by ReadXML carries only a
        /// resource message, so the entry logged here is the only record of the underlying cause.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ApplicationOptions));

        // object which represents this class
        private static ApplicationOptions mObjApplicationOptionsInstance;

        //application default option object. This stores all the required information about application default options
        private AppDefaultsOptions mobjAppDefaultsOptions;

        //SAP default option object. This stores all the required information about SAP default options
        private SAPDefaultsOptions mobjSAPDefaultsOptions;

        //Auto update default option object. This stores all the required information about auto update default options
        private AutoUpdateOptions mobjAutoUpdateOptions;

        //Product server default option object. This stores all the required information about product server default options
        private ProductionServerOptions mobjProductionServerOptions;

        //SqlServerOptions default option object. This stores all the required information about sql server default options
        private SqlServerOptions mobjSqlServerOptions;

        //Mail default option object. This stores all the required information about mail default options
        private MailOptions mobjMailOptions;

        //Error management default option object. This stores all the required information about error management default options
        private ErrorManagementOptions mobjErrorManagement;

        //Application Default table - This Table store all the information for Application Defualts
        private DataTable mdtAppDefaultsOptions;

        //SAP Default table - This Table store all the information for SAP Defaults
        private DataTable mdtSAPDefaultsOptions;

        //Auto Update table - This Table store all the information for Auto Update
        private DataTable mdtAutoUpdateOptions;

        //Production Server table - This Table store all the information for Production Server
        private DataTable mdtProductionServerOptions;

        //Sql Server table - This Table store all the information for Sql Server
        private DataTable mdtSqlServerOptions;

        //mail Option table - This Table store all the information for Mail Options
        private DataTable mdtMailOptions;

        //Error management Option Defaults table - This Table store all the information for Error Management
        private DataTable mdtErrorManagement;

        //// Location of default predifined ALF path
        public readonly string Const_DefaultPathALF = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Talberen\\Query\\Alf\\";

        //// Location of default log file for recording execution detail path
        public readonly string Const_DefaultPathLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Talberen\\Query\\Log\\";

        //// Location of default QRY file path
        public readonly string Const_DefaultPathQryFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Talberen\\Query\\QueryFiles\\";

        //// Location of default QXR Files path
        public readonly string Const_DefaultPathResultFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Talberen\\Query\\Data\\";

        //// Location of default data dictionary path
        public readonly string Const_DefaultPathDDFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalbeRen\\Query\\DataDictionary\\";

        /// <summary>
        /// This method is a constructor which uses while creating of new instance of App Option Object
        /// </summary>
        /// <param name="pblnIsWSObject"></param>
        internal ApplicationOptions(bool pblnIsWSObject)
        {
            // Each table is named from the AppOptionsTables enum. ReadXML looks up the stored
            // tables by these same names, so they must match the names WriteXML saved.
            mdsApplicationOptions = new DataSet("ApplicationOptionsDataSet");
            mdtAppDefaultsOptions = new DataTable(AppOptionsTables.AppDefaultsTable.ToString());
            mdtSAPDefaultsOptions = new DataTable(AppOptionsTables.SAPDefaultsTable.ToString());
            mdtAutoUpdateOptions = new DataTable(AppOptionsTables.AutoUpdateTable.ToString());
            mdtProductionServerOptions = new DataTable(AppOptionsTables.ProductionServerTable.ToString());
            mdtSqlServerOptions = new DataTable(AppOptionsTables.SqlServerTable.ToString());
            mdtMailOptions = new DataTable(AppOptionsTables.MailOptionsTable.ToString());
            mdtErrorManagement = new DataTable(AppOptionsTables.ErrorManagementTable.ToString());

            // With false, the tables stay empty and outside the DataSet, and every options
            // property stays null until the Instance getter calls ReadXML. With true, the full
            // default set is built here and nothing is read from or written to disk.
            if (pblnIsWSObject)
            {
                // Builds the alternate application defaults, which set no folder paths and create
                // no directories, together with the same defaults for the other six tables.
                InitializeTableAndContainedObjects(pblnIsWSObject);
                // The tables are attached only after they have columns and default rows, so the
                // DataSet holds the complete default set.
                mdsApplicationOptions.Tables.Add(mdtAppDefaultsOptions);
                mdsApplicationOptions.Tables.Add(mdtSAPDefaultsOptions);
                mdsApplicationOptions.Tables.Add(mdtAutoUpdateOptions);
                mdsApplicationOptions.Tables.Add(mdtProductionServerOptions);
                mdsApplicationOptions.Tables.Add(mdtSqlServerOptions);
                mdsApplicationOptions.Tables.Add(mdtMailOptions);
                mdsApplicationOptions.Tables.Add(mdtErrorManagement);

                // GetLangPackOrOSCulture yields a culture name such as "de-DE" when the current UI
                // language is German. AppDefaultsOptions.GetApplicationLanguage converts that name
                // into the value given to DefaultLaunguage.
                mobjAppDefaultsOptions.DefaultLaunguage = AppDefaultsOptions.GetApplicationLanguage(GetLangPackOrOSCulture());
            }
        }

        /// <summary>
        /// This method is similar to singleton object.
        /// this Instance Option is used to get and set the Application Options Object
        /// While getting this instance it will check you already have instance or not. 
        /// If you don't have instance then it can create a object and return back to you.
        /// If already there is a instance it will just return
        /// </summary>
        public static ApplicationOptions Instance
        {
            // Stores the value only while no instance exists, and a later assignment is ignored
            // without error. An instance installed this way skips the getter's first-time work:
            // the file name is not appended to the path, no folder is created, no file is moved
            // and ReadXML does not run.
            set
            {
                lock (padlock)
                {
                    if (mObjApplicationOptionsInstance == null)
                    {
                        mObjApplicationOptionsInstance = value;
                    }
                }
            }
            get
            {
                lock (padlock)
                {
                    // Everything in this branch runs once per process and under the lock, so two
                    // threads can neither create two instances nor both append the file name to
                    // the path.
                    if (mObjApplicationOptionsInstance == null)
                    {
                        // Passing false leaves the tables empty for ReadXML to fill. The field is
                        // assigned before ReadXML runs, so a nested Instance read during loading,
                        // such as the one in SetLog4NetConfiguration, returns this object instead
                        // of building another. Monitor locks are reentrant, so that nested read
                        // does not block on the same thread.
                        mObjApplicationOptionsInstance = new ApplicationOptions(false);

                        // CreateDirectory also creates missing parent folders such as TalbeRen, so
                        // WriteXML can later create the file inside it.
                        if (!Directory.Exists(_applicationOptionsFilePath))
                        {
                            Directory.CreateDirectory(_applicationOptionsFilePath);
                        }

                        // From here on, the static field names the file itself, for example
                        // "<roaming AppData>\TalbeRen\Query\AppOptions.xml". ReadXML and WriteXML
                        // both use this full path.
                        _applicationOptionsFilePath += "\\AppOptions.xml";

                        // The file is moved only when the new location has none, so an existing
                        // file there is never overwritten by the one in the querySHUTTLE folder.
                        if (!File.Exists(_applicationOptionsFilePath))
                        {
                            string strOldDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalbeRen\\querySHUTTLE";
                            if (Directory.Exists(strOldDir))
                            {
                                if (File.Exists(strOldDir + "\\AppOptions.xml"))
                                {
                                    // Copy followed by delete moves the file. If the copy throws,
                                    // the delete never runs, the source stays in place, and the
                                    // exception leaves the getter without an instance being
                                    // returned.
                                    File.Copy(strOldDir + "\\AppOptions.xml", _applicationOptionsFilePath, true);
                                    File.Delete(strOldDir + "\\AppOptions.xml");
                                }
                            }
                        }
                        // Reads the file when it exists, including one just moved here. When it
                        // does not exist, ReadXML writes a new file filled with defaults.
                        mObjApplicationOptionsInstance.ReadXML();
                    }

                    // Returned while the lock is still held. Callers then read and change the
                    // options without any locking.
                    return mObjApplicationOptionsInstance;
                }
            }
        }

        /// <summary>
        /// This  property is property holding Application Defaults object
        /// </summary>
        public AppDefaultsOptions ApplicationDefault
        {
            // Holds whatever object ReadXML or an Initialize method built last. It is null on an
            // instance created with false until ReadXML has run.
            get { return mobjAppDefaultsOptions; }
        }

        /// <summary>
        /// This property is property holding SAP Defaults object
        /// </summary>
        public SAPDefaultsOptions SAPDefault
        {
            get { return mobjSAPDefaultsOptions; }
        }

        /// <summary>
        /// This property is property holding Automatic Update object
        /// </summary>
        public AutoUpdateOptions AutoUpdate
        {
            get { return mobjAutoUpdateOptions; }
        }

        /// <summary>
        /// This property is property holding Production Server object
        /// </summary>
        public ProductionServerOptions ProductionServer
        {
            get { return mobjProductionServerOptions; }
        }

        /// <summary>
        /// This property is property holding Sql Server object
        /// </summary>
        public SqlServerOptions SqlServer
        {
            // This wraps the only table that receives no default row, so it can hold zero or
            // several rows, one for each stored entry.
            get { return mobjSqlServerOptions; }
        }

        /// <summary>
        /// This property is property holding Mail object
        /// </summary>
        public MailOptions Mail
        {
            get { return mobjMailOptions; }
        }

        /// <summary>
        /// This property is property holding Error Management object
        /// </summary>
        public ErrorManagementOptions ErrorManagement
        {
            // Its IsTraceEnable value sets the log4net root level in SetLog4NetConfiguration, and
            // it decides whether ReadXML configures logging at all.
            get { return mobjErrorManagement; }
        }

        /// <summary>
        /// This method configures log4net from the config file and points the file appenders to the log file path.
        /// </summary>
        public static void SetLog4NetConfiguration()
        {
            // The log folder is expected to end in a separator, as the defaults do, so
            // "...\Talberen\Query\Log\" becomes "...\Talberen\Query\Log\QSLog.txt". Reading
            // Instance here triggers the full load if no instance exists yet.
            string logFilePath = Instance.ApplicationDefault.DefaultPathLogFile + "QSLog.txt";

            // Passing false means a missing config file raises no exception, and the path is
            // returned even when no file exists there.
            string logConfigFilePath = SetLog4NetConfigFilePath(false);
            if (string.IsNullOrEmpty(logConfigFilePath))
                return;
            FileInfo logConfigFileInfo = new FileInfo(logConfigFilePath);
            // Reads the appenders and levels from the per-user config file. The root level and
            // appender file set below then override what that file sets.
            XmlConfigurator.Configure(logConfigFileInfo);

            // The trace flag overrides the root level from the config file. All lets every level
            // through, and Off silences every logger that inherits its level from the root.
            if (Instance.ErrorManagement.IsTraceEnable)
            {
                ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = Level.All;
            }
            else 
            {
                ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = Level.Off;
            }
            // Every file appender, whatever file its config names, is pointed at the single log
            // file built above.
            IAppender[] appenders = LogManager.GetRepository().GetAppenders();
            foreach (IAppender ia in appenders.Where(iAppender => iAppender is FileAppender))
            {
                FileAppender fa = ia as FileAppender;
                fa.File = logFilePath;
                // ActivateOptions makes the appender use the new File value. Without this call,
                // the assignment to File does not take effect.
                fa.ActivateOptions();
            }
        }

        /// <summary>
        /// Returns the per-user log4net config path, copying QSLog4Net.config from the executing
        /// assembly's folder the first time. If that copy source is missing and pblnThrowException
        /// is true, AppOptionsException is thrown; with false, the path is returned even though no
        /// file may exist there.
        /// </summary>
        public static string SetLog4NetConfigFilePath(bool pblnThrowException)
        {
            // Per-user location in the roaming application data folder, next to AppOptions.xml.
            string logConfigFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalbeRen\\Query\\QSLog4Net.config";
            if (!File.Exists(logConfigFilePath))
            {
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string defaultLogConfigFilePath = baseDir + "\\QSLog4Net.config";
                // File.Copy is called without overwrite because the target was found missing just
                // above. An existing per-user config is never replaced from the assembly folder.
                if (File.Exists(defaultLogConfigFilePath))
                    File.Copy(defaultLogConfigFilePath, logConfigFilePath);
                else if (pblnThrowException)
                {
                    throw new AppOptionsException(AthenaEngineResource.AQ_IDM_ConfigFilePath);
                }
            }

            // Returned in every case that does not throw, whether or not the file now exists.
            return logConfigFilePath;
        }
        /// <summary>
        /// This method is Write XML method.
        /// It serializes the application options tables into the application options XML file.
        /// </summary>
        public void WriteXML()
        {
            try
            {
                // Writes every table in the current DataSet to the path the Instance getter built.
                // The UnicodedXml helper does the serialization.
                UnicodedXml.WriteUnicodedXml(mdsApplicationOptions, _applicationOptionsFilePath);
            }
            catch (Exception ex)
            {
                log.Error("Error in writing XML : ", ex);
                // The thrown message is the resource text followed by the original exception
                // message, and the full exception has already been logged.
                throw new AppOptionsException(AthenaEngineResource.IDM_Error + ex.Message);
            }
        }
        /// <summary>
        /// This method is returns the language selected in add in option
        /// </summary>
        /// <returns></returns>
        private static string GetLangPackOrOSCulture()
        {
            #region Variable(s)

            // Fallback when neither the current UI language nor the installed OS language is
            // German, French, Dutch or Spanish.
            string strCulture = "en-US";
            string strOSLanguage = string.Empty;
            string strUsedLanguage = string.Empty;

            #endregion

            #region Set language

            // ClearCachedData drops cached culture and region information, so the culture values
            // read next reflect the current system settings.
            System.Globalization.CultureInfo.InstalledUICulture.ClearCachedData();
            // The language of the installed operating system. It is consulted only when the
            // current UI language matches none of the four handled languages.
            strOSLanguage = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;

            System.Globalization.CultureInfo.InstalledUICulture.ClearCachedData();
            // The current UI language is checked first, so it wins. UI "fr-CA" gives "fr" and
            // returns "fr-FR" even on a German OS. UI "it" on a German OS returns "de-DE", and UI
            // "it" on a Japanese OS returns "en-US".
            strUsedLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // Only the two-letter language code is compared, so every region variant maps to one
            // fixed culture: "de-AT" and "de-CH" both give "de-DE".
            if (strUsedLanguage == "de")
            {
                strCulture = "de-DE";
            }
            else if (strUsedLanguage == "fr")
            {
                strCulture = "fr-FR";
            }
            else if (string.Compare(strUsedLanguage, "nl", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                strCulture = "nl-NL";
            }
            else if (string.Compare(strUsedLanguage, "es", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                strCulture = "es-ES";
            }
            else if (strOSLanguage == "de")
            {
                // Reached only when the UI language matched none of the four languages above, so
                // the OS install language decides.
                strCulture = "de-DE";
            }
            else if (strOSLanguage == "fr")
            {
                strCulture = "fr-FR";
            }
            else if (string.Compare(strOSLanguage, "nl", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                strCulture = "nl-NL";
            }
            else if (string.Compare(strOSLanguage, "es", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                strCulture = "es-ES";
            }

            #endregion

            // Always one of five culture names: en-US, de-DE, fr-FR, nl-NL or es-ES.
            return strCulture;
        }

        /// <summary>
        /// This method Initialze the error management defaults table and object
        /// </summary>
        private void InitializeErrorManagement()
        {
            // A single bool column with one row. Tracing starts off, so a newly written defaults
            // file does not switch on log4net.
            mdtErrorManagement.Columns.Add(ErrorManagementFields.IsTraceEnable.ToString(), typeof(bool));

            // This is the row the options object wraps. ReadXML's merge code writes into Rows[0],
            // so this row must exist before any merging.
            mdtErrorManagement.Rows.Add(mdtErrorManagement.NewRow());

            mobjErrorManagement = new ErrorManagementOptions(mdtErrorManagement);
            mobjErrorManagement.IsTraceEnable = false;

        }
        /// <summary>
        /// This method read all options from XML and deserialize into option tables and populate object
        /// </summary>
        private void ReadXML()
        {
            // Default tables are built first. They supply the schema and values when the file is
            // missing or a stored table differs, and they are discarded when a stored table is
            // adopted as-is.
            InitializeTableAndContainedObjects(false);

            // When the file exists, the loaded DataSet becomes the one kept. Otherwise the default
            // tables are attached and saved as a new file.
            if (File.Exists(_applicationOptionsFilePath))
            {
                try
                {

                    // Replaces the DataSet, so the freshly built default tables are no longer in
                    // it. Each block below either adopts the stored table or adds the merged or
                    // default table to this DataSet.
                    mdsApplicationOptions = UnicodedXml.ReadUnicodedXml(_applicationOptionsFilePath);

                    // If the stored DataSet has no table of this name, a fresh default table is
                    // built and added instead.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.AppDefaultsTable.ToString()] != null)
                    {
                        // Equal column count is the only compatibility test. When it passes, the
                        // stored table is used as-is with all its rows, and column names and types
                        // are not checked.
                        if (mdsApplicationOptions.Tables[AppOptionsTables.AppDefaultsTable.ToString()].Columns.Count == mdtAppDefaultsOptions.Columns.Count)
                        {
                            mdtAppDefaultsOptions = mdsApplicationOptions.Tables[AppOptionsTables.AppDefaultsTable.ToString()];
                        }
                        else
                        {
                            // On a count mismatch, the current schema is kept and its default row
                            // is filled column by column from the stored table. For example, a
                            // stored table holding 21 of the 22 columns, without UseFM, copies 21
                            // values and UseFM keeps its default of true; stored columns unknown
                            // here are dropped.
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.AppDefaultsTable.ToString()];
                            foreach (DataColumn dataColumn in mdtAppDefaultsOptions.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    // Only the first stored row is read. If the stored table has
                                    // no rows, this line throws and the catch below reports it as
                                    // AppOptionsException.
                                    mdtAppDefaultsOptions.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }

                            // The stored table is removed first because Add throws for a second
                            // table of the same name. The merged table must be the one that
                            // WriteXML saves.
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.AppDefaultsTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtAppDefaultsOptions);
                        }
                    }
                    else
                    {
                        // A new DataTable is needed here because the default table already has its
                        // columns, and calling InitializeAppDefaultsOptions on it again would add
                        // duplicate column names and throw.
                        mdtAppDefaultsOptions = new DataTable(AppOptionsTables.AppDefaultsTable.ToString());
                        InitializeAppDefaultsOptions();
                        // Added so the next WriteXML also saves this table.
                        mdsApplicationOptions.Tables.Add(mdtAppDefaultsOptions);
                    }

                    // Same adopt, merge or default rules as the application defaults block,
                    // applied to the SAP table.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.SAPDefaultsTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.SAPDefaultsTable.ToString()].Columns.Count == mdtSAPDefaultsOptions.Columns.Count)
                        {
                            mdtSAPDefaultsOptions = mdsApplicationOptions.Tables[AppOptionsTables.SAPDefaultsTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.SAPDefaultsTable.ToString()];
                            foreach (DataColumn dataColumn in mdtSAPDefaultsOptions.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    mdtSAPDefaultsOptions.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.SAPDefaultsTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtSAPDefaultsOptions);
                        }
                    }
                    else
                    {
                        mdtSAPDefaultsOptions = new DataTable(AppOptionsTables.SAPDefaultsTable.ToString());
                        InitializeSAPDefaultsOptions();
                        mdsApplicationOptions.Tables.Add(mdtSAPDefaultsOptions);
                    }

                    // Same rules again, for the auto update table.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.AutoUpdateTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.AutoUpdateTable.ToString()].Columns.Count == mdtAutoUpdateOptions.Columns.Count)
                        {
                            mdtAutoUpdateOptions = mdsApplicationOptions.Tables[AppOptionsTables.AutoUpdateTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.AutoUpdateTable.ToString()];
                            foreach (DataColumn dataColumn in mdtAutoUpdateOptions.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    mdtAutoUpdateOptions.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.AutoUpdateTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtAutoUpdateOptions);
                        }
                    }
                    else
                    {
                        mdtAutoUpdateOptions = new DataTable(AppOptionsTables.AutoUpdateTable.ToString());
                        InitializeAutoUpdateOptions();
                        mdsApplicationOptions.Tables.Add(mdtAutoUpdateOptions);
                    }

                    // Same rules again, for the production server table.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.ProductionServerTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.ProductionServerTable.ToString()].Columns.Count == mdtProductionServerOptions.Columns.Count)
                        {
                            mdtProductionServerOptions = mdsApplicationOptions.Tables[AppOptionsTables.ProductionServerTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.ProductionServerTable.ToString()];
                            foreach (DataColumn dataColumn in mdtProductionServerOptions.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    mdtProductionServerOptions.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.ProductionServerTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtProductionServerOptions);
                        }
                    }
                    else
                    {
                        mdtProductionServerOptions = new DataTable(AppOptionsTables.ProductionServerTable.ToString());
                        InitializeProductionServerOptions();
                        mdsApplicationOptions.Tables.Add(mdtProductionServerOptions);
                    }

                    if (mdsApplicationOptions.Tables[AppOptionsTables.SqlServerTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.SqlServerTable.ToString()].Columns.Count == mdtSqlServerOptions.Columns.Count)
                        {
                            mdtSqlServerOptions = mdsApplicationOptions.Tables[AppOptionsTables.SqlServerTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.SqlServerTable.ToString()];
                            // This table has no default row and may hold many entries, so every
                            // stored row is copied into a new row. Columns missing from the file
                            // stay DBNull: three stored rows holding only SqlServerAdd become
                            // three rows whose IsDefault is DBNull.
                            foreach (DataRow sourceRow in dtTempSource.Rows)
                            {
                                DataRow newRow = mdtSqlServerOptions.NewRow();
                                foreach (DataColumn dataColumn in mdtSqlServerOptions.Columns)
                                {
                                    if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                    {
                                        newRow[dataColumn.ColumnName] = sourceRow[dataColumn.ColumnName];
                                    }
                                }
                                mdtSqlServerOptions.Rows.Add(newRow);
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.SqlServerTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtSqlServerOptions);
                        }
                    }
                    else
                    {
                        mdtSqlServerOptions = new DataTable(AppOptionsTables.SqlServerTable.ToString());
                        // InitializeSqlServerOptions adds no row, so a missing SQL Server table
                        // loads as an empty list.
                        InitializeSqlServerOptions();
                        mdsApplicationOptions.Tables.Add(mdtSqlServerOptions);
                    }

                    // Same single-row rules, for the mail table.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.MailOptionsTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.MailOptionsTable.ToString()].Columns.Count == mdtMailOptions.Columns.Count)
                        {
                            mdtMailOptions = mdsApplicationOptions.Tables[AppOptionsTables.MailOptionsTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.MailOptionsTable.ToString()];
                            foreach (DataColumn dataColumn in mdtMailOptions.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    mdtMailOptions.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.MailOptionsTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtMailOptions);
                        }
                    }
                    else
                    {
                        mdtMailOptions = new DataTable(AppOptionsTables.MailOptionsTable.ToString());
                        InitializeMailOptions();
                        mdsApplicationOptions.Tables.Add(mdtMailOptions);
                    }

                    // A stored application defaults table adopted by the count test may still lack
                    // Locale, so the column is added with empty values. This happens before the
                    // wrappers are built below, so AppDefaultsOptions sees the column.
                    if (!mdtAppDefaultsOptions.Columns.Contains(AppDefaultsOptionsTableFields.Locale.ToString()))
                    {
                        mdtAppDefaultsOptions.Columns.Add(new DataColumn(AppDefaultsOptionsTableFields.Locale.ToString(), typeof(string)));
                    }

                    // Same single-row rules, for the error management table, whose IsTraceEnable
                    // value is read at the end of ReadXML.
                    if (mdsApplicationOptions.Tables[AppOptionsTables.ErrorManagementTable.ToString()] != null)
                    {
                        if (mdsApplicationOptions.Tables[AppOptionsTables.ErrorManagementTable.ToString()].Columns.Count == mdtErrorManagement.Columns.Count)
                        {
                            mdtErrorManagement = mdsApplicationOptions.Tables[AppOptionsTables.ErrorManagementTable.ToString()];
                        }
                        else
                        {
                            var dtTempSource = mdsApplicationOptions.Tables[AppOptionsTables.ErrorManagementTable.ToString()];
                            foreach (DataColumn dataColumn in mdtErrorManagement.Columns)
                            {
                                if (dtTempSource.Columns.Contains(dataColumn.ColumnName))
                                {
                                    mdtErrorManagement.Rows[0][dataColumn.ColumnName] = dtTempSource.Rows[0][dataColumn.ColumnName];
                                }
                            }
                            mdsApplicationOptions.Tables.Remove(AppOptionsTables.ErrorManagementTable.ToString());
                            mdsApplicationOptions.Tables.Add(mdtErrorManagement);
                        }
                    }
                    else
                    {
                        mdtErrorManagement = new DataTable(AppOptionsTables.ErrorManagementTable.ToString());
                        InitializeErrorManagement();
                        mdsApplicationOptions.Tables.Add(mdtErrorManagement);
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error in reading app options XML : ", ex);
                    // Every failure above, whether in reading, merging or a missing first row,
                    // surfaces as this exception. The original exception is only logged.
                    throw new AppOptionsException(AthenaEngineResource.IDM_ReadingAppOptionsFileFail);
                }

                // The wrappers are rebuilt over the final tables. The objects from
                // InitializeTableAndContainedObjects point at tables that may have been replaced,
                // so without this step the properties would keep reading the defaults.
                mobjAppDefaultsOptions = new AppDefaultsOptions(mdtAppDefaultsOptions);
                mobjSAPDefaultsOptions = new SAPDefaultsOptions(mdtSAPDefaultsOptions);
                mobjAutoUpdateOptions = new AutoUpdateOptions(mdtAutoUpdateOptions);
                mobjProductionServerOptions = new ProductionServerOptions(mdtProductionServerOptions);
                mobjSqlServerOptions = new SqlServerOptions(mdtSqlServerOptions);
                mobjMailOptions = new MailOptions(mdtMailOptions);
                mobjErrorManagement = new ErrorManagementOptions(mdtErrorManagement);
            }
            else
            {
                // No file exists, so the default tables built at the start become the DataSet's
                // contents.
                mdsApplicationOptions.Tables.Add(mdtAppDefaultsOptions);
                mdsApplicationOptions.Tables.Add(mdtSAPDefaultsOptions);
                mdsApplicationOptions.Tables.Add(mdtAutoUpdateOptions);
                mdsApplicationOptions.Tables.Add(mdtProductionServerOptions);
                mdsApplicationOptions.Tables.Add(mdtSqlServerOptions);
                mdsApplicationOptions.Tables.Add(mdtMailOptions);
                mdsApplicationOptions.Tables.Add(mdtErrorManagement);

                // The language is set only when a new file is created. A loaded file keeps its
                // stored value.
                mobjAppDefaultsOptions.DefaultLaunguage = AppDefaultsOptions.GetApplicationLanguage(GetLangPackOrOSCulture());
                // Creates AppOptions.xml with the defaults, so the next start takes the read
                // branch. A write failure raises AppOptionsException from inside the Instance
                // getter.
                WriteXML();
            }

            // Logging is configured only when tracing is on; otherwise log4net is left as it is.
            // This runs inside the Instance getter, so SetLog4NetConfiguration's own Instance
            // reads re-enter the lock and receive this instance.
            if (mobjErrorManagement.IsTraceEnable)
                SetLog4NetConfiguration();
        }
        /// <summary>
        /// This method initalizes the tables and objects
        /// </summary>
        /// <param name="pblnIsWSObject"></param>
        private void InitializeTableAndContainedObjects(bool pblnIsWSObject)
        {
            // The flag selects only which application defaults variant is built. Each call below
            // touches only its own table and wrapper, and all of them must run before ReadXML's
            // merge writes into the default rows.
            if (!pblnIsWSObject)
            {
                InitializeAppDefaultsOptions();
            }
            else
            {
                InitializeAppDefaultsOptionsForWS();
            }

            InitializeSAPDefaultsOptions();

            InitializeAutoUpdateOptions();

            InitializeProductionServerOptions();

            InitializeSqlServerOptions();

            InitializeMailOptions();

            InitializeErrorManagement();
        }

        /// <summary>
        /// This method Initialze the production server defaults table and object
        /// </summary>
        private void InitializeProductionServerOptions()
        {
            // Four columns and one default row. The wrapper then sets the warning off, the server
            // list empty, the reminder flag off and the reminder date to DateTime.MinValue.
            mdtProductionServerOptions.Columns.Add(ProductionServerOptionsTableFields.EnableProdServerWarning.ToString(), typeof(bool));
            mdtProductionServerOptions.Columns.Add(ProductionServerOptionsTableFields.LastReminderDate.ToString(), typeof(DateTime));
            mdtProductionServerOptions.Columns.Add(ProductionServerOptionsTableFields.ProdServerList.ToString(), typeof(string));
            mdtProductionServerOptions.Columns.Add(ProductionServerOptionsTableFields.RemindMeLater.ToString(), typeof(bool));

            mdtProductionServerOptions.Rows.Add(mdtProductionServerOptions.NewRow());

            mobjProductionServerOptions = new ProductionServerOptions(mdtProductionServerOptions);
            mobjProductionServerOptions.EnableProdServerWarning = false;
            mobjProductionServerOptions.LastReminderDate = DateTime.MinValue;
            mobjProductionServerOptions.ProdServerList = string.Empty;
            mobjProductionServerOptions.RemindMeLater = false;
        }

        /// <summary>
        /// This method Initialze the auto update defaults table and object
        /// </summary>
        private void InitializeAutoUpdateOptions()
        {
            // Two columns and one default row. The update period is kept in an int column, and the
            // last update date starts at DateTime.MinValue.
            mdtAutoUpdateOptions.Columns.Add(AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString(), typeof(int));
            mdtAutoUpdateOptions.Columns.Add(AutoUpdateOptionsTableFields.LastUpdateDate.ToString(), typeof(DateTime));

            mdtAutoUpdateOptions.Rows.Add(mdtAutoUpdateOptions.NewRow());

            // The default schedule passed to the wrapper is manual checking, with -1 in
            // IntNumberOfDays.
            AutoUpdateOptions.CheckForUpdates objCheckForUpdates = new AutoUpdateOptions.CheckForUpdates();
            objCheckForUpdates.CheckForUpdatesType = AutoUpdateOptions.CheckForUpdatesType.Manually;
            objCheckForUpdates.IntNumberOfDays = -1;

            mobjAutoUpdateOptions = new AutoUpdateOptions(mdtAutoUpdateOptions);
            mobjAutoUpdateOptions.CheckForUpdatesPeriod = objCheckForUpdates;
            mobjAutoUpdateOptions.LastUpdateDate = DateTime.MinValue;


        }

        /// <summary>
        /// This method Initialze the SAP defaults table and object
        /// </summary>
        private void InitializeSAPDefaultsOptions()
        {
            // Seven columns and one default row. Defaults are logon language "EN", date format
            // "DD.MM.YYYY", NumberFormatTypes.None_Decimal, regional settings on, and empty logon
            // ini and SSO64BitFile paths.
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.DefaultSAPLogonLanguage.ToString(), typeof(string));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.RememberLastLogon.ToString(), typeof(bool));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.DateFormat.ToString(), typeof(string));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.NumberFormat.ToString(), typeof(string));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.UseRegionalSettings.ToString(), typeof(bool));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.LogonIniFilePath.ToString(), typeof(string));
            mdtSAPDefaultsOptions.Columns.Add(SAPDefaultsOptionsTableFields.SSO64BitFile.ToString(), typeof(string));

            mdtSAPDefaultsOptions.Rows.Add(mdtSAPDefaultsOptions.NewRow());

            mobjSAPDefaultsOptions = new SAPDefaultsOptions(mdtSAPDefaultsOptions);
            mobjSAPDefaultsOptions.RememberLastLogonPassword = false;
            mobjSAPDefaultsOptions.DefaultSAPLogonLanguage = "EN";
            mobjSAPDefaultsOptions.DateFormat = "DD.MM.YYYY";
            mobjSAPDefaultsOptions.NumberFormat = NumberFormatTypes.None_Decimal;
            mobjSAPDefaultsOptions.UseRegionalSettings = true;
            mobjSAPDefaultsOptions.SapLogonIniPath = string.Empty;
            mobjSAPDefaultsOptions.SSO64BitFile = string.Empty;

        }

        /// <summary>
        /// This method Initialze the SqlServer defaults table and object
        /// </summary>
        private void InitializeSqlServerOptions()
        {
            // Only the columns are added. This is the only table given no default row, so the
            // default server list is empty.
            mdtSqlServerOptions.Columns.Add(SqlServerTableFields.SqlServerAdd.ToString(), typeof(string));
            mdtSqlServerOptions.Columns.Add(SqlServerTableFields.IsDefault.ToString(), typeof(bool));
            mobjSqlServerOptions = new SqlServerOptions(mdtSqlServerOptions);
        }

        /// <summary>
        /// This method Initialze the Mail defaults table and object
        /// </summary>
        private void InitializeMailOptions()
        {
            // Eight columns and one default row. Defaults are no host, credentials or sender, port
            // 25, attachment limit 10, and both UseTalberenEmail and UseDomainAuthentication on.
            mdtMailOptions.Columns.Add(MailOptionsFields.Host.ToString(), typeof(string));
            mdtMailOptions.Columns.Add(MailOptionsFields.Port.ToString(), typeof(string));
            mdtMailOptions.Columns.Add(MailOptionsFields.Username.ToString(), typeof(string));
            mdtMailOptions.Columns.Add(MailOptionsFields.Password.ToString(), typeof(string));
            mdtMailOptions.Columns.Add(MailOptionsFields.UseTalberenEmail.ToString(), typeof(bool));
            mdtMailOptions.Columns.Add(MailOptionsFields.AttachmentSizeLimit.ToString(), typeof(int));
            mdtMailOptions.Columns.Add(MailOptionsFields.UseDomainAuthentication.ToString(), typeof(bool));
            mdtMailOptions.Columns.Add(MailOptionsFields.FromEmailAddress.ToString(), typeof(string));

            mdtMailOptions.Rows.Add(mdtMailOptions.NewRow());

            mobjMailOptions = new MailOptions(mdtMailOptions);
            mobjMailOptions.Host = string.Empty;
            mobjMailOptions.Port = 25;
            mobjMailOptions.Username = string.Empty;
            mobjMailOptions.Password = string.Empty;
            mobjMailOptions.UseTalberenEmail = true;
            mobjMailOptions.AttachmentSizeLimit = 10;
            mobjMailOptions.FromEmailAddress = string.Empty;
            mobjMailOptions.UseDomainAuthentication = true;
        }

        /// <summary>
        /// This method Initialze the application defaults table and object
        /// </summary>
        private void InitializeAppDefaultsOptions()
        {
            // The table has 22 columns. ReadXML compares this count with each stored table, so
            // adding or removing a column here sends every existing stored application defaults
            // table through the merge path on its next load.
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathALF.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathLogFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathQXRFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathResultSource.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathDDFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.EnableAddin.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.PreviewRecords.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SheetName.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultNumberOfRecordsToDownload.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.StartRow.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.UseSAPFormatToDownloadData.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LogColumnXL.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LogColumnSpecified.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.Locale.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LocationX.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LocationY.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SizeX.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SizeY.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.IsMaximized.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.FileOpenMaxAttempt.ToString(), typeof(byte));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.UseFM.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LastRunAsAppType.ToString(), typeof(int));

            mdtAppDefaultsOptions.Rows.Add(mdtAppDefaultsOptions.NewRow());
            mobjAppDefaultsOptions = new AppDefaultsOptions(mdtAppDefaultsOptions);

            // Each default folder is created when missing, so the stored paths point at existing
            // folders. Four of them sit under the user's Documents folder; the data dictionary
            // folder sits under roaming application data.
            mobjAppDefaultsOptions.DefaultPathALF = Const_DefaultPathALF;
            if (!Directory.Exists(mobjAppDefaultsOptions.DefaultPathALF))
            {
                Directory.CreateDirectory(mobjAppDefaultsOptions.DefaultPathALF);
            }

            mobjAppDefaultsOptions.DefaultPathLogFile = Const_DefaultPathLogFile;
            if (!Directory.Exists(mobjAppDefaultsOptions.DefaultPathLogFile))
            {
                Directory.CreateDirectory(mobjAppDefaultsOptions.DefaultPathLogFile);
            }

            mobjAppDefaultsOptions.DefaultPathQryFile = Const_DefaultPathQryFile;
            if (!Directory.Exists(mobjAppDefaultsOptions.DefaultPathQryFile))
            {
                Directory.CreateDirectory(mobjAppDefaultsOptions.DefaultPathQryFile);
            }

            mobjAppDefaultsOptions.DefaultPathResultFile = Const_DefaultPathResultFile;
            if (!Directory.Exists(mobjAppDefaultsOptions.DefaultPathResultFile))
            {
                Directory.CreateDirectory(mobjAppDefaultsOptions.DefaultPathResultFile);
            }

            mobjAppDefaultsOptions.DefaultPathDDFile = Const_DefaultPathDDFile;
            if (!Directory.Exists(mobjAppDefaultsOptions.DefaultPathDDFile))
            {
                Directory.CreateDirectory(mobjAppDefaultsOptions.DefaultPathDDFile);
            }

            // Defaults: preview 100 records, download 500 records, start at row 2, LocationX/Y 313
            // and 137, SizeX/Y 814 and 630, not maximized, 10 for FileOpenMaxAttempt, UseFM on.
            // Locale, LogColumnXL and LastRunAsAppType are not set here.
            mobjAppDefaultsOptions.EnableAddin = false;
            mobjAppDefaultsOptions.PreviewRecords = 100;
            mobjAppDefaultsOptions.DefaultSheetName = AthenaEngineResource.AQ_IDC_Sheet1;
            mobjAppDefaultsOptions.DefaultNumberOfRecordsToDownload = 500;
            mobjAppDefaultsOptions.StartRow = 2;
            mobjAppDefaultsOptions.UseSAPFormatToDownloadData = false;
            mobjAppDefaultsOptions.LogColumnSpecified = false;
            mobjAppDefaultsOptions.LocationX = 313;
            mobjAppDefaultsOptions.LocationY = 137;
            mobjAppDefaultsOptions.SizeX = 814;
            mobjAppDefaultsOptions.SizeY = 630;
            mobjAppDefaultsOptions.IsMaximized = false;
            mobjAppDefaultsOptions.FileOpenMaxAttempt = 10;
            mobjAppDefaultsOptions.UseFM = true;
        }
        /// <summary>
        /// This method Initialize the application defaults table and object
        /// </summary>
        private void InitializeAppDefaultsOptionsForWS()
        {
            // Uses the same 22 column names as InitializeAppDefaultsOptions, with UseFM placed
            // before FileOpenMaxAttempt. It sets no folder paths and creates no directories.
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathALF.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathLogFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathQXRFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathResultSource.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultPathDDFile.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.EnableAddin.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.PreviewRecords.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SheetName.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.DefaultNumberOfRecordsToDownload.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.StartRow.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.UseSAPFormatToDownloadData.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LogColumnXL.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LogColumnSpecified.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.Locale.ToString(), typeof(string));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LocationX.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LocationY.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SizeX.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.SizeY.ToString(), typeof(int));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.IsMaximized.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.UseFM.ToString(), typeof(bool));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.FileOpenMaxAttempt.ToString(), typeof(byte));
            mdtAppDefaultsOptions.Columns.Add(AppDefaultsOptionsTableFields.LastRunAsAppType.ToString(), typeof(int));
            mdtAppDefaultsOptions.Rows.Add(mdtAppDefaultsOptions.NewRow());

            mobjAppDefaultsOptions = new AppDefaultsOptions(mdtAppDefaultsOptions);

            // The same preview, download, row and size defaults as InitializeAppDefaultsOptions.
            // FileOpenMaxAttempt and UseFM are left unset in the default row.
            mobjAppDefaultsOptions.EnableAddin = false;
            mobjAppDefaultsOptions.PreviewRecords = 100;
            mobjAppDefaultsOptions.DefaultSheetName = AthenaEngineResource.AQ_IDC_Sheet1;
            mobjAppDefaultsOptions.DefaultNumberOfRecordsToDownload = 500;
            mobjAppDefaultsOptions.StartRow = 2;
            mobjAppDefaultsOptions.UseSAPFormatToDownloadData = false;
            mobjAppDefaultsOptions.LogColumnSpecified = false;
            mobjAppDefaultsOptions.LocationX = 313;
            mobjAppDefaultsOptions.LocationY = 137;
            mobjAppDefaultsOptions.SizeX = 814;
            mobjAppDefaultsOptions.SizeY = 630;
            mobjAppDefaultsOptions.IsMaximized = false;

        }
    }
}
