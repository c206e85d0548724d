/*
 * Packages several documents into one zip file and uploads it to the Central Zip Files library.
 * Open names a draft zip after the current tick count and derives its server URL.
 * CreateXMLForUpload gathers each document's metadata table into one DataSet and writes it as an
 * XML file in the draft folder. ZipFiles adds that XML to the caller's file table and zips
 * everything into the draft zip, and Publish then uploads the zip with its title. The fields
 * _filePath, _fileDestination and XmlfilePath carry state between these calls, so the calls must
 * run in that order.
 */
using System;
using System.Web;
using System.Data;
using System.Reflection;
using System.Management;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;
using Talberen.Central.Components;
using System.IO;
using log4net;

namespace Talberen.Central.Documents
{
    /// <summary>
    /// Represent the All Documents
    /// </summary>
    public class CentralZipDoc : Document
    {
        /// <summary>
        /// Constructor Of Document, In which Sets path and library title.
        /// </summary>
        public CentralZipDoc()
        {
            // Every instance targets the same library: a fixed title, and a path joined under the
            // connection's site URL. Open later builds the upload URL from this path.
            this.ParentLib.Title = "Central Zip Files";
            this.ParentLib.Path = CommonFunctions.CombineUrl(Components.Connection.Instance.SiteUrl, "CENTRALZipFiles/");
        }
        /// <summary>
        /// the log is used to track daily transaction for the site.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string _createdBy = string.Empty;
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
        /// <summary>
        /// Represent local file path information.
        /// </summary>
        private string _filePath = string.Empty;

        /// <summary>
        /// Setting this replaces the zip location that Open chose, and ZipFiles and UploadDoc then
        /// write to and upload from the new path.
        /// </summary>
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
        /// Represent xml file path information.
        /// </summary>
        private string _xmlfilePath = string.Empty;

        /// <summary>
        /// Set by CreateXMLForUpload and read by ZipFiles to add the XML to the archive, so it
        /// stays empty until the XML step has succeeded once.
        /// </summary>
        public string XmlfilePath
        {
            set
            {
                _xmlfilePath = value;
            }
            get
            {
                return _xmlfilePath;
            }
        }

        /// <summary>
        /// Represent server file path information.
        /// </summary>
        private string _fileDestination = string.Empty;

        /// <summary>
        /// Overriden Function
        /// </summary>
        /// <returns>Return type is EnuStepToDoAfterPublish</returns>
        public override EnuStepToDoAfterPublish Publish()
        {
            // Uploads straight away, and returning None tells the caller that no further step is
            // needed after publishing.
            UploadDoc();
            return EnuStepToDoAfterPublish.None;
        }
        /// <summary>
        /// Upload the Document from the local file, here we have added
        /// all the metadata field.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");
            Dictionary<string, object> hashList = null;
            FileService objFileService = null;
            string fileDestination = FileDestination;
            string checkInType = "1";
            try
            {
                objFileService = new FileService();

                hashList = new Dictionary<string, object>();
                // Only the title is sent as metadata. SaveDocument then stores the zip at
                // _filePath under _fileDestination, and Open sets both of these, so Open must run
                // before publishing.
                hashList.Add("Title", this.Title);

                //upload file
                
                objFileService.SaveDocument(_fileDestination, _filePath, hashList, false, checkInType, this.ParentLib.Id, this.ParentLib.Title);
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                // A socket failure one level down is reported as a network problem and keeps the
                // original exception as its inner exception. Any other failure is rethrown with
                // its message only, so its type and stack remain only in the log.
                if (Ex.InnerException is SocketException)
                {
                    throw new Exception("File could not be uploaded due to network issue. " + Ex.Message, Ex);
                }
                else
                {
                    throw new Exception(Ex.Message);
                }
            }
            objLog.Debug("CENTRAL: Upload Document Success");
        }

