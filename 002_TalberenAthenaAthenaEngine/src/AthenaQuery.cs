#region REFERENCES
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Security.Principal;
using System.Xml;

using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using Talberen.Athena.AthenaEngine.QBVisualInfo;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;
using Talberen.Common.SapConnectorApi;
using log4net;
using System.Security.Cryptography;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using System.Diagnostics;
using System.Reflection;
#endregion

namespace Talberen.Athena.AthenaEngine
{
    public partial class AthenaQuery
    {
        #region Delegaters
        /// <summary>
        /// This event will be raised when user clicks on editor button of the RTV in View Options dialog. 
        /// Subscriber should call DisplayRTVEditorDialog method to display editor dialog
        /// </summary>
        public event RunTimeVariablesEventHandler OnRunTimeVariables;
        public event OpenQueryFromEngineEventHandler OnQryOpenFromEngine;
        /// <summary>
        /// This event will be raised when there is no data to extract and Run Anyway option is false.
        /// Subscriber should set Run Anyway property to true to continue run.
        /// </summary>
        public event DataExistenceWarningEventHandler OnDataExistenceWarning;
        public event ExcelNumberOfRowsWarningEventHandler OnExcelNoOfRowsWarning;
        public event ShowRunningIconEventHandler OnShowRunningIcon;
        public event ProductionServerTasksEventHandler OnCheckProductionServer;
        public event EshuttleEventHandler OnEshuttleEvent;
        /// <summary>
        /// This event will be raised to update the RunInfo status message.
        /// </summary>
        /// <remarks>
        /// This message can also be used to logging.
        /// Subscriber should hadle appropriate length requirement.
        /// </remarks>
        public event FMWarningsEventHandler OnFMWarnings;
        public event CustomWarning OnCustomWarning;
        /// <summary>
        /// This will be called when Run task is trigerred on server from autorun tool.
        /// </summary>
        /// <remarks>
        /// This is to log task execution info.
        /// </remarks>
        public event RunTaskStatusEventHandler RunTaskStatusEvent;
        public event AthenaEngineWarningsEventHandler OnAthenaEngineWarnings;
        public static event DlgStringParam ConvertVisualDataIntoFieldList;
        public static event DlgStringParam ExtractJoinInfoFromVisualData;
        /// <summary>
        /// Lets callers check whether any handler is attached before they depend on the visual-data
        /// conversion event.
        /// </summary>
        public static bool ConvertFieldListEventNULL()
        {
            if (ConvertVisualDataIntoFieldList == null)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Fields
        //Writer object
        private ResultWriter _mobjResultWriter;
        //Editon of the engine.
        private AppEdition _menumAppEdition;

        private const string EncryptKey = "CHANGEME";
        #region Concept of Shuttle Group
        // This ShuttleQuery DataSet holds the data of the Query File.
        private DataSet mdsShuttleQuery = new DataSet("ShuttleQuery");
        // Path of the opened\saved file
        private string _qryFileName = string.Empty;
        #endregion
        private string _emailAddresses = string.Empty;
        private bool _isReadOnly;

        /// <summary>
        /// These flags are static, so they are shared by every AthenaQuery instance in the process,
        /// including linked queries opened during a chain walk.
        /// </summary>
        private static bool _queryDataChanged = false;
        private static bool _fieldListChanged = false;

        private ShowRunningIconEventArgs mobjShowRunningIconEventArgs;

        private bool _attachResultFile;
        /// <summary>
        /// Static, so setting it stops extraction for every AthenaQuery instance in the process,
        /// not just this one.
        /// </summary>
        private static bool _stopDataExtraction = false;
        // All Multilink Shuttle Files should be closed after execution
        // More time is required to close all shuttle files, so creating separate viarable for same
        private bool _isQueryProtected = false;
        private ServerRunnerDataForRun _mobjSrvrRunnerData;
        private LicenseInformation _monjLiscenceInformation;
        private bool _logErrorMsg;
        private LinkedQryInfo _mobjLinkedQryInfo;
        private DataTable mdtHeader = null; // To hold Version of Shuttle, File Description and User name
        private DataTable mdtRunInfo = null; // To hold all the extraction information related infromation, i.e count etc.
        private DataTable mdtVisualData = null; // To hold the joins and query tables information
        private DataTable mdtAdvanceRunInfo = null; // To hold Run time Message
        private DateTime mdtmRunStartTime = new DateTime();

        //To setting query parameters at run time(when we double click the .Key file from input file), to check whether the run behaviour is Excel or Analysis.
        private RunFormType _mobjRunFormType;

        //Frequently used object
        private Header _mobjHeader = null;
        private RunInfo _mobjRunInfo = null;
        private VisualData _mobjVisualData = null;
        private AdvanceRunInfo _mobjAdvanceRunInfo = null;
        private DataTable _mdtRunTimeVariable = null;
        private DataTable _mdtMapperData = null;


        private DataTable _mdtDeleteJoinsInfo = null;
        private FieldList _mobjQueryFieldList;
        private DataTable _mdtQueryNonOutputData = null;
        private WSInterface _mobjWSInterface;
        private QBVisualInfo.VisualInfo _mobjVisualInfo = null;

        AthenaEngineVersion _enumAthenaEnginerVer = AthenaEngineVersion.qs10000;

        private MailSendingState _isMailSent;

        private bool _linkQryRun;
        private bool _linkRunFail;

        private bool _errorFromEngine;
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructor
        public AthenaQuery(AppEdition penumAppEdition)
        {
            MenumAppEdition = penumAppEdition;
            // The shuttle tables must be created before the Header, VisualData and AdvanceRunInfo
            // wrappers are built on them by reference.
            InitalizeShuttleQueryTable();
            MobjHeader = new Header(ref mdtHeader);
            MobjVisualData = new VisualData(ref mdtVisualData);
            MobjAdvanceRunInfo = new AdvanceRunInfo(ref mdtAdvanceRunInfo); ;
            mobjShowRunningIconEventArgs = new ShowRunningIconEventArgs();
            _mobjQueryFieldList = new FieldList();
            _mobjVisualInfo = new QBVisualInfo.VisualInfo();
            // Subscribes to a static connector event; the handler holds this instance, so it stays
            // reachable for as long as the subscription lives.
            SapConnector.SAPConnectionState += new ConnectionStateEventHandler(SapConnector_SAPConnectionState);
            MobjSrvrRunnerData = new ServerRunnerDataForRun();
            MobjLicenseInformation = new LicenseInformation();
            _mobjLinkedQryInfo = new LinkedQryInfo();
        }
        #endregion

        //Modified the function to support remote call.

        public static Dictionary<string, DataTable> GetRunTimeVariableTable(string pstrRunTimeVariableCmdLine)
        {
            log.Debug("Parsing run time variable from the commandline argument.");
            //String to hold extracted data object
            Dictionary<string, DataTable> runTimeList = new Dictionary<string, DataTable>();

            //To hold script name
            string scriptName = string.Empty;
            string[] varSet;

            // The command line is split on "~~" into alternating parts: even positions hold a
            // script name, odd positions hold that script's "~"-separated variable list. Empty
            // parts are dropped, so "A~~~~B" yields two parts, not three.
            string[] varList = pstrRunTimeVariableCmdLine.Split(new string[] { "~~" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < varList.Length; i++)
            {
                // When only one part exists it is treated as a variable list, not a name, so it is
                // stored under an empty script name. With "S1~~v1~v2~~S2~~v3" the parts are S1,
                // "v1~v2", S2 and "v3", giving two entries keyed S1 and S2.
                if (i % 2 == 0 && varList.Length != 1)
                {
                    log.Debug("Get script name from the first parameter.");
                    // A name with no following variable list is read but never added to the
                    // result, so a trailing name is silently ignored.
                    scriptName = varList[i];
                }
                else
                {
                    log.Debug("Get script RTV from the Second parameter.");
                    // Each "~" piece is one variable; empty pieces are dropped, so a list of only
                    // separators gives a table with columns and no rows.
                    varSet = varList[i].Split(new string[] { "~" }, StringSplitOptions.RemoveEmptyEntries);

                    DataTable dt = new DataTable();
                    dt.Columns.Add(RunTimeDataTableFields.TableName.ToString(), typeof(string));
                    dt.Columns.Add(RunTimeDataTableFields.FieldName.ToString(), typeof(string));
                    dt.Columns.Add(RunTimeDataTableFields.VariableValue.ToString(), typeof(string));

                    foreach (string runTimeVar in varSet)
                    {
                        DataRow drRunTimeVariable = dt.NewRow();
                        // SplitVarInfo must return at least three parts (table, field, value) for
                        // every piece; fewer would fail on the indexing below.
                        String[] varInfo = SplitVarInfo(runTimeVar);
                        drRunTimeVariable[RunTimeDataTableFields.TableName.ToString()] = varInfo[0];
                        drRunTimeVariable[RunTimeDataTableFields.FieldName.ToString()] = varInfo[1];
                        drRunTimeVariable[RunTimeDataTableFields.VariableValue.ToString()] = varInfo[2];
                        dt.Rows.Add(drRunTimeVariable);
                    }
                    // Dictionary.Add throws if the same script name appears twice on the command
                    // line, so each script may carry only one variable list.
                    runTimeList.Add(scriptName, dt);
                }
            }
            log.Debug("Dictionary object filled with RTV format");
            return runTimeList;
        }

        #region Public Properties
        /// <summary>
        /// Type of the form which is instantiating this Athena Query.
        /// </summary>
        public RunFormType RunFormType
        {
            get
            {
                return _mobjRunFormType;
            }
            set
            {
                _mobjRunFormType = value;
            }
        }

        /// <summary>
        /// Flag to check whether encoding needs to be used or not. Used only for ADO.NET Writer
        /// </summary>        
        public bool UseEncoding { get; set; }

        /// <summary>
        /// Holds the no. of records extraction in a run.
        /// </summary>
        public int RecordsExtractedinRun { get; set; }

        /// <summary>
        /// Holds the License Information of Athena.
        /// </summary>
        public LicenseInformation MobjLicenseInformation
        {
            get
            {
                return _monjLiscenceInformation;
            }
            set
            {
                _monjLiscenceInformation = value;
            }
        }

        /// <summary>
        /// This info holds link query status and query link path
        /// </summary>
        public LinkedQryInfo MobjLinkedQryInfo
        {
            get
            {
                return _mobjLinkedQryInfo;
            }
            set
            {
                _mobjLinkedQryInfo = value;
            }
        }
        /// <summary>
        /// Holds the server runner setting required for QueryRunnerNet.exe to run on server.
        /// Even when a file runs on client machine
        /// </summary>
        public ServerRunnerDataForRun MobjSrvrRunnerData
        {
            get
            {
                return _mobjSrvrRunnerData;
            }
            set
            {
                _mobjSrvrRunnerData = value;
            }
        }
        /// <summary>
        /// Full Path of the query file to which the ShuttleQuery represents
        /// </summary>
        public string QryFileName
        {
            get
            {
                return _qryFileName;
            }
            set
            {
                // The path is trimmed when set through this property; a null value throws here.
                _qryFileName = value.Trim();
            }
        }

        /// <summary>
        /// The file is to be opened in read only mode
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                _isReadOnly = value;
            }
        }

