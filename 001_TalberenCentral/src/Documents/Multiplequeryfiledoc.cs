/*
 * Describes a multiple query script document, with its input files, tables used and meta-info
 * path, and uploads it to the Multiple QUERY Scripts library. Publish only returns
 * KeepLocalFileOpen. UploadDoc checks the server for an existing item, then either checks it out
 * or registers it, saves the file with metadata built from the properties, sets that metadata
 * again and checks the file in. GetFileMetaInfo exports the same fields as a one-row table whose
 * name includes the file name. Failures in both methods reach the caller as BubbleUiException,
 * with the original exception kept inside.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Talberen.Central.WebProxy;
using Talberen.Central.Utilities;
using Talberen.Central.Components;


namespace Talberen.Central.Documents
{
    public class MultipleQueryFileDoc : Document
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both sent and exported under the key InputFiles, not InputDocuments.
        /// </summary>
        private string _inputDocuments = string.Empty;
        /// <summary>
        /// Represents InputDocuments property
        /// </summary>
        public string InputDocuments
        {
            get
            {
                return _inputDocuments;
            }
            set
            {
                _inputDocuments = value;
            }
        }

        private string _inputFilesFolderPath = string.Empty;
        /// <summary>
        /// Represents InputFilesFolderPath property
        /// </summary>
        public string InputFilesFolderPath
        {
            get
            {
                return _inputFilesFolderPath;
            }
            set
            {
                _inputFilesFolderPath = value;
            }
        }

        private string _tablesUsed = string.Empty;
        /// <summary>
        /// Represents TablesUsed property
        /// </summary>
        public string TablesUsed
        {
            get
            {
                return _tablesUsed;
            }
            set
            {
                _tablesUsed = value;
            }
        }


        private string _metaInfoFilePath = string.Empty;
        /// <summary>
        /// Represents MetaInfoFilePath property
        /// </summary>
        public string MetaInfoFilePath
        {
            get
            {
                return _metaInfoFilePath;
            }
            set
            {
                _metaInfoFilePath = value;
            }
        }

        private string _title = string.Empty;
        /// <summary>
        /// Represents Task Name Property.
        /// </summary>
        public string Title
        {
            set
            {
                _title = value;
            }
            get
            {
                return _title;
            }
        }

        /// <summary>
        /// Represent local file path information.
        /// </summary>
        private string _filePath = string.Empty;

        public string FilePath
        {
            set
            {
                _filePath = value;
            }
            get
            {
                return _filePath;
            }
        }

        private string _dataSource = string.Empty;
        public string DataSource
        {
            get
            {
                return _dataSource;
            }
            set
            {
                _dataSource = value;
            }
        }

        public MultipleQueryFileDoc()
        {
            // Each instance targets the Multiple QUERY Scripts library under the site URL, whose
            // Id and Title go to SaveDocument.
            this.ParentLib.Title = "Multiple QUERY Scripts";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "MultipleQueryFiles/");
        }

        /// <summary>
        /// Overriden Function
        /// </summary>
        /// <returns>Return type is EnuStepToDoAfterPublish</returns>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            // Nothing is uploaded here. The caller keeps the local file open and calls UploadDoc
            // itself.
            return Document.EnuStepToDoAfterPublish.KeepLocalFileOpen;
        }

        /// <summary>
        /// Upload the Document from the local file, here we have added
        /// all the metadata field.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");
            FileService objFileService = null;
            Dictionary<string, object> hashList = null;
            string checkInType = "1";
            try
            {
                string fileDestination = FileDestination;
                objFileService = new FileService();
                hashList = new Dictionary<string, object>();
                // The server's metadata replaces the empty dictionary. More than one entry marks
                // an existing file, which is updated and checked out; otherwise a new upload
                // record is saved against the site URL.
                hashList = objFileService.GetDocumentMetaInfo(fileDestination);
                if (hashList.Count > 1)
                {
                    objFileService.UpdateUploadedFileInformation(fileDestination, true, false);
                    objFileService.CheckOutDocument(fileDestination);
                    hashList.Clear();
                }
                else
                {
                    objFileService.SaveUploadedFileInformation(Connection.Instance.SiteUrl, fileDestination);
                }
                // The dictionary is emptied before adding, because Dictionary.Add throws on keys
                // that the server's result may already hold.
                hashList.Clear();
                hashList.Add("vti_title", this.Title);
                hashList.Add("Title", this.Title);
                hashList.Add("LinkFileName", Path.GetFileName(FileName));

                hashList.Add("TablesUsed", this.TablesUsed);
                // InputDocuments is sent under the InputFiles key, which matches the exported
                // column name.
                hashList.Add("InputFiles", this.InputDocuments);
                hashList.Add("InputFilesFolderPath", this.InputFilesFolderPath);
                hashList.Add("MetaInfoFilePath", this.MetaInfoFilePath);
                hashList.Add("ContentType", "MultipleQueryDoc");
                // The ContentTypeId literal is passed through unchanged. No field here depends on
                // the server version, DataSourceName included.
                hashList.Add("ContentTypeId", "0x010100CAA088D93E0543E8BC7D6DAB04F7AE43");
                hashList.Add("DataSourceName", this.DataSource);

                //upload file
                objFileService.SaveDocument(fileDestination, FileName, hashList, false, checkInType, this.ParentLib.Id, this.ParentLib.Title);
                // The metadata is set again after the save, and the item is then checked in with
                // the comment "nothing".
                objFileService.SetDocumentMetaInfo(fileDestination, hashList);
                objFileService.CheckInDocument(fileDestination, @"nothing", checkInType);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL: " + Ex.Message, Ex);
                // The original exception is kept as the inner exception, so the caller still sees
                // its type and stack.
                throw new BubbleUiException(Ex.Message, Ex);
            }
            finally
            {
                objLog.Debug("CENTRAL: Upload Document Success");
            }
        }

        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable dtFileMetaInfo = null;
            try
            {
                // The table name joins a fixed prefix with the file name minus folder and
                // extension, so C:\q\sales.sql gives QueryFiles_Multisales. Different file names
                // keep the tables apart in the zip's DataSet, but two files with the same name
                // would produce the same table name.
                dtFileMetaInfo = new DataTable("QueryFiles_Multi" + Path.GetFileNameWithoutExtension(FileName));
                dtFileMetaInfo.Columns.Add("Title", typeof(System.String));
                dtFileMetaInfo.Columns.Add("vti_title", typeof(System.String));
                dtFileMetaInfo.Columns.Add("LinkFileName", typeof(System.String));
                dtFileMetaInfo.Columns.Add("TablesUsed", typeof(System.String));
                dtFileMetaInfo.Columns.Add("InputFiles", typeof(System.String));
                dtFileMetaInfo.Columns.Add("InputFilesFolderPath", typeof(System.String));
                dtFileMetaInfo.Columns.Add("MetaInfoFilePath", typeof(System.String));
                dtFileMetaInfo.Columns.Add("ContentType", typeof(System.String));
                dtFileMetaInfo.Columns.Add("Url", typeof(System.String));
                dtFileMetaInfo.Columns.Add("DataSourceName", typeof(System.String));
                DataRow drFileMetaInfo = dtFileMetaInfo.NewRow();
                drFileMetaInfo["Title"] = this.Title;
                drFileMetaInfo["vti_title"] = this.Title;
                drFileMetaInfo["LinkFileName"] = Path.GetFileName(FileName);
                drFileMetaInfo["TablesUsed"] = this.TablesUsed;
                drFileMetaInfo["InputFiles"] = this.InputDocuments;
                drFileMetaInfo["InputFilesFolderPath"] = this.InputFilesFolderPath;
                drFileMetaInfo["MetaInfoFilePath"] = this.MetaInfoFilePath;
                drFileMetaInfo["ContentType"] = "MultipleQueryDoc";
                // Url holds the server destination as it stands when the method is called.
                drFileMetaInfo["Url"] = this.FileDestination;
                drFileMetaInfo["DataSourceName"] = this.DataSource;
                dtFileMetaInfo.Rows.Add(drFileMetaInfo);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL: " + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
            return dtFileMetaInfo;
        }

    }
}
