/*
 * Describes a query script document with its review and template metadata, and uploads it to the
 * QUERY scripts library. Publish only tells the caller to keep the local file open. UploadDoc
 * checks whether the server already has the file, then either checks it out or registers it, saves
 * the file with a metadata dictionary built from the properties, sets that metadata again and
 * checks the file in. GetFileMetaInfo turns the same properties into a one-row DataTable for the
 * zip document's XML export. Some fields are sent only when the licensed server version is high
 * enough.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Talberen.Central.WebProxy;
using Talberen.Central.Utilities;
using Talberen.Central.Components;
using log4net;
using Talberen.Central.Client.Common;


namespace Talberen.Central.Documents
{
    public class MetainfoQueryFileDoc : Document
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private EnuQuerySystemUsageLevel _systemUsageLevel;

        public EnuQuerySystemUsageLevel SystemUsageLevel
        {
            get { return _systemUsageLevel; }
            set { _systemUsageLevel = value; }
        }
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
        /// Taken from the connection's user name as each object is built, before the constructor
        /// body runs, so Connection.Instance must already be available at construction.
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

        public MetainfoQueryFileDoc()
        {
            // All instances target the QUERY scripts library under the site URL, and UploadDoc
            // passes that library's Id and Title to SaveDocument.
            this.ParentLib.Title = "QUERY scripts";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "QueryFiles/");
        }

        /// <summary>
        /// Overriden Function
        /// </summary>
        /// <returns>Return type is EnuStepToDoAfterPublish</returns>
        public override EnuStepToDoAfterPublish Publish()
        {
            objLog.Debug("CENTRAL:Inside  Publish ");
            // Nothing is uploaded here. The caller is told to keep the local file open and calls
            // UploadDoc separately.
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

            // The same check-in type goes to both SaveDocument and CheckInDocument.
            string checkInType = "1";
            try
            {
                // The destination URL is read once and reused for every server call below, so all
                // the steps act on the same item.
                string fileDestination = FileDestination;
                objFileService = new FileService();
                hashList = new Dictionary<string, object>();
                // The new empty dictionary is replaced by what the server returns, and more than
                // one entry is taken to mean the file already exists there.
                hashList = objFileService.GetDocumentMetaInfo(fileDestination);
                // An existing file has its upload record updated and is checked out before it is
                // overwritten. A new file, where the server returned an empty or single-entry
                // result, gets an upload record saved against the site URL instead.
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
                // Clearing is needed because Dictionary.Add throws on a key that is already
                // present, and the server's metadata may hold the same key names.
                hashList.Clear();
                hashList.Add("vti_title", this.Title);
                hashList.Add("Title", this.Title);
                // Only the file name is sent, not the full local path, so C:\work\q1.sql becomes
                // q1.sql.
                hashList.Add("LinkFileName", Path.GetFileName(FileName));
                hashList.Add("Reviewer", this.Reviewer);
                // ApprovalDate is always sent empty, whatever the ApprovalDate property holds.
                hashList.Add("ApprovalDate", string.Empty);

                // The due date is sent under the TaskDueDate key, not DueDate.
                hashList.Add("TaskDueDate", this.DueDate);

                hashList.Add("Comments", this.Comments);
                hashList.Add("SupportingDocumentsList", this.SupportingDocumentsList);
                hashList.Add("SupportingDocuments", this.SupportingDocuments);
                hashList.Add("DataTemplatePath", this.DataTemplatePath);
                hashList.Add("DataTemplateVersion", this.DataTemplateVersion);
                // The usage level is sent as the enum member's name, as produced by ToString.
                hashList.Add("SystemUsageLevel", this.SystemUsageLevel.ToString());
                hashList.Add("ContentType", "MetaInfoQueryFileDoc");
                // ContentType names the document kind, and the ContentTypeId literal is passed
                // through unchanged.
                hashList.Add("ContentTypeId", "0x0101005925722AF397436E80A261E55958AAEE00B34D860C8D664A2E85F426D8A70FC17500B3BFE4D978FC49EA87BBC7FA1011AFCC");
                // Fields depend on the licensed server version: Description is sent from Version2
                // upward and DataSourceName from Version3 upward, so a server below Version3 never
                // receives the data source name.
                if (License.Instance.ServerVersion >= ServerVersion.Version2)
                {
                    // No description text is held by this document, so an empty value is sent.
                    hashList.Add("Description", string.Empty);
                }
                if (License.Instance.ServerVersion >= ServerVersion.Version3)
                {
                    hashList.Add("DataSourceName", this.DataSource);
                }

                //upload file
                objFileService.SaveDocument(fileDestination, FileName, hashList, false, checkInType, this.ParentLib.Id, this.ParentLib.Title);
                // The metadata is set again after the save, and the item is then checked in with
                // the comment "nothing" and the same check-in type.
                objFileService.SetDocumentMetaInfo(fileDestination, hashList);
                objFileService.CheckInDocument(fileDestination, @"nothing", checkInType);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                // Only the message is rethrown, so the original exception's type and stack remain
                // only in the error log.
                throw new Exception(Ex.Message);
            }
            finally
            {
                objLog.Debug("CENTRAL: Upload Document Success");
            }
        }

        /// <summary>
        /// Builds a new one-row table describing this document, and
        /// CentralZipDoc.CreateXMLForUpload adds it to its XML export.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable dtFileMetaInfo = null;
            try
            {
                // The table name is a fixed literal with no extension, so
                // GetFileNameWithoutExtension returns it unchanged and every instance gets the
                // same name. One DataSet therefore cannot hold two of these tables at once.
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
                // The template path and version are exported as QueryTemplatePath and
                // QueryTemplateVersion, while UploadDoc sends them as DataTemplatePath and
                // DataTemplateVersion.
                dtFileMetaInfo.Columns.Add("QueryTemplatePath", typeof(System.String));
                dtFileMetaInfo.Columns.Add("QueryTemplateVersion", typeof(System.String));
                dtFileMetaInfo.Columns.Add("SystemUsageLevel", typeof(System.String));
                dtFileMetaInfo.Columns.Add("DataSourceName", typeof(System.String));
                DataRow drFileMetaInfo = dtFileMetaInfo.NewRow();
                drFileMetaInfo["Title"] = this.Title;
                drFileMetaInfo["vti_title"] = this.Title;
                drFileMetaInfo["LinkFileName"] = Path.GetFileName(FileName);
                // As in UploadDoc, the approval date is always written empty. Reviewer and DueDate
                // are not exported at all.
                drFileMetaInfo["ApprovalDate"] = string.Empty;
                drFileMetaInfo["Comments"] = this.Comments;
                drFileMetaInfo["SystemUsageLevel"] = this.SystemUsageLevel;
                drFileMetaInfo["SupportingDocumentsList"] = this.SupportingDocumentsList;
                drFileMetaInfo["SupportingDocuments"] = this.SupportingDocuments;
                drFileMetaInfo["QueryTemplatePath"] = this.DataTemplatePath;
                drFileMetaInfo["QueryTemplateVersion"] = this.DataTemplateVersion;

                drFileMetaInfo["ContentType"] = "MetaInfoQueryFileDoc";
                // Url holds the server destination as FileDestination gives it at the time of the
                // call.
                drFileMetaInfo["Url"] = this.FileDestination;
                drFileMetaInfo["DataSourceName"] = this.DataSource;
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
