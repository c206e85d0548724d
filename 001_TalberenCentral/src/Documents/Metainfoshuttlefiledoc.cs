/*
 * Describes a transaction script document and uploads it with its metadata to the TRANSACTION
 * Scripts library. Publish only tells the caller to keep the local file open. UploadDoc looks up
 * the server's metadata for the destination, then either checks an existing item out or registers
 * a new one, saves the file with a dictionary built from the properties, sets the metadata again
 * and checks the file in. GetFileMetaInfo exports the same properties as a one-row table for the
 * zip XML. It adds the Description and IsDocumentUploadType columns only when the licensed server
 * version is high enough.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Talberen.Central.WebProxy;
using Talberen.Central.Utilities;
using Talberen.Central.Components;
using System.IO;
using Talberen.Central.Client.Common;


namespace Talberen.Central.Documents
{
    public class MetainfoShuttleFileDoc : Document
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Backs IsDocumentUploadType, which only GetFileMetaInfo exports, and only for licensed
        /// server versions from Version6 upward.
        /// </summary>
        private bool _isDocumentUploadType = false;

        private string _comments = string.Empty;
        /// <summary>
        /// Represents Comments property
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

        private string _dueDate = string.Empty;
        /// <summary>
        /// Represents DueDate property
        /// </summary>
        public string DueDate
        {
            get
            {
                return _dueDate;
            }
            set
            {
                _dueDate = value;
            }
        }
        private string _reviewer = string.Empty;
        /// <summary>
        /// Represents Reviewer property
        /// </summary>
        public string Reviewer
        {
            get
            {
                return _reviewer;
            }
            set
            {
                _reviewer = value;
            }
        }
        private string _lastModified = string.Empty;
        /// <summary>
        /// Represents LastModified property
        /// </summary>
        public string LastModified
        {
            get
            {
                return _lastModified;
            }
            set
            {
                _lastModified = value;
            }
        }
        private string _approvalDate = string.Empty;
        /// <summary>
        /// Represents ApprovalDate Property.
        /// </summary>
        public string ApprovalDate
        {
            set
            {
                _approvalDate = value;
            }
            get
            {
                return _approvalDate;
            }
        }
        /// <summary>
        /// Taken from the connection's current user as each instance is created. Field initialisers
        /// run before the constructor, so the connection singleton must exist by then.
        /// </summary>
        private string _createdBy = Connection.Instance.UserName;
        /// <summary>
        /// Represents CreatedBy property.
        /// </summary>
        public string CreatedBy
        {
            set
            {
                _createdBy = value;
            }
            get
            {
                return _createdBy;
            }
        }

        private string _taskLink = string.Empty;
        /// <summary>
        /// Represents TaskLink property.
        /// </summary>
        public string TaskLink
        {
            set
            {
                _taskLink = value;
            }
            get
            {
                return _taskLink;
            }
        }

        private string _version = "V1.0";
        /// <summary>
        /// Represents Version property.
        /// </summary>
        public string Version
        {
            set
            {
                _version = value;
            }
            get
            {
                return _version;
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

        private string _supportingDocuments = string.Empty;
        /// <summary>
        /// Represents SupportingDocuments property.
        /// </summary>
        public string SupportingDocuments
        {
            set
            {
                _supportingDocuments = value;
            }
            get
            {
                return _supportingDocuments;
            }
        }

        private string _supportingDocumentsList = string.Empty;
        /// <summary>
        /// Represents SupportingDocumentsList property.
        /// </summary>
        public string SupportingDocumentsList
        {
            set
            {
                _supportingDocumentsList = value;
            }
            get
            {
                return _supportingDocumentsList;
            }
        }

        private string _dataTemplatePath = string.Empty;
        /// <summary>
        /// Represents DataTemplatePath property.
        /// </summary>
        public string DataTemplatePath
        {
            set
            {
                _dataTemplatePath = value;
            }
            get
            {
                return _dataTemplatePath;
            }
        }

        private string _dataTemplateVersion = string.Empty;
        /// <summary>
        /// Represents DataTemplateVersion property.
        /// </summary>
        public string DataTemplateVersion
        {
            set
            {
                _dataTemplateVersion = value;
            }
            get
            {
                return _dataTemplateVersion;
            }
        }

        /// <summary>
        /// Represent local file path information.
        /// </summary>
        private string _localPath = string.Empty;

        public string LocalPath
        {
            set
            {
                _localPath = value;
            }
            get
            {
                return _localPath;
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

        /// <summary>
        /// Represents DataReviewProcess property.
        /// </summary>
        private string _dataReviewProcess = string.Empty;

        /// <summary>
        /// Sent on upload as DataReviewProcess, but left out of the exported table.
        /// </summary>
        public string DataReviewProcess
        {
            set
            {
                _dataReviewProcess = value;
            }
            get
            {
                return _dataReviewProcess;
            }
        }

        /// <summary>
        /// Both UploadDoc and GetFileMetaInfo read this field directly rather than through the
        /// property, and neither checks the server version before sending it.
        /// </summary>
        private string _dataSourceName = string.Empty;

        public string DataSourceName
        {
            set { _dataSourceName = value; }
            get { return _dataSourceName; }
        }

        public MetainfoShuttleFileDoc()
        {
            // Every instance targets the TRANSACTION Scripts library under the site URL, and that
            // library's Id and Title go to SaveDocument.
            this.ParentLib.Title = "TRANSACTION Scripts";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "ShuttleFiles/");
        }

        /// <summary>
        /// Indicates the download is document to upload type transaction script.
        /// </summary>
        internal bool IsDocumentUploadType
        {
            get { return _isDocumentUploadType; }
            set { _isDocumentUploadType = value; }
        }



        /// <summary>
        /// Overriden Function
        /// </summary>
        /// <returns>Return type is EnuStepToDoAfterPublish</returns>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            // Publishing only signals KeepLocalFileOpen, and UploadDoc performs the upload itself
            // when it is called later.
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
                // One destination URL serves the lookup, the save, the metadata update and the
                // check-in, so all of them act on the same item.
                string fileDestination = FileDestination;
                objFileService = new FileService();
                hashList = new Dictionary<string, object>();
                // The server's metadata replaces the empty dictionary. A count above one is read
                // as an existing file, while an empty or single-entry result leads to a new upload
                // record.
                hashList = objFileService.GetDocumentMetaInfo(fileDestination);
                // An existing file has its upload record updated and is checked out before the new
                // content is saved over it.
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
                // The dictionary is emptied before the keys are added, because Dictionary.Add
                // throws on duplicate keys and the server's metadata may hold the same names.
                hashList.Clear();
                hashList.Add("vti_title", this.Title);
                hashList.Add("Title", this.Title);
                // LinkFileName carries only the file name, so D:\drafts\t1.xml gives t1.xml.
                hashList.Add("LinkFileName", Path.GetFileName(FileName));
                hashList.Add("Reviewer", this.Reviewer);
                // The approval date is always sent empty, and the due date is sent under
                // TaskDueDate.
                hashList.Add("ApprovalDate", string.Empty);

                hashList.Add("TaskDueDate", this.DueDate);

                hashList.Add("Comments", this.Comments);
                hashList.Add("SupportingDocumentsList", this.SupportingDocumentsList);
                hashList.Add("SupportingDocuments", this.SupportingDocuments);
                hashList.Add("DataTemplatePath", this.DataTemplatePath);
                hashList.Add("DataTemplateVersion", this.DataTemplateVersion);
                hashList.Add("DataReviewProcess", this.DataReviewProcess);
                hashList.Add("ContentType", "MetaInfoShuttleFileDoc");
                // Here ContentTypeId carries the same text as ContentType.
                hashList.Add("ContentTypeId", "MetaInfoShuttleFileDoc");
                // DataSourceName is sent for every server version, unlike Description below.
                hashList.Add("DataSourceName", this._dataSourceName);
                if (License.Instance.ServerVersion >= ServerVersion.Version2)
                {
                    // This adds the file description, as the exported table does.
                    hashList.Add("Description", this.FileDescription);
                }

                //upload file
                objFileService.SaveDocument(fileDestination, FileName, hashList, false, checkInType, this.ParentLib.Id, this.ParentLib.Title);
                // The metadata is applied again after the save, and the item is then checked in
                // with the comment "nothing" and the same check-in type.
                objFileService.SetDocumentMetaInfo(fileDestination, hashList);
                objFileService.CheckInDocument(fileDestination, @"nothing", checkInType);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                // The rethrown exception carries only the message, so its type and stack are kept
                // only in the error log.
                throw new Exception(Ex.Message);
            }
            finally
            {
                objLog.Debug("CENTRAL: Upload Document Success");
            }
        }

        /// <summary>
        /// Returns a new one-row table for the zip XML export, and its set of columns depends on
        /// the licensed server version.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable dtFileMetaInfo = null;
            try
            {
                // The name is a fixed literal without an extension, so it passes through
                // GetFileNameWithoutExtension unchanged and is the same for every instance. The
                // zip export's DataSet cannot hold two tables with one name.
                dtFileMetaInfo = new DataTable(Path.GetFileNameWithoutExtension("ShuttleFiles_MetaInfro"));
                dtFileMetaInfo.Columns.Add("Title", typeof(System.String));
                dtFileMetaInfo.Columns.Add("vti_title", typeof(System.String));
                dtFileMetaInfo.Columns.Add("LinkFileName", typeof(System.String));
                dtFileMetaInfo.Columns.Add("ApprovalDate", typeof(System.String));
                dtFileMetaInfo.Columns.Add("Comments", typeof(System.String));
                dtFileMetaInfo.Columns.Add("ContentType", typeof(System.String));
                dtFileMetaInfo.Columns.Add("Url", typeof(System.String));
                dtFileMetaInfo.Columns.Add("SupportingDocumentsList", typeof(System.String));
                dtFileMetaInfo.Columns.Add("SupportingDocuments", typeof(System.String));
                dtFileMetaInfo.Columns.Add("DataTemplatePath", typeof(System.String));
                dtFileMetaInfo.Columns.Add("DataTemplateVersion", typeof(System.String));
                dtFileMetaInfo.Columns.Add("DataSourceName", typeof(System.String));
                // Columns and values go through the same version checks, so each optional column
                // exists exactly when its value is set below. For example, a server at Version2 or
                // above but below Version6 gets Description but not IsDocumentUploadType.
                if (License.Instance.ServerVersion >= ServerVersion.Version2)
                {
                    dtFileMetaInfo.Columns.Add("Description", typeof(System.String));
                }
                if (License.Instance.ServerVersion >= ServerVersion.Version6)
                {
                    dtFileMetaInfo.Columns.Add("IsDocumentUploadType", typeof(System.Boolean));
                }

                DataRow drFileMetaInfo = dtFileMetaInfo.NewRow();

                drFileMetaInfo["Title"] = this.Title;
                drFileMetaInfo["vti_title"] = this.Title;
                drFileMetaInfo["LinkFileName"] = Path.GetFileName(FileName);
                // The approval date is written empty, and Reviewer, DueDate and DataReviewProcess
                // are not part of the table.
                drFileMetaInfo["ApprovalDate"] = string.Empty;

                drFileMetaInfo["SupportingDocumentsList"] = this.SupportingDocumentsList;
                drFileMetaInfo["SupportingDocuments"] = this.SupportingDocuments;
                drFileMetaInfo["DataTemplatePath"] = this.DataTemplatePath;
                drFileMetaInfo["DataTemplateVersion"] = this.DataTemplateVersion;
                drFileMetaInfo["ContentType"] = "MetaInfoShuttleFileDoc";
                // Url holds the server destination as it stands when the method is called.
                drFileMetaInfo["Url"] = this.FileDestination;
                drFileMetaInfo["DataSourceName"] = this._dataSourceName;
                drFileMetaInfo["Comments"] = this.Comments;
                if (License.Instance.ServerVersion >= ServerVersion.Version2)
                {
                    drFileMetaInfo["Description"] = this.FileDescription;
                }
                if (License.Instance.ServerVersion >= ServerVersion.Version6)
                {
                    // Stored in a Boolean column, so the exported XML holds true or false.
                    drFileMetaInfo["IsDocumentUploadType"] = this.IsDocumentUploadType;
                }
                dtFileMetaInfo.Rows.Add(drFileMetaInfo);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new Exception(Ex.Message);
            }

            objLog.Debug("CENTRAL: Upload Document Success");
            return dtFileMetaInfo;

        }

    }
}
