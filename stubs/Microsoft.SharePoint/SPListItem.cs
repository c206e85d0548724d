// Stand-in for SharePoint: list items, their field values and versions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public enum SPModerationStatusType { Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4 }

    public abstract class SPItem : SPSecurableObject
    {
        public abstract int ID { get; }
        public abstract SPFieldCollection Fields { get; }
        public abstract object this[string fieldName] { get; set; }
        public abstract object this[int index] { get; set; }
        public abstract object this[Guid fieldId] { get; set; }
        public abstract void Update();
        public abstract void Delete();
    }

    public class SPModerationInformation
    {
        readonly SPListItem item;
        internal SPModerationInformation(SPListItem item) { this.item = item; }
        public SPModerationStatusType Status
        {
            get { object v = item.Values.TryGetValue("_ModerationStatus", out object o) ? o : null; return v == null ? SPModerationStatusType.Approved : (SPModerationStatusType)Convert.ToInt32(v); }
            set { item.Values["_ModerationStatus"] = (int)value; }
        }
        public string Comment
        {
            get { return item.Values.TryGetValue("_ModerationComments", out object o) ? o as string : null; }
            set { item.Values["_ModerationComments"] = value; }
        }
    }

    public class SPListItem : SPItem
    {
        internal SPList list;
        int id;
        internal string FolderUrl;        // list-relative folder path, "" for the root folder
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal List<SPListItemVersion> VersionList = new List<SPListItemVersion>();
        internal Dictionary<string, byte[]> AttachmentContents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        internal SPFile FileIfAny;
        internal SPFolder FolderIfAny;
        bool stored;

        internal SPListItem(SPList list, int id, string folderUrl)
        {
            this.list = list; this.id = id; FolderUrl = folderUrl ?? ""; stored = id > 0;
            UniqueId = Guid.NewGuid();
            FileSystemObjectType = SPFileSystemObjectType.File;
        }

        internal override SPSecurableObject SecurityParent { get { return list; } }
        internal override SPWeb SecurityWeb { get { return list.ParentWeb; } }

        public override int ID { get { return id; } }
        public Guid UniqueId { get; internal set; }
        public SPFileSystemObjectType FileSystemObjectType { get; internal set; }
        public SPList ParentList { get { return list; } }
        public SPWeb Web { get { return list.ParentWeb; } }
        /// <summary>The item as a z:row element (declaring its z prefix), its field values as ows_ attributes.</summary>
        public string Xml
        {
            get
            {
                System.Xml.Linq.XElement x = new System.Xml.Linq.XElement("row");
                foreach (SPField f in list.Fields)
                {
                    object v = Caml.Value(this, f.InternalName);
                    if (v != null) x.Add(new System.Xml.Linq.XAttribute("ows_" + f.InternalName, SPField.ValueToString(v)));
                }
                return x.ToString().Replace("<row", "<z:row xmlns:z=\"#RowsetSchema\"");
            }
        }
        public SPListItemCollection ListItems { get { return list.Items; } }
        public override SPFieldCollection Fields { get { return list.Fields; } }
        public SPFile File { get { return FileIfAny; } }
        public SPFolder Folder { get { return FolderIfAny; } }
        public SPModerationInformation ModerationInformation { get { return list.EnableModeration ? new SPModerationInformation(this) : null; } }
        public SPListItemVersionCollection Versions { get { return new SPListItemVersionCollection(this); } }
        public SPAttachmentCollection Attachments { get { return new SPAttachmentCollection(this); } }
        /// <summary>
        /// A new empty table on each call, so values put into it are lost; in SharePoint this is
        /// the item's persisted property bag.
        /// </summary>
        public Hashtable Properties { get { return new Hashtable(); } }
        public string Title { get { return Convert.ToString(this["Title"]); } }
        public string DisplayName { get { return FileIfAny != null ? Path.GetFileNameWithoutExtension(FileIfAny.Name) : Title; } }
        public string Name { get { return FileIfAny != null ? FileIfAny.Name : FolderIfAny != null ? FolderIfAny.Name : Title; } }
        public string Url
        {
            get
            {
                if (FileIfAny != null) return FileIfAny.Url;
                if (FolderIfAny != null) return FolderIfAny.Url;
                return list.RootFolder.Url + "/" + id + "_.000";
            }
        }
        public SPContentType ContentType { get { return new SPContentType { Name = FileSystemObjectType == SPFileSystemObjectType.Folder ? "Folder" : list is SPDocumentLibrary ? "Document" : "Item" }; } }
        public int Level { get { return 1; } }
        internal DateTime Modified { get { return Values.TryGetValue("Modified", out object o) && o is DateTime d ? d : DateTime.MinValue; } }

        /// <summary>The value of a field; the names SharePoint computes from the item (ID, FileRef, ...) are answered from it.</summary>
        public override object this[string fieldName]
        {
            get
            {
                SPField f = list.Fields.Find(fieldName);
                string key = f != null ? f.InternalName : fieldName;
                switch (key)
                {
                    case "ID": return id;
                    case "GUID": case "UniqueId": return UniqueId.ToString("B");
                    case "FileRef": case "ServerUrl": return "/" + (list.ParentWeb.ServerRelativeUrl.Trim('/') + "/" + Url).TrimStart('/');
                    case "FileLeafRef": return Name;
                    case "FileDirRef": return list.RootFolder.ServerRelativeUrl + (FolderUrl.Length > 0 ? "/" + FolderUrl : "");
                    case "FSObjType": return ((int)FileSystemObjectType).ToString();
                    case "EncodedAbsUrl": return list.ParentWeb.Url + "/" + Url;
                    case "File_x0020_Size": return FileIfAny == null ? null : (object)FileIfAny.Length.ToString();
                    case "_UIVersionString": return VersionList.Count == 0 ? "1.0" : VersionList.Count + ".0";
                    case "_ModerationStatus": return Values.TryGetValue(key, out object ms) ? ms : list.EnableModeration ? (object)(int)SPModerationStatusType.Pending : 0;
                    case "CheckoutUser": return FileIfAny == null || FileIfAny.CheckedOutById == 0 ? null : FileIfAny.CheckedOutById + ";#" + FileIfAny.CheckedOutByUser.Name;
                    case "LinkFilename": case "LinkFilenameNoMenu": case "BaseName": return FileIfAny != null ? (key == "BaseName" ? Path.GetFileNameWithoutExtension(Name) : Name) : Name;
                    case "LinkTitle": case "LinkTitleNoMenu": return Values.TryGetValue("Title", out object t) ? t : null;
                    case "ContentType": return ContentType.Name;
                }
                if (f == null && !Values.ContainsKey(key)) throw new ArgumentException("Value does not fall within the expected range.");
                return Values.TryGetValue(key, out object v) ? v : null;
            }
            set
            {
                SPField f = list.Fields.Find(fieldName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                Values[f.InternalName] = f.Normalize(value);
            }
        }
        public override object this[int index] { get { return this[list.Fields[index].InternalName]; } set { this[list.Fields[index].InternalName] = value; } }
        public override object this[Guid fieldId] { get { return this[list.Fields[fieldId].InternalName]; } set { this[list.Fields[fieldId].InternalName] = value; } }

        public string GetFormattedValue(string fieldName)
        {
            SPField f = list.Fields.Find(fieldName);
            object v = this[fieldName];
            return f == null ? Convert.ToString(v) : f.GetFieldValueAsText(v);
        }

        internal SPItemEventDataCollection Snapshot()
        {
            SPItemEventDataCollection c = new SPItemEventDataCollection();
            foreach (KeyValuePair<string, object> p in Values) c[p.Key] = p.Value;
            return c;
        }

        /// <summary>Saves the item: the first Update adds it to the list; each Update keeps a version, fires the receivers and saves the farm.</summary>
        public override void Update() { Save(true, true); }
        public void SystemUpdate() { Save(false, false); }
        public void SystemUpdate(bool incrementListItemVersion) { Save(incrementListItemVersion, false); }

        internal void Save(bool newVersion, bool stamp)
        {
            bool adding = !stored;
            SPUser user = list.ParentWeb.CurrentUser;
            list.Fire(adding ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating, this, Snapshot());
            if (stamp || adding)
            {
                Values["Modified"] = DateTime.Now;
                Values["Editor"] = new SPFieldUserValue(list.ParentWeb, user.ID, user.Name).ToString();
            }
            if (adding)
            {
                id = list.NextItemId++;
                if (!Values.ContainsKey("Created")) Values["Created"] = DateTime.Now;
                if (!Values.ContainsKey("Author")) Values["Author"] = new SPFieldUserValue(list.ParentWeb, user.ID, user.Name).ToString();
                if (list.EnableModeration && !Values.ContainsKey("_ModerationStatus")) Values["_ModerationStatus"] = (int)SPModerationStatusType.Pending;
                list.AllItems.Add(this);
                stored = true;
            }
            if (newVersion || adding)
            {
                SPListItemVersion v = new SPListItemVersion(this, (VersionList.Count + 1) + ".0", DateTime.Now);
                foreach (KeyValuePair<string, object> p in Values) v.Values[p.Key] = p.Value;
                VersionList.Add(v);
            }
            FarmStore.Save();
            list.Fire(adding ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated, this, Snapshot());
        }

        public override void Delete()
        {
            list.Fire(SPEventReceiverType.ItemDeleting, this, Snapshot());
            list.AllItems.Remove(this);
            if (FileIfAny != null) FileIfAny.ParentFolder.Files.Items.Remove(FileIfAny);
            if (FolderIfAny != null && FolderIfAny.ParentFolder != null) FolderIfAny.ParentFolder.SubFolders.Items.Remove(FolderIfAny);
            FarmStore.Save();
            list.Fire(SPEventReceiverType.ItemDeleted, this, Snapshot());
        }
        /// <summary>
        /// This deletes the item outright and returns a new GUID that names nothing; SharePoint
        /// moves the item to the recycle bin and returns the ID of that entry.
        /// </summary>
        public Guid Recycle() { Delete(); return Guid.NewGuid(); }
        public SPListItem Copy() { return this; }
        public override string ToString() { return Name; }
    }

    public class SPListItemCollection : SPBaseCollection
    {
        readonly SPList list;
        readonly List<SPListItem> items;
        internal SPListItemCollection(SPList list, List<SPListItem> items) { this.list = list; this.items = items; }
        public override int Count { get { return items.Count; } }
        public SPList List { get { return list; } }
        /// <summary>The items as the rows of a rowset document.</summary>
        public string Xml { get { return "<xml xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\"><rs:data ItemCount=\"" + items.Count + "\">" + string.Concat(items.Select(i => i.Xml)) + "</rs:data></xml>"; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public SPListItem this[Guid uniqueId] { get { return items.First(i => i.UniqueId == uniqueId); } }
        public SPListItem GetItemById(int id) { SPListItem i = items.FirstOrDefault(x => x.ID == id); if (i == null) throw new ArgumentException("Item does not exist."); return i; }
        public SPFieldCollection Fields { get { return list.Fields; } }
        public System.Data.DataTable GetDataTable()
        {
            System.Data.DataTable t = new System.Data.DataTable();
            if (items.Count == 0) return null;
            foreach (SPField f in list.Fields) if (!t.Columns.Contains(f.InternalName)) t.Columns.Add(f.InternalName, typeof(object));
            foreach (SPListItem i in items)
            {
                System.Data.DataRow r = t.NewRow();
                foreach (SPField f in list.Fields) { object v = i[f.InternalName]; r[f.InternalName] = v ?? DBNull.Value; }
                t.Rows.Add(r);
            }
            return t;
        }
        /// <summary>A new item in the list's root folder; it joins the list at its first Update.</summary>
        public SPListItem Add() { return new SPListItem(list, 0, ""); }
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType) { return Add(folderUrl, underlyingObjectType, null); }
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            string folder = "";
            if (!string.IsNullOrEmpty(folderUrl))
            {
                string rel = list.ParentWeb.WebRelative(folderUrl);
                string root = list.RootFolder.Url;
                folder = rel.Equals(root, StringComparison.OrdinalIgnoreCase) ? "" : rel.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase) ? rel.Substring(root.Length + 1) : rel;
            }
            if (underlyingObjectType == SPFileSystemObjectType.Folder)
            {
                SPFolder f = list.EnsureFolder((folder.Length > 0 ? folder + "/" : "") + leafName);
                return f.EnsureItem();
            }
            return new SPListItem(list, 0, folder);
        }
        public void Delete(int index) { items[index].Delete(); }
        public void DeleteItemById(int id) { GetItemById(id).Delete(); }
        public override IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }

    public class SPListItemVersion
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly SPListItem item;
        internal SPListItemVersion(SPListItem item, string label, DateTime created) { this.item = item; VersionLabel = label; Created = created; }
        public string VersionLabel { get; private set; }
        public DateTime Created { get; private set; }
        public SPUser CreatedBy { get { return Values.TryGetValue("Editor", out object o) && o != null ? new SPFieldUserValue(item.ParentList.ParentWeb, o.ToString()).User : null; } }
        public SPListItem ListItem { get { return item; } }
        public SPFieldCollection Fields { get { return item.Fields; } }
        public object this[string fieldName] { get { SPField f = item.Fields.Find(fieldName); return Values.TryGetValue(f != null ? f.InternalName : fieldName, out object v) ? v : null; } }
        public SPModerationStatusType Level { get { return SPModerationStatusType.Approved; } }
    }

    /// <summary>An item's versions, newest first as SharePoint lists them.</summary>
    public class SPListItemVersionCollection : IEnumerable
    {
        readonly List<SPListItemVersion> versions;
        internal SPListItemVersionCollection(SPListItem item) { versions = item.VersionList.AsEnumerable().Reverse().ToList(); }
        public int Count { get { return versions.Count; } }
        public SPListItemVersion this[int index] { get { return versions[index]; } }
        public IEnumerator GetEnumerator() { return versions.GetEnumerator(); }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        readonly SPListItem item;
        internal SPAttachmentCollection(SPListItem item) { this.item = item; }
        public int Count { get { return item.AttachmentContents.Count; } }
        public string this[int index] { get { return item.AttachmentContents.Keys.ElementAt(index); } }
        public string UrlPrefix { get { return item.ParentList.ParentWeb.Url + "/" + item.ParentList.RootFolder.Url + "/Attachments/" + item.ID + "/"; } }
        public void Add(string leafName, byte[] data) { item.AttachmentContents[leafName] = data; }
        public void Delete(string leafName) { item.AttachmentContents.Remove(leafName); }
        public IEnumerator GetEnumerator() { return item.AttachmentContents.Keys.ToList().GetEnumerator(); }
    }

    /// <summary>An item's content type; only its name is kept.</summary>
    public class SPContentType
    {
        public string Name { get; set; }
    }
}
