/*
 * Handles the set of input files attached to a query, stored in the "QueryInputFiles/" library.
 * The ServerFilePaths table, with LocalPath, ServerPath and QueryFileName columns, is created at
 * construction and is the state every method works from. Open fills it from the list behind a
 * server URL and downloads each file into the drafts folder, recording the local copy. UploadDoc,
 * GetFileMetaInfo and GetFilesPath then walk the same rows to upload the files that are not yet on
 * the server, describe them, or map server paths to local paths. Publish uploads immediately.
 */
namespace Talberen.Central.Documents
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Utilities;

    public class QsInputFileDocs : Document
    {
        #region Local Variables

        /// <summary>
        /// Each row pairs a local file (LocalPath) with its server URL (ServerPath). Open fills it
        /// through GetFileList, and callers can also replace it through the property.
        /// </summary>
        private DataTable _serverFilePaths;
        private Dictionary<string, string> _dictServerFilePaths;

        private string _title = string.Empty;

        private string _queryFilePath = string.Empty;
        private string _queryFileVersion = string.Empty;

        /// <summary>
        /// Starts empty and is only exposed through the property. No method shown here reads or
        /// fills it.
        /// </summary>
        private Dictionary<string, string> _inputDocumentsPath =
            new System.Collections.Generic.Dictionary<string, string>();

        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructor

        public QsInputFileDocs()
        {
            this.ParentLib.Title = "Query Input Files";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Components.Connection.Instance.SiteUrl, "QueryInputFiles/");
            // The table must exist before Open or UploadDoc runs, because both read
            // ServerFilePaths.Rows and GetFileList writes LocalPath into its rows.
            InitializeServerPathTable();
        }

        #endregion

        #region Properties

        public DataTable ServerFilePaths
        {
            get { return _serverFilePaths; }
            set { _serverFilePaths = value; }
        }

        /// <summary>
        /// Title of the .qsi file.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public Dictionary<string, string> DictServerFilePaths
        {
            get { return _dictServerFilePaths; }
            set { _dictServerFilePaths = value; }
        }

        public string QueryFilePath
        {
            get { return _queryFilePath; }
            set { _queryFilePath = value; }
        }

        public string QueryFileVersion
        {
            get { return _queryFileVersion; }
            set { _queryFileVersion = value; }
        }
        public System.Collections.Generic.Dictionary<string, string> InputDocumentsPath
        {
            get { return _inputDocumentsPath; }
            set { _inputDocumentsPath = value; }
        }
        #endregion

        /// <summary>
        /// Unlike the other document types, publishing uploads every pending file right away and
        /// then keeps the local file open. An upload failure propagates as the exception UploadDoc
        /// throws.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            this.UploadDoc();
            return EnuStepToDoAfterPublish.KeepLocalFileOpen;
        }


        /// <summary>
        /// To upload document to library.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");

            Talberen.Central.WebProxy.FileService objFile = null;

            Dictionary<string, object> metaInfo = new Dictionary<string, object>();

            string strSourceFilePath, strDestFilePath, strInputDocName;
            // Each row is uploaded on its own. A failure is logged and the loop moves to the next
            // file; the first failure is raised once every row has been tried.
            Exception firstError = null;
            foreach (DataRow row in ServerFilePaths.Rows)
            {
                // Paths are trimmed before use here, in GetFileMetaInfo and for the key in
                // GetFilesPath, so stray whitespace in the table does not change the URL.
                strSourceFilePath = row["LocalPath"].ToString().Trim();
                strDestFilePath = row["ServerPath"].ToString().Trim();
                strInputDocName = Path.GetFileName(strSourceFilePath);

                try
                {
                    objFile = new Talberen.Central.WebProxy.FileService();
                    metaInfo = objFile.GetDocumentMetaInfo(strDestFilePath);
                    // A file whose destination already has more than one metadata entry is
                    // skipped, not overwritten. Existing input files are never re-uploaded or
                    // checked out.
                    if (metaInfo.Count > 1)
                    {
                        objLog.Debug("CENTRAL: metaInfo.Count > 1 ");
                        continue;
                    }

                    metaInfo.Clear();

                    // "vti_title" and "LinkFileName" carry this file's own name, while "Title"
                    // carries the shared Title property. All files in one call therefore share the
                    // same "Title".
                    metaInfo.Add("vti_title", strInputDocName);
                    metaInfo.Add("Title", Title);
                    metaInfo.Add("LinkFileName", strInputDocName);
                    metaInfo.Add("QueryFilePath", QueryFilePath);
                    metaInfo.Add("QueryFileVersion", QueryFileVersion);
                    metaInfo.Add("ContentType", "QueryInputDoc");
                    metaInfo.Add("ContentTypeId", "0x0101008D8059B133CE4F35BCC0463DF3BF2BB5");
                    // Same save, set-metadata and check-in sequence as the other document uploads,
                    // with check-in type "1".
                    objFile.SaveDocument(strDestFilePath, strSourceFilePath, metaInfo, false, "1",
                                         ParentLib.Id, ParentLib.Title);
                    objFile.SetDocumentMetaInfo(strDestFilePath, metaInfo);
                    objFile.CheckInDocument(strDestFilePath, "nothing", "1");
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                    if (firstError == null)
                    {
                        firstError = ex;
                    }
                }
                finally
                {
                    // A fresh FileService and metadata dictionary are created for each row, and
                    // the references are dropped after each one.
                    objFile = null;
                    metaInfo = null;
                }
            }

            // A single exception is raised for the whole batch. It carries only the first failure;
            // later failures appear only in the log.
            if (firstError != null)
            {
                throw new BubbleUiException(firstError.Message, firstError);
            }

            objLog.Debug("CENTRAL: Upload Document Success");
        }

        /// <summary>
        /// Describes, with one row per file, only the files that are not yet on the server, using
        /// the same skip rule as UploadDoc. The table is named "QueryInputFiles", because that
        /// string has no extension to remove. Unlike UploadDoc, any service failure stops the whole
        /// method and is rethrown.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable metaInfoTable = null;
            try
            {
                Talberen.Central.WebProxy.FileService objFile = null;
                Dictionary<string, object> metaInfo = new Dictionary<string, object>();

                metaInfoTable = new DataTable(Path.GetFileNameWithoutExtension("QueryInputFiles"));
                metaInfoTable.Columns.Add("Title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("LinkFileName", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("QueryFilePath", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("QueryFileVersion", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ContentType", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Url", Type.GetType("System.String"));

                string strSourceFilePath, strDestFilePath, strInputDocName;
                foreach (DataRow row in ServerFilePaths.Rows)
                {
                    strSourceFilePath = row["LocalPath"].ToString().Trim();
                    strDestFilePath = row["ServerPath"].ToString().Trim();
                    strInputDocName = Path.GetFileName(strSourceFilePath);
                    objFile = new Talberen.Central.WebProxy.FileService();
                    metaInfo = objFile.GetDocumentMetaInfo(strDestFilePath);
                    if (metaInfo.Count > 1)
                    {
                        objLog.Debug("CENTRAL: metaInfo.Count > 1 ");
                        continue;
                    }

                    DataRow dr = metaInfoTable.NewRow();
                    dr["Title"] = strInputDocName;
                    dr["vti_title"] = strInputDocName;
                    // strInputDocName is already a file name, so GetFileName returns it unchanged
                    // and this column matches "Title" and "vti_title".
                    dr["LinkFileName"] = Path.GetFileName(strInputDocName);
                    dr["QueryFilePath"] = QueryFilePath;
                    dr["QueryFileVersion"] = QueryFileVersion;
                    dr["ContentType"] = "QueryInputDoc";
                    dr["Url"] = strDestFilePath;
                    metaInfoTable.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
            return metaInfoTable;
        }

        #region Open

        /// <summary>
        /// Fills ServerFilePaths from the query file's server URL and downloads each listed file.
        /// Any failure is rethrown as BubbleUiException.
        /// </summary>
        public override void Open(string pstrInputFilePath)
        {
            try
            {
                objLog.Debug("CENTRAL: open Started. parameters pstrInputFilePath: " + pstrInputFilePath);
                GetFileList(pstrInputFilePath);
                objLog.Debug("CENTRAL: open Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion

        #region Shared Utilities
        /// <summary>
        /// Gets the hashtable of server paths vs local file paths.
        /// </summary>
        /// <param name="pblnIncludeServerFile">True: will not exclude server file. False: will exclude server file</param>
        /// <returns>Hashtable of server paths vs local file paths.</returns>
        internal Hashtable GetFilesPath(bool pblnIncludeServerFile)
        {
            try
            {
                Hashtable lstLocalFiles = new Hashtable();
                string strLocalFile = string.Empty;
                foreach (DataRow row in this.ServerFilePaths.Rows)
                {
                    strLocalFile = row["LocalPath"].ToString();
                    if (pblnIncludeServerFile || CommonFunctions.IsServerFile(strLocalFile) == false)
                    {
                        lstLocalFiles.Add(row["ServerPath"].ToString().Trim(), strLocalFile);
                    }

                }
                return lstLocalFiles;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        #endregion //End -- Shared Utilities

        #region Shared Utilities Private Members

        /// <summary>
        /// To get file name list that is placed in list item and download them to local drive.
        /// </summary>
        /// <param name="pstrInputFilePath">server url path query file.</param>
        private void GetFileList(string pstrInputFilePath)
        {
            try
            {
                Talberen.Central.Client.Common.IWindowsAuthentication objWinAuth = null;
                objLog.Debug("CENTRAL: Get File List Started. parameters pstrInputFilePath: " + pstrInputFilePath);
                Talberen.Central.WebProxy.ListService objListservice = new Talberen.Central.WebProxy.ListService(objWinAuth);
                string strLocalFilePath = string.Empty;
                // The table is passed by ref, so the list service can fill or replace it. Rows are
                // downloaded only when the call returns true; otherwise the table is left as the
                // service left it.
                if (objListservice.GetFileListFromURL(pstrInputFilePath, ref _serverFilePaths))
                {
                    foreach (DataRow datarow in _serverFilePaths.Rows)
                    {
                        strLocalFilePath = string.Empty;
                        // Each file is downloaded into the drafts folder, and its LocalPath is
                        // overwritten with the path the download returns. UploadDoc and
                        // GetFilesPath later read from that path.
                        strLocalFilePath = Talberen.Central.Components.DocLib.DownloadFileToDraftsFolder(datarow["ServerPath"].ToString());
                        datarow["LocalPath"] = strLocalFilePath;
                    }
                }
                objLog.Debug("CENTRAL: Get File List Success.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Initializes the Structure of Server Path Table.
        /// </summary>
        private void InitializeServerPathTable()
        {
            try
            {
                objLog.Debug("CENTRAL: Initialize Server Path Table Started.");
                // This defines the three columns that the other methods index by name. Renaming
                // one here breaks the row lookups in UploadDoc, GetFileMetaInfo, GetFilesPath and
                // GetFileList.
                _serverFilePaths = new DataTable();
                _serverFilePaths.Columns.Add("LocalPath", typeof(System.String));
                _serverFilePaths.Columns.Add("ServerPath", typeof(System.String));
                _serverFilePaths.Columns.Add("QueryFileName", typeof(System.String));
                objLog.Debug("CENTRAL: Initialize Server Path Table Success.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion
    }
}
