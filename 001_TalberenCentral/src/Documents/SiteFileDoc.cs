/*
 * Represents a document stored in a site library and moves its metadata between the server and
 * this object. Open records the file name and, for a file of the current site, copies author,
 * title, version and the derived class's keys out of the server's metadata. UploadDoc sends the
 * title, those keys and the content type back while saving and checking the file in.
 * GetFileMetaInfo reports the values held in memory as a table. Derived classes supply the key
 * list and the GetMetaValue and SetMetaValue pair that store the key values, and they fix the file
 * type, content type, table name and status through the constructor.
 */
namespace Talberen.Central.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Client.Common;
    using Talberen.Central.Components;
    using Talberen.Central.Utilities;
    using Talberen.Central.WebProxy;

    /// <summary>
    /// File kept in one of the site's libraries with its metadata: author, title and version, and
    /// the keys of the derived document (MetaKeys) read on Open, written on UploadDoc and shown by GetFileMetaInfo.
    /// </summary>
    public abstract class SiteFileDoc : Document
    {
        /// <summary>
        /// Authentication handed to the constructor and kept for the lifetime of the object.
        /// </summary>
        private IWindowsAuthentication mAthentication;
        /// <summary>
        /// One logger shared by all instances. It is named after the declaring type, SiteFileDoc,
        /// for every derived class.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Local Variables

        private string _createdBy = string.Empty;
        private string _title = string.Empty;
        /// <summary>
        /// Default that stays when Open finds no non-empty vti_sourcecontrolversion, or when the
        /// file is not on the server.
        /// </summary>
        private string _version = "V1.0";
        private string _filePath = string.Empty;
        /// <summary>
        /// These four are set once by the constructor. The file type decides which files Open
        /// treats as the site's own, the content type is sent on upload and shown in the table, the
        /// table name names the DataTable, and the status fills its Status column.
        /// </summary>
        private readonly DocLib.EnuFileType _fileType;
        private readonly string _docContentType;
        private readonly string _tableName;
        private readonly string _status;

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

        /// <summary>
        /// The document's own metadata keys, in the order they are written and shown.
        /// </summary>
        protected abstract string[] MetaKeys { get; }

        /// <summary>
        /// The keys read on Open; the written keys unless the document reads more.
        /// </summary>
        protected virtual string[] OpenKeys
        {
            get { return MetaKeys; }
        }

        #endregion

        #region Constructor
        protected SiteFileDoc(IWindowsAuthentication winAuth, DocLib.EnuFileType fileType, string docContentType, string tableName, string status)
        {
            mAthentication = winAuth;
            _fileType = fileType;
            _docContentType = docContentType;
            _tableName = tableName;
            _status = status;
        }
        #endregion

        /// <summary>
        /// Returns the value to write on upload and to show in the table for one of MetaKeys. It is
        /// called once per key in each of those passes.
        /// </summary>
        protected abstract string GetMetaValue(string key);

        /// <summary>
        /// Receives a value read on Open for one of OpenKeys. Only non-empty values reach it, so a
        /// key missing on the server keeps its earlier value.
        /// </summary>
        protected abstract void SetMetaValue(string key, string value);

        /// <summary>
        /// Opens the file; for a file of the site its metadata is read into this object. Errors
        /// reading the metadata are only logged.
        /// </summary>
        public override void Open(string pstrFileName)
        {
            objLog.Debug("CENTRAL: open Started. parameters pstrFileName: " + pstrFileName);
            // FileName and FilePath both take the name passed in, whichever branch follows.
            FileName = pstrFileName;
            _filePath = pstrFileName;

            // A local file stops here with only its name set; author, title and version keep their
            // defaults.
            if (CommonFunctions.IsServerFile(pstrFileName))
            {
                try
                {
                    // Files that are on the server but are not files of the current site with this
                    // file type are left unread.
                    if (CommonFunctions.IsFileOfCurrentSite(FileName, _fileType, ""))
                    {
                        FileService objFile = new FileService();
                        Dictionary<string, object> metaInfo = objFile.GetDocumentMetaInfo(FileName);
                        // A null result returns at once, so the closing success message is not
                        // logged.
                        if (metaInfo == null)
                            return;

                        // A dictionary with one entry or none is treated as no metadata, and every
                        // field keeps its value.
                        if (metaInfo.Count > 1)
                        {
                            // The author is cleaned with RemoveEscSeqs before it is stored; title
                            // and version are kept as read.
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
                            // OpenKeys decides what is read, while upload and the table use
                            // MetaKeys, so a derived class can read more keys than it writes.
                            foreach (string key in OpenKeys)
                            {
                                if (metaInfo.ContainsKey(key) && metaInfo[key] != null && metaInfo[key].ToString().Length > 0)
                                {
                                    SetMetaValue(key, metaInfo[key].ToString());
                                }
                            }
                            // UniqueId and ListID are parsed as Guids. A value that does not parse
                            // throws, the catch below logs it, and any step after the failing one
                            // is skipped.
                            if (metaInfo.ContainsKey("UniqueId") && metaInfo["UniqueId"] != null)
                            {
                                base.UniqueID = new Guid(metaInfo["UniqueId"].ToString());
                            }
                            if (metaInfo.ContainsKey("ListID") && metaInfo["ListID"] != null)
                            {
                                // The parent library is filled from the list id, which UploadDoc
                                // later needs for ParentLib.Id and ParentLib.Title.
                                base.ParentLib.Populate(new Guid(metaInfo["ListID"].ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so the object keeps whatever was read
                    // before the failure and the caller is not told.
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                }
            }
            objLog.Debug("CENTRAL: open Success");
        }

        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            // Publish is an upload with no follow-up step; failures reach the caller as the
            // BubbleUiException thrown by UploadDoc.
            UploadDoc();
            return EnuStepToDoAfterPublish.None;
        }

        /// <summary>
        /// Uploads the local file to FileDestination with its metadata and checks it in; an
        /// existing file is checked out first so the new content replaces it.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");
            // The same check-in type, "1", is passed to both SaveDocument and CheckInDocument.
            string strCheckInType = "1";
            try
            {
                FileService fs = new FileService();
                // FileDestination must be set before this call. The metadata found there decides
                // whether the upload replaces an existing file.
                Dictionary<string, object> metaInfo = fs.GetDocumentMetaInfo(FileDestination);
                if (metaInfo.Count > 1)
                {
                    // For an existing file, the upload information is updated and the file is
                    // checked out, so the save below replaces it.
                    fs.UpdateUploadedFileInformation(FileDestination, true, false);
                    fs.CheckOutDocument(FileDestination);
                }
                else
                {
                    // A new file is first registered under the connection's site URL.
                    fs.SaveUploadedFileInformation(Connection.Instance.SiteUrl, FileDestination);
                }
                // The same dictionary is reused as the outgoing metadata, so it is emptied to drop
                // every value read from the server.
                metaInfo.Clear();

                // Among the vti fields, only the title is written back; author and version are not
                // sent.
                metaInfo.Add("vti_title", _title);
                foreach (string key in MetaKeys)
                {
                    // A key in MetaKeys that equals vti_title, equals ContentType or repeats
                    // another key makes Add throw, which ends the upload through the catch below.
                    metaInfo.Add(key, GetMetaValue(key));
                }
                // The content type fixed by the constructor is added last, after the derived keys.
                metaInfo.Add("ContentType", _docContentType);

                // The order is save, then set metadata, then check in, and every step uses the
                // same FileDestination.
                fs.SaveDocument(FileDestination, FileName, metaInfo, false, strCheckInType, ParentLib.Id, ParentLib.Title);
                fs.SetDocumentMetaInfo(FileDestination, metaInfo);
                fs.CheckInDocument(FileDestination, "nothing", strCheckInType);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                // Any failure is logged and rethrown as BubbleUiException, with the original kept
                // as the inner exception.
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
                // The table is named from the constructor's table name. Its columns are the three
                // vti fields, the keys of MetaKeys, then ContentType, Url and Status, all as
                // strings.
                metaInfoTable = new DataTable(_tableName);
                metaInfoTable.Columns.Add("vti_author", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_sourcecontrolversion", Type.GetType("System.String"));
                foreach (string key in MetaKeys)
                {
                    metaInfoTable.Columns.Add(key, Type.GetType("System.String"));
                }
                metaInfoTable.Columns.Add("ContentType", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Url", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Status", Type.GetType("System.String"));

                DataRow metaDataRow = metaInfoTable.NewRow();
                metaDataRow["vti_author"] = _createdBy;
                metaDataRow["vti_title"] = _title;
                metaDataRow["vti_sourcecontrolversion"] = _version;
                foreach (string key in MetaKeys)
                {
                    metaDataRow[key] = GetMetaValue(key);
                }
                metaDataRow["ContentType"] = _docContentType;
                // Url is FileDestination, not the FilePath set by Open.
                metaDataRow["Url"] = FileDestination;
                metaDataRow["Status"] = _status;
                // A table that is returned always has exactly one row.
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
