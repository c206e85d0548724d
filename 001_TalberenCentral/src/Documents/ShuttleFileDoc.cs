/*
 * Represents a transaction script stored in the ShuttleFiles document library and decides what the
 * current user may do with it. Open reads the library metadata for the file into the private
 * fields. For a multiple-file entry it follows the entry to its separate meta info file and loads
 * that file's table of member paths into DtMetaInfo. GetGrantedAction then turns those fields, the
 * user's roles, the license and the paired data file into Run, Submit and Revise flags on
 * FileActions; CanSchedule and the tracking helpers read these flags, so Open and GetGrantedAction
 * have to run before them. CanRun, CanRecord and CanSchedule classify the target SAP server and
 * ask the configuration and user services through CanExecuteActionOnSAP, while UploadDoc and
 * GetFileMetaInfo write the same fields back out. Most failures are logged and rethrown wrapped in
 * BubbleUiException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Reflection;
using System.Windows.Forms;

using Talberen.Central.Client;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;

using Talberen.Central.Components;
using static Talberen.Central.Components.Roles;
using EnuFileType = Talberen.Central.Components.DocLib.EnuFileType;

using log4net;


namespace Talberen.Central.Documents
{
    /// <summary>
    /// Defines ShuttleFileDoc Component.
    /// </summary>
    public class ShuttleFileDoc : Document
    {
        #region Private Declarations 02-01-2012

        /// <summary>
        /// Transaction code of the script, read from the TCode metadata key by Open. It is sent to
        /// the user service when a Run is checked and written back as TCode on upload.
        /// </summary>
        string _sapObject = string.Empty;
        /// <summary>
        /// Set to true by Open when the library item is a multiple-file entry. It changes how
        /// GetGrantedAction matches the data file and which version CheckForTracking stamps on the
        /// data file.
        /// </summary>
        bool _isMultiple = false;
        string _comments = string.Empty;
        string _dueDate = string.Empty;
        string _reviewer = string.Empty;
        string _lastModified = string.Empty;
        string _approvalDate = string.Empty;
        /// <summary>
        /// Starts as the connected user's name, so a new, never-opened document counts as created
        /// by the current user. Open replaces it with the vti_author value, or clears it when the
        /// file has no library entry.
        /// </summary>
        string _createdBy = Components.Connection.Instance.UserName;
        string _taskLink = string.Empty;
        /// <summary>
        /// Default version for a new file. Open assigns this field directly from
        /// vti_sourcecontrolversion, so the normalisation in the Version setter does not apply to
        /// values read from the library.
        /// </summary>
        string _version = "V1.0";
        string _title = string.Empty;
        string _supportingDocuments = string.Empty;
        string _supportingDocumentsList = string.Empty;
        string _dataTemplatePath = string.Empty;
        string _dataTemplateVersion = string.Empty;
        string _localPath = string.Empty;
        string _filePath = string.Empty;
        bool _testRun = false;
        Int32 _actions = 0;
        bool _autoPost = false;
        bool _publishAsWebService = false;
        string _sapClient = string.Empty;
        string _sapSystemID = string.Empty;
        bool _systemPost = false;
        /// <summary>
        /// Whether the script may be run. Open sets it from the Runable key, and GetGrantedAction
        /// and CanSchedule both need it to be true before granting Run or Revise, or before
        /// scheduling on a production server.
        /// </summary>
        bool _runable = false;
        /// <summary>
        /// When true, a named runner must execute the script. GetGrantedAction then grants Run only
        /// to that runner, CanSchedule refuses production scheduling, and RunLaterOnServer and
        /// CheckForTarck skip tracking.
        /// </summary>
        bool _runnerRequired = false;
        bool _isServerFile = false;
        string _strStatus = string.Empty;
        string _dataReviewProcess = string.Empty;
        /// <summary>
        /// Filled by Open from CommonFunctions.CheckWorkFlowInProgress. While it is true,
        /// GetGrantedAction does not grant Revise.
        /// </summary>
        bool _isWorkFlowInProgress = false;
        bool _isMultiSheetFile = false;
        /// <summary>
        /// Passed by reference to GetUserRolesListOnFile at the end of Open. GetGrantedAction reads
        /// its CreatorOfFile flag when deciding Revise.
        /// </summary>
        UserRolesOnFile _objUserRolesOnFile = new UserRolesOnFile();
        string _dataSourceName = string.Empty;
        /// <summary>
        /// Supplies ApplicationUrl for the constructor and the current-site test in Open, and
        /// authenticates the configuration and user services. Several calls build their services
        /// with a local null IWindowsAuthentication instead of this field.
        /// </summary>
        private IWindowsAuthentication mAthentication;
        /// <summary>
        /// Run, Submit and Revise flags. GetGrantedAction recomputes them, and CanSchedule,
        /// TrackNoDataReviewFile and CheckForTracking read them.
        /// </summary>
        private ActionsOnFile _objfileActions = new ActionsOnFile();
        /// <summary>
        /// Library path of the meta info file of a multiple-file entry. SetMetaInfoOfOuterXmlTxr
        /// sets it, and Open runs its workflow check against it instead of the script path.
        /// </summary>
        string _metaInfoFilePath = string.Empty;
        string _recordingMode = string.Empty;
        /// <summary>
        /// Member table of a multiple-file entry, with at least the FilePath and LinkFileName
        /// columns used here. It is loaded once by SetMetaInfoOfOuterXmlTxr and shared with clones.
        /// </summary>
        private DataTable _dtMetaInfo;
        bool _isDocumentUploadType;
        /// <summary>
        /// One logger per class, named after the declaring type found through reflection.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        #endregion

        #region Public Methods 02-01-2012

        /// <summary>
        /// Constructor with IWindowsAuthentication parameter.
        /// </summary>
        /// <param name="winAuth"></param>
        public ShuttleFileDoc(IWindowsAuthentication winAuth)
        {
            // Kept for later service calls and site checks. A null argument makes the next lines
            // throw a NullReferenceException when ApplicationUrl is read.
            mAthentication = winAuth;
            ParentLib.Title = "TRANSACTION Scripts";
            // The parent library is the ShuttleFiles folder under the application URL. CombineUrl
            // joins the two parts.
            ParentLib.Path = CommonFunctions.CombineUrl(mAthentication.ApplicationUrl.ToString(), "ShuttleFiles/");
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or Sets SAPObject. TCode.
        /// </summary>
        public string SAPObject
        {
            get
            {
                return _sapObject;
            }
            set
            {
                _sapObject = value;
            }
        }

        /// <summary>
        /// Written into the RecordingMode column by GetFileMetaInfo, and only when the server
        /// version is V5_0 or later.
        /// </summary>
        public string RecordingMode
        {
            get
            {
                return _recordingMode;
            }
            set
            {
                _recordingMode = value;
            }
        }

        /// <summary>
        /// Gets or Sets Comments. ShuttleFile Comments.
        /// </summary>
        public string Comments
        {
            get
            {
                return _comments;
            }
            set
            {
                _comments = value;
            }
        }

        /// <summary>
        /// Gets or sets Due date. ShuttleFile dueday for review.
        /// </summary>
        public string DueDate
        {
            // Filled from TaskDueDate by Open, and written back under the same key by UploadDoc
            // and GetFileMetaInfo.
            get
            {
                return _dueDate;
            }
            set
            {
                _dueDate = value;
            }
        }

        /// <summary>
        /// Gets or sets Reviewer. ShuttleFile Reviewer for review.
        /// </summary>
        public string Reviewer
        {
            get
            {
                // After Open this holds the full user name resolved from the first Reviewer entry,
                // not the raw metadata text.
                return _reviewer;
            }
            set
            {
                _reviewer = value;
            }
        }

        /// <summary>
        /// Gets or sets Last modified date.
        /// </summary>
        public string LastModified
        {
            // Filled from vti_timelastmodified by Open and not written back by this class.
            get
            {
                return _lastModified;
            }
            set
            {
                _lastModified = value;
            }
        }

        /// <summary>
        /// Gets or sets ApprovalDate. ShuttleFile Approved date.
        /// </summary>
        public string ApprovalDate
        {
            get
            {
                return _approvalDate;
            }
            set
            {
                _approvalDate = value;
            }
        }

        /// <summary>
        /// Gets or sets CreatedBy. ShuttleFile Created By.
        /// </summary>
        public string CreatedBy
        {
            // Passed with Reviewer to the role lookups in Open and CanExecuteActionOnSAP, so
            // changing it changes the user's roles on the file.
            get
            {
                return _createdBy;
            }
            set
            {
                _createdBy = value;
            }
        }

        /// <summary>
        ///Gets or sets TaskLink.
        /// </summary>
        public string TaskLink
        {
            get
            {
                // Filled from vti_backlinkinfo by Open.
                return _taskLink;
            }
            set
            {
                _taskLink = value;
            }
        }

        /// <summary>
        /// Gets or sets Version. Document version.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }
            // The setter normalises to a leading V and at least one dot.
            set
            {
                _version = value;
                // The test ignores case, so a value such as "v2.1" is kept as it is.
                if (!_version.StartsWith("V", StringComparison.InvariantCultureIgnoreCase))
                {
                    _version = "V" + _version;
                }
                // Examples: "2" becomes "V2" and then "V2.0"; "V3" becomes "V3.0"; "V1.5" is
                // unchanged. A null value throws a NullReferenceException at the StartsWith call.
                if (!_version.Contains("."))
                {
                    _version += ".0";
                }
            }
        }

        /// <summary>
        /// Gets or sets Title. Name of the documet.
        /// </summary>
        public string Title
        {
            get
            {
                // Filled from vti_title by Open, or from the file name without its extension when
                // there is no library entry; it is written back under both Title and vti_title.
                return _title;
            }
            set
            {
                _title = value;
            }
        }

        /// <summary>
        /// Gets or sets Supporting Documents.
        /// </summary>
        public string SupportingDocuments
        {
            get
            {
                return _supportingDocuments;
            }
            set
            {
                _supportingDocuments = value;
            }
        }

        /// <summary>
        /// Gets or sets Supporting Documents List.
        /// </summary>
        public string SupportingDocumentsList
        {
            get
            {
                return _supportingDocumentsList;
            }
            set
            {
                _supportingDocumentsList = value;
            }
        }

        /// <summary>
        /// Gets or sets  Data Template Path.  For both TxDataFileDoc and ShuttleFileDoc         /// </summary>
        public string DataTemplatePath
        {
            // GetFileMetaInfo writes an empty template path and version for XMLForms scripts,
            // whatever this holds.
            get
            {
                return _dataTemplatePath;
            }
            set
            {
                _dataTemplatePath = value;
            }
        }

        /// <summary>
        /// Gets or sets Data Template Version.
        /// </summary>
        public string DataTemplateVersion
        {
            get
            {
                return _dataTemplateVersion;
            }
            set
            {
                _dataTemplateVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets localpath.
        /// </summary>
        public string LocalPath
        {
            get
            {
                return _localPath;
            }
            set
            {
                _localPath = value;
            }
        }

        /// <summary>
        /// Gets or Sets File Path.
        /// </summary>
        public string FilePath
        {
            get
            {
                // Set by Open to the argument it receives. Republish and the workflow check use it
                // as the library path.
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        /// <summary>
        /// Gets or Sets IsMultiple property.
        /// </summary>
        public bool IsMultiple
        {
            get
            {
                return _isMultiple;
            }
            set
            {
                _isMultiple = value;
            }
        }

        /// <summary>
        /// Gets or sets meta inforamtion file path in case of mulitple txr.
        /// </summary>
        public string MetaInfoFilePath
        {
            get
            {
                // Set only through SetMetaInfoOfOuterXmlTxr during Open; Republish reads the path
                // again from the metadata rather than from this property.
                return _metaInfoFilePath;
            }
            set
            {
                _metaInfoFilePath = value;
            }
        }

        /// <summary>
        /// Gets or Sets Test Run Property.
        /// </summary>
        public bool TestRun
        {
            get
            {
                return _testRun;
            }
            set
            {
                _testRun = value;
            }
        }

        /// <summary>
        /// Gets or Sets Actions.
        /// </summary>
        public Int32 Actions
        {
            get
            {
                return _actions;
            }
            set
            {
                _actions = value;
            }
        }

        /// <summary>
        /// Gets or sets AutoPost Property.
        /// </summary>
        public bool AutoPost
        {
            get
            {
                // When Open reads true for this, it also reads SAPSystemID and SAPClient.
                return _autoPost;
            }
            set
            {
                _autoPost = value;
            }
        }

        /// <summary>
        /// Gets or sets PublishAsWebService Property.
        /// </summary>
        public bool PublishAsWebService
        {
            get
            {
                // Open makes this true whenever the metadata key is missing, null or empty.
                return _publishAsWebService;
            }
            set
            {
                _publishAsWebService = value;
            }
        }

        /// <summary>
        /// Gets or Sets Client.
        /// </summary>
        public string SAPClient
        {
            get
            {
                return _sapClient;
            }
            set
            {
                _sapClient = value;
            }
        }

        /// <summary>
        ///Gets or sets SAPSystemID. SAP  Server
        /// </summary>
        public string SAPSystemID
        {
            get
            {
                return _sapSystemID;
            }
            set
            {
                _sapSystemID = value;
            }
        }

        /// <summary>
        /// Gets or Sets Runable.
        /// </summary>
        public bool Runable
        {
            get
            {
                return _runable;
            }
            set
            {
                _runable = value;
            }
        }

        /// <summary>
        /// Gets or Sets RunnerReqired.
        /// </summary>
        public bool RunnerRequired
        {
            get
            {
                return _runnerRequired;
            }
            set
            {
                _runnerRequired = value;
            }
        }

        /// <summary>
        /// Gets or Sets IsServerFile.
        /// </summary>
        public bool IsServerFile
        {
            get
            {
                // Not read by the methods here; GetGrantedAction calls
                // CommonFunctions.IsServerFile on the file name instead.
                return _isServerFile;
            }
            set
            {
                _isServerFile = value;
            }
        }

        /// <summary>
        /// Gets or Sets DataSourceName.
        /// </summary>
        public string DataSourceName
        {
            get
            {
                // Compared case-insensitively against "MSAccess", "MSExcel" and "XMLForms" to
                // choose the role and run rules.
                return _dataSourceName;
            }
            set
            {
                _dataSourceName = value;
            }
        }

        /// <summary>
        /// Gets or Sets UserRolesOnFile object.
        /// </summary>
        public UserRolesOnFile UserRolesOnFile
        {
            get
            {
                // Filled by Open; GetGrantedAction reads CreatorOfFile from it.
                return _objUserRolesOnFile;
            }
            set
            {
                _objUserRolesOnFile = value;
            }
        }

        /// <summary>
        /// Gets or sets SystemPost.
        /// </summary>
        public bool SystemPost
        {
            get
            {
                return _systemPost;
            }
            set
            {
                _systemPost = value;
            }
        }

        /// <summary>
        /// Gets or Sets ActionsOnFile object.
        /// </summary>
        public ActionsOnFile FileActions
        {
            get
            {
                // Callers should run GetGrantedAction first, because these flags keep their last
                // computed values.
                return _objfileActions;
            }
            set
            {
                _objfileActions = value;
            }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets or Sets Status. Current File Status.
        /// </summary>
        internal string Status
        {
            get
            {
                // Filled from the Status metadata key by Open.
                return _strStatus;
            }
            set
            {
                _strStatus = value;
            }
        }

        /// <summary>
        /// Gets or sets DataReviewProcess.
        /// </summary>
        internal string DataReviewProcess
        {
            get
            {
                // Filled from the DataReviewProcess metadata key by Open; the no-library branch of
                // Open does not clear it, but the off-site branch does.
                return _dataReviewProcess;
            }
            set
            {
                _dataReviewProcess = value;
            }
        }

        /// <summary>
        /// Gets or sets IsWorkFlowInProgress.
        /// </summary>
        internal bool IsWorkFlowInProgress
        {
            get
            {
                // Recomputed by Open for files with a library entry and reset to false otherwise.
                return _isWorkFlowInProgress;
            }
            set
            {
                _isWorkFlowInProgress = value;
            }
        }

        /// <summary>
        /// Gets or Sets IsMultiSheetFile
        /// </summary>
        internal bool IsMultiSheetFile
        {
            get
            {
                return _isMultiSheetFile;
            }
            set
            {
                _isMultiSheetFile = value;
            }
        }

        /// <summary>
        /// Gets or sets  IsDocumentUploadType
        /// </summary>
        internal bool IsDocumentUploadType
        {
            get
            {
                // Written to GetFileMetaInfo's IsDocumentUploadType column on V6_x servers and
                // later; the default is false.
                return _isDocumentUploadType;
            }
            set
            {
                _isDocumentUploadType = value;
            }
        }

        /// <summary>
        /// Gets or sets DtMetaInfo.
        /// </summary>
        internal DataTable DtMetaInfo
        {
            get
            {
                // Null unless Open found a multiple-file entry. IsExistingFile and
                // GetNextTxrNameInCaseOfLinked return their empty results while it is null.
                return _dtMetaInfo;
            }
            set
            {
                _dtMetaInfo = value;
            }
        }
        #endregion

        #region public implementation

        /// <summary>
        /// Publishes Datafile for RunLater Mode
        /// </summary>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <param name="pstrSheetName"></param>
        /// <returns></returns>
        public bool RunLaterOnServer(TxDataFileDoc pobjTxDataFileDoc, string pstrSheetName)
        {
            // Holds the tracking result. The method itself returns blnError.
            bool blnReturn = true;
            string TargetFolder = string.Empty;
            bool blnError = false;
            // Tracking runs only for a data file kept locally whose script does not require a
            // named runner.
            bool blnIsServerFile = CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName);
            if (!(blnIsServerFile) && !(RunnerRequired))
            {
                // TargetFolder is set only in this branch, so the data file is reopened only when
                // tracking was attempted.
                TargetFolder = pobjTxDataFileDoc.FileName;
                pobjTxDataFileDoc.SheetName = pstrSheetName;
                // With validate false and save true, a local data file whose Run flag is set is
                // stamped with this script and tracked through CheckForTracking.
                blnReturn = TrackNoDataReviewFile(false, true, pobjTxDataFileDoc);
            }

            if (!(string.IsNullOrEmpty(TargetFolder)))
            {
                // Reopens the data file from its own local name after tracking has updated it.
                pobjTxDataFileDoc.Open(TargetFolder);
            }

            return blnError;
        }
        /// <summary>
        /// Gets Meta Info table.
        /// </summary>
        /// <returns></returns>
        public DataTable GetMetaInfo()
        {
            try
            {
                objLog.Debug("CENTRAL: Get Meta Info Started");
                objLog.Debug("CENTRAL: Get Meta Info Success");
                // Returns the shared member table rather than a copy, so changes made by the
                // caller are seen by this document and its clones.
                return DtMetaInfo;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Publishing a script does nothing on the server here; it only tells the caller to keep
        /// the local file open.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            return EnuStepToDoAfterPublish.KeepLocalFileOpen;
        }

        /// <summary>
        /// Republish ShuttleFile.
        /// </summary>
        public void Republish()
        {
            objLog.Debug("CENTRAL: Republish Started");
            FileService objFileService = null;
            WorkflowService objWorkFlowService = null;
            Dictionary<string, object> META_INFO = null;
            try
            {
                // FilePath must already hold the library path, normally set by an earlier Open.
                string sitePath = this.FilePath;
                objFileService = new FileService();
                META_INFO = new Dictionary<string, object>();
                META_INFO = objFileService.GetDocumentMetaInfo(sitePath);
                string metainfoFilepath = this.FilePath;
                // A dictionary with more than one entry is taken to mean the file exists in the
                // library; otherwise nothing is republished and the method returns without error.
                if (META_INFO.Count > 1)
                {
                    // For a multiple-file entry, the republish targets its meta info file instead
                    // of the script. The content type test here ignores case.
                    if (META_INFO.ContainsKey("ContentType") && META_INFO["ContentType"].ToString().Equals("MultipleShuttleDoc", StringComparison.InvariantCultureIgnoreCase))
                    {
                        objLog.Debug("CENTRAL : meta info contains content type MultipleShuttleDoc ");
                        // A MultipleShuttleDoc item without a MetaInfoFilePath key throws
                        // KeyNotFoundException, which is rethrown wrapped.
                        metainfoFilepath = META_INFO["MetaInfoFilePath"].ToString();
                    }
                    IWindowsAuthentication objWA = null;
                    objWorkFlowService = new WorkflowService(objWA);
                    // Passes the current DataTemplatePath and DataTemplateVersion, so these should
                    // hold the values to republish with.
                    objWorkFlowService.SPFileRepublish(metainfoFilepath, this.DataTemplatePath, this.DataTemplateVersion);
                }
                objLog.Debug("CENTRAL: Republish Success");

            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Opens ShuttleFile and Gets Meta Data.
        /// </summary>
        /// <param name="pstrFileName"></param>
        public override void Open(string pstrFileName)
        {
            objLog.Debug("CENTRAL: open Started. parameters pstrFileName: " + pstrFileName);
            // Both FileName and the private path take the argument before any lookup, so even a
            // failed Open leaves them pointing at the new file.
            this.FileName = pstrFileName;
            this._filePath = pstrFileName;
            string strExtension = Path.GetExtension(this.FileName);
            // Only files inside the ShuttleFile library of the current site have metadata to read.
            // Any other path goes to the reset branch at the end.
            if (CommonFunctions.IsFileOfCurrentSite(this.FileName, EnuFileType.ShuttleFile, mAthentication.ApplicationUrl.ToString()))
            {
                objLog.Debug("CENTRAL : File is of current site");
                Dictionary<string, object> META_INFO = null;
                try
                {
                    if (CommonFunctions.IsFileOfCurrentSite(this.FileName, EnuFileType.ShuttleFile, mAthentication.ApplicationUrl.ToString()))
                    {
                        META_INFO = new Dictionary<string, object>();
                        // Depending on the license edition, this may also download the file
                        // version into the drafts folder.
                        META_INFO = GetDocumentMetaInfo(pstrFileName);
                        // A null dictionary ends Open early: the fields keep their earlier values
                        // and the user roles are not recomputed.
                        if (META_INFO == null)
                        {
                            objLog.Debug("CENTRAL : Document properties null");
                            return;
                        }
                        // One entry or fewer is treated as a file without a library item, and the
                        // descriptive fields are reset below.
                        if (META_INFO.Count > 1)
                        {
                            objLog.Debug("CENTRAL : file exists in document library");
                            if (META_INFO.ContainsKey("TCode") && META_INFO["TCode"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for TCode and not empty");
                                _sapObject = META_INFO["TCode"].ToString();
                            }
                            if (META_INFO.ContainsKey("DataSourceName") && META_INFO["DataSourceName"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for DataSourceName and not empty");
                                _dataSourceName = META_INFO["DataSourceName"].ToString();
                            }
                            if (META_INFO.ContainsKey("RunnerRequired") && META_INFO["RunnerRequired"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for RunnerRequired and not empty");
                                // Convert.ToBoolean accepts "True" or "false" in any case. Text
                                // such as "1" throws a FormatException, and the catch block then
                                // resets the fields and rethrows.
                                _runnerRequired = Convert.ToBoolean(META_INFO["RunnerRequired"].ToString());

                            }
                            if (META_INFO.ContainsKey("DataReviewProcess") && META_INFO["DataReviewProcess"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for DataReviewProcess and not empty");
                                _dataReviewProcess = META_INFO["DataReviewProcess"].ToString();
                            }

                            // This comparison is ordinal and case-sensitive, unlike the one in
                            // Republish.
                            if (META_INFO.ContainsKey("ContentType") && META_INFO["ContentType"] != null && META_INFO["ContentType"].ToString().Equals("MultipleShuttleDoc"))
                            {
                                objLog.Debug("CENTRAL : meta data contains key for MultipleShuttleDoc content type");
                                _isMultiple = true;
                                // META_INFO is passed by reference and replaced with the metadata
                                // of the meta info file, so every key read after this line comes
                                // from that file, not from the script item.
                                SetMetaInfoOfOuterXmlTxr(ref META_INFO);
                            }
                            // A matching content type ID also marks the entry as multiple. If both
                            // tests match, the table is already loaded and the second call only
                            // fetches the metadata again.
                            if (META_INFO.ContainsKey("ContentTypeId") && META_INFO["ContentTypeId"] != null && META_INFO["ContentTypeId"].ToString().Contains("0x010100E1C129CE368B4C6088EFB00D993BDE80"))
                            {
                                objLog.Debug("CENTRAL : meta data contains key for MultipleShuttleDoc content type");
                                _isMultiple = true;
                                SetMetaInfoOfOuterXmlTxr(ref META_INFO);
                            }

                            // A missing, null or empty AutoPost value gives false.
                            if (META_INFO.ContainsKey("AutoPost"))
                            {
                                if (META_INFO["AutoPost"] != null)
                                {
                                    if (META_INFO["AutoPost"].ToString().Length > 0)
                                    {
                                        objLog.Debug("CENTRAL : meta data contains key for AutoPost and not empty");
                                        _autoPost = Convert.ToBoolean(META_INFO["AutoPost"].ToString());
                                        if (_autoPost)
                                        {
                                            // With AutoPost true, SAPSystemID and SAPClient must
                                            // both be present and non-null, or a
                                            // KeyNotFoundException or NullReferenceException sends
                                            // Open to the catch block.
                                            _sapSystemID = META_INFO["SAPSystemID"].ToString();
                                            _sapClient = META_INFO["SAPClient"].ToString();
                                        }
                                    }
                                    else
                                    {
                                        _autoPost = false;
                                    }
                                }
                                else
                                {
                                    _autoPost = false;
                                }
                            }
                            else
                            {
                                _autoPost = false;
                            }

                            // Same rules as AutoPost. If both flags are true, the SAP system and
                            // client read here overwrite the ones just read.
                            if (META_INFO.ContainsKey("SystemPost"))
                            {
                                if (META_INFO["SystemPost"] != null)
                                {

                                    if (META_INFO["SystemPost"].ToString().Length > 0)
                                    {
                                        objLog.Debug("CENTRAL : meta data contains key for SystemPost and not empty");
                                        _systemPost = Convert.ToBoolean(META_INFO["SystemPost"].ToString());

                                        if (_systemPost)
                                        {
                                            _sapSystemID = META_INFO["SAPSystemID"].ToString();
                                            _sapClient = META_INFO["SAPClient"].ToString();
                                            objLog.Debug("CENTRAL : _sapSystemID : " + _sapSystemID + "_sapClient: " + _sapClient);
                                        }
                                    }
                                    else
                                    {
                                        _systemPost = false;
                                    }
                                }
                                else
                                {
                                    _systemPost = false;
                                }
                            }
                            else
                            {
                                _systemPost = false;
                            }

                            // Unlike AutoPost, a missing, null or empty Runable value leaves
                            // _runable as it was before this Open.
                            if (META_INFO.ContainsKey("Runable"))
                            {
                                if (META_INFO["Runable"] != null)
                                {
                                    string strRunable = META_INFO["Runable"].ToString();
                                    if (!(string.IsNullOrEmpty(strRunable)))
                                    {
                                        objLog.Debug("CENTRAL : meta data contains key for Runable and not empty");
                                        _runable = Convert.ToBoolean(strRunable);
                                    }
                                }
                            }

                            // A missing, null or empty value defaults to true here, the opposite
                            // of AutoPost and SystemPost.
                            if (META_INFO.ContainsKey("PublishAsWebService"))
                            {
                                objLog.Debug("CENTRAL : meta data contains key for PublishAsWebService");
                                if (META_INFO["PublishAsWebService"] != null)
                                {
                                    if (META_INFO["PublishAsWebService"].ToString().Length > 0)
                                    {
                                        _publishAsWebService = Convert.ToBoolean(META_INFO["PublishAsWebService"].ToString());
                                    }
                                    else
                                    {
                                        _publishAsWebService = true;
                                    }
                                }
                                else
                                {
                                    _publishAsWebService = true;
                                }
                            }
                            else
                            {
                                _publishAsWebService = true;
                            }

                            if (META_INFO.ContainsKey("Status") && META_INFO["Status"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for Status and not empty");
                                _strStatus = META_INFO["Status"].ToString();
                            }
                            if (META_INFO.ContainsKey("Comments") && META_INFO["Comments"] != null)
                            {
                                _comments = META_INFO["Comments"].ToString();
                            }
                            if (META_INFO.ContainsKey("vti_author") && META_INFO["vti_author"] != null)
                            {
                                // The author text goes through CommonFunctions.RemoveEscSeqs
                                // before being stored as the creator.
                                _createdBy = CommonFunctions.RemoveEscSeqs(META_INFO["vti_author"].ToString());
                            }
                            if (META_INFO.ContainsKey("TaskDueDate") && META_INFO["TaskDueDate"] != null)
                            {
                                _dueDate = META_INFO["TaskDueDate"].ToString();
                            }
                            if (META_INFO.ContainsKey("vti_timelastmodified") && META_INFO["vti_timelastmodified"] != null)
                            {
                                _lastModified = META_INFO["vti_timelastmodified"].ToString();
                            }
                            if (META_INFO.ContainsKey("Reviewer") && META_INFO["Reviewer"] != null)
                            {
                                string strReviewer = META_INFO["Reviewer"].ToString();
                                if (!(string.IsNullOrEmpty(strReviewer)))
                                {
                                    objLog.Debug("CENTRAL : meta data contains key for Reviewer and not empty");
                                    // Only the part before the first semicolon is kept, so "x;y"
                                    // gives "x". That part is then resolved to a full user name.
                                    strReviewer = strReviewer.Split(';')[0];
                                    _reviewer = CommonFunctions.GetFullUserName(strReviewer,mAthentication);
                                }
                            }
                            if (META_INFO.ContainsKey("vti_title") && META_INFO["vti_title"] != null)
                            {
                                _title = META_INFO["vti_title"].ToString();
                            }

                            if (META_INFO.ContainsKey("SupportingDocuments") && META_INFO["SupportingDocuments"] != null)
                            {
                                _supportingDocuments = META_INFO["SupportingDocuments"].ToString();
                            }

                            if (META_INFO.ContainsKey("SupportingDocumentsList") && META_INFO["SupportingDocumentsList"] != null)
                            {
                                _supportingDocumentsList = META_INFO["SupportingDocumentsList"].ToString();
                            }

                            if (META_INFO.ContainsKey("vti_sourcecontrolversion") && META_INFO["vti_sourcecontrolversion"] != null)
                            {
                                // Stored as read, without the V prefix and .0 suffix that the
                                // Version setter would add.
                                _version = META_INFO["vti_sourcecontrolversion"].ToString();
                            }

                            if (META_INFO.ContainsKey("vti_backlinkinfo") && META_INFO["vti_backlinkinfo"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for Vti_backlinkinfo");
                                _taskLink = META_INFO["vti_backlinkinfo"].ToString();
                            }

                            if (META_INFO.ContainsKey("DataTemplatePath") && META_INFO["DataTemplatePath"] != null)
                            {
                                _dataTemplatePath = META_INFO["DataTemplatePath"].ToString();
                            }

                            if (META_INFO.ContainsKey("DataTemplateVersion") && META_INFO["DataTemplateVersion"] != null)
                            {
                                _dataTemplateVersion = META_INFO["DataTemplateVersion"].ToString();
                            }

                            // An empty description leaves FileDescription unchanged.
                            if (META_INFO.ContainsKey("vti_description"))
                            {
                                string strDescription = META_INFO["vti_description"].ToString();
                                if (!(string.IsNullOrEmpty(strDescription)))
                                {
                                    this.FileDescription = strDescription;
                                }
                            }
                            if (META_INFO.ContainsKey("UniqueId") && META_INFO["UniqueId"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");
                                // new Guid throws a FormatException on a malformed UniqueId, which
                                // ends Open through the catch block.
                                UniqueID = new Guid(META_INFO["UniqueId"].ToString());
                            }
                            if (META_INFO.ContainsKey("ListID") && META_INFO["ListID"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");
                                // Loads the parent library's details from its list ID, replacing
                                // the title and path set by the constructor as far as Populate
                                // changes them.
                                this.ParentLib.Populate(new Guid(META_INFO["ListID"].ToString()));

                            }

                            string sFilePath = _filePath;
                            // For a multiple-file entry the workflow is checked on the meta info
                            // file. Its path was set a moment earlier by SetMetaInfoOfOuterXmlTxr.
                            if (_isMultiple)
                            {
                                sFilePath = _metaInfoFilePath;
                            }
                            _isWorkFlowInProgress = CommonFunctions.CheckWorkFlowInProgress(sFilePath, mAthentication);
                        }
                        else
                        {

                            // No library item: the descriptive fields are cleared and the title
                            // falls back to the file name, so a path ending in "Post.txr" gives
                            // "Post". TCode, data source, status and template fields are not
                            // cleared.
                            _comments = string.Empty;
                            _createdBy = string.Empty;
                            _title = Path.GetFileNameWithoutExtension(_filePath);
                            _version = string.Empty;
                            _supportingDocumentsList = string.Empty;
                            _supportingDocuments = string.Empty;
                            _reviewer = string.Empty;
                            _autoPost = false;
                            _sapClient = string.Empty;
                            _sapSystemID = string.Empty;
                            _isWorkFlowInProgress = false;
                            _runnerRequired = false;
                            _runable = false;

                        }
                    }
                    // Runs for both the library and the no-item branch, and uses the creator and
                    // reviewer just set, which may be empty.
                    GetUserRolesListOnFile(this.CreatedBy, this.Reviewer, ref _objUserRolesOnFile);
                }
                catch (Exception objException)
                {
                    // On any failure the same fields as in the no-item branch are reset before
                    // rethrowing, so the caller gets both the exception and a cleared document.
                    _comments = string.Empty;
                    _createdBy = string.Empty;
                    _title = Path.GetFileNameWithoutExtension(_filePath);
                    _version = string.Empty;
                    _supportingDocumentsList = string.Empty;
                    _supportingDocuments = string.Empty;
                    _reviewer = string.Empty;
                    _autoPost = false;
                    _sapClient = string.Empty;
                    _sapSystemID = string.Empty;
                    _isWorkFlowInProgress = false;
                    _runnerRequired = false;
                    _runable = false;
                    objLog.Error("CENTRAL: " + objException.Message, objException);
                    throw new BubbleUiException(objException.Message, objException);
                }
                finally
                {
                    META_INFO = null;
                }
            }
            else
            {
                // Off-site or local file: the creator goes back to the connected user, as for a
                // new document, and the workflow and template fields are cleared; TCode, title and
                // version keep their earlier values.
                _comments = string.Empty;
                _createdBy = Components.Connection.Instance.UserName;
                _dataReviewProcess = string.Empty;
                _dueDate = string.Empty;
                _lastModified = string.Empty;
                _reviewer = string.Empty;
                _taskLink = string.Empty;
                _supportingDocuments = string.Empty;
                _supportingDocumentsList = string.Empty;
                _dataTemplatePath = string.Empty;
                _runable = false;
                _runnerRequired = false;
            }
            objLog.Debug("CENTRAL: open Success.");
        }

        /// <summary>
        /// Tells whether action[Record,Run] can be execute on the SAP server with the credentails.
        /// </summary>
        /// <param name="pExecuteAction">Required Action.</param>
        /// <param name="pstrSapSystemId">SAP Server</param>
        /// <param name="pstrClient">SAP Client</param>
        /// <returns>Row holding the CanExecuteAction result.</returns>
        public DataRow CanExecuteActionOnSAP(EnuExecuteAction pExecuteAction, string pstrSapSystemId, string pstrClient, EnuFileType penuFileType, TxDataFileDoc pobjTxDataFileDoc)
        {
            try
            {
                // Returns row 0 of the service's answer, with CanExecuteAction set; CanRun also
                // reads TransactionPerJob from it.
                objLog.Debug("CENTRAL: Can Execute action on SAP Started. Parameter pExecuteAction: " + pExecuteAction + ", pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " + pstrClient + ", EnuFileType: " + penuFileType);
                bool blnCanExecuteAction = false;
                ArrayList arlArgs = new ArrayList();
                string strMessage = string.Empty;
                DataTable dtblOut = null;
                DataRow dRow = null;
                string strServerType = string.Empty;
                ConfigurationService objWSC = new ConfigurationService(mAthentication);
                UserService objWSU = new UserService(mAthentication);

                switch (pExecuteAction)
                {
                    case EnuExecuteAction.Record:
                        // Record checks only the server: row 0 tells whether the system and client
                        // are defined and what type of server it is. An empty result throws
                        // IndexOutOfRangeException, which is wrapped below.
                        dtblOut = objWSC.CheckServerType(pstrSapSystemId, pstrClient);
                        dRow = dtblOut.Rows[0];
                        blnCanExecuteAction = Convert.ToBoolean(dRow["IsServerExist"]);
                        strServerType = dRow["SapServerType"].ToString();
                        // Recording is refused on an undefined server and on one whose type is
                        // "Production", compared case-insensitively. The message is only kept in a
                        // local.
                        if (!(blnCanExecuteAction))
                        {
                            strMessage = string.Format(Client.eShuttleResources.IDM_ServerNotDefined, pstrSapSystemId, pstrClient);
                        }
                        else if (strServerType.Equals("Production", StringComparison.InvariantCultureIgnoreCase))
                        {
                            objLog.Debug("CENTRAL: Production server");
                            strMessage = string.Format(Client.eShuttleResources.IDM_ServerIsProduction, pstrSapSystemId, pstrClient);
                            blnCanExecuteAction = false;
                        }
                        // The decision is written into the service's own row so that callers read
                        // one column for both actions.
                        dRow["CanExecuteAction"] = blnCanExecuteAction;
                        break;
                    case EnuExecuteAction.Run:
                        // The roles come from this script's creator and reviewer unless the check
                        // is for a data file. In that case pobjTxDataFileDoc must not be null,
                        // because its creator and reviewer are used.
                        string strCreatedBy = _createdBy;
                        string strReviewer = _reviewer;
                        if (penuFileType == EnuFileType.DataFile)
                        {
                            strCreatedBy = pobjTxDataFileDoc.CreatedBy;
                            strReviewer = pobjTxDataFileDoc.Reviewer;
                        }
                        Int32 intCurUserRoles = GetUserRolesListOnFile(strCreatedBy, strReviewer);
                        // The user service decides with the SAP system, client, TCode, file type
                        // and role value; the three zeros are passed as they stand.
                        dtblOut = objWSU.CanExecuteAction(pstrSapSystemId, pstrClient, _sapObject, 0, 0, 0, Convert.ToInt32(penuFileType), intCurUserRoles);
                        // A refusal's text is taken from the Error column; the returned row still
                        // carries it for the caller.
                        blnCanExecuteAction = Convert.ToBoolean(dtblOut.Rows[0]["CanExecuteAction"]);
                        if (!(blnCanExecuteAction))
                        {
                            strMessage = dtblOut.Rows[0]["Error"].ToString();
                        }
                        break;
                }
                if (!blnCanExecuteAction)
                {
                    objLog.Debug("CENTRAL: CanExecuteAction false");
                }
                objLog.Debug("CENTRAL: Can Execute action on SAP Success. ");
                // For an action other than Record or Run, dtblOut stays null and this line throws
                // a NullReferenceException, which is rethrown wrapped.
                return dtblOut.Rows[0];
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }
        /// <summary>
        /// Gets Geranted Action list of client.
        /// </summary>
        /// <param name="pobjDocument"></param>
        public void GetGrantedAction(Document pobjDocument)
        {
            try
            {
                objLog.Debug("CENTRAL:  Granted Action of client for all types of file from transaction shuttle and Excel addin. Started ");
                // All three flags start false on each call, so a flag is true only if a rule below
                // grants it again.
                _objfileActions.Run = false;
                _objfileActions.Submit = false;
                _objfileActions.Revise = false;
                // MSAccess scripts use the simpler rules in the final else branch, which never
                // grant Revise.
                if (!DataSourceName.Equals("MSAccess", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (CommonFunctions.IsServerFile(this.FileName))
                    {
                        objLog.Debug("CENTRAL :  Server file");
                        // Run needs the script to be runnable and the user to hold the Runner
                        // role.
                        if (Runable && CurrentUersRoles.Runner)
                        {
                            if (RunnerRequired)
                            {
                                // With a named runner, Run is granted only for an online data
                                // file: not AutoPost, not SystemPost, and not scheduled.
                                if (!AutoPost && !SystemPost && pobjDocument is TxDataFileDoc)
                                {
                                    //OnLine Scenario
                                    TxDataFileDoc objTxDataFileDoc = (TxDataFileDoc)pobjDocument;

                                    if (!objTxDataFileDoc.IsFileScheduled)
                                    {
                                        #region Online scenario excluding premature launch
                                        // The data file must point at this very script, compared
                                        // case-insensitively.
                                        if (objTxDataFileDoc.ShuttleFilePath.Equals(this.FileName, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // On the SP2013Client connection the runner is matched
                                            // by numeric user ID; otherwise by user name, ignoring
                                            // case.
                                            if (Components.Connection.Instance.SpVersion == EnumSPVersion.SP2013Client)
                                            {
                                                IWindowsAuthentication objWa = null;
                                                SPClient objSpClient = new SPClient(objWa);
                                                Int32 intCurUserId = objSpClient.GetCurrentUserId();
                                                if (objTxDataFileDoc.RunnerId == intCurUserId)
                                                {
                                                    _objfileActions.Run = true;
                                                }
                                            }
                                            else
                                            {
                                                if (objTxDataFileDoc.Runner.Equals(Components.Connection.Instance.UserName, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    _objfileActions.Run = true;
                                                }
                                            }
                                        }
                                        #endregion
                                    }
                                }
                            }
                            else
                            {
                                if (pobjDocument is TxDataFileDoc)
                                {
                                    objLog.Debug("CENTRAL: document is datafile doc");
                                    TxDataFileDoc objTxDataFileDoc = (TxDataFileDoc)pobjDocument;
                                    //If the file is a server file and it is online (=premature launch) then run action is set false
                                    if (CommonFunctions.IsServerFile(objTxDataFileDoc.FileName))
                                    {
                                        if (!objTxDataFileDoc.IsFileScheduled)
                                        {

                                            // For the runSHUTTLE and None editions, Run is granted
                                            // when the data file points at this script.
                                            if (License.Instance.Edition == License.EnuCallingApp.runSHUTTLE || License.Instance.Edition == License.EnuCallingApp.None)
                                            {
                                                if (objTxDataFileDoc.ShuttleFilePath.Equals(this.FileName, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    //Online scenario with no scoped users
                                                    objLog.Debug("CENTRAL: Txdatafiledoc shuttle file pata is equal to current file");
                                                    this._objfileActions.Run = true;
                                                }
                                            }
                                            else if ((int)License.Instance.Edition >= 2 && (int)License.Instance.Edition <= 6)
                                            {
                                                if (!(IsMultiple))
                                                {
                                                    //Excel with xml forms and without scoped users.This logic wont work in case of multiple and multisheet
                                                    if (objTxDataFileDoc.ShuttleFilePath.Equals(this.FileName, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        objLog.Debug("CENTRAL: Txdatafiledoc shuttle file pata is equal to current file");
                                                        this._objfileActions.Run = true;
                                                    }
                                                }
                                                else
                                                {
                                                    //When we run a multiple from datafile doc then we shd log in with the DataFileDoc scenario
                                                    if (IsExistingFile(objTxDataFileDoc.ShuttleFilePath) && IsExistingFile(this.FileName))
                                                    {
                                                        objLog.Debug("CENTRAL: Txdatafiledoc shuttle file path is equal to current file");
                                                        this._objfileActions.Run = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //If the file is not a server file and if the user has run a Transaction from Shuttle option then set run action to true
                                        this._objfileActions.Run = true;
                                    }
                                }
                                else
                                {
                                    //This is for DataFileDoc Scenario. If the user has run a Transaction from Drafts folder then  set run action to true
                                    this._objfileActions.Run = true;
                                }
                            }
                        }
                        //Transaction Published as Webservice case.
                        if (pobjDocument is TxDataFileDoc)
                        {
                            objLog.Debug("CENTRAL: document is datafile doc");
                            // Whatever was granted above, a data file whose ContentType does not
                            // start with "DataFileDoc" loses Run.
                            TxDataFileDoc objTxDataFileDoc = (TxDataFileDoc)pobjDocument;
                            if (!objTxDataFileDoc.ContentType.StartsWith("DataFileDoc", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this._objfileActions.Run = false;
                            }
                        }

                        //For servers of version 6 and above the site setting decides whether files may be revised
                        bool blnAllowRevisionOfFiles = true;
                        if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V6_x)
                        {
                            blnAllowRevisionOfFiles = Convert.ToBoolean(SitePrefrence.SiteSetting["AllowRevisionOfFiles"]);
                        }

                        // Revise needs the Developer role, being the creator or a site admin, and
                        // a license that is not eShuttle-only or the automate product. The script
                        // must not be XMLForms, must be runnable, and must have no workflow in
                        // progress.
                        if (blnAllowRevisionOfFiles && (this._objUserRolesOnFile.CreatorOfFile || CurrentUersRoles.EShuttleSiteAdmin) && CurrentUersRoles.Developer)
                        {
                            objLog.Debug("CENTRAL: user is creator of file and have runner role");
                            if (!License.Instance.EShuttleLicenceOnly && License.Instance.ProductId != (Int32)EnuLicenseType.RUNSHUTTLE_AUTOMATE && !DataSourceName.Equals("XMLForms", StringComparison.InvariantCultureIgnoreCase))
                            {
                                objLog.Debug("CENTRAL: RunSHUTTLE license ");
                                if (!_isWorkFlowInProgress && Runable)
                                {
                                    this._objfileActions.Revise = true;
                                }
                            }
                        }

                    }
                    else if (CurrentUersRoles.Developer && !License.Instance.EShuttleLicenceOnly && License.Instance.ProductId != (Int32)EnuLicenseType.RUNSHUTTLE_AUTOMATE)
                    {
                        objLog.Debug("CENTRAL: RunSHUTTLE license ");
                        this._objfileActions.Submit = true;
                    }

                }
                else
                {
                    if (CommonFunctions.IsServerFile(this.FileName))
                    {
                        objLog.Debug("CENTRAL :  Server file");
                        // Server MSAccess scripts are run by holders of the AccessDeveloper role
                        // rather than the Runner role.
                        if (Runable && CurrentUersRoles.AccessDeveloper)
                        {
                            this._objfileActions.Run = true;
                        }
                    }
                    else if (CurrentUersRoles.AccessDeveloper && !License.Instance.EShuttleLicenceOnly && License.Instance.ProductId != (Int32)EnuLicenseType.RUNSHUTTLE_AUTOMATE)
                    {
                        objLog.Debug("CENTRAL: RunSHUTTLE license ");
                        this._objfileActions.Submit = true;
                    }
                }
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Uploads ShuttleFile.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");
            FileService objFileService = null;
            Dictionary<string, object> META_INFO = null;
            // This state value is passed unchanged to both SaveDocument and CheckInDocument.
            string strState = "1";
            try
            {
                // Uploads to FileDestination. FileName is the local file whose name becomes
                // LinkFileName.
                string sitePath = this.FileDestination;
                objFileService = new FileService();
                META_INFO = new Dictionary<string, object>();
                META_INFO = objFileService.GetDocumentMetaInfo(sitePath);
                // An existing library item has its upload information updated and is checked out
                // before being overwritten; a new item registers its upload against the site URL
                // instead.
                if (META_INFO.Count > 1)
                {
                    objLog.Debug("CENTRAL: metaInfo.Count > 1");
                    objFileService.UpdateUploadedFileInformation(sitePath, true, false);
                    objFileService.CheckOutDocument(sitePath);
                    META_INFO.Clear();
                }
                else
                {
                    objFileService.SaveUploadedFileInformation(Components.Connection.Instance.SiteUrl, sitePath);
                }
                // The dictionary is emptied again so that it holds only the keys added below. Add
                // would throw on a key left over from the lookup.
                META_INFO.Clear();
                // The title is written under both the display key and vti_title, matching the key
                // that Open reads it back from.
                META_INFO.Add("vti_title", Title);
                META_INFO.Add("Title", Title);
                META_INFO.Add("LinkFileName", System.IO.Path.GetFileName(FileName));
                META_INFO.Add("TCode", SAPObject);
                META_INFO.Add("DataSourceName", DataSourceName);
                META_INFO.Add("Reviewer", Reviewer);
                META_INFO.Add("ApprovalDate", string.Empty);
                META_INFO.Add("TaskDueDate", DueDate);
                META_INFO.Add("Comments", Comments);
                META_INFO.Add("SupportingDocumentsList", SupportingDocumentsList);
                META_INFO.Add("SupportingDocuments", SupportingDocuments);
                META_INFO.Add("DataTemplatePath", DataTemplatePath);
                META_INFO.Add("DataTemplateVersion", DataTemplateVersion);
                // Only servers of version V5_0_1_6 or later receive the description.
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V5_0_1_6)
                {
                    META_INFO.Add("Description", FileDescription);
                }
                // Uploads are always marked as a single ShuttleFileDoc with its fixed content type
                // ID, so Open will not take them for a multiple-file entry.
                META_INFO.Add("ContentType", "ShuttleFileDoc");
                META_INFO.Add("ContentTypeId", "0x0101005925722AF397436E80A261E55958AAEE00D78164F893844A9190547B233052798B00D6194D704D5C40E1B1AA196FBCA5BADC");
                // Save, metadata update and check-in run in this order; the metadata is written
                // again after the save so that the item carries it before check-in.
                objFileService.SaveDocument(FileDestination, FileName, META_INFO, false, strState, this.ParentLib.Id, this.ParentLib.Title);
                objFileService.SetDocumentMetaInfo(FileDestination, META_INFO);
                objFileService.CheckInDocument(FileDestination, "nothing", strState);
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL :" + objException.Message, objException);
                // Unlike most methods here, failures are rethrown as a plain Exception that
                // carries only the message, not the original exception.
                throw new Exception(objException.Message);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
        }

        /// <summary>
        /// Receive Meta Information of single States file. [For Upload Document Workflow Activity]
        /// </summary>
        /// <returns></returns>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable objMetaInfo = null;
            try
            {
                // The table is named "ShuttleFiles", because that text has no extension to strip.
                objMetaInfo = new DataTable(Path.GetFileNameWithoutExtension("ShuttleFiles"));
                objMetaInfo.Columns.Add("Title", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("vti_title", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("LinkFileName", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("TCode", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("DataSourceName", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("Reviewer", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("ApprovalDate", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("TaskDueDate", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("Comments", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("SupportingDocumentsList", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("SupportingDocuments", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("DataTemplatePath", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("DataTemplateVersion", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("ContentType", Type.GetType("System.String"));
                objMetaInfo.Columns.Add("Url", Type.GetType("System.String"));
                // The optional columns depend on the server version. Each row write below is
                // guarded by the same test, because writing to a missing column throws
                // ArgumentException.
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V5_0)
                {
                    objMetaInfo.Columns.Add("RecordingMode", Type.GetType("System.String"));
                }
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V5_0_1_6)
                {
                    objMetaInfo.Columns.Add("Description", Type.GetType("System.String"));
                }

                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V6_x)
                {
                    objMetaInfo.Columns.Add("IsDocumentUploadType", Type.GetType("System.Boolean"));
                }

                DataRow dr = objMetaInfo.NewRow();
                dr["Title"] = this.Title;
                dr["vti_title"] = this.Title;
                dr["LinkFileName"] = System.IO.Path.GetFileName(this.FileName);
                dr["TCode"] = this.SAPObject;
                dr["Reviewer"] = this.Reviewer;
                dr["ApprovalDate"] = string.Empty;
                dr["TaskDueDate"] = this.DueDate;
                dr["Comments"] = this.Comments;
                dr["SupportingDocumentsList"] = this.SupportingDocumentsList;
                dr["SupportingDocuments"] = this.SupportingDocuments;
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V5_0_1_6)
                {
                    dr["Description"] = this.FileDescription;
                }
                //--xml form--
                if (DataSourceName.Equals("XMLForms", StringComparison.InvariantCultureIgnoreCase))
                {
                    dr["DataTemplatePath"] = string.Empty;
                    dr["DataTemplateVersion"] = string.Empty;
                }
                else
                {
                    dr["DataTemplatePath"] = this.DataTemplatePath;
                    dr["DataTemplateVersion"] = this.DataTemplateVersion;
                }
                dr["ContentType"] = "ShuttleFileDoc";

                // Url is the upload destination, so FileDestination should be set before this is
                // called.
                dr["Url"] = this.FileDestination;
                dr["DataSourceName"] = this.DataSourceName;
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V5_0)
                {
                    dr["RecordingMode"] = RecordingMode;
                }
                if (License.Instance.ServerVersion >= CommonConstants.EnumServerVersion.V6_x)
                {
                    dr["IsDocumentUploadType"] = IsDocumentUploadType;
                }

                // The returned table always holds exactly one row describing this script.
                objMetaInfo.Rows.Add(dr);
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL :" + objException.Message, objException);
                throw new Exception(objException.Message);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
            return objMetaInfo;
        }

        /// <summary>
        /// Tells properties to dialog level (From TransactionFile Component).
        /// </summary>
        /// <returns></returns>
        public bool CanSchedule()
        {
            try
            {
                objLog.Debug("CENTRAL: Check user can schedule or not Started.");
                string strErrorMessage = string.Empty;
                UserService objWSU = new UserService(mAthentication);
                // The role checks depend on the data source: MSAccess needs the local
                // AccessDeveloper role, and every other source needs the server Runner role.
                if (_dataSourceName.Equals("MSAccess", StringComparison.InvariantCultureIgnoreCase))
                {
                    //  1. For Access files, user must be a Dev or AccessDev
                    objLog.Debug("CENTRAL: datasourcename is MSAccess");
                    if (!Talberen.Central.Components.Roles.CurrentUersRoles.AccessDeveloper)
                    {
                        objLog.Debug("CENTRAL: user is not runner doesn't have accesss developer role.");
                        strErrorMessage += Talberen.Central.Client.eShuttleResources.IDM_ScheduleAccessDevRole;
                    }
                }
                else
                {
                    // The user service answers with an ArrayList whose first element is the role
                    // result.
                    ArrayList alstOutput = objWSU.CheckRoleByRoleId(Convert.ToInt32(Talberen.Central.Components.Roles.EnuUserRolesOnServer.Runner));
                    bool blnReturn = Convert.ToBoolean(alstOutput[0]);
                    if (!(blnReturn))
                    {
                        objLog.Debug("CENTRAL: user is not runner.");
                        //2. for non-access case, user must be a Runner
                        strErrorMessage += Talberen.Central.Client.eShuttleResources.IDM_ScheduleTxRunnerRole;
                    }
                }

                // The message text only decides the result: any text means false. It is not
                // returned or shown.
                if (strErrorMessage.Trim().Length > 0)
                {
                    return false;
                }
                objLog.Debug("CENTRAL: Check user can schedule or not Success.");
                return true;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Checks whether user is Developer.
        /// </summary>
        /// <returns></returns>
        public bool CheckRoleForRecord()
        {
            try
            {
                objLog.Debug("CENTRAL: Check Role For Record Started.");
                UserService objWSU = new UserService(mAthentication);
                // The answer's first element is the Developer role result and the second is the
                // message shown when the role is missing.
                ArrayList alstOutput = objWSU.CheckRoleByRoleId(Convert.ToInt32(EnuUserRolesOnServer.Developer));
                bool blnOut = Convert.ToBoolean(alstOutput[0]);
                if (!(blnOut))
                {
                    MessageBox.Show(alstOutput[1].ToString(), Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                objLog.Debug("CENTRAL: Check Role For Record Success.");
                return (blnOut);
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Checks whether user can Record.
        /// </summary>
        /// <param name="pdtblArgs"></param>
        /// <param name="pdtblOutTable"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        public void CanRecord(DataTable pdtblArgs, DataTable pdtblOutTable, TxDataFileDoc pobjTxDataFileDoc)
        {
            try
            {
                objLog.Debug("CENTRAL: Can Record Started.");
                // Both tables must already have a row 0. The output row needs a ReturnValue
                // column.
                DataRow dRow = pdtblOutTable.Rows[0];
                // ExecuteAction is parsed ignoring case, so "record" gives
                // EnuExecuteAction.Record; unknown text throws ArgumentException, which is
                // wrapped.
                EnuExecuteAction penuExecuteAction = (EnuExecuteAction)Enum.Parse(typeof(EnuExecuteAction), pdtblArgs.Rows[0]["ExecuteAction"].ToString(), true);
                // The check runs as a ShuttleFile without a data file, so a Run check uses this
                // script's creator and reviewer.
                DataRow dtRow = CanExecuteActionOnSAP(penuExecuteAction, pdtblArgs.Rows[0]["SapSystemName"].ToString(), pdtblArgs.Rows[0]["SapClient"].ToString(), EnuFileType.ShuttleFile, null);
                dRow["ReturnValue"] = Convert.ToBoolean(dtRow["CanExecuteAction"]);
                objLog.Debug("CENTRAL: Can Record Success.");
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Checks whether User can Run.
        /// </summary>
        /// <param name="pdtblArgs"></param>
        /// <param name="pdtblOutTable"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <param name="pobjDocLibenuFileType"></param>
        public void CanRun(DataTable pdtblArgs, DataTable pdtblOutTable, TxDataFileDoc pobjTxDataFileDoc, EnuFileType pobjDocLibenuFileType)
        {
            try
            {
                objLog.Debug("CENTRAL: Can Run on server Started ");
                string strErrorMessage = string.Empty;
                bool blnCanRunOnProduction = false;
                DataRow dRow = pdtblOutTable.Rows[0];
                // The output row is preset to a refusal, so each early return below leaves
                // ReturnValue false, Error empty, XL_CheckinAtEnd false and TransactionPerJob 0.
                dRow["ReturnValue"] = false;
                dRow["Error"] = "";
                dRow["XL_CheckinAtEnd"] = Convert.ToBoolean(false); ;
                dRow["TransactionPerJob"] = 0;

                // ValidateRun must hold text that Convert.ToBoolean accepts, such as "True".
                bool blnValidate = Convert.ToBoolean(pdtblArgs.Rows[0]["ValidateRun"].ToString());

                IWindowsAuthentication objWA = null;
                Servers objServers = new Servers(objWA);
                //Get server type from name and client of server
                string strSapSystemName = pdtblArgs.Rows[0]["SapSystemName"].ToString();
                string strClient = pdtblArgs.Rows[0]["SapClient"].ToString();
                SAPServer enuSAPServer = objServers.GetServerType(strSapSystemName, strClient);

                // blnCanRunOnProduction gates every server type, not only production ones, before
                // the SAP policy check.
                if (enuSAPServer == SAPServer.Production)
                {
                    objLog.Debug("CENTRAL: Production server ");
                    if (!blnValidate)
                    {
                        if (_dataSourceName.Equals("MSAccess", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //  1. For Access files, user must be a Dev or AccessDev
                            objLog.Debug("CENTRAL: datasourcename is MSAccess");
                            if (CurrentUersRoles.AccessDeveloper)
                            {
                                objLog.Debug("CENTRAL: user have Access Developer Role role ");
                                // With the role held, the CanRunOnProduction argument decides;
                                // when it allows the run, the data file is marked to be checked in
                                // at the end.
                                if (Convert.ToBoolean(pdtblArgs.Rows[0]["CanRunOnProduction"]))
                                {
                                    blnCanRunOnProduction = true;
                                    dRow["XL_CheckinAtEnd"] = Convert.ToBoolean(true);
                                }
                                else // run on production server is not set. meta info value  is set to false. 
                                {
                                    pdtblOutTable.Rows[0]["ReturnValue"] = false;
                                    strErrorMessage = string.Format(Client.eShuttleResources.IDM_ServerIsProduction, strSapSystemName, strClient);
                                }
                            }
                            else
                            {
                                strErrorMessage = Client.eShuttleResources.IDM_AccessDeveloperRoleRoleRequired;
                            }
                        }
                        else
                        {
                            if (CurrentUersRoles.Runner)
                            {
                                objLog.Debug("CENTRAL: user have runner role ");
                                if (Convert.ToBoolean(pdtblArgs.Rows[0]["CanRunOnProduction"]))
                                {
                                    blnCanRunOnProduction = true;
                                    dRow["XL_CheckinAtEnd"] = Convert.ToBoolean(true);
                                }
                                else // run on production server is not set. meta info value  is set to false. 
                                {
                                    pdtblOutTable.Rows[0]["ReturnValue"] = false;
                                    // For Excel data, a data file held on the server gets the
                                    // save-locally message instead of the production message.
                                    if (_dataSourceName.Equals("MSExcel", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        if (CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName))
                                        {
                                            objLog.Debug("CENTRAL: datafile is server file. save locally ");
                                            strErrorMessage = Client.eShuttleResources.IDM_SaveDatafileLocally;
                                        }
                                        else
                                        {
                                            strErrorMessage = string.Format(Client.eShuttleResources.IDM_ServerIsProduction, strSapSystemName, strClient);
                                        }
                                    }
                                    else
                                    {
                                        strErrorMessage = string.Format(Client.eShuttleResources.IDM_ServerIsProduction, strSapSystemName, strClient);
                                    }
                                }
                            }
                            else
                            {
                                strErrorMessage = Client.eShuttleResources.IDM_RunnerRoleRequired;
                            }
                        }
                    }
                    else
                    {
                        // A validation run on production passes this step without any role check.
                        objLog.Debug("CENTRAL: validate true ");
                        //2. Validate case is always allowed on production servers.
                        blnCanRunOnProduction = true;
                    }
                }
                else if (enuSAPServer == SAPServer.Non_Production)
                {
                    objLog.Debug("CENTRAL:Non Production server ");
                    // On a non-production server a data file held on the server is refused with an
                    // information box, and a local one is allowed.
                    if (pobjTxDataFileDoc != null)
                    {
                        if (CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName))
                        {
                            objLog.Debug("CENTRAL: datafile is server file");
                            MessageBox.Show(Client.eShuttleResources.IDM_SaveLocallyNonProductionRun, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            blnCanRunOnProduction = true;
                        }
                    }
                    else
                    {
                        // Without a data file, only XMLForms scripts may continue on a
                        // non-production server.
                        if (DataSourceName.Equals("XMLForms", StringComparison.InvariantCultureIgnoreCase))
                        {
                            blnCanRunOnProduction = true;
                        }
                    }
                }
                else
                {
                    //5. Means there are no servers defined.
                    strErrorMessage = string.Format(Client.eShuttleResources.IDM_ServerNotDefined, strSapSystemName, strClient);
                }
                if (!blnCanRunOnProduction)
                {
                    return;
                }
                else
                {
                    DataRow objCanExecuteActionOnSAP = null;
                    EnuExecuteAction penuExecuteAction = (EnuExecuteAction)Enum.Parse(typeof(EnuExecuteAction), pdtblArgs.Rows[0]["ExecuteAction"].ToString(), true);
                    // The SAP policy check runs only after the server-type step allowed it, using
                    // the file type and data file the caller passed.
                    objCanExecuteActionOnSAP = CanExecuteActionOnSAP(penuExecuteAction, strSapSystemName, strClient, pobjDocLibenuFileType, pobjTxDataFileDoc);
                    if (!Convert.ToBoolean(objCanExecuteActionOnSAP["CanExecuteAction"]))
                    {

                        objLog.Debug("CENTRAL: Policies do not allow run ");
                        return;
                    }
                    pdtblOutTable.Rows[0]["ReturnValue"] = true;
                    // TransactionPerJob is copied from the service row and must convert to a
                    // 64-bit integer.
                    dRow["TransactionPerJob"] = Convert.ToInt64(objCanExecuteActionOnSAP["TransactionPerJob"]);
                }

                objLog.Debug("CENTRAL: Can Run on server Success ");
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Checks whether Particular File name exists in MetaInfo of Multiple Transaction file or not.
        /// Used only in case of multiple.
        /// </summary>
        /// <param name="pstrFileName"></param>
        /// <returns></returns>
        public bool IsExistingFile(string pstrFileName)
        {
            try
            {
                objLog.Debug("CENTRAL: In case of Multiple Files check if a new  file is being opened or not. Started  parameter pstrFileName: " + pstrFileName);
                bool blnReturn = false;
                if (DtMetaInfo != null)
                {
                    DataRow[] drows;
                    // Single quotes are doubled as DataTable.Select expression syntax requires, so
                    // "a'b.txr" gives the filter FilePath= 'a''b.txr'. A null name searches for an
                    // empty path.
                    string strFilter = "FilePath= '" + (pstrFileName ?? string.Empty).Replace("'", "''") + "'";
                    drows = DtMetaInfo.Select(strFilter);
                    // Any matching row counts, compared under the table's CaseSensitive setting.
                    if (drows.Length > 0)
                    {
                        blnReturn = true;
                    }
                }
                objLog.Debug("CENTRAL: In case of Multiple Files check if a new  file is being opened or not. Success");
                return blnReturn;

            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Gets NextTxrName, InCase Of Linkedistribution.
        /// </summary>
        /// <returns></returns>
        public string GetNextTxrNameInCaseOfLinked()
        {
            try
            {
                objLog.Debug("CENTRAL: Get Next TxrName InCaseOf Linked. Started ");
                string strNextTxrName = string.Empty;
                // With no member table the method returns an empty string and leaves FileName
                // unchanged.
                if (DtMetaInfo != null)
                {
                    DataRow[] drows;
                    string strFilter = "FilePath= '" + (this.FileName ?? string.Empty).Replace("'", "''") + "'";
                    drows = DtMetaInfo.Select(strFilter);
                    if (drows.Length > 0)
                    {
                        // The current file's row names the next member in its LinkFileName column.
                        // If no row matches, the next name stays empty.
                        strNextTxrName = drows[0]["LinkFileName"].ToString();
                    }

                    // An empty table gives index -1 here and throws, which is rethrown wrapped.
                    int intLastIndex = DtMetaInfo.Rows.Count;
                    string strLastTxrName = DtMetaInfo.Rows[intLastIndex - 1]["FilePath"].ToString();
                    objLog.Debug("CENTRAL: strLastTxrName: " + strLastTxrName + ", strNextFileName" + strNextTxrName);
                    // With FilePath rows A, B and C, where A links to B: the current file A gives
                    // next name B, which is not the last path C, so FileName becomes B. A next
                    // name equal to the last row's path sets FileName to the first row's path
                    // instead.
                    if (!(strNextTxrName.Equals(strLastTxrName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        this.FileName = strNextTxrName;
                    }
                    else
                    {
                        this.FileName = DtMetaInfo.Rows[0]["FilePath"].ToString();
                    }
                    // The returned value is the drafts-folder path of the downloaded next member,
                    // not its library path.
                    strNextTxrName = Talberen.Central.Components.DocLib.DownloadFileToDraftsFolder(strNextTxrName);
                }
                objLog.Debug("CENTRAL: Get Next TxrName InCaseOf Linked. Success ");
                return strNextTxrName;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Tells whether user can schedule or not on the particular SAP Server with credentails.
        /// </summary>
        /// <param name="pstrSapSystemName"></param>
        /// <param name="pstrClient"></param>
        /// <param name="pblnEnableProdServerWarning"></param>
        /// <param name="pblnSaveToEshuttle"></param>
        /// <param name="pblnIsValidate"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <returns></returns>
        public bool CanSchedule(string pstrSapSystemName, string pstrClient, bool pblnEnableProdServerWarning,
            bool pblnSaveToEshuttle, bool pblnIsValidate, TxDataFileDoc pobjTxDataFileDoc)
        {
            try
            {
                objLog.Debug("CENTRAL: Check user can schedule or not Started.");
                bool blnCanSchedule = true;
                // A new DialogResult is DialogResult.None until the confirmation box below
                // replaces it.
                DialogResult dlgResult = new DialogResult();

                IWindowsAuthentication objWA = null;
                Servers objServers = new Servers(objWA);
                SAPServer pSAPServer = objServers.GetServerType(pstrSapSystemName, pstrClient);
                if (pSAPServer == SAPServer.Production)
                {
                    objLog.Debug("CENTRAL: production server.");
                    // Check that the user's role allows scheduling. If no then return false.
                    if (!(CanSchedule()))
                    {
                        blnCanSchedule = false;
                        return false;
                    }
                    // A script that needs a named runner, or is not runnable, cannot be scheduled
                    // on production.
                    if (_runnerRequired || !(_runable))
                    {
                        MessageBox.Show(Client.eShuttleResources.IDM_RunLater, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        blnCanSchedule = false;
                        return (blnCanSchedule);
                    }
                    // Relies on FileActions.Run computed earlier by GetGrantedAction.
                    if (!(FileActions.Run))
                    {
                        MessageBox.Show(Client.eShuttleResources.IDM_SaveDatafileLocally, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        blnCanSchedule = false;
                        return (blnCanSchedule);
                    }

                    ServerControlledFeatures objServerControlledFeatures = new ServerControlledFeatures();
                    // The service answer's first element says whether the server controls this
                    // feature; when it does, the second element replaces the caller's production
                    // warning flag.
                    ArrayList alstServerControlledFeatures = objServerControlledFeatures.CanUseFeature("e");
                    bool blnOut = pblnEnableProdServerWarning;
                    if (Convert.ToBoolean(alstServerControlledFeatures[0]))
                    {
                        blnOut = Convert.ToBoolean(alstServerControlledFeatures[1]);
                    }
                    if (blnOut)
                    {
                        // Choosing No cancels the scheduling; Yes continues to tracking.
                        dlgResult = MessageBox.Show(Client.eShuttleResources.IDM_ConfirmProductionSchedule, Client.eShuttleResources.IDC_eShuttle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dlgResult == DialogResult.No)
                        {
                            blnCanSchedule = false;
                            return blnCanSchedule;
                        }
                    }
                    // Tracking may show messages and update the data file, but it does not change
                    // the value returned here.
                    CheckForTarck(pstrSapSystemName, pstrClient, pblnSaveToEshuttle, pblnIsValidate, pobjTxDataFileDoc);
                }
                else if (pSAPServer == SAPServer.Non_Production)
                {
                    objLog.Debug("CENTRAL: non production server.");
                    // On non-production servers only a data file held on the server blocks
                    // scheduling. The method then falls through to return false without a second
                    // message.
                    if (pobjTxDataFileDoc != null && CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName))
                    {
                        MessageBox.Show(Client.eShuttleResources.IDM_SaveDatafileLocally, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        blnCanSchedule = false;
                    }
                }
                else
                {
                    MessageBox.Show(string.Format(Client.eShuttleResources.IDM_ServerNotDefined, pstrSapSystemName, pstrClient), Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    blnCanSchedule = false;
                    return blnCanSchedule;
                }

                objServers = null;
                objLog.Debug("CENTRAL: Check user can schedule or not: Success.");
                return blnCanSchedule;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Checks whether user can has option eto Track file.
        /// </summary>
        /// <param name="pstrSapSystemName"></param>
        /// <param name="pstrClient"></param>
        /// <param name="pblnSaveToEshuttle"></param>
        /// <param name="pblnIsValidate"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <returns></returns>
        public bool CheckForTarck(string pstrSapSystemName, string pstrClient, bool pblnSaveToEshuttle, bool pblnIsValidate, TxDataFileDoc pobjTxDataFileDoc)
        {
            try
            {
                objLog.Debug("CENTRAL : CheckForTarck Started");
                bool blnReturn = true;

                IWindowsAuthentication objWA = null;
                Servers objServers = new Servers(objWA);
                SAPServer pSAPServer = objServers.GetServerType(pstrSapSystemName, pstrClient);
                // When a named runner is required, no tracking is done and the method returns
                // true.
                if (!_runnerRequired)
                {
                    if (pSAPServer == SAPServer.Production)
                    {
                        objLog.Debug("CENTRAL : Production server");
                        // On production, tracking goes through TrackNoDataReviewFile with the
                        // caller's validate and save flags.
                        blnReturn = TrackNoDataReviewFile(pblnIsValidate, pblnSaveToEshuttle, pobjTxDataFileDoc);
                    }
                    else if (pSAPServer == SAPServer.Non_Production)
                    {
                        // A null data file, as for XMLForms, passes the non-production step
                        // without checks.
                        if (pobjTxDataFileDoc != null) //not in case of xmlforms
                        {
                            if (CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName))
                            {
                                MessageBox.Show(Client.eShuttleResources.IDM_SaveLocallyNonProductionRun, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                blnReturn = false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format(Client.eShuttleResources.IDM_ServerNotDefined, pstrSapSystemName, pstrClient), Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        blnReturn = false;
                    }
                }
                objLog.Debug("CENTRAL : CheckForTarck Success Return " + blnReturn);
                return blnReturn;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }

        }

        /// <summary>
        /// This is a lightweight cloned object.
        /// This object will have it's own set of properties. But the elements whose
        /// type is a reference type will not be copied.
        /// but the reference to those elements will be copied.
        /// </summary>
        /// <returns></returns>
        public ShuttleFileDoc Clone()
        {
            try
            {
                // MemberwiseClone copies the fields shallowly: strings and flags become
                // independent, but the FileActions, UserRolesOnFile and DtMetaInfo objects stay
                // shared, so setting a flag on the clone's FileActions also changes this
                // document's.
                ShuttleFileDoc objCloneShuttleFileDoc = (ShuttleFileDoc)MemberwiseClone();
                // Assigns the same table reference that the memberwise copy already holds.
                objCloneShuttleFileDoc.DtMetaInfo = _dtMetaInfo;
                return objCloneShuttleFileDoc;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }
        #endregion

        #region Private/Internal Methods

        /// <summary>
        /// Track NoDataReviewFile. Private function invoked by RunLaterOnServer.
        /// </summary>
        /// <param name="pblnIsValidate"></param>
        /// <param name="pblnSaveToEshuttle"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <returns></returns>
        bool TrackNoDataReviewFile(bool pblnIsValidate, bool pblnSaveToEshuttle, TxDataFileDoc pobjTxDataFileDoc)
        {
            objLog.Debug("CENTRAL : Track NoDataReviewFile Started");
            bool blnReturn = true;

            try
            {
                // Tracking happens only when Run is granted and this is not a validation run, and
                // then only for local data files; a data file held on the server is left as it is
                // and true is returned.
                if (FileActions.Run && !pblnIsValidate)
                {
                    //Handle Tracking for non served files.
                    if (!(CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName)))
                    {
                        blnReturn = CheckForTracking(pblnSaveToEshuttle, pobjTxDataFileDoc);
                    }
                }
                else
                {
                    // Without Run, a data file held on the server is refused with an information
                    // box; a local one still returns true.
                    if (!FileActions.Run)
                    {
                        if (CommonFunctions.IsServerFile(pobjTxDataFileDoc.FileName))
                        {
                            MessageBox.Show(Client.eShuttleResources.IDM_SaveDatafileLocally, Client.eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            blnReturn = false;
                        }
                    }
                }
            }
            catch (Exception objException)
            {
                // Exceptions, including the wrapped one from CheckForTracking, are logged and not
                // rethrown; the method then returns the value held so far, which is true unless
                // set otherwise before the failure.
                objLog.Error("CENTRAL :" + objException.Message, objException);
            }
            objLog.Debug("CENTRAL : Track NoDataReviewFile Started");
            return blnReturn;
        }

        /// <summary>
        /// Check for tracking.
        /// Private function invoked by TrackNoDataReviewFile above.
        /// </summary>
        /// <param name="pblnSaveToEshuttle"></param>
        /// <param name="pobjTxDataFileDoc"></param>
        /// <returns></returns>
        bool CheckForTracking(bool pblnSaveToEshuttle, TxDataFileDoc pobjTxDataFileDoc)
        {
            try
            {
                objLog.Debug("CENTRAL : CheckForTracking Started");
                bool blnReturn = true;
                // Only when saving is requested and Run is granted is the data file stamped with
                // this script and tracked.
                if (pblnSaveToEshuttle && FileActions.Run)
                {
                    pobjTxDataFileDoc.ShuttleFilePath = this.FileName;
                    pobjTxDataFileDoc.ShuttleFileVersion = this.Version;

                    if (IsMultiple)
                    {
                        objLog.Debug("CENTRAL :multiple file");
                        // Multiple-file scripts are recorded with version V1.0 instead of their
                        // own version.
                        pobjTxDataFileDoc.ShuttleFileVersion = "V1.0";
                    }

                    // The data file keeps its own TCode if it has one and takes this script's
                    // TCode only when its own is empty.
                    if (string.IsNullOrEmpty(pobjTxDataFileDoc.SAPObject))
                    {
                        pobjTxDataFileDoc.SAPObject = this.SAPObject;
                    }
                    blnReturn = pobjTxDataFileDoc.TrackFile();
                }
                // These flags are set even when tracking was skipped: blnReturn then stays true,
                // giving SaveToEshuttle false and MarkRunAsComplete true.
                pobjTxDataFileDoc.SaveToEshuttle = !blnReturn;
                pobjTxDataFileDoc.MarkRunAsComplete = blnReturn;
                objLog.Debug("CENTRAL : CheckForTracking Success");
                return blnReturn;
            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Gets On-balance meta info(properties) of sharepoint file.
        /// </summary>
        /// <param name="pstrFileName"></param>
        /// <returns></returns>
        Dictionary<string, object> GetDocumentMetaInfo(string pstrFileName)
        {
            try
            {
                objLog.Debug("CENTRAL: GetDocumentMetaInfo started. parameters pstrFileName: " + pstrFileName);
                Dictionary<string, object> documentProps = null;
                FileService objFileService = new FileService();
                // With the None edition only the metadata is fetched; other editions download the
                // file version and take the metadata from that call.
                if (License.Instance.Edition == License.EnuCallingApp.None)
                {
                    documentProps = objFileService.GetDocumentMetaInfo(pstrFileName);
                }
                else
                {
                    // The target path is plain concatenation. With InstanceDraftFolderPath as P,
                    // file Post.txr and _version V1.0 it is P + "Post.txrV1.0". _version still
                    // holds its value from before this Open reads the new version.
                    string strDestFile = Talberen.Central.Components.DocLib.InstanceDraftFolderPath + Path.GetFileName(pstrFileName) + _version;
                    try
                    {
                        documentProps = objFileService.GetDocument(pstrFileName, strDestFile, _version);
                    }
                    catch (Exception objException)
                    {
                        objLog.Error("CENTRAL :" + objException.Message, objException);
                        // If the download fails, the error is logged and the method falls back to
                        // reading the metadata alone.
                        documentProps = objFileService.GetDocumentMetaInfo(pstrFileName);
                    }
                }

                objLog.Debug("CENTRAL: GetDocumentMetaInfo success");
                return documentProps;

            }
            catch (Exception objException)
            {
                objLog.Error("CENTRAL: " + objException.Message, objException);
                throw new BubbleUiException(objException.Message, objException);
            }
        }

        /// <summary>
        /// Sets Meta Info of Outer xml(MultipleTxr).
        /// </summary>
        /// <param name="documentProps"></param>
        void SetMetaInfoOfOuterXmlTxr(ref Dictionary<string, object> documentProps)
        {
            objLog.Debug("CENTRAL: SetMetaInfoOfOuterXmlTxr started.");
            // The entry must carry MetaInfoFilePath, or this throws KeyNotFoundException and ends
            // Open through its catch block.
            _metaInfoFilePath = documentProps["MetaInfoFilePath"].ToString();
            // The member table is loaded only once per document, so a later Open of another
            // multiple entry keeps the first table.
            if (_dtMetaInfo == null)
            {
                DataSet points = new DataSet();
                string filePath = Talberen.Central.Components.DocLib.DownloadFileToDraftsFolder(documentProps["MetaInfoFilePath"].ToString());
                // The downloaded file is read as XML into a DataSet whose first table becomes the
                // member table; a file with no tables throws here.
                points = Talberen.Central.Utilities.UnicodedXml.ReadUnicodedXml(filePath);
                DtMetaInfo = new DataTable();
                DtMetaInfo = points.Tables[0];
                points.Dispose();
                // The downloaded copy is removed once its table has been read.
                System.IO.File.Delete(filePath);

            }
            documentProps = null;
            // Replaces the caller's dictionary through the ref parameter with the meta info file's
            // own metadata, which Open then reads for the remaining keys.
            documentProps = this.GetDocumentMetaInfo(_metaInfoFilePath);
            objLog.Debug("CENTRAL: SetMetaInfoOfOuterXmlTxr Success.");

        }
        #endregion

    }
}
