/*
 * Describes one multiple-script file as a document in the "MultipleShuttleFiles/" library under
 * the current site. Callers set the title, SAP object, review process, meta-info path and
 * recording mode, plus the inherited FileName (local file) and FileDestination (server URL).
 * UploadDoc then pushes the file and its metadata through FileService in a fixed order: read the
 * existing metadata, then register the upload or check the file out, then save, set metadata and
 * check in. GetFileMetaInfo builds the same fields as a one-row DataTable, with its columns chosen
 * by the licensed server version.
 */
namespace Talberen.Central.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Utilities;

    public class MultipleShuttleFileDoc : Document
    {
        #region Local variables
        /// <summary>
        /// Only GetFileMetaInfo reads this flag, and only when the server version is V104 or later;
        /// UploadDoc does not send it.
        /// </summary>
        private bool _isDocumentUploadType = false;
        /// <summary>
        /// UploadDoc sends this as "DataReviewProcess", but GetFileMetaInfo has no column for it.
        /// </summary>
        private string _dataReviewProcess = string.Empty;
        /// <summary>
        /// Both UploadDoc and GetFileMetaInfo write this value under the key "TCode".
        /// </summary>
        private string _sapObject = string.Empty;
        private string _recordingMode = string.Empty;
        private string _metaInfoFilePath = string.Empty;
        /// <summary>
        /// Title of the .tsw file.
        /// </summary>
        private string _title = string.Empty;

        /// <summary>
        /// Physical path of file.
        /// </summary>
        private string _filePath = string.Empty;

        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion              //End  - Local variables

        #region Constructor

        public MultipleShuttleFileDoc()
        {
            // The library title and path are set at construction, so ParentLib is ready before
            // UploadDoc passes its Id and Title to SaveDocument.
            this.ParentLib.Title = "Multiple TRANSACTION Scripts";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Talberen.Central.Components.Connection.Instance.SiteUrl,"MultipleShuttleFiles/");
        }
        #endregion              //End  - Constructor

        #region Properties
        /// <summary>
        /// Gets or sets DataReviewProcess
        /// </summary>
        public string DataReviewProcess
        {
            get { return _dataReviewProcess; }
            set { _dataReviewProcess = value; }
        }

        public string SAPObject
        {
            get { return _sapObject; }
            set { _sapObject = value; }
        }

        public string MetaInfoFilePath
        {
            get { return _metaInfoFilePath; }
            set { _metaInfoFilePath = value; }
        }

        public string RecordingMode
        {
            get { return _recordingMode; }
            set { _recordingMode = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Gets or sets physical path of file on local drive.
        /// </summary>
        public string FilePath
        {
            get { return this._filePath; }
            set { this._filePath = value; }
        }

        public bool IsDocumentUploadType
        {
            get { return this._isDocumentUploadType; }
            set { this._isDocumentUploadType = value; }
        }
        #endregion      //End -- Properties

        /// <summary>
        /// Publish only logs and asks the caller to keep the local file open. Publishing does not
        /// upload anything; UploadDoc has to be called separately.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");

            return EnuStepToDoAfterPublish.KeepLocalFileOpen;
        }

        /// <summary>
        /// Upload multiple shuttle document .tsw file
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");

            Talberen.Central.WebProxy.FileService objFile = null;
            Dictionary<string, object> metaInfo = null;

            string vsCheckInType = "1";

            try
            {
                // FileDestination is the server URL of the document. FileName, used further down,
                // is the local source file.
                string sFileDestination = FileDestination;
                objFile = new Talberen.Central.WebProxy.FileService();
                metaInfo = new Dictionary<string, object>();

                // A metadata dictionary with more than one entry is taken to mean the document
                // already exists at the destination. With zero or one entry it is treated as new.
                metaInfo = objFile.GetDocumentMetaInfo(sFileDestination);
                if (metaInfo.Count > 1)
                {
                    // An existing document is marked as updated and checked out before it is
                    // overwritten. The CheckInDocument call at the end of the try block closes
                    // that checkout.
                    objFile.UpdateUploadedFileInformation(sFileDestination, true, false);
                    objFile.CheckOutDocument(sFileDestination);
                    metaInfo.Clear();
                }
                else
                {
                    // A new document is registered against the site URL before the first save.
                    objFile.SaveUploadedFileInformation(Talberen.Central.Components.Connection.Instance.SiteUrl, sFileDestination);
                }

                // The dictionary is cleared on both paths, so no server-side key is written back.
                // Only the fields added below are sent.
                metaInfo.Clear();
                metaInfo.Add("vti_title", Title);
                metaInfo.Add("Title", Title);
                // Only the file name part of the local path is stored, so "C:\work\Run1.tsw"
                // becomes "Run1.tsw".
                metaInfo.Add("LinkFileName", Path.GetFileName(FileName));
                metaInfo.Add("TCode", SAPObject);
                metaInfo.Add("DataReviewProcess", DataReviewProcess);
                metaInfo.Add("MetaInfoFilePath", MetaInfoFilePath);
                metaInfo.Add("ContentType", "MultipleShuttleDoc");
                metaInfo.Add("ContentTypeId", "0x010100E1C129CE368B4C6088EFB00D993BDE80");
                metaInfo.Add("RecordingMode", RecordingMode);
                // SaveDocument, SetDocumentMetaInfo and CheckInDocument run in this order with the
                // same metadata and check-in type "1". Any exception from them is logged and
                // rethrown as BubbleUiException.
                objFile.SaveDocument(FileDestination, FileName, metaInfo, false, vsCheckInType, ParentLib.Id, ParentLib.Title);
                objFile.SetDocumentMetaInfo(FileDestination, metaInfo);
                objFile.CheckInDocument(FileDestination, "nothing", vsCheckInType);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            finally
            {
                objLog.Debug("CENTRAL: Upload Document Success");
            }
        }

        /// <summary>
        /// Builds a single-row description of this document without calling the server. The column
        /// set depends on License.Instance.ServerVersion.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable metaInfoTable = null;

            try
            {
                // The table name is derived from the local file, so FileName "C:\x\Run1.tsw" gives
                // the table "ShuttleFiles_MultiRun1".
                metaInfoTable = new DataTable("ShuttleFiles_Multi" + Path.GetFileNameWithoutExtension(FileName));
                metaInfoTable.Columns.Add("Title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("LinkFileName", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("TCode", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("MetaInfoFilePath", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ContentType", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Url", Type.GetType("System.String"));
                // The version checks here and the ones that fill the row must stay in step.
                // Writing to a column that was never added throws, and the method turns that into
                // a BubbleUiException.
                if (Talberen.Central.Components.License.Instance.ServerVersion >= Talberen.Central.Client.Common.EnumServerVersion.V103)
                    metaInfoTable.Columns.Add("RecordingMode", Type.GetType("System.String"));

                if (Talberen.Central.Components.License.Instance.ServerVersion >= Talberen.Central.Client.Common.EnumServerVersion.V104)
                    metaInfoTable.Columns.Add("IsDocumentUploadType", Type.GetType("System.Boolean"));

                DataRow dr = metaInfoTable.NewRow();
                dr["Title"] = Title;
                dr["vti_title"] = Title;
                dr["LinkFileName"] = Path.GetFileName(FileName);
                dr["TCode"] = SAPObject;
                dr["MetaInfoFilePath"] = MetaInfoFilePath;
                dr["ContentType"] = "MultipleShuttleDoc";
                // "Url" holds the server destination, while "LinkFileName" holds only the local
                // file name.
                dr["Url"] = FileDestination;
                if (Talberen.Central.Components.License.Instance.ServerVersion >= Talberen.Central.Client.Common.EnumServerVersion.V103)
                    dr["RecordingMode"] = RecordingMode;

                if (Talberen.Central.Components.License.Instance.ServerVersion >= Talberen.Central.Client.Common.EnumServerVersion.V104)
                    dr["IsDocumentUploadType"] = IsDocumentUploadType;

                metaInfoTable.Rows.Add(dr);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
            return metaInfoTable;
        }
    }
}
