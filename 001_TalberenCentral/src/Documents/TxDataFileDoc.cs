namespace Talberen.Central.Documents
{
    using System;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Client.Common;
    using Talberen.Central.Components;
    using Talberen.Central.Utilities;

    /// <summary>
    /// Transaction data file (the data a transaction script runs on). Its metadata links it to its script and records who created, reviews and runs it.
    /// </summary>
    public class TxDataFileDoc : SiteFileDoc
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Local Variables

        /// <summary>
        /// UploadDoc writes the constructor's content type, not this field. Setting ContentType
        /// changes nothing on the site; Open overwrites it with the stored value.
        /// </summary>
        private string _contentType = "DataFileDoc";
        private string _shuttleFilePath = string.Empty;
        private string _shuttleFileVersion = string.Empty;
        /// <summary>
        /// Stored on the site under the key "TCode".
        /// </summary>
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

        protected override string[] MetaKeys
        {
            // These names are the stored column names, so renaming one leaves values already on
            // the site unread.
            get { return new[] { "ShuttleFilePath", "ShuttleFileVersion", "TCode", "SheetName", "Reviewer", "Runner", "RunnerId", "IsFileScheduled", "MarkRunAsComplete" }; }
        }

        /// <summary>
        /// Open also reads the content type, which UploadDoc writes as "DataFileDoc".
        /// </summary>
        protected override string[] OpenKeys
        {
            // These keys are MetaKeys plus ContentType. Every MetaKeys entry must also appear
            // here, or Open never reads it back.
            get { return new[] { "ContentType", "ShuttleFilePath", "ShuttleFileVersion", "TCode", "SheetName", "Reviewer", "Runner", "RunnerId", "IsFileScheduled", "MarkRunAsComplete" }; }
        }

        #endregion

        #region Constructor
        public TxDataFileDoc()
            : this(null)
        {
        }

        public TxDataFileDoc(IWindowsAuthentication winAuth)
            : base(winAuth, DocLib.EnuFileType.DataFile, "DataFileDoc", "DataFiles", "Data File")
        {
        }
        #endregion

        /// <summary>
        /// Uploads the data file with its link to the script, so the run is tracked on the site.
        /// Returns false when the upload fails; the failure is logged.
        /// </summary>
        public bool TrackFile()
        {
            // UploadDoc's BubbleUiException is caught here and logged again, so the caller only
            // sees false.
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
        /// Unlike the base class, publishing a data file uploads nothing; only TrackFile uploads.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            return EnuStepToDoAfterPublish.None;
        }

        protected override string GetMetaValue(string key)
        {
            switch (key)
            {
                case "ShuttleFilePath": return _shuttleFilePath;
                case "ShuttleFileVersion": return _shuttleFileVersion;
                case "TCode": return _sAPObject;
                case "SheetName": return _sheetName;
                case "Reviewer": return _reviewer;
                case "Runner": return _runner;
                // For example, RunnerId 42 is written as "42", and true as "True". Open reads both
                // back with Convert, which accepts "True" in any case.
                case "RunnerId": return _runnerId.ToString();
                case "IsFileScheduled": return _isFileScheduled.ToString();
                // Every unlisted key lands here, "ContentType" included. A new key needs its own
                // case in both switches.
                default: return _markRunAsComplete.ToString();
            }
        }

        protected override void SetMetaValue(string key, string value)
        {
            switch (key)
            {
                case "ContentType": _contentType = value; break;
                case "ShuttleFilePath": _shuttleFilePath = value; break;
                case "ShuttleFileVersion": _shuttleFileVersion = value; break;
                case "TCode": _sAPObject = value; break;
                case "SheetName": _sheetName = value; break;
                // Names are cleaned like the author in SiteFileDoc.Open.
                case "Reviewer": _reviewer = CommonFunctions.RemoveEscSeqs(value); break;
                case "Runner": _runner = CommonFunctions.RemoveEscSeqs(value); break;
                // Non-numeric text throws FormatException, which Open catches; it stops reading
                // the keys that follow. Empty values never reach here, because Open filters them
                // out.
                case "RunnerId": _runnerId = Convert.ToInt32(value); break;
                case "IsFileScheduled": _isFileScheduled = Convert.ToBoolean(value); break;
                // Like GetMetaValue, any unlisted key falls through to MarkRunAsComplete.
                default: _markRunAsComplete = Convert.ToBoolean(value); break;
            }
        }
    }
}
