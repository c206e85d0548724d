namespace Talberen.Central.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Client.Common;
    using Talberen.Central.Components;
    using Talberen.Central.Utilities;
    using Talberen.Central.WebProxy;

    /// <summary>
    /// Transaction data file (the data a transaction script runs on). Its metadata links it to its script and records who created, reviews and runs it.
    /// </summary>
    public class TxDataFileDoc : Document
    {
        private IWindowsAuthentication mAthentication;
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Local Variables

        private string _createdBy = string.Empty;
        private string _title = string.Empty;
        private string _version = "V1.0";
        private string _filePath = string.Empty;
        private string _contentType = "DataFileDoc";
        private string _shuttleFilePath = string.Empty;
        private string _shuttleFileVersion = string.Empty;
        private string _sAPObject = string.Empty;
        private string _sheetName = string.Empty;
        private string _reviewer = string.Empty;
        private string _runner = string.Empty;
        private int _runnerId;
        private bool _isFileScheduled;
        private bool _markRunAsComplete;
        private bool _saveToEshuttle;

        #endregion

        #region properties

        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }
        public string ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }
        public string ShuttleFilePath
        {
            get { return _shuttleFilePath; }
            set { _shuttleFilePath = value; }
        }
        public string ShuttleFileVersion
        {
            get { return _shuttleFileVersion; }
            set { _shuttleFileVersion = value; }
        }
        public string SAPObject
        {
            get { return _sAPObject; }
            set { _sAPObject = value; }
        }
        public string SheetName
        {
            get { return _sheetName; }
            set { _sheetName = value; }
        }
        public string Reviewer
        {
            get { return _reviewer; }
            set { _reviewer = value; }
        }
        public string Runner
        {
            get { return _runner; }
            set { _runner = value; }
        }
        public int RunnerId
        {
            get { return _runnerId; }
            set { _runnerId = value; }
        }
        public bool IsFileScheduled
        {
            get { return _isFileScheduled; }
            set { _isFileScheduled = value; }
        }
        public bool MarkRunAsComplete
        {
            get { return _markRunAsComplete; }
            set { _markRunAsComplete = value; }
        }
        public bool SaveToEshuttle
        {
            get { return _saveToEshuttle; }
            set { _saveToEshuttle = value; }
        }

        #endregion

        #region Constructor
        public TxDataFileDoc()
        {
        }

        public TxDataFileDoc(IWindowsAuthentication winAuth)
        {
            mAthentication = winAuth;
        }
        #endregion

        /// <summary>
        /// Uploads the data file with its link to the script, so the run is tracked on the site.
        /// Returns false when the upload fails; the failure is logged.
        /// </summary>
        public bool TrackFile()
        {
            try
            {
                objLog.Debug("CENTRAL: Track File Started");
                UploadDoc();
                objLog.Debug("CENTRAL: Track File Success");
                return true;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Opens the file; for a file of the site its metadata is read into this object. Errors
        /// reading the metadata are only logged.
        /// </summary>
        public override void Open(string pstrFileName)
        {
            objLog.Debug("CENTRAL: open Started. parameters pstrFileName: " + pstrFileName);
            FileName = pstrFileName;
            _filePath = pstrFileName;

            if (CommonFunctions.IsServerFile(pstrFileName))
            {
                try
                {
                    if (CommonFunctions.IsFileOfCurrentSite(FileName, DocLib.EnuFileType.DataFile, ""))
                    {
                        FileService objFile = new FileService();
                        Dictionary<string, object> metaInfo = objFile.GetDocumentMetaInfo(FileName);
                        if (metaInfo == null)
                            return;

                        if (metaInfo.Count > 1)
                        {
                            if (metaInfo.ContainsKey("vti_author") && metaInfo["vti_author"] != null && metaInfo["vti_author"].ToString().Length > 0)
                            {
                                _createdBy = CommonFunctions.RemoveEscSeqs(metaInfo["vti_author"].ToString());
                            }
                            if (metaInfo.ContainsKey("vti_title") && metaInfo["vti_title"] != null && metaInfo["vti_title"].ToString().Length > 0)
                            {
                                _title = metaInfo["vti_title"].ToString();
                            }
                            if (metaInfo.ContainsKey("vti_sourcecontrolversion") && metaInfo["vti_sourcecontrolversion"] != null && metaInfo["vti_sourcecontrolversion"].ToString().Length > 0)
                            {
                                _version = metaInfo["vti_sourcecontrolversion"].ToString();
                            }
                            if (metaInfo.ContainsKey("ContentType") && metaInfo["ContentType"] != null && metaInfo["ContentType"].ToString().Length > 0)
                            {
                                _contentType = metaInfo["ContentType"].ToString();
                            }
                            if (metaInfo.ContainsKey("ShuttleFilePath") && metaInfo["ShuttleFilePath"] != null && metaInfo["ShuttleFilePath"].ToString().Length > 0)
                            {
                                _shuttleFilePath = metaInfo["ShuttleFilePath"].ToString();
                            }
                            if (metaInfo.ContainsKey("ShuttleFileVersion") && metaInfo["ShuttleFileVersion"] != null && metaInfo["ShuttleFileVersion"].ToString().Length > 0)
                            {
                                _shuttleFileVersion = metaInfo["ShuttleFileVersion"].ToString();
                            }
                            if (metaInfo.ContainsKey("TCode") && metaInfo["TCode"] != null && metaInfo["TCode"].ToString().Length > 0)
                            {
                                _sAPObject = metaInfo["TCode"].ToString();
                            }
                            if (metaInfo.ContainsKey("SheetName") && metaInfo["SheetName"] != null && metaInfo["SheetName"].ToString().Length > 0)
                            {
                                _sheetName = metaInfo["SheetName"].ToString();
                            }
                            if (metaInfo.ContainsKey("Reviewer") && metaInfo["Reviewer"] != null && metaInfo["Reviewer"].ToString().Length > 0)
                            {
                                _reviewer = CommonFunctions.RemoveEscSeqs(metaInfo["Reviewer"].ToString());
                            }
                            if (metaInfo.ContainsKey("Runner") && metaInfo["Runner"] != null && metaInfo["Runner"].ToString().Length > 0)
                            {
                                _runner = CommonFunctions.RemoveEscSeqs(metaInfo["Runner"].ToString());
                            }
                            if (metaInfo.ContainsKey("RunnerId") && metaInfo["RunnerId"] != null && metaInfo["RunnerId"].ToString().Length > 0)
                            {
                                _runnerId = Convert.ToInt32(metaInfo["RunnerId"].ToString());
                            }
                            if (metaInfo.ContainsKey("IsFileScheduled") && metaInfo["IsFileScheduled"] != null && metaInfo["IsFileScheduled"].ToString().Length > 0)
                            {
                                _isFileScheduled = Convert.ToBoolean(metaInfo["IsFileScheduled"].ToString());
                            }
                            if (metaInfo.ContainsKey("MarkRunAsComplete") && metaInfo["MarkRunAsComplete"] != null && metaInfo["MarkRunAsComplete"].ToString().Length > 0)
                            {
                                _markRunAsComplete = Convert.ToBoolean(metaInfo["MarkRunAsComplete"].ToString());
                            }
                            if (metaInfo.ContainsKey("UniqueId") && metaInfo["UniqueId"] != null)
                            {
                                base.UniqueID = new Guid(metaInfo["UniqueId"].ToString());
                            }
                            if (metaInfo.ContainsKey("ListID") && metaInfo["ListID"] != null)
                            {
                                base.ParentLib.Populate(new Guid(metaInfo["ListID"].ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                }
            }
            objLog.Debug("CENTRAL: open Success");
        }

        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            return EnuStepToDoAfterPublish.None;
        }

        /// <summary>
        /// Uploads the local file to FileDestination with its metadata and checks it in; an
        /// existing file is checked out first so the new content replaces it.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");
            string strFileExists = "1";
            try
            {
                FileService fs = new FileService();
                Dictionary<string, object> metaInfo = fs.GetDocumentMetaInfo(FileDestination);
                if (metaInfo.Count > 1)
                {
                    fs.UpdateUploadedFileInformation(FileDestination, true, false);
                    fs.CheckOutDocument(FileDestination);
                }
                else
                {
                    fs.SaveUploadedFileInformation(Connection.Instance.SiteUrl, FileDestination);
                }
                metaInfo.Clear();

                metaInfo.Add("vti_title", _title);
                metaInfo.Add("ShuttleFilePath", _shuttleFilePath);
                metaInfo.Add("ShuttleFileVersion", _shuttleFileVersion);
                metaInfo.Add("TCode", _sAPObject);
                metaInfo.Add("SheetName", _sheetName);
                metaInfo.Add("Reviewer", _reviewer);
                metaInfo.Add("Runner", _runner);
                metaInfo.Add("RunnerId", _runnerId.ToString());
                metaInfo.Add("IsFileScheduled", _isFileScheduled.ToString());
                metaInfo.Add("MarkRunAsComplete", _markRunAsComplete.ToString());
                metaInfo.Add("ContentType", "DataFileDoc");

                fs.SaveDocument(FileDestination, FileName, metaInfo, false, strFileExists, ParentLib.Id, ParentLib.Title);
                fs.SetDocumentMetaInfo(FileDestination, metaInfo);
                fs.CheckInDocument(FileDestination, "nothing", strFileExists);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
        }

        /// <summary>
        /// Builds a one-row table from the values in memory.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable metaInfoTable = null;
            try
            {
                metaInfoTable = new DataTable("DataFiles");
                metaInfoTable.Columns.Add("vti_author", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_sourcecontrolversion", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ShuttleFilePath", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ShuttleFileVersion", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("TCode", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("SheetName", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Reviewer", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Runner", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("RunnerId", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("IsFileScheduled", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("MarkRunAsComplete", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ContentType", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Url", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Status", Type.GetType("System.String"));

                DataRow metaDataRow = metaInfoTable.NewRow();
                metaDataRow["vti_author"] = _createdBy;
                metaDataRow["vti_title"] = _title;
                metaDataRow["vti_sourcecontrolversion"] = _version;
                metaDataRow["ShuttleFilePath"] = _shuttleFilePath;
                metaDataRow["ShuttleFileVersion"] = _shuttleFileVersion;
                metaDataRow["TCode"] = _sAPObject;
                metaDataRow["SheetName"] = _sheetName;
                metaDataRow["Reviewer"] = _reviewer;
                metaDataRow["Runner"] = _runner;
                metaDataRow["RunnerId"] = _runnerId.ToString();
                metaDataRow["IsFileScheduled"] = _isFileScheduled.ToString();
                metaDataRow["MarkRunAsComplete"] = _markRunAsComplete.ToString();
                metaDataRow["ContentType"] = "DataFileDoc";
                metaDataRow["Url"] = FileDestination;
                metaDataRow["Status"] = "Data File";
                metaInfoTable.Rows.Add(metaDataRow);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            objLog.Debug("CENTRAL: Get meta info Success");
            return metaInfoTable;
        }
    }
}
