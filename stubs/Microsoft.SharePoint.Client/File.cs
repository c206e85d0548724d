// Stand-in for SharePoint's client object model: files in document libraries.
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class File : ClientObject
    {
        private readonly Web web;
        private readonly string serverRelativeUrl;

        internal File(Web web, string serverRelativeUrl) : base(web.Context)
        {
            this.web = web;
            this.serverRelativeUrl = serverRelativeUrl;
        }

        private FarmList FindList()
        {
            return web.Model.ListAt(serverRelativeUrl);
        }

        private FarmItem Find()
        {
            FarmList list = FindList();
            return list == null ? null : list.Items.FirstOrDefault(i => !i.IsFolder && string.Equals(i.FileRef, serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
        }

        private FarmItem Model
        {
            get
            {
                FarmItem item = Find();
                if (item == null) throw new ServerException("File Not Found.");
                return item;
            }
        }

        public bool Exists
        {
            get { return Find() != null; }
        }

        /// <summary>The user the file is checked out to; null when it is not checked out.</summary>
        public User CheckedOutByUser
        {
            get
            {
                string login = Model.CheckedOutBy;
                return login == null ? null : new User(web, login);
            }
        }

        public ListItem ListItemAllFields
        {
            get
            {
                FarmList list = FindList();
                List parent = list == null ? null : new List(web, list.Id, null);
                if (parent == null) throw new ServerException("File Not Found.");
                return new ListItem(parent, () => Find());
            }
        }

        public void CheckOut()
        {
            QueueChange(() =>
            {
                FarmItem item = Model;
                if (item.CheckedOutBy != null)
                    throw new ServerException(string.Format("The file \"{0}\" is checked out for editing by {1}.", serverRelativeUrl, item.CheckedOutBy));
                item.CheckedOutBy = web.ClientContext.LoginName;
            });
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            // Comment and check-in type are ignored here, unlike SharePoint, which records the
            // comment and makes a minor or major version by the type.
            QueueChange(() =>
            {
                FarmItem item = CheckedOutToCurrentUser();
                item.CheckedOutBy = null;
                item.Version++;
            });
        }

        public void UndoCheckOut()
        {
            QueueChange(() => CheckedOutToCurrentUser().CheckedOutBy = null);
        }

        private FarmItem CheckedOutToCurrentUser()
        {
            FarmItem item = Model;
            if (!string.Equals(item.CheckedOutBy, web.ClientContext.LoginName, StringComparison.OrdinalIgnoreCase))
                throw new ServerException(string.Format("The file \"{0}\" is not checked out.", serverRelativeUrl));
            return item;
        }

        /// <summary>Writes the file at once (not batched); a file checked out to another user is locked.</summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            lock (ClientFarm.Sync)
            {
                FarmWeb model = context.FarmWeb();
                FarmList list = model.ListAt(serverRelativeUrl);
                if (list == null) throw new WebException404();
                FarmItem item = list.Items.FirstOrDefault(i => string.Equals(i.FileRef, serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
                if (item != null && !overwriteIfExists) throw new ServerException(string.Format("A file with the name {0} already exists.", serverRelativeUrl));
                if (item != null && item.CheckedOutBy != null && !string.Equals(item.CheckedOutBy, context.LoginName, StringComparison.OrdinalIgnoreCase))
                    throw new ServerException(string.Format("The file \"{0}\" is checked out for editing by {1}.", serverRelativeUrl, item.CheckedOutBy));
                if (item == null)
                {
                    item = new FarmItem { Id = ListItem.NextId(list), FileRef = serverRelativeUrl };
                    list.Items.Add(item);
                }
                item.Content = buffer.ToArray();
                item.Version++;
                ClientFarm.Save();
            }
        }

        /// <summary>Reads the file at once (not batched).</summary>
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            lock (ClientFarm.Sync)
            {
                FarmList list = context.FarmWeb().ListAt(serverRelativeUrl);
                FarmItem item = list == null ? null : list.Items.FirstOrDefault(i => !i.IsFolder && string.Equals(i.FileRef, serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
                if (item == null) throw new WebException404();
                return new FileInformation(new MemoryStream(item.Content ?? new byte[0], false));
            }
        }

        private class WebException404 : System.Net.WebException
        {
            public WebException404() : base("The remote server returned an error: (404) Not Found.", null, System.Net.WebExceptionStatus.ProtocolError, null)
            {
            }
        }
    }

    public sealed class FileInformation
    {
        internal FileInformation(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }

    public sealed class FileCreationInformation
    {
        public byte[] Content { get; set; }

        public bool Overwrite { get; set; }

        public string Url { get; set; }
    }
}