        public static bool QueryDataCanged
        {
            get
            {
                return _queryDataChanged;
            }
            set
            {
                _queryDataChanged = value;
            }
        }
        public static bool FieldListChanged
        {
            get
            {
                return _fieldListChanged;
            }
            set
            {
                _fieldListChanged = value;
            }
        }

        /// <summary>
        /// Holds the Email Addresses
        /// </summary>
        public string EmailAddresses
        {
            get
            {

                return _emailAddresses;
            }
            set
            {
                // A null value throws here; an empty or whitespace-only value becomes an empty
                // string.
                _emailAddresses = value.Trim();
            }
        }       
        public bool AttachResultFile
        {
            get
            {
                return _attachResultFile;
            }
            set
            {
                _attachResultFile = value;
            }
        }

        /// <summary>
        /// Property is used to Stop data extraction
        /// </summary>
        public static bool StopDataExtraction
        {
            get
            {
                return _stopDataExtraction;
            }
            set
            {
                _stopDataExtraction = value;
            }
        }

        /// <summary>
        /// All Multilink Shuttle Files should be closed after execution
        /// </summary>
        public bool IsQueryProtected
        {
            get
            {
                return _isQueryProtected;
            }
            set
            {
                _isQueryProtected = value;
            }
        }

        /// <summary>
        /// Property to decide whether to Log Error in Error Log file, or just throw it out
        /// </summary>
        public bool LogErrorMsg
        {
            set
            {
                _logErrorMsg = value;
            }
        }
        /// <summary>
        /// Status of the mail sending.
        /// </summary>
        public MailSendingState IsMailSent
        {
            get
            {
                return _isMailSent;
            }
            set
            {
                _isMailSent = value;
            }
        }

