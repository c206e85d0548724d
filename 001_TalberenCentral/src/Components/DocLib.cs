/*
 * Describes the SharePoint document libraries the client works with and manages a per-process
 * local drafts folder. The enum constructor and the static GetDocumentLibPaths each map an
 * EnuFileType to a library under the connection's site URL. Each keeps its own mapping, and the
 * constructor also reads License.Instance.ServerVersion for templates. The draft functions share
 * one static folder path. InitializeCurrentInstanceDraft must run first to set it.
 * DownloadFileToDraftsFolder then copies server files into that folder, and
 * DeleteCurrentInstanceDraft removes the folder. The nested structs and enum hold the string
 * constants for content types and metadata columns, and the file type codes that callers pass in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceModel;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint.Client;
using log4net;

using Model = Talberen.Central.WebProxy;
using Talberen.Central.Utilities;
using Talberen.Central.Client;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Components
{
    /// <summary>
    /// Class to represent a SharePoint doc lib
    /// </summary>
    public class DocLib
    {
        #region "Constructor(s)"

        /// <summary>
        /// Path and Title stay string.Empty and Id stays Guid.Empty until they are set through the
        /// properties or Populate.
        /// </summary>
        public DocLib()
        {
        }

        /// <summary>
        /// Stores the path exactly as given, with no trimming or URL combining; Title stays empty.
        /// </summary>
        public DocLib(string pstrPath)
        {
            _path = pstrPath;
        }

        /// <summary>
        /// Constructor that accepts doc lib type and sets doctlib title and path accordingly
        /// </summary>
        /// <param name="objEnuFileType">eSHHUTTLE.DOCLIB.enuFileTypes</param>
        public DocLib(EnuFileType objEnuFileType)
        {
            // Every case reads Connection.Instance.SiteUrl, so the connection's site URL must be
            // set before this constructor runs. A value that matches no case leaves Title and Path
            // as empty strings, for example 0, or two flags combined such as DataFile | Template =
            // 10. WorkflowDoc has the same value as WorkflowPackages, so it lands in the
            // WorkflowPackages case.
            switch (objEnuFileType)
            {
                //Populate ShuttleFile doc lib information when function is called with Shuttle File as the parameter
                case EnuFileType.ShuttleFile:
                    _title = "TRANSACTION Scripts";
                    _path = CommonFunctions.CombineUrl( Connection.Instance.SiteUrl,"ShuttleFiles");
                    break;
                //Populate DataFile doc lib information when function is called with Data File as the parameter
                case EnuFileType.DataFile:
                    _title = "Data Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "DataFiles");
                    break;
                case EnuFileType.SupportingFile:
                    _title = "Supporting Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "SupportingFiles");
                    break;
                //Populate Template File doc lib information when function is called with Template file as the parameter
                case EnuFileType.Template:
                    // Template starts from the Data Files library and is only switched to Data
                    // Templates by the version check below. That check reads
                    // License.Instance.ServerVersion, which holds its initial V101 until
                    // License.SetLicenseInfo runs, so whether SetLicenseInfo has already run
                    // decides which library a template maps to.
                    _title = "Data Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "DataFiles"); ;
                    //For older central server versions, template was saved in data files folder
                    if (License.Instance.ServerVersion >= EnumServerVersion.V1032)
                    {
                        //for Central server setups, all data templates must be from the data templates doc lib.
                        _title = "Data Templates";
                        // Overwrites both the title and the path set just above; the library name
                        // is passed to CombineUrl with its space as is.
                        _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "Data Templates");
                    }
                    break;
                //Populate ArchiveFile doc lib information when function is called with Archome file as the parameter
                case EnuFileType.ArchiveFile:
                    _title = "Completed Data Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "RunCompletedDataFiles");
                    break;
                //Populate Multiple File doc lib information when function is called with Multiple file as the parameter
                case EnuFileType.MultipleFile:
                    _title = "Multiple TRANSACTION Scripts";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "MultipleShuttleFiles");
                    break;
                case EnuFileType.QueryFile:
                    _title = "QUERY scripts";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "QueryFiles");
                    break;
                case EnuFileType.QueryTemplate:
                    _title = "Query Templates";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "QueryTemplates");
                    break;
                case EnuFileType.QueryDataFile:
                    _title = "QUERY Data Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "QueryDataFiles");
                    break;
                //Populate Zip File doc lib information when function is called with Zip file as the parameter
                case EnuFileType.ZipFile:
                    _title = "Central Zip Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "CENTRALZipFiles");
                    break;
                case EnuFileType.QueryInputFiles:
                    _title = "Query Input Files";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "QueryInputFiles");
                    break;
                case EnuFileType.MultipleQueryFile:
                    _title = "Multiple QUERY Scripts";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "MultipleQueryFiles");
                    break;
                //Populate Workflow Package doc lib information when function is called with Workflow Package as the parameter             
                case EnuFileType.WorkflowPackages:
                    _title = "Solution Packages";
                    _path = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "SolutionPackages");
                    break;
            }
        }

        #endregion
        #region "Static Members"

        /// <summary>
        /// Static, so every DocLib in the process shares one draft folder.
        /// InitializeCurrentInstanceDraft sets it with a trailing backslash, and
        /// DownloadFileToDraftsFolder relies on that separator.
        /// </summary>
        private static string _instanceDraftFolderPath;

        /// <summary>
        /// The setter replaces the path without adding a separator. A value without a trailing
        /// backslash makes DownloadFileToDraftsFolder glue the file name onto the last folder name,
        /// for example "drafts" + "a.xls" gives "draftsa.xls".
        /// </summary>
        public static string InstanceDraftFolderPath
        {
            get { return _instanceDraftFolderPath; }
            set { _instanceDraftFolderPath = value; }
        }

        #endregion

        #region "Properties"

        private string _path = string.Empty;
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        private string _title = string.Empty;
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// No constructor sets this, so it stays Guid.Empty unless Populate(Guid) or the setter
        /// assigns it.
        /// </summary>
        private Guid _id = Guid.Empty;
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        #endregion

        #region "Member Functions"

        /// <summary>
        /// Returns the selected file path. No dialog is shown; an empty path is returned.
        /// </summary>
        /// <param name="pintFileTypeValue">Type of file.</param>
        /// <param name="pstrFilterByExtension">If filter required, pass filter condition.</param>
        /// <param name="pobjOwner">Owner of the dialog.</param>
        /// <returns>Selected file</returns>
        public String ShowOpenFileDialog(int pintFileTypeValue, string pstrFilterByExtension, Microsoft.SharePoint.Client.Form pobjOwner)
        {
            try
            {
                objLog.Debug("CENTRAL: ShowOpenFileDialog Started");
                string selectedFile = string.Empty;
                objLog.Debug("CENTRAL: Open File Dialog : Success, file name " + selectedFile);
                return selectedFile;
            }
            catch (Exception ex)
            {
                // Errors are logged, then rethrown as BubbleUiException with the same message and
                // the original exception inside. Most methods in these classes follow this
                // pattern.
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Overloading function: returns an empty file name
        /// </summary>
        /// <param name="pintFileTypeValue">int</param>
        /// <param name="pstrFilterByExtension">string</param>
        /// <returns>String</returns>
        public String ShowOpenFileDialog(int pintFileTypeValue, string pstrFilterByExtension)
        {
            return string.Empty;
        }

        #endregion

        #region "Static Member Functions"

        /// <summary>
        /// Populates doc lib object (Data Members) based on the guid (List ID) specified
        /// </summary>
        /// <param name="pguidListID">Guid</param>
        public void Populate(Guid pguidListID)
        {
            // Only stores the given ID. Title and Path are left as they were, and no list is
            // looked up.
            _id = pguidListID;
        }

        /// <summary>
        /// Populates doc lib object (Data Members) based on the string doc lib title specified
        /// </summary>
        /// <param name="pstrTitle">String</param>
        public void Populate(string pstrTitle)
        {
            // Only replaces the title; Path and Id stay unchanged.
            _title = pstrTitle;
        }

        /// <summary>
        /// Gets the DEP specific doc lib paths based on the parameter value
        /// </summary>
        /// <param name="penuFileType">eShuttleServer.LibConstants.enuFileTypes</param>
        /// <returns>String</returns>
        public static string GetDocumentLibPaths(EnuFileType penuFileType, string siteUrl)
        {
            try
            {
                // The log prints penuFileType through Enum.ToString. For the shared value 4096
                // that gives either WorkflowPackages or WorkflowDoc, and .NET does not define
                // which.
                objLog.Debug("CENTRAL: GetDocumentLibPaths Started,  parameter penuFileType :" + penuFileType);


                string strPath = string.Empty;
                string pstrFolderPath = string.Empty;

                // Template shares DataFiles/ with DataFile, and QueryDataFile shares
                // QueryTemplates/ with QueryTemplate; no server version is read here. A type that
                // matches no branch leaves the folder empty, so the result is only the site URL
                // followed by "/".
                if (penuFileType == EnuFileType.ShuttleFile)
                    pstrFolderPath = "ShuttleFiles/";

                else if (penuFileType == EnuFileType.DataFile || penuFileType == EnuFileType.Template)
                    pstrFolderPath = "DataFiles/";

                else if (penuFileType == EnuFileType.ArchiveFile)
                    pstrFolderPath = "RunCompletedDataFiles/";

                else if (penuFileType == EnuFileType.MultipleFile)
                    pstrFolderPath = "MultipleShuttleFiles/";

                else if (penuFileType == EnuFileType.QueryFile)
                    pstrFolderPath = "QueryFiles/";

                else if (penuFileType == EnuFileType.QueryDataFile || penuFileType == EnuFileType.QueryTemplate)
                    pstrFolderPath = "QueryTemplates/";

                else if (penuFileType == EnuFileType.ZipFile)
                    pstrFolderPath = "CentralZipFiles/";

                else if (penuFileType == EnuFileType.SupportingFile)
                    pstrFolderPath = "SupportingFiles/";

                else if (penuFileType == EnuFileType.QueryInputFiles)
                    pstrFolderPath = "QueryInputFiles/";

                else if (penuFileType == EnuFileType.MultipleQueryFile)
                    pstrFolderPath = "MultipleQueryFiles/";

                else if (penuFileType == EnuFileType.WorkflowPackages)
                    pstrFolderPath = "SolutionPackages/";


                // TrimEnd removes every trailing slash, not just one. A siteUrl of "site//"
                // becomes "site", and a null siteUrl throws here and comes out as
                // BubbleUiException.
                string siteUrlWithoutTrailingSlash = siteUrl.TrimEnd(new char[] { '/' });
                // Joins with exactly one "/". For ShuttleFile and siteUrl "site//" the result is
                // "site/ShuttleFiles/", and each mapped folder keeps its own trailing slash.
                strPath = siteUrlWithoutTrailingSlash +  '/' + pstrFolderPath.TrimStart(new char[] { '/' });

                objLog.Debug("CENTRAL:GetDocumentLibPaths Success");
                return strPath;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #region "Draft folder functions"
        /// <summary>
        /// Deletes the folder and everything in it. Every failure is only logged, so the method
        /// always returns normally. If InitializeCurrentInstanceDraft never ran, the path is null,
        /// and the ArgumentNullException from Directory.Delete is caught and logged.
        /// </summary>
        public static void DeleteCurrentInstanceDraft()
        {
            objLog.Debug("CENTRAL: DeleteCurrentInstanceDraft Started");
            try
            {
                System.IO.Directory.Delete(_instanceDraftFolderPath, true);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            objLog.Debug("CENTRAL:DeleteCurrentInstanceDraft Success");
        }

        public static void InitializeCurrentInstanceDraft(string pstrAppDataPath)
        {
            try
            {
                objLog.Debug("CENTRAL: InitializeCurrentInstanceDraft Started");
                // Builds <pstrAppDataPath>\eSHUTTLEDrafts\<current tick count>, one folder per
                // initialization. Two initializations in the same tick would get the same folder.
                string pstrFolderPath = System.IO.Path.Combine(pstrAppDataPath, "eSHUTTLEDrafts");
                pstrFolderPath = System.IO.Path.Combine(pstrFolderPath, DateTime.Now.Ticks.ToString());
                //If folder does not exists, create it
                System.IO.Directory.CreateDirectory(pstrFolderPath);
                // The trailing backslash lets DownloadFileToDraftsFolder append a file name by
                // plain string concatenation.
                _instanceDraftFolderPath = pstrFolderPath + "\\";
                objLog.Debug("CENTRAL: InitializeCurrentInstanceDraft Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public static string DownloadFileToDraftsFolder(string pstrFileName)
        {
            objLog.Debug("CENTRAL: DownloadFileToDraftsFolder Started");
            // A name that CommonFunctions.IsServerFile rejects is returned unchanged, and nothing
            // is downloaded.
            if (CommonFunctions.IsServerFile(pstrFileName))
            {
                WebProxy.FileService objFileService = null;

                try
                {
                    // Only the file name part of the server path is kept. Two server files with
                    // the same name from different libraries therefore map to the same local file,
                    // and the later download replaces the earlier one. If the draft path was never
                    // set, null plus the name gives the bare file name, which resolves against the
                    // current directory.
                    string newFilePath = _instanceDraftFolderPath + System.IO.Path.GetFileName(pstrFileName);

                    // Removes any copy left by an earlier download in this instance before
                    // fetching the file again.
                    if (System.IO.File.Exists(newFilePath))
                    {
                        System.IO.File.Delete(newFilePath);
                    }

                    objFileService = new WebProxy.FileService();
                    objFileService.GetDocument(pstrFileName, newFilePath, String.Empty);

                    // The local path replaces the server path only after GetDocument returns. A
                    // failed download therefore reports the original server path in the
                    // IDM_FileNotDownloaded message.
                    pstrFileName = newFilePath;
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                    throw new BubbleUiException(string.Format(eShuttleResources.IDM_FileNotDownloaded, pstrFileName), ex);
                }
                finally
                {
                    objFileService = null;
                }
            }
            objLog.Debug("CENTRAL: DownloadFileToDraftsFolder Success pstrFileName" + pstrFileName);
            return pstrFileName;
        }

        #endregion
        #endregion

        /// <summary>
        /// A static field initializer runs inside the type initializer, so
        /// GetCurrentMethod().DeclaringType is DocLib and the logger is named after this class. It
        /// is ready before any static method above runs, even though it is declared after them.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region "Static Constants to be abandoned in further releases. Use MetaInfo Content Types instead."

        /// <summary>
        /// Moss 2007 Content Types - using this struct with 32 character long IDs to be abandoned in a further release
        /// </summary>
        internal struct ContentTypeIDs
        {
            #region "MOSS 2007 Content Type IDs of Default eShuttle lib types - to be abondoned in a further release"
            /// <summary>
            /// Holds 11 IDs. ContentTypes has 13 names, and CompletedDataFileDoc and
            /// WorkflowFileDoc have no ID here.
            /// </summary>
            public const string DataFileDoc = "0x0101005925722AF397436E80A261E55958AAEE00A9F5F78C250B414F817495974817ABB900B48FD5D8BC2E4C7DB4AE499439C88464";
            public const string DataTemplateDoc = "0x0101005925722AF397436E80A261E55958AAEE00A9F5F78C250B414F817495974817ABB9";
            public const string ShuttleFileDoc = "0x0101005925722AF397436E80A261E55958AAEE00D78164F893844A9190547B233052798B00D6194D704D5C40E1B1AA196FBCA5BADC";
            public const string MetaInfoQueryFileDoc = "0x0101005925722AF397436E80A261E55958AAEE00B34D860C8D664A2E85F426D8A70FC17500B3BFE4D978FC49EA87BBC7FA1011AFCC"; // Original
            public const string MetaInfoShuttleFileDoc = "0x0101005925722AF397436E80A261E55958AAEE00D78164F893844A9190547B233052798B005562FA9E9A6E476187A2EF2877915EDA"; // Original
            public const string MultipleQueryDoc = "0x010100CAA088D93E0543E8BC7D6DAB04F7AE43";
            public const string MultipleShuttleDoc = "0x010100E1C129CE368B4C6088EFB00D993BDE80";
            public const string DataDictionaryDoc = "0x0101005925722AF397436E80A261E55958AAEE00E089F020A08F4B64AE5486B06E74CB9E";
            public const string QueryInputDoc = "0x0101008D8059B133CE4F35BCC0463DF3BF2BB5";
            public const string QueryTemplateDoc = "0x0101005925722AF397436E80A261E55958AAEE00169C53FACDEE48D5B7349F44564DDB7C";
            public const string QueryFileDoc = "0x0101005925722AF397436E80A261E55958AAEE00B34D860C8D664A2E85F426D8A70FC17500FB879C1E097943CC84E0ECE0C488281D";
            //Content Type(s) WorkflowFileDoc is Workflow specific and hence excluded
            #endregion
        }

        /// <summary>
        /// Moss 2007 Content Type Names - the should be used in place of the ContentTypeIDs struct
        /// </summary>
        public struct ContentTypes
        {
            #region "MOSS 2007 Content Type Names of Default eShuttle lib types - to be used in place of ContentTypeIDs"
            /// <summary>
            /// Each value equals its field name. MultipleShuttleDoc also appears in MetaInfoColumns
            /// with the same string.
            /// </summary>
            public const string ShuttleFileDoc = "ShuttleFileDoc";
            public const string DataFileDoc = "DataFileDoc";
            public const string MetaInfoShuttleFileDoc = "MetaInfoShuttleFileDoc";
            public const string MetaInfoQueryFileDoc = "MetaInfoQueryFileDoc";
            public const string DataTemplateDoc = "DataTemplateDoc";
            public const string MultipleShuttleDoc = "MultipleShuttleDoc";
            public const string MultipleQueryDoc = "MultipleQueryDoc";
            public const string QueryFileDoc = "QueryFileDoc";
            public const string DataDictionaryDoc = "DataDictionaryDoc";
            public const string QueryInputDoc = "QueryInputDoc";
            public const string QueryTemplateDoc = "QueryTemplateDoc";
            public const string CompletedDataFileDoc = "CompletedDataFileDoc";
            public const string WorkflowFileDoc = "WorkflowFileDoc";
            #endregion
        }
        #endregion

        //Used to specify the type of doc lib
        public enum EnuFileType
        {
            /// <summary>
            /// Each member has its own single bit, and the DocLib constructor and
            /// GetDocumentLibPaths match one member at a time. WorkflowDoc is an alias of
            /// WorkflowPackages (4096), not a separate type.
            /// </summary>
            ShuttleFile = 1,
            DataFile = 2,

            SupportingFile = 4,
            Template = 8,
            ArchiveFile = 16,
            MultipleFile = 32,
            QueryFile = 64,
            QueryTemplate = 128,
            QueryDataFile = 256,
            ZipFile = 512,
            QueryInputFiles = 1024,
            MultipleQueryFile = 2048,
            WorkflowPackages = 4096,
            WorkflowDoc = WorkflowPackages

        }

        public struct MetaInfoColumns
        {
            /// <summary>
            /// Values are matched as exact column names, so only a field's value matters, not its
            /// name. Fields prefixed Vti_ map to lower-case "vti_..." names.
            /// </summary>
            public const string Vti_title = "vti_title";
            public const string Title = "Title";
            public const string Vti_author = "vti_author";
            public const string LinkFileName = "LinkFileName";
            public const string TCode = "TCode";
            public const string RecordingMode = "RecordingMode";
            public const string Reviewer = "Reviewer";
            public const string ApprovalDate = "ApprovalDate";
            public const string TaskDueDate = "TaskDueDate";
            public const string Comments = "Comments";
            public const string DataReviewProcess = "DataReviewProcess";
            public const string SupportingDocumentsList = "SupportingDocumentsList";
            public const string SupportingDocuments = "SupportingDocuments";
            public const string DataTemplatePath = "DataTemplatePath";
            public const string DataTemplateVersion = "DataTemplateVersion";
            public const string ContentType = "ContentType";
            public const string ContentTypeId = "ContentTypeId";
            public const string MetaInfoFilePath = "MetaInfoFilePath";
            public const string MultipleShuttleDoc = "MultipleShuttleDoc";
            public const string Vti_timelastmodified = "vti_timelastmodified";
            public const string Status = "Status";
            public const string Vti_sourcecontrolversion = "vti_sourcecontrolversion";
            public const string Vti_backlinkinfo = "vti_backlinkinfo";
            public const string ShuttleFilePath = "ShuttleFilePath";
            public const string ShuttleFileVersion = "ShuttleFileVersion";
            public const string RunOnErrorTxrName = "RunOnErrorTxrName";
            //For QueryFile
            public const string QueryFilePath = "QueryFilePath";
            public const string QueryFileVersion = "QueryFileVersion";
            public const string SAPSystemID = "SAPSystemID";
            public const string SAPClient = "SAPClient";
            public const string DictionaryType = "DictionaryType";
            public const string SystemUsageLevel = "SystemUsageLevel";
            public const string InputFiles = "InputFiles";
            public const string InputFilesFolderPath = "InputFilesFolderPath";
            public const string QueryTemplatePath = "QueryTemplatePath";
            public const string QueryTemplateVersion = "QueryTemplateVersion";
            public const string AutoPost = "AutoPost";
            /// <summary>
            /// The field name and its value differ: ApprovalDenied refers to the column
            /// "ApprovalError".
            /// </summary>
            public const string ApprovalDenied = "ApprovalError";
            public const string SystemPost = "SystemPost";
            //For MultipleShuttleDoc
            public const string Runable = "Runable";
            public const string RunnerRequired = "RunnerRequired";
            public const string Runner = "Runner";
            public const string SheetName = "SheetName";
            public const string Url = "Url";
            public const string DataSourceName = "DataSourceName";
            public const string RunReason = "RunReason";
            public const string Vti_Description = "vti_description";
            public const string Description = "Description";
            public const string ScheduleDateTime = "ScheduleDateTime";
            public const string RunDateTime = "RunDateTime";
            public const string PublishAsWebService = "PublishAsWebService";
            public const string TablesUsed = "TablesUsed";

            public const string UniqueId = "UniqueId";
            public const string ListID = "ListID";
            public const string IsDocumentUploadType = "IsDocumentUploadType";
            public const string CreatedBy = "CreatedBy";
        }
    }
}
