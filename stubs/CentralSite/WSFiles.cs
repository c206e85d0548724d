// Stand-in for the Central site's file service (WSFiles.asmx): document libraries and their files, file metadata and the
// record of uploads and check-outs, read from and written to the site's web as the SharePoint client
// object model stand-in holds it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web.Services;
using System.Xml;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSFiles : WebService
    {
        internal static string ServerRelative(string url)
        {
            Uri absolute;
            return Uri.TryCreate(url, UriKind.Absolute, out absolute) ? Uri.UnescapeDataString(absolute.AbsolutePath) : url;
        }

        /// <summary>The site's document libraries: title, content types and id.</summary>
        [WebMethod]
        public DataTable GetDoclib(string webUrl)
        {
            var table = new DataTable("DocLibs");
            table.Columns.Add("Title");
            table.Columns.Add("ContentTypes");
            table.Columns.Add("Id");
            using (var ctx = new ClientContext(webUrl))
            {
                ListCollection lists = ctx.Web.Lists;
                ctx.Load(lists, all => all.Where(list => list.BaseType == BaseType.DocumentLibrary && !list.Hidden));
                ctx.ExecuteQuery();
                foreach (List list in lists)
                    table.Rows.Add(list.Title, string.Join(";", list.ContentTypes.Select(c => c.Name)), list.Id);
            }
            return table;
        }

        /// <summary>The items directly in the library's folder, as the Lists service answers them: a z:row of ows_ values each.</summary>
        [WebMethod]
        public XmlNode GetFileList(string listName, string folderUrl, string siteUrl)
        {
            var document = new XmlDocument();
            XmlElement data = document.CreateElement("rs", "data", "urn:schemas-microsoft-com:rowset");
            document.AppendChild(document.CreateElement("listitems")).AppendChild(data);
            string folder = ServerRelative(folderUrl).TrimEnd('/');
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (ListItem item in WSServer.Items(ctx, ctx.Web.Lists.GetByTitle(listName)))
                {
                    string fileRef = (string)item["FileRef"];
                    if (fileRef == null || !string.Equals(fileRef.Substring(0, fileRef.LastIndexOf('/') + 1), folder + "/", StringComparison.OrdinalIgnoreCase))
                        continue;
                    XmlElement row = document.CreateElement("z", "row", "#RowsetSchema");
                    foreach (KeyValuePair<string, object> value in item.FieldValues)
                        row.SetAttribute("ows_" + value.Key, Convert.ToString(value.Value));
                    data.AppendChild(row);
                }
            }
            data.SetAttribute("ItemCount", data.ChildNodes.Count.ToString());
            return document.DocumentElement;
        }

        /// <summary>The file's metadata as Key/Value rows.</summary>
        [WebMethod]
        public DataTable GetFileMataInfo(string siteUrl, string fileUrl)
        {
            var table = new DataTable("MetaInfo");
            table.Columns.Add("Key");
            table.Columns.Add("Value");
            using (var ctx = new ClientContext(siteUrl))
            {
                File file = ctx.Web.GetFileByServerRelativeUrl(ServerRelative(fileUrl));
                ctx.Load(file);
                ctx.ExecuteQuery();
                if (file.Exists)
                {
                    ListItem item = file.ListItemAllFields;
                    foreach (KeyValuePair<string, object> value in item.FieldValues)
                        table.Rows.Add(value.Key, Convert.ToString(value.Value));
                    // The item's content type is its library's first one.
                    if (!item.FieldValues.ContainsKey("ContentType"))
                        table.Rows.Add("ContentType", item.ParentList.ContentTypes.Select(c => c.Name).FirstOrDefault());
                }
            }
            return table;
        }

        internal static bool FolderExists(string siteUrl, string folderUrl)
        {
            string folder = ServerRelative(folderUrl).TrimEnd('/');
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (List list in ctx.Web.Lists)
                {
                    string root = list.RootFolder.ServerRelativeUrl;
                    if (string.Equals(root, folder, StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (folder.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                        return list.GetItems(CamlQuery.CreateAllItemsQuery()).Any(item => string.Equals((string)item["FileRef"], folder, StringComparison.OrdinalIgnoreCase) && (string)item["FSObjType"] == "1");
                }
            }
            return false;
        }

        [WebMethod]
        public bool EnsureURL(string siteUrl, string folderUrl)
        {
            return FolderExists(siteUrl, folderUrl);
        }

        /// <summary>Records who uploaded the file (the item's Author).</summary>
        [WebMethod]
        public void SaveUploadedFileInformation(string siteUrl, string userName, string fileUrl)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                ListItem item = ctx.Web.GetFileByServerRelativeUrl(ServerRelative(fileUrl)).ListItemAllFields;
                item["Author"] = userName;
                item.Update();
                ctx.ExecuteQuery();
            }
        }

        /// <summary>Checks the file out to the user when asked to and it is free; true when it is then checked out to the user.</summary>
        [WebMethod]
        public bool UpdateUploadedFileAccessInformation(string siteUrl, string userName, string fileUrl, bool canCheckOut, bool isFileCheckedOut)
        {
            if (canCheckOut && !isFileCheckedOut && !IsFileCheckedOutByUser(siteUrl, userName, fileUrl))
            {
                try
                {
                    using (var ctx = new ClientContext(siteUrl) { Credentials = new NetworkCredential(userName, string.Empty) })
                    {
                        ctx.Web.GetFileByServerRelativeUrl(ServerRelative(fileUrl)).CheckOut();
                        ctx.ExecuteQuery();
                    }
                }
                catch (ServerException)
                {
                }
            }
            return IsFileCheckedOutByUser(siteUrl, userName, fileUrl);
        }

        [WebMethod]
        public bool IsFileCheckedOutByUser(string siteUrl, string userName, string fileUrl)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                File file = ctx.Web.GetFileByServerRelativeUrl(ServerRelative(fileUrl));
                ctx.Load(file, f => f.CheckedOutByUser);
                ctx.ExecuteQuery();
                User user = file.CheckedOutByUser;
                return user != null && string.Equals(user.LoginName, userName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