        //Instead of deleting the RunInfo, changing it to read only option
        /// <summary>
        /// Property: MobjHeader
        /// Description: Helps to access the Header element of Shuttle Query.
        /// </summary>
        public Header MobjHeader
        {
            get
            {
                return _mobjHeader;
            }
            set
            {
                _mobjHeader = value;
            }
        }

        /// <summary>
        /// Property: MobjRunInfo
        /// Description: Helps to access the RunInfo element of Shuttle Query.
        /// </summary>
        public RunInfo MobjRunInfo
        {
            get
            {
                return _mobjRunInfo;
            }
            set
            {
                _mobjRunInfo = value;
            }
        }

        /// <summary>
        /// Property: MobjVisualData
        /// Description: Helps to access the VisualData element of Shuttle Query.
        /// </summary>
        public VisualData MobjVisualData
        {
            get
            {
                return _mobjVisualData;
            }
            set
            {
                _mobjVisualData = value;
            }
        }

        /// <summary>
        /// Helps to access AdvanceRun Information
        /// </summary>
        public AdvanceRunInfo MobjAdvanceRunInfo
        {
            get
            {
                return _mobjAdvanceRunInfo;
            }
            set
            {
                _mobjAdvanceRunInfo = value;
            }
        }
        #endregion


        #region Engine and Form Communication
        /// <summary>
        /// This property is a list of all the fields which to be fetched from the SAP.
        /// </summary>
        public FieldList MobjFieldList
        {
            get
            {
                return _mobjQueryFieldList;
            }
            set
            {
                _mobjQueryFieldList = value;
            }
        }

