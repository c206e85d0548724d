// Stand-in for SharePoint's client object model: webs, site collections, users and folders.
using System;
using System.Linq;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base(context)
        {
        }

        internal ClientContext ClientContext
        {
            get { return (ClientContext)Context; }
        }

        internal FarmWeb Model
        {
            get { return ClientContext.FarmWeb(); }
        }

        public string ServerRelativeUrl
        {
            get { return Model.ServerRelativeUrl; }
        }

        public string Title
        {
            get { return Model.Title; }
        }

        public ListCollection Lists
        {
            get { return new ListCollection(this); }
        }

        public FolderCollection Folders
        {
            get { return new FolderCollection(this); }
        }

        public User CurrentUser
        {
            get { return new User(this); }
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(this, serverRelativeUrl);
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context) : base(context)
        {
        }

        /// <summary>The stand-in's site collection is the context's web.</summary>
        public string Url
        {
            get { return ((ClientContext)Context).FarmWeb().Url.TrimEnd('/'); }
        }

        public string ServerRelativeUrl
        {
            get { return ((ClientContext)Context).FarmWeb().ServerRelativeUrl; }
        }
    }

    public class User : ClientObject
    {
        private readonly Web web;
        private readonly string loginName;

        internal User(Web web, string loginName = null) : base(web.Context)
        {
            this.web = web;
            this.loginName = loginName;
        }

        private FarmUser Model
        {
            get { return web.Model.EnsureUser(loginName ?? web.ClientContext.LoginName); }
        }

        public string LoginName
        {
            get { return Model.LoginName; }
        }

        public int Id
        {
            get { return Model.Id; }
        }
    }

    public class Folder : ClientObject
    {
        private readonly string serverRelativeUrl;

        internal Folder(ClientRuntimeContext context, string serverRelativeUrl) : base(context)
        {
            this.serverRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl
        {
            get { return serverRelativeUrl; }
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Web web;

        internal FolderCollection(Web web) : base(web.Context)
        {
            this.web = web;
        }

        protected override System.Collections.Generic.IEnumerable<Folder> ReadItems()
        {
            return web.Model.Folders.Select(f => new Folder(Context, f));
        }

        /// <summary>Queues the creation of a folder; a URL inside a list's root folder becomes a folder item of that list.</summary>
        public Folder Add(string url)
        {
            string path = url;
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http")) path = Uri.UnescapeDataString(absolute.AbsolutePath);
            else if (!url.StartsWith("/")) path = null;
            var folder = new Folder(Context, path ?? url);
            QueueChange(() =>
            {
                FarmWeb model = web.Model;
                string target = (path ?? ClientFarm.Combine(model.ServerRelativeUrl, url)).TrimEnd('/');
                FarmList list = model.ListAt(target);
                if (list == null)
                {
                    if (!model.Folders.Contains(target, StringComparer.OrdinalIgnoreCase)) model.Folders.Add(target);
                }
                else if (!list.Items.Any(i => string.Equals(i.FileRef, target, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Items.Add(new FarmItem { Id = ListItem.NextId(list), FileRef = target, IsFolder = true });
                }
            });
            return folder;
        }
    }
}
