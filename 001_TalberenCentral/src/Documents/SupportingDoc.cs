/*
 * Holds a set of supporting files and pushes them into the "SupportingFiles/" library under the
 * connection's site URL. Publish calls UploadDoc, which walks SupportingDocumentsPath and, per
 * entry, reads server metadata through FileService, then saves the file, sets its title fields and
 * checks it in. AddExistingDocs lets the user pick a library file and appends it to a caller-owned
 * list. GetFileMetaInfo and GetFilesPath project the same dictionary into a DataTable or a
 * Hashtable, and can leave out entries that CommonFunctions.IsServerFile flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Talberen.Central.Client;
using Talberen.Central.Components;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Documents
{
    public class SupportingDoc : Document
    {
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string _filePath = string.Empty;
        /// <summary>
        /// Key is a file path whose file name becomes the document title; value is the URL passed
        /// to every FileService call and written to the Url column.
        /// </summary>
        private Dictionary<string, string> _supportingDocumentsPath = new Dictionary<string, string>();

        /// <summary>
        /// Points the inherited ParentLib at the supporting-files library, so the later upload and
        /// selection calls use it.
        /// </summary>
        public SupportingDoc()            
        {
            ParentLib.Title = "Supporting Files";
            ParentLib.Path = CommonFunctions.CombineUrl(Components.Connection.Instance.SiteUrl, "SupportingFiles/");
        }

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }


        public Dictionary<string, string> SupportingDocumentsPath
        {
            get { return _supportingDocumentsPath; }
            set { _supportingDocumentsPath = value; }
        }

     

        /// <summary>
        /// Returns None on success; any failure from UploadDoc is logged and rethrown as
        /// BubbleUiException.
        /// </summary>
        public override EnuStepToDoAfterPublish Publish()
        {
            try
            {
                objLog.Debug("CENTRAL: publish Started");
               

                UploadDoc();
                objLog.Debug("CENTRAL: publish Success");
                return EnuStepToDoAfterPublish.None;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Mutates the list passed in and returns that same reference. A blank selection leaves the
        /// list unchanged. A path already in the list shows an error box and is not added a second
        /// time.
        /// </summary>
        public ArrayList AddExistingDocs(ref ArrayList malstSupportingDocuments)
        {
            try
            {
                objLog.Debug("CENTRAL: Add Existing Supporting Docs Started");

                string strPath = string.Empty;
                CommonFunctions eCommon = new CommonFunctions();
                // Fills strPath through the ref argument with the chosen library file, or leaves
                // it empty.
                eCommon.SelectFromDocLibrary(DocLib.EnuFileType.SupportingFile, true, false, ref strPath, ParentLib);
                if (strPath.Trim().Length > 0)
                {
                    if (malstSupportingDocuments.Contains(strPath))
                    {
                        objLog.Debug("CENTRAL: File already exist");
                        MessageBox.Show(eShuttleResources.IDM_SuppDocAlreadyAdded, eShuttleResources.IDC_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return malstSupportingDocuments;
                    }

                    malstSupportingDocuments.Add(strPath);
                }
                objLog.Debug("CENTRAL: Add Existing Supporting Docs Success");
                return malstSupportingDocuments;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Processes entries one by one. An exception on any entry is rethrown unchanged and ends
        /// the loop, so entries handled before it stay uploaded.
        /// </summary>
        public override void UploadDoc()
        {
            objLog.Debug("CENTRAL: Upload Doc Started");
            FileService objProxy = null;
            Dictionary<string, Object> metaInfo = new Dictionary<string, Object>();
            foreach (var item in SupportingDocumentsPath)
            {
                string itemKey = item.Key;
                string itemValue = item.Value;

                string filename = Path.GetFileName(itemKey);

                try
                {
                    objProxy = new FileService();
                    metaInfo = objProxy.GetDocumentMetaInfo(itemValue);

                    // Entries whose returned metadata has more than one item are skipped with no
                    // upload.
                    if (metaInfo.Count > 1)
                    {
                        objLog.Debug("CENTRAL : metaInfo.Count > 1");
                        continue;
                    }


                    // Reuses the fetched dictionary: it is emptied and refilled with the file name
                    // under the three title fields.
                    metaInfo.Clear();
                    metaInfo.Add("vti_title", filename);
                    metaInfo.Add("Title", filename);
                    metaInfo.Add("LinkFileName", filename);

                    // The order is save, then set metadata, then check in. Each call uses the same
                    // URL.
                    objProxy.SaveDocument(itemValue, itemKey, metaInfo, false, "1", ParentLib.Id, ParentLib.Title);
                    objProxy.SetDocumentMetaInfo(itemValue, metaInfo);
                    objProxy.CheckInDocument(itemValue, "nothing", "1");
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                    throw;
                }
                finally
                {
                    // Runs on every iteration; the next entry creates a fresh FileService.
                    objProxy = null;
                    metaInfo = null;
                }
            }
            objLog.Debug("CENTRAL: Upload Doc Success");
        }

        /// <summary>
        /// Builds one row per entry that is not a server file, with four string columns. For
        /// example, key "C:\docs\a.pdf" gives "a.pdf" for Title, vti_title and LinkFileName, and
        /// the entry's value for Url. Errors are rethrown as a plain Exception that carries only
        /// the message.
        /// </summary>
        public DataTable GetFileMetaInfo()
        {
            objLog.Debug("CENTRAL: Get meta info Started");
            DataTable objMetadata = null;
            try
            {
                objMetadata = new DataTable("SupportingDocs");
                objMetadata.Columns.Add("Title", System.Type.GetType("System.String"));
                objMetadata.Columns.Add("vti_title", System.Type.GetType("System.String"));
                objMetadata.Columns.Add("LinkFileName", System.Type.GetType("System.String"));
                objMetadata.Columns.Add("Url", System.Type.GetType("System.String"));
                string filename = string.Empty;
                foreach (var item in this.SupportingDocumentsPath)
                {
                    filename = Path.GetFileName(item.Key);
                    if (CommonFunctions.IsServerFile(item.Key))
                    {
                        continue;
                    }
                    DataRow dr = objMetadata.NewRow();
                    dr["Title"] = filename;
                    dr["vti_title"] = filename;
                    dr["LinkFileName"] = filename;
                    dr["Url"] = item.Value;
                    objMetadata.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Exception(ex.Message);
            }
            objLog.Debug("CENTRAL: Upload Document Success");
            return objMetadata;
        }

        /// <summary>
        /// Returns a map that is reversed from the dictionary: URL to path. When
        /// pblnIncludeServerFile is false, server files are left out.
        /// </summary>
        internal Hashtable GetFilesPath(bool pblnIncludeServerFile)
        {
            try
            {
                Hashtable objHt = new Hashtable();
                string path = string.Empty;

                foreach (var item in this.SupportingDocumentsPath)
                {
                    path = item.Key;
                    if (pblnIncludeServerFile || !CommonFunctions.IsServerFile(path))
                    {
                        // Hashtable.Add throws if two entries share a URL value. The catch below
                        // wraps that error in BubbleUiException.
                        objHt.Add(item.Value, path);
                    }

                }

                return objHt;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