        public DataTable MdtRunTimeVariable
        {
            get
            {

                return _mdtRunTimeVariable;
            }
            set
            {
                _mdtRunTimeVariable = value;
            }
        }


        public DataTable MdtMapperData
        {
            get
            {

                return _mdtMapperData;
            }
            set
            {
                _mdtMapperData = value;
            }
        }


        #endregion

        #region Additional Properties
        public ResultWriter MobjResultWriter
        {
            get
            {
                return _mobjResultWriter;
            }
            set
            {
                _mobjResultWriter = value;
            }
        }
        #endregion

        /// <summary>
        /// To store information about deleted/unmatched joins from old query model so it can create new joins information based on new query design.
        /// </summary>
        public DataTable MdtDeletedJoinsInfo
        {
            get
            {
                return _mdtDeleteJoinsInfo;
            }
            set
            {
                _mdtDeleteJoinsInfo = value;
            }
        }

        public DataTable MdtQueryNonOutputData
        {
            get
            {
                return _mdtQueryNonOutputData;
            }
            set
            {
                _mdtQueryNonOutputData = value;
            }
        }

        public WSInterface ServerRunner
        {
            get
            {
                return _mobjWSInterface;
            }
        }

        public AthenaEngineVersion EngineVersion
        {
            get
            {
                return _enumAthenaEnginerVer;
            }
        }

        internal AppEdition MenumAppEdition
        {
            get
            {
                return _menumAppEdition;
            }
            set
            {
                _menumAppEdition = value;
            }
        }

        public QBVisualInfo.VisualInfo MobjVisualInfo
        {
            get
            {
                return _mobjVisualInfo;
            }
            set
            {
                _mobjVisualInfo = value;
            }
        }



