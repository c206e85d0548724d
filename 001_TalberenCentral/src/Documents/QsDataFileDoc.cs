/*
 * Represents a query data file that is opened from a path, usually inside an Excel workbook. When
 * the path is a server file of the current site's query data type, Open fills the author, title,
 * version and linked query file path and version from the server metadata. It also sets the
 * inherited UniqueID and loads the parent library from the stored list id. Publish does nothing
 * beyond returning None, so this type does no uploading itself.
 */
namespace Talberen.Central.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using log4net;
    using Talberen.Central.Components;
    using Talberen.Central.Utilities;
    using Talberen.Central.Client.Common;
    using System.IO;

    public class QsDataFileDoc : Document
    {
        /// <summary>
        /// Set once by the constructor. No method shown here reads it.
        /// </summary>
        private IWindowsAuthentication mAthentication;
        #region Local Variables

        private string _createdBy = string.Empty;
        /// <summary>
        /// Empty until Open reads "vti_sourcecontrolversion". It is stored exactly as the server
        /// returns it, with no "V" stripped.
        /// </summary>
        private string _version = string.Empty;
        private string _title = string.Empty;
        private string _filePath = string.Empty;//PHYSICAL PATH OF FILE

        /// <summary>
        /// These two hold the query file that this data file is linked to, as recorded in the
        /// server metadata.
        /// </summary>
        private string _queryFilePath = string.Empty;
        private string _queryFileVersion = string.Empty;

        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region properties
        /// <summary>
        /// To get create by username.
        /// </summary>
        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }
        /// <summary>
        /// To get version
        /// </summary>
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        /// <summary>
        /// To get or set string.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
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
        #endregion

        #region Constructor
        /// <summary>
        /// The caller supplies the Windows authentication object, which is stored as is.
        /// </summary>
        public QsDataFileDoc(IWindowsAuthentication winAuth)
        {
            mAthentication = winAuth;
        }
        #endregion

        /// <summary>
        /// To open embedded script into excel sheet.
        /// </summary>
        /// <param name="pstrXLFileName">path of file.</param>
        public override void Open(string pstrXLFileName)
        {
            objLog.Debug("CENTRAL: Open Embedded script from Excel Started parameter pstrXLFileName: " + pstrXLFileName);
            // FileName and FilePath are set before any checks. A local path therefore still
            // updates them even though no metadata is read.
            FileName = pstrXLFileName;
            _filePath = pstrXLFileName;

            string strExt = System.IO.Path.GetExtension(FileName);

            // Metadata is read only when the path is a server file and belongs to the current site
            // as a query data file. Otherwise the fields keep their previous values.
            if (Talberen.Central.Utilities.CommonFunctions.IsServerFile(pstrXLFileName))
            {
                Talberen.Central.WebProxy.FileService objFile = null;
                Dictionary<string, object> metaInfo = null;

                try
                {
                    if (CommonFunctions.IsFileOfCurrentSite(FileName, DocLib.EnuFileType.QueryDataFile, ""))
                    {
                        objFile = new Talberen.Central.WebProxy.FileService();
                        metaInfo = new Dictionary<string, object>();
                        // A null result ends Open early. With one entry or none, the server file
                        // is treated as having no usable metadata and no field changes.
                        metaInfo = objFile.GetDocumentMetaInfo(FileName);
                        if (metaInfo == null)
                            return;

                        if (metaInfo.Count > 1)
                        {
                            if (metaInfo.ContainsKey("vti_author") && metaInfo["vti_author"] != null)
                            {
                                _createdBy = Utilities.CommonFunctions.RemoveEscSeqs(metaInfo["vti_author"].ToString());
                            }
                            if (metaInfo.ContainsKey("vti_title") && metaInfo["vti_title"] != null)
                            {
                                this._title = metaInfo["vti_title"].ToString();
                            }
                            if (metaInfo.ContainsKey("vti_sourcecontrolversion") &&
                                metaInfo["vti_sourcecontrolversion"] != null)
                            {
                                this._version = metaInfo["vti_sourcecontrolversion"].ToString();
                            }

                            if (metaInfo.ContainsKey("QueryFilePath") &&
                                metaInfo["QueryFilePath"] != null)
                            {
                                this._queryFilePath = metaInfo["QueryFilePath"].ToString();
                            }
                            if (metaInfo.ContainsKey("QueryFileVersion") &&
                                metaInfo["QueryFileVersion"] != null)
                            {
                                this._queryFileVersion = metaInfo["QueryFileVersion"].ToString();
                            }
                            if (metaInfo.ContainsKey("UniqueId") &&
                                metaInfo["UniqueId"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");
                                // new Guid throws FormatException for a malformed id. The catch
                                // below only logs it, so fields read before the failure stay set
                                // and later ones are skipped.
                                base.UniqueID = new Guid(
                                    metaInfo["UniqueId"].ToString());
                            }
                            if (metaInfo.ContainsKey("ListID") && metaInfo["ListID"] != null)
                            {
                                objLog.Debug("CENTRAL : meta data contains key for UniqueId and not empty");
                                // The stored list id is used to load the parent library's details
                                // through Populate.
                                base.ParentLib.Populate(new Guid(metaInfo["ListID"].ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                }
                finally
                {
                    objFile = null;
                    metaInfo = null;
                    objLog.Debug("CENTRAL: Open Embedded script from Excel Success");
                }
            }
        }

        /// <summary>
        /// Returns None, so the caller does nothing further after publishing this document.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            try
            {
                objLog.Debug("CENTRAL:Inside  Publish ");
                return EnuStepToDoAfterPublish.None;
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }

}
