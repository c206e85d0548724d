using System;
using System.Collections.Generic;
using System.Data;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represent a Sharepoint Proxy interface.
    /// </summary>
    public interface ISPProxy
    {
        /// <summary>
        /// To check Out document 
        /// </summary>
        /// <param name="documentUrl"></param>
        void CheckOutDocument(string documentUrl);

        /// <summary>
        /// To check in document
        /// </summary>
        /// <param name="documentUrl"></param>
        /// <param name="comment"></param>
        /// <param name="checkinType"></param>
        void CheckInDocument(string documentUrl, string comment, string checkinType);

        /// <summary>
        /// To check out document
        /// </summary>
        /// <param name="documentUrl"></param>
        void UnCheckOutDocument(string documentUrl);

        /// <summary>
        /// To save the document 
        /// </summary>
        /// <param name="fileURL"></param>
        /// <param name="filePath"></param>
        /// <param name="documentProps"></param>
        /// <param name="blnCheckinOnSave"></param>
        /// <param name="pstrCheckinType"></param>
        /// <param name="pguidListId"></param>
        /// <param name="pstrListTitle"></param>
        void SaveDocument(string fileURL, string filePath, Dictionary<string, object> documentProps, bool blnCheckinOnSave, string pstrCheckinType, Guid pguidListId, string pstrListTitle);

        /// <summary>
        /// To get documnet
        /// </summary>
        /// <param name="documentUrl"></param>
        /// <param name="filePath"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        Dictionary<string, object> GetDocument(string documentUrl, string filePath, string version);

        /// <summary>
        /// To get document meta information
        /// </summary>
        /// <param name="documentUrl"></param>
        /// <returns></returns>
        Dictionary<string, object> GetDocumentMetaInfo(string documentUrl);

        /// <summary>
        /// To set document meta information
        /// </summary>
        /// <param name="documentUrl"></param>
        /// <param name="documentProps"></param>
        void SetDocumentMetaInfo(string documentUrl, Dictionary<string, object> documentProps);

        /// <summary>
        /// To create folder in SharePoint document library
        /// </summary>
        /// <param name="pstrFolderPath"></param>
        /// <returns></returns>
        bool CreateFolder(string pstrFolderPath);

        /// <summary>
        /// To Get Document Libraries
        /// </summary>
        /// <param name="pstrWebURL"></param>
        /// <returns></returns>
        DataTable GetDocumentLibararies(string pstrWebURL);
    }
}
