// Stand-in for the HubKey FrontPage RPC client library (HubKey.Net.FrontPageRPC).
// The SharePoint host that answers FrontPage RPC can't be had; each call does its work on the web that
// the SharePoint client object model stand-in holds for the given web URL. Errors come back in the
// response (HasError, ErrorMessage), as the library reports server errors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SP = Microsoft.SharePoint.Client;

namespace HubKey.Net.FrontPageRPC
{
    public class MetaInfo
    {
        public MetaInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class MetaInfoCollection : IEnumerable<MetaInfo>
    {
        private readonly List<MetaInfo> items = new List<MetaInfo>();

        public void Add(string name, object value)
        {
            items.Add(new MetaInfo(name, value));
        }

        public IEnumerator<MetaInfo> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Document
    {
        public string Url { get; internal set; }

        public MetaInfoCollection MetaInfo { get; internal set; }
    }

    public class Response
    {
        public bool HasError { get { return ErrorMessage != null; } }

        public string ErrorMessage { get; internal set; }
    }

    public class UploadDocumentResponse : Response
    {
    }

    public class SetMetaInfoResponse : Response
    {
    }

    public class DownloadDocumentResponse : Response
    {
        public Document Document { get; internal set; }
    }

    public class ListDocumentsResponse : Response
    {
        public List<Document> Documents { get; internal set; }
    }

    public class WebClient
    {
        public ICredentials Credentials { get; set; }

        private SP.ClientContext Open(string webUrl)
        {
            return new SP.ClientContext(webUrl) { Credentials = Credentials };
        }

        private static string ServerRelative(string url)
        {
            Uri absolute;
            return Uri.TryCreate(url, UriKind.Absolute, out absolute) ? Uri.UnescapeDataString(absolute.AbsolutePath) : url;
        }

        private static T Run<T>(T response, Action action) where T : Response
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                response.ErrorMessage = ex.Message;
            }
            return response;
        }

        /// <summary>Puts the local file at the document URL and sets its metadata.</summary>
        public UploadDocumentResponse UploadDocument(string documentUrl, string filePath, MetaInfoCollection metaInfo, string webUrl)
        {
            return Run(new UploadDocumentResponse(), () =>
            {
                using (SP.ClientContext ctx = Open(webUrl))
                {
                    using (FileStream stream = System.IO.File.OpenRead(filePath))
                        SP.File.SaveBinaryDirect(ctx, ServerRelative(documentUrl), stream, true);
                    SetFields(ctx, documentUrl, metaInfo);
                }
            });
        }

        /// <summary>Gets the document (the given version is the current one) into the local file, with its metadata.</summary>
        public DownloadDocumentResponse DownloadDocument(string documentUrl, string filePath, string version, string webUrl)
        {
            var response = new DownloadDocumentResponse();
            return Run(response, () =>
            {
                using (SP.ClientContext ctx = Open(webUrl))
                {
                    SP.File file = ctx.Web.GetFileByServerRelativeUrl(ServerRelative(documentUrl));
                    ctx.Load(file);
                    ctx.ExecuteQuery();
                    if (!file.Exists) return;
                    using (Stream source = SP.File.OpenBinaryDirect(ctx, ServerRelative(documentUrl)).Stream)
                    using (FileStream target = System.IO.File.Create(filePath))
                        source.CopyTo(target);
                    var meta = new MetaInfoCollection();
                    foreach (KeyValuePair<string, object> value in file.ListItemAllFields.FieldValues)
                        meta.Add(value.Key, value.Value);
                    response.Document = new Document { Url = documentUrl, MetaInfo = meta };
                }
            });
        }

        public SetMetaInfoResponse SetMetaInfo(string documentUrl, MetaInfoCollection metaInfo, string webUrl)
        {
            return Run(new SetMetaInfoResponse(), () =>
            {
                using (SP.ClientContext ctx = Open(webUrl))
                    SetFields(ctx, documentUrl, metaInfo);
            });
        }

        private static void SetFields(SP.ClientContext ctx, string documentUrl, MetaInfoCollection metaInfo)
        {
            SP.ListItem item = ctx.Web.GetFileByServerRelativeUrl(ServerRelative(documentUrl)).ListItemAllFields;
            foreach (MetaInfo value in metaInfo)
                item[value.Name] = value.Value;
            item.Update();
            ctx.ExecuteQuery();
        }

        /// <summary>Creates the folder given by its full URL, on the web the stand-in farm holds for the nearest enclosing URL.</summary>
        public bool CreateFolder(string folderUrl)
        {
            string web = folderUrl.TrimEnd('/');
            while (web.LastIndexOf('/') > web.IndexOf("//", StringComparison.Ordinal) + 1)
            {
                web = web.Substring(0, web.LastIndexOf('/'));
                try
                {
                    using (SP.ClientContext ctx = Open(web))
                    {
                        ctx.Web.Folders.Add(ServerRelative(folderUrl));
                        ctx.ExecuteQuery();
                        return true;
                    }
                }
                catch (WebException)
                {
                }
            }
            return false;
        }

        /// <summary>The documents in the folder; Documents is null when the folder does not exist.</summary>
        public ListDocumentsResponse ListDocuments(string folderUrl, string webUrl)
        {
            var response = new ListDocumentsResponse();
            return Run(response, () =>
            {
                using (SP.ClientContext ctx = Open(webUrl))
                {
                    string folder = ServerRelative(folderUrl).TrimEnd('/');
                    var documents = new List<Document>();
                    bool found = false;
                    foreach (SP.List list in ctx.Web.Lists)
                    {
                        string root = list.RootFolder.ServerRelativeUrl;
                        if (!(folder + "/").StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)) continue;
                        SP.ListItemCollection items = list.GetItems(SP.CamlQuery.CreateAllItemsQuery());
                        foreach (SP.ListItem item in items)
                        {
                            string fileRef = (string)item["FileRef"];
                            if (fileRef == null) continue;
                            if (string.Equals(fileRef, folder, StringComparison.OrdinalIgnoreCase)) found = true;
                            string parent = fileRef.Substring(0, fileRef.LastIndexOf('/'));
                            if (string.Equals(parent, folder, StringComparison.OrdinalIgnoreCase) && (string)item["FSObjType"] == "0")
                                documents.Add(new Document { Url = fileRef, MetaInfo = new MetaInfoCollection() });
                        }
                        found |= string.Equals(root, folder, StringComparison.OrdinalIgnoreCase);
                    }
                    response.Documents = found ? documents : null;
                }
            });
        }
    }
}
