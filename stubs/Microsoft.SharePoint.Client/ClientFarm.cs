// Stand-in for SharePoint's client object model: the sites that a ClientContext reaches.
// The host (a SharePoint farm) can't be had; its webs, lists, fields, items, files and users are kept
// in memory, loaded from and saved to the XML file named by SHAREPOINT_CLIENT_FARM
// (default clientfarm.xml in the working directory; a missing file is an empty farm).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.SharePoint.Client.StandIn
{
    [XmlRoot("Farm")]
    public class ClientFarm
    {
        [XmlElement("Web")] public List<FarmWeb> Webs = new List<FarmWeb>();

        private static ClientFarm current;
        private static DateTime loadedAt;
        internal static readonly object Sync = new object();

        internal static string FilePath
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("SHAREPOINT_CLIENT_FARM") ?? "clientfarm.xml"); }
        }

        /// <summary>The farm as last saved (read again when another process has saved it since).</summary>
        internal static ClientFarm Current
        {
            get
            {
                string path = FilePath;
                DateTime stamp = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (current == null || stamp != loadedAt)
                {
                    current = new ClientFarm();
                    if (stamp != DateTime.MinValue)
                    {
                        using (var reader = System.IO.File.OpenRead(path))
                            current = (ClientFarm)new XmlSerializer(typeof(ClientFarm)).Deserialize(reader);
                    }
                    loadedAt = stamp;
                }
                return current;
            }
        }

        internal static void Save()
        {
            string path = FilePath;
            using (var writer = System.IO.File.Create(path))
                new XmlSerializer(typeof(ClientFarm)).Serialize(writer, current);
            loadedAt = System.IO.File.GetLastWriteTimeUtc(path);
        }

        internal FarmWeb FindWeb(string url)
        {
            string key = url.TrimEnd('/');
            return Webs.FirstOrDefault(w => string.Equals(w.Url.TrimEnd('/'), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Joins server-relative URL parts with single slashes.</summary>
        internal static string Combine(string left, string right)
        {
            return left.TrimEnd('/') + "/" + right.TrimStart('/');
        }
    }

    public class FarmWeb
    {
        [XmlAttribute] public string Url;
        [XmlAttribute] public string Title;
        [XmlElement("List")] public List<FarmList> Lists = new List<FarmList>();
        [XmlElement("User")] public List<FarmUser> Users = new List<FarmUser>();
        [XmlElement("Folder")] public List<string> Folders = new List<string>();

        internal string ServerRelativeUrl
        {
            get { string path = new Uri(Url).AbsolutePath.TrimEnd('/'); return path.Length == 0 ? "/" : path; }
        }

        /// <summary>The user of the login, added to the site's users the first time it is seen.</summary>
        internal FarmUser EnsureUser(string loginName)
        {
            FarmUser user = Users.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new FarmUser { Id = Users.Count == 0 ? 1 : Users.Max(u => u.Id) + 1, LoginName = loginName };
                Users.Add(user);
            }
            return user;
        }

        /// <summary>The list whose root folder holds the server-relative URL.</summary>
        internal FarmList ListAt(string serverRelativeUrl)
        {
            return Lists.Where(l => serverRelativeUrl.StartsWith(RootFolderUrl(l) + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(l => l.Url.Length).FirstOrDefault();
        }

        internal string RootFolderUrl(FarmList list)
        {
            return ClientFarm.Combine(ServerRelativeUrl, list.Url);
        }
    }

    public class FarmUser
    {
        [XmlAttribute] public int Id;
        [XmlAttribute] public string LoginName;
    }

    public class FarmList
    {
        [XmlAttribute] public Guid Id = Guid.NewGuid();
        [XmlAttribute] public string Title;
        /// <summary>Web-relative URL of the root folder, e.g. "Shared Documents" or "Lists/Results".</summary>
        [XmlAttribute] public string Url;
        [XmlAttribute] public BaseType BaseType;
        [XmlAttribute] public bool Hidden;
        [XmlAttribute] public bool ForceCheckout;
        /// <summary>Comma-separated PermissionKind names the users hold on the list; empty means all.</summary>
        [XmlAttribute] public string Permissions;
        [XmlElement("ContentType")] public List<string> ContentTypes = new List<string>();
        [XmlElement("Field")] public List<FarmField> Fields = new List<FarmField>();
        [XmlElement("Item")] public List<FarmItem> Items = new List<FarmItem>();
    }

    public class FarmField
    {
        [XmlAttribute] public string InternalName;
        [XmlAttribute] public string StaticName;
        [XmlAttribute] public string Title;
        /// <summary>Text, Number, User, ...; values of User fields are kept as "id;#login".</summary>
        [XmlAttribute] public string Type;
    }

    public class FarmItem
    {
        [XmlAttribute] public int Id;
        /// <summary>Server-relative URL of the item's file or folder (document libraries).</summary>
        [XmlAttribute] public string FileRef;
        [XmlAttribute] public bool IsFolder;
        [XmlAttribute] public string CheckedOutBy;
        [XmlAttribute] public int Version;
        [XmlElement("Value")] public List<FarmValue> Values = new List<FarmValue>();
        public byte[] Content;

        internal string Get(string name)
        {
            FarmValue value = Values.FirstOrDefault(v => v.Name == name);
            return value == null ? null : value.Text;
        }

        internal void Set(string name, string text)
        {
            Values.RemoveAll(v => v.Name == name);
            if (text != null) Values.Add(new FarmValue { Name = name, Text = text });
        }
    }

    public class FarmValue
    {
        [XmlAttribute] public string Name;
        [XmlText] public string Text;
    }
}
