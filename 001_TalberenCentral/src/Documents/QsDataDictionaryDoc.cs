/*
 * Manages a data dictionary file stored in the "DataDictionaries/" library, tracked both by its
 * server URL and by a copy in the local drafts folder. The constructor reads the centralised-admin
 * site setting and derives the site path and drafts path. UpdateMetaInfo pulls the author,
 * modified time, version, SAP system fields and dictionary type from the server into the instance,
 * or resets them to defaults when the file is not there. UploadDoc sends the draft copy and its
 * metadata to the server and then refreshes from the server again. GetNextUploadVersion and
 * GetLatestVersionFromServer also refresh first, so every version they report comes from the
 * server.
 */
namespace Talberen.Central.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Utilities;

    public class QsDataDictionaryDoc : Document
    {
        #region Local Variables

        private string _filePath = string.Empty;
        private string _lastModified = string.Empty;
        /// <summary>
        /// The default author is the connected user at construction time. UpdateMetaInfo replaces
        /// it with the server's author once the file exists there.
        /// </summary>
        private string _createdBy = Talberen.Central.Components.Connection .Instance.UserName;
        /// <summary>
        /// Version strips every "V", so this default is reported as "0.0".
        /// </summary>
        private string _version = "V0.0";
        private string _title = string.Empty;

        private string _sapSystemID = string.Empty;
        private string _sapClient = string.Empty;
        /// <summary>
        /// Nothing shown sets this from the server or sends it on upload, so it stays ERP unless a
        /// caller sets it.
        /// </summary>
        private SAPSystemType _sapSystemType = SAPSystemType.ERP;

        private string _sitePath = string.Empty;
        private string _tempDDPath = string.Empty;

        private DataDictionaryType _ddType;
        /// <summary>
        /// Only UpdateMetaInfo sets this. It is true when the server returned more than one
        /// metadata entry and false when it returned one or none.
        /// </summary>
        private bool _existsOnServer;
        private string _name = string.Empty;
        private bool _isCentralised;

        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructer

        public QsDataDictionaryDoc()
        {
            try
            {
                // Convert.ToBoolean turns a missing (null) setting into false. It accepts "True"
                // or "False" in any case, and any other string throws; the catch below turns that
                // into a BubbleUiException.
                objLog.Debug("CENTRAL: Constructor Started");
                Talberen.Central.Client.Common.IWindowsAuthentication objWinAuth = null;
                new Talberen.Central.WebProxy.ConfigurationService(objWinAuth);
                _isCentralised = Convert.ToBoolean(Components.SitePrefrence.SiteSetting["CentralizedDataDictionaryAdmin"]);

                string tmp = Talberen.Central.Components.Connection.Instance.SiteUrl;
                tmp = tmp.Replace("https://", string.Empty);
                tmp = tmp.Replace("http://", string.Empty);
                tmp = tmp.Replace(":", "/");
                _sitePath = tmp;

                // UploadDoc reads the local copy of the dictionary from this drafts folder path.
                _tempDDPath = Talberen.Central.Components.DocLib.InstanceDraftFolderPath;

                this.ParentLib.Title = "Data Dictionaries";
                this.ParentLib.Path = CommonFunctions.CombineUrl(Talberen.Central.Components.Connection.Instance.SiteUrl, 
                    "DataDictionaries/");
                objLog.Debug("CENTRAL: Constructor Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        #endregion

        #region properties

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }
        public string LastModified
        {
            get { return _lastModified; }
            set { _lastModified = value; }
        }
        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }
        public string Version
        {
            // Removes every "V" from the stored version, so "V3.0" reads as "3.0".
            // ReturnIncrementedVersion parses this stripped form.
            get { return _version.Replace("V", string.Empty); ; }
        }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string SAPSystemID
        {
            get { return _sapSystemID; }
            set { _sapSystemID = value; }
        }
        public string SAPClient
        {
            get { return _sapClient; }
            set { _sapClient = value; }
        }
        public SAPSystemType SAPSystemType
        {
            get { return _sapSystemType; }
            set { _sapSystemType = value; }
        }
        public DataDictionaryType DDType
        {
            get { return _ddType; }
            set { _ddType = value; }
        }
        /// <summary>
        /// Read-only. It reflects the result of the last UpdateMetaInfo call and is false before
        /// any call.
        /// </summary>
        public bool ExistsOnServer
        {
            get { return _existsOnServer; }
        }
        public bool IsCentralised
        {
            get { return _isCentralised; }
        }
        public string SitePath
        {
            get { return _sitePath; }
        }
        public string TempDDPath
        {
            get { return _tempDDPath; }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        #endregion

        /// <summary>
        /// To update meta info by using filename.
        /// </summary>
        public void UpdateMetaInfo()
        {
            objLog.Debug("CENTRAL: Update Meta Info Started");
            string strFileName = string.Empty;
            // The server URL is built from the site URL and Name. Name must be set before this
            // runs, or the URL points at the library itself.
            strFileName = Utilities.CommonFunctions.CombineUrl(Talberen.Central.Components.Connection.Instance.SiteUrl, "/DataDictionaries/" + _name);

            // Both FileName and FilePath are overwritten with the server URL. DownloadLatest later
            // compares against this value.
            this.FileName = strFileName;
            _filePath = strFileName;
            Dictionary<string, object> metaInfoTable = null;
            try
            {
                if (FileName.StartsWith(Talberen.Central.Components .Connection .Instance .SiteUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    metaInfoTable = new Dictionary<string, object>();
                    // The private GetDocumentMetaInfo returns null when the service call throws.
                    // The null check below then leaves every field unchanged.
                    metaInfoTable = GetDocumentMetaInfo(strFileName);

                    if (metaInfoTable == null)
                    {
                        objLog.Debug("CENTRAL :Document properties(meta info) null");
                        return;
                    }

                    // More than one entry is taken to mean the file exists on the server.
                    if (metaInfoTable.Count > 1)
                    {
                        if (metaInfoTable.ContainsKey("vti_author") && metaInfoTable["vti_author"] != null)
                        {
                            // The author is stored after escape sequences are removed by
                            // RemoveEscSeqs.
                            _createdBy = Utilities.CommonFunctions.RemoveEscSeqs(metaInfoTable["vti_author"].ToString());
                        }
                        if (metaInfoTable.ContainsKey("vti_timelastmodified") &&
                            metaInfoTable["vti_timelastmodified"] != null)
                        {
                            _lastModified = metaInfoTable["vti_timelastmodified"].ToString();
                        }
                        // Unlike the other keys, this one is read without a ContainsKey check. If
                        // the server omits it, a KeyNotFoundException surfaces as a
                        // BubbleUiException.
                        _version = metaInfoTable["vti_sourcecontrolversion"].ToString();
                        if (metaInfoTable.ContainsKey("SAPSystemID") && metaInfoTable["SAPSystemID"] != null)
                        {
                            _sapSystemID = metaInfoTable["SAPSystemID"].ToString();
                        }
                        if (metaInfoTable.ContainsKey("SAPClient") && metaInfoTable["SAPClient"] != null)
                        {
                            _sapClient = metaInfoTable["SAPClient"].ToString();
                        }
                        if (metaInfoTable.ContainsKey("DictionaryType") && metaInfoTable["DictionaryType"] != null)
                        {
                            // Enum.Parse matches the stored name case-sensitively, and an unknown
                            // name throws ArgumentException. The stored name comes from
                            // _ddType.ToString() in UploadDoc.
                            _ddType = (DataDictionaryType)Enum.Parse(typeof(DataDictionaryType), metaInfoTable["DictionaryType"].ToString());
                        }
                        _existsOnServer = true;
                    }
                    else
                    {
                        // When the file is not on the server, the fields are reset to the values
                        // of a fresh document, which GetNextUploadVersion turns into "1.0".
                        _createdBy = Talberen.Central.Components.Connection.Instance.UserName;
                        _lastModified = string.Empty;
                        _version = "V0.0";
                        _existsOnServer = false;
                    }
                }
            }
            catch (Exception ex)
            {

                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            finally
            {
                metaInfoTable = null;
                objLog.Debug("CENTRAL: Update Meta Info Started");
            }
        }

        /// <summary>
        /// This method will get called on publish of data dictionary continue button click.
        /// </summary>
        /// <returns>will return an EnuStepToDoAfterPublish enum.</returns>
        public override EnuStepToDoAfterPublish Publish()
        {
            try
            {
                objLog.Debug("CENTRAL:Inside  Publish ");
                return EnuStepToDoAfterPublish.OpenFileFromServer;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls UploadDoc and reports failure as false instead of throwing, so the caller never
        /// sees the exception. The error is only logged.
        /// </summary>
        public bool UploadDataDictionary()
        {
            objLog.Debug("CENTRAL: Upload DataDictionary Started");
            bool blnSuccess = false;
            try
            {
                UploadDoc() ;
                blnSuccess = true;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                blnSuccess = false;
            }
            objLog.Debug("CENTRAL: Upload DataDictionary Success");
            return blnSuccess;
        }

        /// <summary>
        /// To Upload Document to document library.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload document Started");
            // The destination is built the same way as in UpdateMetaInfo, so both point at the
            // same server URL for a given Name.
            FileDestination = Talberen.Central.Utilities.CommonFunctions.CombineUrl(Talberen.Central.Components.Connection.Instance.SiteUrl, "/DataDictionaries/" + _name);
            // The source is the draft copy in the drafts folder, and the title is the name without
            // its extension. For example, "Plant.qdd" gives the title "Plant".
            FileName = Utilities.CommonFunctions.CombineUrl(_tempDDPath, _name );
            Title = System.IO.Path.GetFileNameWithoutExtension(_name);

            Talberen.Central.WebProxy.FileService objFile = null;
            Dictionary<string, object> metaInfo = null;

            string vsCheckInType = "1";

            try
            {
                string sFileDestination = FileDestination;
                objFile = new Talberen.Central.WebProxy.FileService();
                metaInfo = new Dictionary<string, object>();

                // The check-out-or-register branch and the metadata sequence match the other
                // document uploads. An existing server file (more than one metadata entry) is
                // checked out; otherwise the upload is registered first.
                metaInfo = objFile.GetDocumentMetaInfo(sFileDestination);
                if (metaInfo.Count > 1)
                {
                    objLog.Debug("CENTRAL: metaInfo.Count > 1");
                    objFile.UpdateUploadedFileInformation(sFileDestination, true, false);
                    objFile.CheckOutDocument(sFileDestination);
                    metaInfo.Clear();
                }
                else
                {
                    objFile.SaveUploadedFileInformation(Components.Connection.Instance .SiteUrl, sFileDestination);
                }

                metaInfo.Clear();
                metaInfo.Add("vti_title", Title);
                metaInfo.Add("Title", Title);
                metaInfo.Add("LinkFileName", System.IO.Path.GetFileName(FileName));
                metaInfo.Add("ContentType", "DataDictionaryDoc");
                metaInfo.Add("ContentTypeId", "0x0101005925722AF397436E80A261E55958AAEE00E089F020A08F4B64AE5486B06E74CB9E");
                metaInfo.Add("SAPSystemID", _sapSystemID);
                metaInfo.Add("SAPClient", _sapClient);
                // The dictionary type is saved by name, which is the form UpdateMetaInfo parses
                // back with Enum.Parse.
                metaInfo.Add("DictionaryType", _ddType.ToString ());
                objFile.SaveDocument(FileDestination, FileName, metaInfo, false, vsCheckInType,ParentLib.Id,ParentLib.Title );
                objFile.SetDocumentMetaInfo(FileDestination, metaInfo);
                objFile.CheckInDocument(FileDestination, "nothing", vsCheckInType);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            
            // Runs only after a successful upload, because the catch above rethrows. It refreshes
            // the version and ExistsOnServer, and it resets FileName and FilePath to the server
            // URL.
            UpdateMetaInfo();
            objLog.Debug("CENTRAL: Upload document Started");
        }
        
        /// <summary>
        /// To Download latest file version from server to local.
        /// This method must be used to download perticular file versioning.
        /// </summary>
        /// <returns>Return true if successfully downloaded from server.</returns>
        public bool DownloadLatest()
        {
            try
            {
                objLog.Debug("CENTRAL: Download Latest Started");
                string path = Talberen.Central.Components.DocLib.DownloadFileToDraftsFolder(_filePath);
                if (path.CompareTo(_filePath) == 0)
                {
                    objLog.Debug("CENTRAL: already latest");
                    return false;
                }
                objLog.Debug("CENTRAL: latest downloaded");
                return true;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Function to get next upload document version.
        /// This method must be used before saving local document to server.
        /// </summary>
        /// <returns>return next possible upload version.</returns>
        public string GetNextUploadVersion()
        {
            try
            {
                objLog.Debug("CENTRAL: Get Next Upload Version Started");
                UpdateMetaInfo();
                string strNextUploadversion = ReturnIncrementedVersion();
                objLog.Debug("CENTRAL: Get Next Upload Version Success return strNextUploadversion: " + strNextUploadversion);
                return strNextUploadversion;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Refreshes from the server and returns the stripped version. A file that is not on the
        /// server gives "0.0".
        /// </summary>
        public string GetLatestVersionFromServer()
        {
            try
            {
                objLog.Debug("CENTRAL: Get Latest Version From Server Started");
                UpdateMetaInfo();
                objLog.Debug("CENTRAL: Get Latest Version From Server Success Returns: " + this.Version);
                return this.Version;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Return incremented version.
        /// </summary>
        /// <returns>returns incremented version.</returns>
        private string ReturnIncrementedVersion()
        {
            try
            {
                objLog.Debug("CENTRAL: Return Incremented Version Started");
                double pdblIncrementedVersion = Convert.ToDouble(this.Version,
                                                                       CultureInfo.CreateSpecificCulture("en-US"));
                pdblIncrementedVersion += 1;
                string strIncrementedVersion = Convert.ToString(pdblIncrementedVersion,
                                                                      CultureInfo.InvariantCulture);
                if (strIncrementedVersion.Contains(".") == false)
                {
                    strIncrementedVersion = strIncrementedVersion + ".0";
                }
                objLog.Debug("CENTRAL: Return Incremented Version Success returns strIncrementedVersion: " +
                             strIncrementedVersion);
                return strIncrementedVersion;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Get document meta info
        /// </summary>
        /// <param name="pstrFileName">fully qualified document name.</param>
        private Dictionary<string, object> GetDocumentMetaInfo(string pstrFileName)
        {
            objLog.Debug("CENTRAL: Get Document MetaInfo Started. Parameter pstrFileName: " + pstrFileName);
            Dictionary<string, object> metaInfoTable = null;
            try
            {
                Talberen.Central.WebProxy.FileService objFile = new Talberen.Central.WebProxy.FileService();
                metaInfoTable = objFile.GetDocumentMetaInfo(pstrFileName);

            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            objLog.Debug("CENTRAL: Get Document MetaInfo Success");
            return metaInfoTable;
        }

    }
}
