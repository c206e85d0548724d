using System;
using System.IO;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Implementation of IOperation.
    /// </summary>
    public class OperationUploadDocumentImpl : OperationCommon, IOperation
    {
        //Private Fields
        private string url;
        private string list;
        private string file;
        private string folder;
        private string name;


        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="theUrl">The SharePoint site to operate on.</param>
        /// <param name="theList">The document library's root folder on site.</param>
        /// <param name="theFile">The full path to the local file being uploaded.</param>
        /// <param name="theFolder">Folder to place file in document library.</param>
        /// <param name="theName">The new file name; may be null.</param>
        public OperationUploadDocumentImpl(string theUrl, string theList, string theFile, string theFolder, string theName)
        {
            url = theUrl;
            list = theList;
            file = theFile;
            folder = theFolder;
            name = theName;

            // A null folder becomes empty so that Execute can call Length on it without a null
            // check.
            if (folder == null)
            {
                folder = "";
            }
            // With no new name given, the local file's name is used, e.g. "C:\docs\a.doc" gives
            // "a.doc".
            if (name == null || name.Length == 0)
            {
                FileInfo theInfo = new FileInfo(file);
                name = theInfo.Name;
            }

        }//Constructor

        #region IMPLEMENTATION OF IOperation

        /// <summary>
        /// Upload file specified to Document Library specified 
        /// using an optional new file name. The document library
        /// must be named in relation to the specified site, 
        /// e.g. Shared Documents.
        /// </summary>
        public void Execute()
        {
            using(SiteWebPair pairWeb = SVCoreUtility.GetSiteWebPair(url))
            {
                SPSite theSite = pairWeb.Site;
                SPWeb theWeb = pairWeb.Web;

                byte[] fileContent = SVUtility.ReadFileBinary(file);

                SPList theList = theWeb.Lists[this.list];

                string theFolder = folder;
                // A trailing slash is added only to a non-empty folder, so an empty folder puts
                // the file directly under the library.
                if (theFolder.Length > 0 && !theFolder.EndsWith("/"))
                {
                    theFolder = theFolder + "/";
                }//if

                // Unsafe updates are turned on only for the add and always turned off again in the
                // finally block, even when the add throws.
                theWeb.AllowUnsafeUpdates = true;
                try
                {
                    // The last argument overwrites an existing file of the same name. The URL is
                    // built from the list name, the folder and the file name.
                    theList.RootFolder.Files.Add(this.list + "/" + theFolder + name , fileContent, true);
                    theList.Update();
                }
                finally
                {
                    theWeb.AllowUnsafeUpdates = false;
                }
           }//using

        }//Execute

        #endregion
    }//OpertationUploadDocumentImpl class
}//Operation namespace
