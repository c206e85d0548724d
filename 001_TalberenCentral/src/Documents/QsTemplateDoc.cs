/*
 * Represents a query template document kept in the server library named "Query Templates" under
 * the application URL, and moves its metadata between server and client. Open fills the private
 * fields from the server's metadata when the file is a server file of the current site's query
 * templates. UploadDoc writes those same fields back and checks the file in, and Publish only
 * delegates to it. GetFileMetaInfo builds a one-row table from the fields without any server call.
 * All of these share FileName, FileDestination and ParentLib with the base Document.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;

using Talberen.Central.Client.Common;

using Talberen.Central.Components;

using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Documents
{
    public class QsTemplateDoc : Document
    {
        /// <summary>
        /// Supplies ApplicationUrl, used both for the library path in the constructor and for the
        /// current-site check in Open.
        /// </summary>
        private IWindowsAuthentication mAthentication;
        private string _createdBy = string.Empty;
        /// <summary>
        /// Keeps "V1.0" until Open finds vti_sourcecontrolversion; UploadDoc does not send this
        /// value as metadata.
        /// </summary>
        private string _version = "V1.0";
        private string _title = string.Empty;
        private string _filePath = string.Empty;
        private string _queryFilePath = string.Empty;
        private string _queryFileVersion = string.Empty;

        /// <summary>
        /// Sets ParentLib's title and path at construction, so they are in place before Open or
        /// UploadDoc run; the path is ApplicationUrl with "QueryTemplates/" appended by CombineUrl.
        /// </summary>
        public QsTemplateDoc(IWindowsAuthentication winAuth)
        {
            mAthentication = winAuth;
            ParentLib.Title = "Query Templates";

            ParentLib.Path = CommonFunctions.CombineUrl(mAthentication.ApplicationUrl.ToString(), "QueryTemplates/");
        }

        public string CreatedBy
        {
            get
            {
                return this._createdBy;
            }
            set
            {
                this._createdBy = value;
            }
        }

        public string Version
        {
            get
            {
                return this._version;
            }
            set
            {
                this._version = value;
            }
        }

        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        public string FilePath
        {
            get
            {
                return this._filePath;
            }
            set
            {
                this._filePath = value;
            }
        }

        public string QueryFilePath
        {
            get
            {
                return this._queryFilePath;
            }
            set
            {
                this._queryFilePath = value;
            }
        }

        public string QueryFileVersion
        {
            get
            {
                return this._queryFileVersion;
            }
            set
            {
                this._queryFileVersion = value;
            }
        }

        /// <summary>
        /// Always answers None after the upload; a failure in UploadDoc reaches the caller as
        /// BubbleUiException.
        /// </summary>
        public override Talberen.Central.Documents.Document.EnuStepToDoAfterPublish Publish()
        {
            UploadDoc();
            return Document.EnuStepToDoAfterPublish.None;
        }

        /// <summary>
        /// Decides between an existing and a new server file, then saves the file with template
        /// metadata and checks it in.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Document Started");

            FileService fs = null;
            System.Collections.Generic.Dictionary<string, object> metaInfo = null;

            string pstrFileDestination = FileDestination;
            string strCheckInType = "1";

            try
            {
                fs = new FileService();
                metaInfo = new System.Collections.Generic.Dictionary<string, object>();

                metaInfo = fs.GetDocumentMetaInfo(pstrFileDestination);
                // More than one metadata entry counts as an existing file, while zero or one
                // counts as new; a null result makes Count throw, which the catch below wraps.
                if (metaInfo.Count > 1)
                {
                    objLog.Debug("CENTRAL: metaInfo.Count > 1 ");
                    // An existing file is checked out here so that the later save and check-in can
                    // replace it.
                    fs.UpdateUploadedFileInformation(pstrFileDestination, true, false);
                    fs.CheckOutDocument(pstrFileDestination);
                    metaInfo.Clear();
                }
                else
                {
                    // A new file is only registered against the site URL and is not checked out
                    // first.
                    fs.SaveUploadedFileInformation(Connection.Instance.SiteUrl, FileDestination);
                }
                // The dictionary must be empty before the Adds below, because Dictionary.Add
                // throws on a key that is already present.
                metaInfo.Clear();

                // add metadata and check it back in
                metaInfo.Add("vti_title", Title);
                // Title goes under both keys; Open reads it back from vti_title.
                metaInfo.Add("Title", Title);
                metaInfo.Add("QueryFilePath", QueryFilePath);
                metaInfo.Add("QueryFileVersion", QueryFileVersion);
                metaInfo.Add("ContentType", "QueryTemplateDoc");
                metaInfo.Add("ContentTypeId", "0x0101005925722AF397436E80A261E55958AAEE00169C53FACDEE48D5B7349F44564DDB7C");

                // strCheckInType stays "1" on both the new-file and the existing-file paths, and
                // the same flag goes to CheckInDocument.
                fs.SaveDocument(FileDestination, FileName, metaInfo, false, strCheckInType, ParentLib.Id, ParentLib.Title);

                // The same dictionary is applied again after SaveDocument has already received it.
                fs.SetDocumentMetaInfo(FileDestination, metaInfo);

                // Check-in comes last, with the fixed comment "nothing" and the same check-in flag
                // used by SaveDocument.
                fs.CheckInDocument(FileDestination, "nothing", strCheckInType);
            }
            catch (Exception ex)
            {
                // The error is logged, then rethrown as BubbleUiException with the original as
                // inner exception.
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

            objLog.Debug("CENTRAL: Upload Document Success");
        }

        /// <summary>
        /// Builds the table from the current field values only, so it shows whatever Open or the
        /// callers last set.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");

            DataTable metaInfoTable = null;

            try
            {
                // GetFileNameWithoutExtension leaves "QueryTemplates" unchanged, since the text
                // has no extension.
                metaInfoTable = new DataTable(Path.GetFileNameWithoutExtension("QueryTemplates"));
                metaInfoTable.Columns.Add("Title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("vti_title", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("QueryFilePath", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("QueryFileVersion", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("ContentType", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Url", Type.GetType("System.String"));
                metaInfoTable.Columns.Add("Status", Type.GetType("System.String"));

                DataRow metaDataRow = metaInfoTable.NewRow();

                metaDataRow["Title"] = Title;
                metaDataRow["vti_title"] = Title;
                metaDataRow["QueryFilePath"] = QueryFilePath;
                metaDataRow["QueryFileVersion"] = QueryFileVersion;
                metaDataRow["ContentType"] = "QueryTemplateDoc";
                // Url carries FileDestination, the same target UploadDoc writes to.
                metaDataRow["Url"] = FileDestination;
                // Status is fixed text and is not read from the server.
                metaDataRow["Status"] = "Query Template";

                metaInfoTable.Rows.Add(metaDataRow);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

            objLog.Debug("CENTRAL: Upload Document Success");

            return metaInfoTable;
        }

        /// <summary>
        /// Sets FileName and FilePath for any input, but only a server file that belongs to the
        /// current site's query templates gets its fields loaded from metadata.
        /// </summary>
        public override void Open(string pstrFileName)
        {
            objLog.Debug("CENTRAL: open Started. parameters pstrFileName: " + pstrFileName);
            FileName = pstrFileName;
            FilePath = pstrFileName;
            string strExtension = Path.GetExtension(FileName);

            if (CommonFunctions.IsServerFile(pstrFileName))
            {
                FileService fs = null;
                System.Collections.Generic.Dictionary<string, object> metaInfo = null;

                try
                {
                    if (CommonFunctions.IsFileOfCurrentSite(FileName, DocLib.EnuFileType.QueryTemplate, mAthentication.ApplicationUrl.ToString()))
                    {
                        fs = new FileService();
                        metaInfo = new System.Collections.Generic.Dictionary<string, object>();

                        metaInfo = fs.GetDocumentMetaInfo(FileName);

                        // Null metadata ends the method early, leaving the fields at their
                        // defaults and skipping the success log.
                        if (metaInfo == null)
                        {
                            objLog.Debug("CENTRAL : Document properties null");

                            return;
                        }

                        // This uses the same more-than-one-entry threshold as UploadDoc, so a
                        // result with zero or one entry loads nothing.
                        if (metaInfo.Count > 1)
                        {
                            if (metaInfo.ContainsKey("vti_author") && metaInfo["vti_author"] != null)
                            {
                                // The author value has its escape sequences removed before it is
                                // stored.
                                _createdBy = CommonFunctions.RemoveEscSeqs(metaInfo["vti_author"].ToString());
                            }

                            string DocStatus = string.Empty;
                            if (metaInfo.ContainsKey("Status") && metaInfo["Status"] != null)
                            {
                                DocStatus = metaInfo["Status"].ToString();
                                DocStatus = DocStatus.Replace(" ", string.Empty);
                            }

                            if (metaInfo.ContainsKey("vti_title") && metaInfo["vti_title"] != null)
                            {
                                _title = metaInfo["vti_title"].ToString();
                            }

                            if (metaInfo.ContainsKey("vti_sourcecontrolversion") && metaInfo["vti_sourcecontrolversion"] != null)
                            {
                                // Replaces the "V1.0" default with the server's version.
                                _version = metaInfo["vti_sourcecontrolversion"].ToString();
                            }

                            if (metaInfo.ContainsKey("QueryFilePath") && metaInfo["QueryFilePath"] != null)
                            {
                                _queryFilePath = metaInfo["QueryFilePath"].ToString();
                            }

                            if (metaInfo.ContainsKey("QueryFileVersion") && metaInfo["QueryFileVersion"] != null)
                            {
                                _queryFileVersion = metaInfo["QueryFileVersion"].ToString();
                            }

                            if (metaInfo.ContainsKey("UniqueId") && metaInfo["UniqueId"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");

                                // new Guid throws FormatException on text that is not a GUID; the
                                // catch below takes it, and ListID is then never read.
                                UniqueID = new Guid(metaInfo["UniqueId"].ToString());

                            }

                            if (metaInfo.ContainsKey("ListID") && metaInfo["ListID"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");

                                // Points ParentLib at the server list the document belongs to.
                                ParentLib.Populate(new Guid(metaInfo["ListID"].ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike UploadDoc, Open only logs the error and does not rethrow, so fields
                    // set before the failure keep their new values.
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                }
                finally
                {
                    fs = null;
                    metaInfo = null;
                }
            }

            objLog.Debug("CENTRAL: open Success");
        }

        /// <summary>
        /// One static logger per declaring type, shared by all instances.
        /// </summary>
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
