using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Talberen.Central.Client.WSFiles;
using Talberen.Central.Components;
using Talberen.Central.Utilities;

namespace Talberen.Central.WebProxy
{
    /// <summary>
    /// Document calls of the current connection: file operations go through the connection's
    /// SharePoint proxy (SPClient or SPRpc, picked by the site's SharePoint version), the upload
    /// and check-out records through the site's WSFiles service.
    /// </summary>
    public class FileService
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A new proxy is built on every call from the connection's current credentials and site
        /// URL, so a changed connection applies to the next call. Callers dispose it.
        /// </summary>
        private WSFiles GetFilesService()
        {
            WSFiles objWsFiles = new WSFiles();
            objWsFiles.Credentials = Connection.Instance.Credentials;
            objWsFiles.Url = Connection.Instance.SiteUrl.CombineUrl(WSUrl.FileService);
            return objWsFiles;
        }

        /// <summary>
        /// These document calls pass straight to the connection's SharePoint proxy. Their
        /// exceptions are neither logged nor wrapped here, unlike the WSFiles calls below.
        /// </summary>
        public void CheckOutDocument(string pstrDocUrl)
        {
            Connection.Instance.MobjISPProxy.CheckOutDocument(pstrDocUrl);
        }

        public void CheckInDocument(string pstrDocUrl, string pstrComment, string pstrCheckinType)
        {
            Connection.Instance.MobjISPProxy.CheckInDocument(pstrDocUrl, pstrComment, pstrCheckinType);
        }

        public void SaveDocument(string pstrFileUrl, string pstrFilePath, Dictionary<string, object> pdictDocumentProps, bool pblnCheckinOnSave, string pstrCheckinType, Guid pguidListId, string pstrListTitle)
        {
            Connection.Instance.MobjISPProxy.SaveDocument(pstrFileUrl, pstrFilePath, pdictDocumentProps, pblnCheckinOnSave, pstrCheckinType, pguidListId, pstrListTitle);
        }

        public Dictionary<string, object> GetDocument(string pstrDocUrl, string pstrFilePath, string pstrVersion)
        {
            return Connection.Instance.MobjISPProxy.GetDocument(pstrDocUrl, pstrFilePath, pstrVersion);
        }

        public Dictionary<string, object> GetDocumentMetaInfo(string pstrDocUrl)
        {
            return Connection.Instance.MobjISPProxy.GetDocumentMetaInfo(pstrDocUrl);
        }

        public void SetDocumentMetaInfo(string pstrDocUrl, Dictionary<string, object> pdictDocumentProps)
        {
            Connection.Instance.MobjISPProxy.SetDocumentMetaInfo(pstrDocUrl, pdictDocumentProps);
        }

        /// <summary>
        /// True when the folder exists on the site.
        /// </summary>
        public bool EnsureURL(string pstrFolderPath)
        {
            try
            {
                objLog.Debug("CENTRAL: Ensure URL Started. parameter pstrFolderPath: " + pstrFolderPath);
                using (WSFiles objWsFiles = GetFilesService())
                {
                    // The site URL goes to the service as an argument as well as forming the
                    // service address.
                    return objWsFiles.EnsureURL(Connection.Instance.SiteUrl, pstrFolderPath);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Records on the server whether the user may check the file out and whether it is checked
        /// out; returns the server's answer.
        /// </summary>
        public bool UpdateUploadedFileInformation(string pstrFileUrl, bool pblnCanCheckOut, bool pblnIsFileCheckedOut)
        {
            try
            {
                objLog.Debug("CENTRAL: Update Uploaded File Information Started. parameter pstrFileUrl: " + pstrFileUrl);
                using (WSFiles objWsFiles = GetFilesService())
                {
                    // The record is kept per user; the name comes from the connection, not from
                    // the caller.
                    return objWsFiles.UpdateUploadedFileAccessInformation(Connection.Instance.SiteUrl, Connection.Instance.UserName, pstrFileUrl, pblnCanCheckOut, pblnIsFileCheckedOut);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Records on the server that the user uploaded the file.
        /// </summary>
        public void SaveUploadedFileInformation(string pstrSiteUrl, string pstrFileUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Save Uploaded File Information Started. parameter pstrFileUrl: " + pstrFileUrl);
                // The service address comes from the connection, but the site recorded is the
                // caller's pstrSiteUrl. UploadDoc passes the connection's own site URL.
                using (WSFiles objWsFiles = GetFilesService())
                {
                    objWsFiles.SaveUploadedFileInformation(pstrSiteUrl, Connection.Instance.UserName, pstrFileUrl);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public bool IsFileCheckedOutByUser(string pstrFileUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Is File Checked Out By User Started. parameter pstrFileUrl: " + pstrFileUrl);
                using (WSFiles objWsFiles = GetFilesService())
                {
                    // The check is made for the connection's user only.
                    return objWsFiles.IsFileCheckedOutByUser(Connection.Instance.SiteUrl, Connection.Instance.UserName, pstrFileUrl);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
