/*
 * Wraps the SharePoint client object model so callers can check documents out and in, upload and
 * download them, read and write their metadata, create folders, list document libraries and look
 * up the current user. Every public method except GetDocumentMetaInfo, which calls the WSFiles web
 * service, opens its own ClientContext with credentials from the injected IWindowsAuthentication,
 * so no connection is shared between calls. The only shared state is that authentication object
 * and the static logger. Most document methods first load the web's ServerRelativeUrl, strip the
 * application URL from the full URL they are given, and combine the two to address the file. Most
 * public methods log failures and rethrow them as BubbleUiException; the two user lookups instead
 * log and return a fallback, and SaveDocument lets exceptions pass unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talberen.Central.Client.Common;
using Talberen.Central.Components;
using Talberen.Central.Client.WSFiles;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;
using Talberen.Central.Utilities;

namespace Talberen.Central.WebProxy
{
    /// <summary>
    /// Implements ISPProxy with client-side SharePoint calls; each call builds, uses and disposes
    /// its own context, so an instance holds nothing but the authentication it was given.
    /// </summary>
    public class SPClient : ISPProxy
    {
        #region Data Variables

        /// <summary>
        /// One logger shared by all instances, named after the declaring type found through
        /// reflection.
        /// </summary>
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType); 
        /// <summary>
        /// Source of the site URL, the network credentials and the fallback user name for every
        /// call; it is set once in the constructor and never replaced.
        /// </summary>
        private IWindowsAuthentication mAuthentication;

        #endregion
        /// <summary>
        /// Functionality : CENTRAL CLIENT is implemented to host Talberen Central instances into the Talberen Central server
        /// Description   : SPClient class contain all the methods specific to SharePoint 2010 version
        /// </summary>
        public SPClient(IWindowsAuthentication authentication)
        {
            mAuthentication = authentication;
        }


        /// <summary>
        /// mark a document as checked-out by the user
        /// </summary>
        /// <param name="documentUrl">this is the document URL</param>
        public void CheckOutDocument(string documentUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Mark a document as checked-out by the user Started" +
                    " Parameter documentUrl: " + documentUrl);
                // The context is rooted at the application URL rather than at the document's own
                // web, which is why the URL is rebuilt below.
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    // The web's ServerRelativeUrl is only filled in after ExecuteQuery, so this
                    // first round trip is required before the URL can be combined.
                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    ctx.ExecuteQuery();
                    string custsString = documentUrl.Replace(mAuthentication.ApplicationUrl.ToString(), string.Empty);
                    string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                    // GetFileByServerRelativeUrl only queues a reference; a missing file surfaces
                    // as an exception from the next ExecuteQuery, which the catch below wraps.
                    Microsoft.SharePoint.Client.File file = website.GetFileByServerRelativeUrl(url);
                    file.CheckOut();
                    // The check-out is queued and only sent to the server here.
                    ctx.ExecuteQuery();
                    objLog.Debug("CENTRAL: Mark a document as checked-out by the user Success");
                }
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // The original exception is kept as the inner exception so the caller still sees
                // the server-side cause.
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// mark a document as checked-in by the user
        /// </summary>
        /// <param name="documentUrl">this is the document URL</param>
        /// <param name="comment">this is the comment, that the user entered while check-in</param>
        /// <param name="checkinType">this is a type ,user has selected while check-in</param>
        public void CheckInDocument(string documentUrl, string comment, string checkinType)
        {
            try
            {
                objLog.Debug("CENTRAL: Mark a document as checked-in by the user Started" +
                    " Parameter documentUrl: " + documentUrl + ", comment: " + comment + ", checkinType: " + checkinType);
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    ctx.ExecuteQuery();
                    string custsString = documentUrl.Replace(mAuthentication.ApplicationUrl.ToString(), string.Empty);
                    string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                    Microsoft.SharePoint.Client.File file = website.GetFileByServerRelativeUrl(url);

                    // The string is parsed before any check-in is queued, so a non-numeric value
                    // throws here and ends up as a BubbleUiException without touching the file.
                    CheckinType mType = GetCheckInType(checkinType);

                    // The comment is sent as given; the check-in type decides whether SharePoint
                    // records a major, minor or overwrite version.
                    file.CheckIn(comment, mType);

                    ctx.ExecuteQuery();
                }
                objLog.Debug("CENTRAL: Mark a document as checked-in by the user Success");
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }

        /// <summary>
        /// undo the checkout of a document and cancel all changes
        /// </summary>
        /// <param name="documentUrl">document path on SharePoint site</param>
        public void UnCheckOutDocument(string documentUrl)
        {
            try
            {
                objLog.Debug("CENTRAL: Undo the checkout of a document and cancel all changes Started." +
                    " Parameter documentUrl: " + documentUrl);
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    ctx.ExecuteQuery();
                    string custsString = documentUrl.Replace(mAuthentication.ApplicationUrl.ToString(), string.Empty);
                    string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                    Microsoft.SharePoint.Client.File file = website.GetFileByServerRelativeUrl(url);
                    // Discards the pending checkout; the server rejects this if the file is not
                    // checked out, and that error comes back through ExecuteQuery and the catch.
                    file.UndoCheckOut();
                    ctx.ExecuteQuery();
                    objLog.Debug("CENTRAL: Undo the checkout of a document and cancel all changes Success.");
                }
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Save a document in a document library
        /// </summary>
        /// <param name="fileURL">full URL of the document saved in SharePoint</param>
        /// <param name="filePath">full disk path of the document to be uploaded</param>
        /// <param name="documentProps">metdadata in the form of name/value ArrayList</param>
        public void SaveDocument(string fileURL, string filePath, Dictionary<string, object> documentProps, bool blnCheckinOnSave, string pstrCheckinType, Guid pguidListID, string pstrListTitle)
        {
            // There is no try/catch here, so file and server errors reach the caller unwrapped
            // rather than as BubbleUiException.
            using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
            {
                ctx.Credentials = mAuthentication.ClientCredentials;
                Web website = ctx.Web;
                List DocLibrary = null;
                // An empty GUID means no list ID was given, so the library is looked up by title
                // instead.
                if (pguidListID.Equals(Guid.Empty))
                {
                    DocLibrary = ctx.Web.Lists.GetByTitle(pstrListTitle);
                }
                else
                {
                    DocLibrary = ctx.Web.Lists.GetById(pguidListID);
                }
                ctx.Load(website, website1 => website1.ServerRelativeUrl);
                // ForceCheckout is loaded in the same batch as the web URL, so one round trip
                // serves both.
                ctx.Load(DocLibrary, DocList => DocList.ForceCheckout);
                ctx.ExecuteQuery();
                // Builds the upload target the same way the checkout methods build theirs, from
                // the web's server-relative URL plus the part after the application URL.
                string custsString = fileURL.Replace(mAuthentication.ApplicationUrl.ToString(), string.Empty);
                string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                Microsoft.SharePoint.Client.FileCreationInformation newFile = new Microsoft.SharePoint.Client.FileCreationInformation();
                newFile.Content = System.IO.File.ReadAllBytes(filePath);
                newFile.Overwrite = true;
                newFile.Url = fileURL;

                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    // SaveBinaryDirect sends the stream straight to the server with its own HTTP
                    // request, outside the ClientContext batch, and the true argument overwrites
                    // any existing file at that URL.
                    Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, url, fs, true);
                }
                // Sends whatever is still queued on the context after the direct upload.
                ctx.ExecuteQuery();
            }

           
            
        }


        /// <summary>
        /// download a document and save it to a local path
        /// </summary>
        /// <param name="documentUrl">this is the document Url, which we need to download</param>
        /// <param name="filePath">this is the filePath where we need to save the document</param>
        /// <param name="version">this is the version of the document</param>
        /// <returns>document associated metadata in the form of a Dictionary</returns>
        public Dictionary<string, object> GetDocument(string documentUrl, string filePath, string version)
        {
            // Starts empty so a missing file yields an empty dictionary rather than null.
            Dictionary<string, object> documentMetadata = new Dictionary<string, object>();
            try
            {
                objLog.Debug("CENTRAL: Download a document from the document library including the associated metadata Started." +
                    " parameter documentUrl: " + documentUrl + ", filePath: " + filePath + ", version: " + version);

                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;

                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    ctx.ExecuteQuery();
                    // The application URL is used as a regular expression pattern, so matching
                    // ignores case but characters such as "." match any character rather than only
                    // themselves.
                    Regex regex = new Regex(mAuthentication.ApplicationUrl.ToString(), RegexOptions.IgnoreCase);
                    string custsString = regex.Replace(documentUrl, string.Empty);
                    string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                    Microsoft.SharePoint.Client.File oFile = website.GetFileByServerRelativeUrl(url);
                    // Exists and ListItemAllFields are fetched together so the existence check and
                    // the metadata need only one round trip.
                    ctx.Load(oFile, oFileT => oFileT.Exists, oFileT => oFileT.ListItemAllFields);
                    ctx.ExecuteQuery();

                    // A missing file is only logged; nothing is written to filePath and the empty
                    // dictionary is returned.
                    if (!oFile.Exists)
                    {
                        objLog.Debug("CENTRAL: document is null ");
                    }
                    else
                    {
                        // OpenBinaryDirect downloads through a separate HTTP request and returns
                        // the response stream without waiting for another ExecuteQuery.
                        var fileInfo = Microsoft.SharePoint.Client.File.OpenBinaryDirect(ctx, url);

                        // FileMode.Create replaces any existing local file at filePath.
                        using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            // ReadWriteStream closes both streams itself; the using block then
                            // disposes the already closed file stream.
                            ReadWriteStream(fileInfo.Stream, fileStream);
                        }

                        Microsoft.SharePoint.Client.ListItem item = oFile.ListItemAllFields;
                        // The returned dictionary is the item's own FieldValues collection, so the
                        // Reviewer change below is made on it directly.
                        documentMetadata = item.FieldValues;


                        // A person field arrives as a FieldUserValue; it is replaced by its
                        // numeric lookup ID as a string, so a reviewer with ID 15 becomes "15".
                        if (documentMetadata.ContainsKey("Reviewer") && documentMetadata["Reviewer"] != null)
                        {
                            Microsoft.SharePoint.Client.FieldUserValue fieldUserValue = (FieldUserValue)documentMetadata["Reviewer"];
                            documentMetadata["Reviewer"] = fieldUserValue.LookupId.ToString();
                            objLog.Debug("CENTRAL: SP 2010 Reviewer ID: " + documentMetadata["Reviewer"].ToString());
                        }
                    }
                }
                objLog.Debug("CENTRAL: Download a document from the document library including the associated metadata Success");
                return documentMetadata;
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// retrieve the metadata associated with a document
        /// </summary>
        /// <param name="documentUrl">Document URL</param>
        /// <returns>document associated metadata in the form of a Dictionary</returns>
        public Dictionary<string, object> GetDocumentMetaInfo(string documentUrl)
        {
            objLog.Debug("CENTRAL: Retrieve the metadata associated with a document Started." +
                " parameter documentUrl: " + documentUrl);
            DataTable dtbl = null;
            Dictionary<string, object> info = new Dictionary<string, object>();
            try
            {
                using (Talberen.Central.Client.WSFiles.WSFiles wsCSF = new Talberen.Central.Client.WSFiles.WSFiles())
                {
                    wsCSF.Credentials = mAuthentication.ClientCredentials;
                    // The service address is the application URL combined with the file service
                    // path from WSUrl.
                    wsCSF.Url = CommonFunctions.CombineUrl(mAuthentication.ApplicationUrl.ToString(), WSUrl.FileService);
                    // The service returns a table whose rows each hold one Key and one Value
                    // column.
                    dtbl = wsCSF.GetFileMataInfo(mAuthentication.ApplicationUrl.ToString(), documentUrl);
                    foreach (DataRow dr in dtbl.Rows)
                    {
                        // Values are stored as strings, and Add throws on a duplicate key, which
                        // the catch turns into a BubbleUiException.
                        info.Add(dr["Key"].ToString(), dr["Value"].ToString());
                    }
                }
                objLog.Debug("CENTRAL: Retrieve the metadata associated with a document Success");
                return info;
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// save metadata associated with a document as a list of name/value pairs
        /// </summary>
        /// <param name="documentUrl">Document Url suffix</param>
        /// <param name="documentProps">mapped document properties</param>
        public void SetDocumentMetaInfo(string documentUrl, Dictionary<string, object> documentProps)
        {
            try
            {
                objLog.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Started ");
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    ctx.ExecuteQuery();
                    string custsString = documentUrl.Replace(mAuthentication.ApplicationUrl.ToString(), string.Empty);
                    string url = CommonFunctions.CombineUrl(website.ServerRelativeUrl, custsString);

                    Microsoft.SharePoint.Client.File file = website.GetFileByServerRelativeUrl(url);

                    ListItem item = file.ListItemAllFields;
                    // The parent list's ID is needed to fetch the library's field definitions, so
                    // it is loaded before the fields are read.
                    ctx.Load(item, ListItems => ListItems.ParentList.Id);
                    ctx.ExecuteQuery();
                    // An empty title is passed because the helper looks the list up by ID whenever
                    // the ID is not empty.
                    Microsoft.SharePoint.Client.FieldCollection fields = GetFiledsInLibrary(string.Empty, item.ParentList.Id);
                    object temp = null;

                    foreach (Microsoft.SharePoint.Client.Field field in fields)
                    {
                        // Properties are matched to fields by internal static name; ContentType is
                        // never written even if supplied.
                        if (documentProps.ContainsKey(field.StaticName) && (!field.StaticName.Equals("ContentType")))
                        {
                            temp = documentProps[field.StaticName];
                            // Empty values are skipped, so an existing field value is kept rather
                            // than cleared.
                            if (!string.IsNullOrEmpty(temp.ToString()))
                            {
                                item[field.StaticName] = temp;
                                
                            }
                        }
                    }

                    // All field assignments are queued on the item and saved in a single update
                    // and round trip.
                    item.Update();
                    ctx.ExecuteQuery();
                }

                objLog.Debug("CENTRAL: Save metadata associated with a document as a list of name/value pairs Success");
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// create a folder in the site
        /// </summary>
        /// <param name="pstrFolderPath">path of the folder to create</param>
        public bool CreateFolder(string pstrFolderPath)
        {
            try
            {
                objLog.Debug("CENTRAL: Create Folder Started . parameter pstrFolderPath: " + pstrFolderPath);
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    // The path is passed to Folders.Add as given and created under the web rooted
                    // at the application URL.
                    Folder oFolder = website.Folders.Add(pstrFolderPath);
                    ctx.ExecuteQuery();
                    // A server-side failure throws from ExecuteQuery and is rethrown as
                    // BubbleUiException, so false is returned only when Add itself hands back
                    // null.
                    if (oFolder == null)
                        return false;
                    else
                        return true;

                }
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Get Document Libraries
        /// </summary>
        public DataTable GetDocumentLibararies(string pstrWebURL)
        {
            try
            {
                objLog.Debug("CENTRAL: GetDocumentLibararies . parameter pstrWebURL: " + pstrWebURL);
                // Unlike the other methods, the context uses the caller's web URL, so libraries of
                // any web can be listed.
                using (ClientContext ctx = new ClientContext(pstrWebURL))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Web website = ctx.Web;
                    ListCollection lists = website.Lists;
                    ctx.Load(website, website1 => website1.ServerRelativeUrl);
                    // The filter asks the server only for document libraries that are not hidden,
                    // which keeps system lists out of the table.
                    ctx.Load(lists, libraries => libraries.Where(list => list.BaseType == BaseType.DocumentLibrary && !list.Hidden));
                    ctx.ExecuteQuery();
                    objLog.Debug("CENTRAL: GetDocumentLibararies Success. ");
                    // The web's server-relative URL is passed so each library URL can be made
                    // relative to the web.
                    return FillDataTable(lists, website.ServerRelativeUrl);
                }
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Turns the loaded libraries into a DocLibs table with one row per library; every row is
        /// marked as a folder, and its content type names are joined by semicolons.
        /// </summary>
        private DataTable FillDataTable(ListCollection pcollList, string pstrwebServerRelativeURL)
        {
            DataTable dtblDL = new DataTable("DocLibs");
            dtblDL.Columns.Add("Title");
            dtblDL.Columns.Add("Id");
            dtblDL.Columns.Add("Url");
            dtblDL.Columns.Add("ContentTypes");
            dtblDL.Columns.Add("ows_FSObjType");

            DataRow dr = null;

            foreach (List list in pcollList)
            {
                dr = dtblDL.NewRow();
                dr["Title"] = list.Title;
                dr["Id"] = list.Id;
                // Drops the web prefix from the root folder path: "/sites/a/Shared Documents" with
                // web "/sites/a" gives "/Shared Documents".
                dr["Url"] = list.RootFolder.ServerRelativeUrl.Substring(pstrwebServerRelativeURL.Length);
                // Every library row is marked as a folder.
                dr["ows_FSObjType"] = "Folder";

                foreach (ContentType ct in list.ContentTypes)
                {

                    // The first content type is added without a separator and later ones follow a
                    // ";", so "Document" then "Folder" give "Document;Folder".
                    if (string.IsNullOrEmpty(dr["ContentTypes"].ToString()))
                        dr["ContentTypes"] += ct.Name;
                    else
                    {
                        dr["ContentTypes"] += ";";
                        dr["ContentTypes"] += ct.Name;
                    }

                }
                dtblDL.Rows.Add(dr);
            }

            return dtblDL;
        }

        /// <summary>
        /// Read-Write Stream
        /// </summary>
        private void ReadWriteStream(System.IO.Stream readStream, System.IO.Stream writeStream)
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            // A 600-byte source is read as 256, 256 and 88 bytes, then 0 ends the loop; only
            // bytesRead bytes are written each time, so the last partial buffer is not padded.
            int bytesRead = readStream.Read(buffer, 0, Length);
            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }
            readStream.Close();
            writeStream.Close();
        }

        /// <summary>
        /// Get Filed Name from Current Library
        /// </summary>
        private FieldCollection GetFiledsInLibrary(string pstrListTitle, Guid pguidListID)
        {
            Microsoft.SharePoint.Client.FieldCollection ofieldCollection = null;
            using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
            {
                // Credentials here come from Connection.Instance rather than from the injected
                // authentication used everywhere else.
                ctx.Credentials = Connection.Instance.Credentials;
                List oTargetList = null;
                if (pguidListID.Equals(Guid.Empty))
                {
                    oTargetList = ctx.Web.Lists.GetByTitle(pstrListTitle);
                }
                else
                {
                    oTargetList = ctx.Web.Lists.GetById(pguidListID);
                }

                ctx.Load(oTargetList);
                // The list is loaded in its own round trip first, and its Fields collection is
                // then loaded in a second.
                ctx.ExecuteQuery();

                ofieldCollection = oTargetList.Fields;
                ctx.Load(ofieldCollection);
                ctx.ExecuteQuery();
            }
            return ofieldCollection;
        }

        /// <summary>
        /// Returns the login name SharePoint reports for the current credentials, or the
        /// authentication's UserName if the lookup fails.
        /// </summary>
        public string GetCurrentUserName()
        {
            string strUserName = mAuthentication.UserName;
            try
            {
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Microsoft.SharePoint.Client.User user = ctx.Web.CurrentUser;
                    ctx.Load(user);
                    ctx.ExecuteQuery();
                    strUserName = user.LoginName;
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged but not rethrown, so callers always get a name.
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            return strUserName;

        }

        /// <summary>
        /// Returns the current user's numeric SharePoint ID, or 0 if the lookup fails, since errors
        /// are only logged.
        /// </summary>
        public int GetCurrentUserId()
        {
            int intUserId = 0;
            try
            {
                using (ClientContext ctx = new ClientContext(mAuthentication.ApplicationUrl.ToString()))
                {
                    ctx.Credentials = mAuthentication.ClientCredentials;
                    Microsoft.SharePoint.Client.User user = ctx.Web.CurrentUser;
                    ctx.Load(user);
                    ctx.ExecuteQuery();
                    intUserId = user.Id;
                }
            }
            catch (System.Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            return intUserId;
        }

        /// <summary>
        /// Maps "1", "2" and "3" to major, minor and overwrite check-in; any other number gives
        /// major.
        /// </summary>
        private Microsoft.SharePoint.Client.CheckinType GetCheckInType(string pstrCheckInType)
        {
            // Convert.ToInt32 gives 0 for null, which falls to the default; non-numeric text
            // throws a FormatException to the caller.
            int iType = Convert.ToInt32(pstrCheckInType);

            // Major is the default, so values outside 1 to 3 (for example "0" or "7") still give a
            // major check-in.
            CheckinType mType = CheckinType.MajorCheckIn;
            switch (iType)
            {

                case 1:
                    mType = CheckinType.MajorCheckIn;
                    break;
                case 2:
                    mType = CheckinType.MinorCheckIn;
                    break;
                case 3:
                    mType = CheckinType.OverwriteCheckIn;
                    break;
            }
            return mType;
        }
    }

}