        /// <summary>
        /// Sets the local zip file path and its server destination.
        /// </summary>
        /// <param name="pstrFileName">string that represent a file name from clients local computer.</param>
        public override void Open(string pstrFileName)
        {
            try
            {
                // Names the zip after the current tick count, so a count of 1234567890 gives
                // 1234567890.zip. The name is appended by plain concatenation, so the draft folder
                // path must end with a separator.
                this._filePath = DocLib.InstanceDraftFolderPath + DateTime.Now.Ticks.ToString() + ".zip";
                // The server URL reuses the zip's file name under the library path, so
                // 1234567890.zip is uploaded as 1234567890.zip under CENTRALZipFiles/.
                this._fileDestination = CommonFunctions.CombineUrl(this.ParentLib.Path, System.IO.Path.GetFileName(this._filePath));

            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                // Failures reach the caller as BubbleUiException, with the original exception kept
                // as its inner exception.
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds one table per document by checking its concrete type and calling that type's own
        /// GetFileMetaInfo. The first matching branch wins, so a type derived from a type listed
        /// earlier would take the earlier branch.
        /// </summary>
        public void CreateXMLForUpload(List<Document> pobjDocuments)
        {
            try
            {
                string filepath = string.Empty;
                DataSet ds = new DataSet();
                DataTable dt = null;
                foreach (Document obj in pobjDocuments)
                {
                    if (obj is ShuttleFileDoc)
                        dt = ((ShuttleFileDoc)obj).GetFileMetaInfo();
                    else if (obj is TxTemplateDoc)
                    {
                        dt = ((TxTemplateDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is SupportingDoc)
                    {
                        dt = ((SupportingDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is MultipleShuttleFileDoc)
                    {
                        dt = ((MultipleShuttleFileDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is MetainfoShuttleFileDoc)
                    {
                        dt = ((MetainfoShuttleFileDoc)obj).GetFileMetaInfo();

                    }
                    else if (obj is TxDataFileDoc)
                    {
                        dt = ((TxDataFileDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is QueryFileDoc)
                    {
                        dt = ((QueryFileDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is QsTemplateDoc)
                    {
                        dt = ((QsTemplateDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is QsInputFileDocs)
                    {
                        dt = ((QsInputFileDocs)obj).GetFileMetaInfo();
                    }
                    else if (obj is MultipleQueryFileDoc)
                    {
                        dt = ((MultipleQueryFileDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is MetainfoQueryFileDoc)
                    {
                        dt = ((MetainfoQueryFileDoc)obj).GetFileMetaInfo();
                    }
                    else if (obj is WorkflowFileDoc)
                    {
                        dt = ((WorkflowFileDoc)obj).GetFileMetaInfo();
                    }
                    // A copy is added because a DataTable can belong to only one DataSet. The
                    // DataSet also rejects a second table with the same name, so the tables
                    // gathered in one call must have distinct names. Resetting dt stops one
                    // document's table from carrying over to the next.
                    ds.Tables.Add(dt.Copy());
                    dt = null;
                }
                // The XML always uses one fixed file name in the draft folder, and any earlier
                // copy is deleted before the new one is written.
                filepath = DocLib.InstanceDraftFolderPath + "XML.Xml";
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
                ds.WriteXml(filepath);
                ds.Dispose();
                // Recorded only after the write succeeds, so after a failed call ZipFiles sees the
                // previous path, or an empty path if no call has succeeded.
                this.XmlfilePath = filepath;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Changes the caller's table by adding the XML path as both key and value. Calling this
        /// twice with the same table throws from Hashtable.Add, and so does a table that already
        /// holds that path.
        /// </summary>
        public void ZipFiles(Hashtable phstDocumentFilePath)
        {
            try
            {
                objLog.Debug("CENTRAL :Zip files started.");

                phstDocumentFilePath.Add(this.XmlfilePath, this.XmlfilePath);
                // Writes the archive to the path Open chose, and the XML entry is a real file only
                // if CreateXMLForUpload has already run.
                ZipBase.ZipDiskFile(phstDocumentFilePath, this._filePath);
                // A failed check only shows a message box and does not throw, so the caller
                // carries on and the success line is still logged.
                if (!ZipBase.CheckZipFile(this._filePath))
                {
                    MessageBox.Show("Invalid zip file");
                }

                objLog.Debug("CENTRAL :Zip files succeed.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }


    }
}