        public List<AthenaQuery> ValidateLinkedQueryForRuntimeVars(AthenaQuery pobjAthenaQuery, List<AthenaQuery> plstQueryObjects)
        {
            // The shared change flags are saved here because opening each linked file below goes
            // through the normal open path, which may change them; the finally block puts the
            // caller's values back even if a link fails.
            bool queryDataChanged = QueryDataCanged;
            bool fieldListChanged = FieldListChanged;
            AthenaQuery Link_AthenaObj = null;

            try
            {
                // Every file path visited in this chain is recorded; meeting a path a second time
                // means the links form a loop, and the walk stops with an error instead of running
                // forever.
                List<string> LoopLinkPath = new List<string>();
                Link_AthenaObj = pobjAthenaQuery;

                //Get the Linked Access File and Compile All Statements
                Boolean IsValidlinkPath;
                string linkPath = pobjAthenaQuery.QryFileName;
                do
                {
                    if (LoopLinkPath.Contains(linkPath))
                        throw new Exception(AthenaEngineResource.MP_IDM_LoopLink_Publish);
                    LoopLinkPath.Add(linkPath);

                    // The starting query is added first, then each linked query in chain order, so
                    // the list order matches the run order of the links. Queries are appended to
                    // the caller's list, which is also returned.
                    plstQueryObjects.Add(Link_AthenaObj);
                    linkPath = Link_AthenaObj.MobjAdvanceRunInfo.LinkedQryPath;
                    // A link is followed only when the query is marked as linked and names a path;
                    // either condition alone ends the chain.
                    IsValidlinkPath = Link_AthenaObj.MobjAdvanceRunInfo.QueryLinked && !string.IsNullOrEmpty(linkPath);
                    if (IsValidlinkPath)
                    {
                        // Each linked file is opened in a fresh engine instance so its settings do
                        // not overwrite those of the query that links to it.
                        Link_AthenaObj = new AthenaQuery(AppEdition.querySHUTTLE);
                        Link_AthenaObj.Open(linkPath);

                        //While scheduling run with Runtime variables from Multilink query,
                        //Its giving Unhandled error message with behind links are having RTV and Field values
                        if (Link_AthenaObj.MobjResultWriter != null && Link_AthenaObj.MobjResultWriter is SqlServerWriter)
                        throw new Exception(string.Format(AthenaEngineResource.IDM_CantSchdule_RunTimeVar_Sql, linkPath));
                        // Linked queries whose output goes to a SQL Server table or a SharePoint
                        // list cannot be scheduled with runtime variables, so the whole chain is
                        // rejected as soon as one is found, naming that file.
                        if (Link_AthenaObj.MobjResultWriter != null && Link_AthenaObj.MobjResultWriter is SharePointListWriter)
                        throw new Exception(string.Format(AthenaEngineResource.IDM_CantSchdule_SPList, linkPath));
                    }

                } while (IsValidlinkPath);
            }
            finally
            {
                QueryDataCanged = queryDataChanged;
                FieldListChanged = fieldListChanged;
                // Only the local reference is cleared; queries already added to the list stay
                // reachable through it.
                Link_AthenaObj = null;
            }
            return plstQueryObjects;
        }

        /// <summary>
        /// Opens the file represented by spcified path
        /// </summary>
        /// <param name="pstrQueryFilePath"></param>
        public bool Open(string pstrQueryFilePath)
        {
            if (!File.Exists(pstrQueryFilePath))
            {
                throw new Talberen.Athena.AthenaEngine.ShuttleQuery.AthenaQueryException(string.Format(AthenaEngineResource.IDM_FileNotExist, pstrQueryFilePath));
            }
            #region Check Signature of .key file
            if (!Signatures.VerifySignXML(pstrQueryFilePath))
            {
                throw new Talberen.Athena.AthenaEngine.ShuttleQuery.AthenaQueryException(string.Format(AthenaEngineResource.IDM_SignatureMismatch, pstrQueryFilePath));
            }
            #endregion

            #region Start of Clean up old data - procedure (d / /)
            //Clean up old data.
            if (MdtRunTimeVariable != null)
            {
                // Runtime variables left from a previously opened query are dropped so they are
                // not applied to the new one.
                MdtRunTimeVariable.Clear();
                MdtRunTimeVariable = null;
            }
            #endregion

            // A new data set replaces the old one so no tables from the previous file survive if
            // reading fails part way.
            mdsShuttleQuery = new DataSet("ShuttleQuery");

            // The read-only check and the signature check run against the file on disk before its
            // contents are loaded. A file that fails the signature check is never read into the
            // data set.
            CheckIfReadOnly(pstrQueryFilePath);
            mdsShuttleQuery = UnicodedXml.ReadUnicodedXml(pstrQueryFilePath);
            // The backing field is set directly, so the path is not trimmed here as it would be
            // through QryFileName.
            _qryFileName = pstrQueryFilePath;

            //PerformPostReadXMLOperations
            PerformPostReadXMLOperations();
            return true;
        }

        /// <summary>
        /// OpenShuttle Query using XML Reader Instance. This is used by QueryRunner
        /// </summary>
        /// <param name="pobjXmlReader">An Instance of XML Reader Pointing to the Shuttle Query</param>
        public bool Open(XmlReader pobjXmlReader)
        {
            #region Start of Clean up old data - procedure (d / /)
            //Clean up old data.
            if (MdtRunTimeVariable != null)
            {
                MdtRunTimeVariable.Clear();
                MdtRunTimeVariable = null;
            }
            #endregion
            mdsShuttleQuery = new DataSet("ShuttleQuery");
            mdsShuttleQuery.ReadXml(pobjXmlReader);

            //PerformPostReadXMLOperations
            PerformPostReadXMLOperations();
            return true;
        }
        private static bool ClearChunkCallSent { get; set; }//AllowMultipleValue on RFC Chunking Mode Fails

    }
}
