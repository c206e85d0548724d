// Stand-in for SharePoint: files and folders, with content, check-out and versions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFileLevel : byte { Published = 1, Draft = 2, Checkout = 255 }
    public enum SPCheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }
    [Flags] public enum SPMoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 2, BypassApprovePermission = 4 }

    public class SPFile
    {
        public enum SPCheckOutType { Online = 0, Offline = 1, None = 2 }
        internal SPFolder folder;
        readonly SPWeb missingWeb;
        readonly string missingUrl;
        internal byte[] Content;
        internal int CheckedOutById;
        internal SPListItem ItemRef;

        internal SPFile(SPFolder folder, string name, byte[] content) { this.folder = folder; Name = name; Content = content ?? new byte[0]; Level = SPFileLevel.Published; TimeCreated = DateTime.Now; TimeLastModified = TimeCreated; Versions = new SPFileVersionCollection(this); }
        /// <summary>A file that does not exist (GetFile of an unknown URL): Exists is false, the rest throws.</summary>
        internal SPFile(SPWeb web, string webRelativeUrl) { missingWeb = web; missingUrl = webRelativeUrl; Name = webRelativeUrl.Substring(webRelativeUrl.LastIndexOf('/') + 1); Versions = new SPFileVersionCollection(this); }

        SPFolder Folder { get { if (folder == null) throw new FileNotFoundException("The file " + missingUrl + " does not exist."); return folder; } }
        SPList List { get { return Folder.list; } }

        public bool Exists { get { return folder != null && folder.Files.Items.Contains(this); } }
        public string Name { get; internal set; }
        public string Title { get { return ItemRef == null ? Path.GetFileNameWithoutExtension(Name) : Convert.ToString(ItemRef["Title"]); } }
        public string Url { get { return folder == null ? missingUrl : (folder.Url.Length == 0 ? Name : folder.Url + "/" + Name); } }
        public string ServerRelativeUrl { get { SPWeb w = folder == null ? missingWeb : folder.web; return w.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public Guid UniqueId { get { return ItemRef == null ? Guid.Empty : ItemRef.UniqueId; } }
        public SPListItem Item { get { if (ItemRef == null) throw new SPException("The file is not in a list."); return ItemRef; } }
        public SPFolder ParentFolder { get { return Folder; } }
        public SPWeb Web { get { return folder == null ? missingWeb : folder.web; } }
        public bool InDocumentLibrary { get { return folder != null && folder.list is SPDocumentLibrary; } }
        public SPDocumentLibrary DocumentLibrary { get { return folder == null ? null : folder.list as SPDocumentLibrary; } }
        public long Length { get { return Folder.Files.Items.Contains(this) ? Content.LongLength : 0; } }
        public DateTime TimeCreated { get; internal set; }
        public DateTime TimeLastModified { get; internal set; }
        SPFileLevel level;
        internal SPFileLevel StoredLevel { get { return level; } }
        /// <summary>Checkout while the file is checked out, else the level it was published or saved at.</summary>
        public SPFileLevel Level { get { return CheckedOutById != 0 ? SPFileLevel.Checkout : level; } internal set { level = value; } }
        public SPFileVersionCollection Versions { get; private set; }
        public int MajorVersion { get { return Versions.Count + 1; } }
        public int UIVersion { get { return MajorVersion * 512; } }
        /// <summary>
        /// Always a major label ending in ".0" in this stub. SharePoint also gives minor labels
        /// such as 1.1 when minor versions are on.
        /// </summary>
        public string UIVersionLabel { get { return MajorVersion + ".0"; } }
        public string CheckInComment { get; internal set; }
        /// <summary>
        /// Gives a new empty Hashtable on every read in this stub, so values put into it are lost.
        /// SharePoint returns the file's stored property bag.
        /// </summary>
        public Hashtable Properties { get { return new Hashtable(); } }
        public SPUser Author { get { return UserOf("Author"); } }
        public SPUser ModifiedBy { get { return UserOf("Editor"); } }
        public SPUser CheckedOutBy { get { return CheckedOutByUser; } }
        public SPUser CheckedOutByUser { get { return CheckedOutById == 0 ? null : Folder.web.SiteUsers.FindById(CheckedOutById); } }
        public SPCheckOutType CheckOutType { get { return CheckedOutById == 0 ? SPCheckOutType.None : SPCheckOutType.Online; } }
        public DateTime CheckedOutDate { get; internal set; }
        public string IconUrl { get { return "/_layouts/images/ic" + Path.GetExtension(Name).TrimStart('.') + ".gif"; } }
        public string ProgID { get { return ""; } }
        public bool RequiresCheckout { get { return List != null && List.ForceCheckout; } }

        SPUser UserOf(string field)
        {
            if (ItemRef != null && ItemRef.Values.TryGetValue(field, out object v) && v != null) return new SPFieldUserValue(ItemRef.ParentList.ParentWeb, v.ToString()).User;
            return null;
        }

        public byte[] OpenBinary() { return (byte[])Folder.Files.Items.First(f => f == this).Content.Clone(); }
        /// <summary>
        /// The options are ignored in this stub, unlike SharePoint, which applies them when
        /// reading.
        /// </summary>
        public byte[] OpenBinary(SPOpenBinaryOptions options) { return OpenBinary(); }

        /// <summary>Replaces the content; in a library with versioning the old content becomes a version.</summary>
        public void SaveBinary(byte[] file) { SaveBinary(file, true); }
        public void SaveBinary(byte[] file, bool checkRequiredFields)
        {
            if (List != null && List.EnableVersioning) Versions.AddLoaded(new SPFileVersion(this, UIVersionLabel, Content, CheckInComment, TimeLastModified));
            Content = file ?? new byte[0];
            TimeLastModified = DateTime.Now;
            if (ItemRef != null) ItemRef.Save(false, true); else FarmStore.Save();
        }
        public void SaveBinary(Stream file) { using (MemoryStream m = new MemoryStream()) { file.CopyTo(m); SaveBinary(m.ToArray()); } }

        public void CheckOut()
        {
            SPUser u = Folder.web.CurrentUser;
            if (CheckedOutById != 0 && CheckedOutById != u.ID) throw new SPFileCheckOutException("The file \"" + Url + "\" is checked out for editing by " + CheckedOutByUser.LoginName + ".");
            if (List != null) List.Fire(SPEventReceiverType.ItemCheckingOut, ItemRef, ItemRef == null ? null : ItemRef.Snapshot());
            CheckedOutById = u.ID; CheckedOutDate = DateTime.Now;
            FarmStore.Save();
            if (List != null) List.Fire(SPEventReceiverType.ItemCheckedOut, ItemRef, ItemRef == null ? null : ItemRef.Snapshot());
        }
        public void CheckOut(bool isOffline, string lastModified) { CheckOut(); }
        public void CheckIn(string checkinComment) { CheckIn(checkinComment, SPCheckinType.MajorCheckIn); }
        /// <summary>
        /// A minor check-in is handled like a major one here. SharePoint records a minor version
        /// for it.
        /// </summary>
        public void CheckIn(string checkinComment, SPCheckinType checkinType)
        {
            if (CheckedOutById == 0) throw new SPException("The file \"" + Url + "\" is not checked out.");
            if (List != null) List.Fire(SPEventReceiverType.ItemCheckingIn, ItemRef, ItemRef == null ? null : ItemRef.Snapshot());
            CheckedOutById = 0; CheckInComment = checkinComment;
            if (ItemRef != null) ItemRef.Save(checkinType != SPCheckinType.OverwriteCheckIn, true); else FarmStore.Save();
            if (List != null) List.Fire(SPEventReceiverType.ItemCheckedIn, ItemRef, ItemRef == null ? null : ItemRef.Snapshot());
        }
        public void UndoCheckOut()
        {
            CheckedOutById = 0; FarmStore.Save();
            if (List != null) List.Fire(SPEventReceiverType.ItemUncheckedOut, ItemRef, ItemRef == null ? null : ItemRef.Snapshot());
        }
        public void Approve(string comment) { SetModeration(SPModerationStatusType.Approved, comment); }
        public void Deny(string comment) { SetModeration(SPModerationStatusType.Denied, comment); }
        void SetModeration(SPModerationStatusType s, string comment)
        {
            if (ItemRef != null) { ItemRef.Values["_ModerationStatus"] = (int)s; ItemRef.Values["_ModerationComments"] = comment; }
            FarmStore.Save();
        }
        public void Update() { if (ItemRef != null) ItemRef.Save(false, true); else FarmStore.Save(); }
        public void Delete() { if (ItemRef != null) ItemRef.Delete(); else { Folder.Files.Items.Remove(this); FarmStore.Save(); } }
        /// <summary>
        /// Deletes outright and returns a new GUID in this stub. SharePoint moves the file to the
        /// recycle bin and returns the ID of that entry.
        /// </summary>
        public Guid Recycle() { Delete(); return Guid.NewGuid(); }

        public void MoveTo(string newUrl) { MoveTo(newUrl, false); }
        public void MoveTo(string newUrl, bool bOverWrite)
        {
            SPFile copy = CopyInto(newUrl, bOverWrite);
            if (copy.ItemRef != null && ItemRef != null && copy.ItemRef.ParentList == ItemRef.ParentList)
                foreach (KeyValuePair<string, object> v in ItemRef.Values) if (!copy.ItemRef.Values.ContainsKey(v.Key)) copy.ItemRef.Values[v.Key] = v.Value;
            Delete();
        }
        public void MoveTo(string newUrl, SPMoveOperations flags) { MoveTo(newUrl, (flags & SPMoveOperations.Overwrite) != 0); }
        public void CopyTo(string strNewUrl) { CopyInto(strNewUrl, false); }
        public void CopyTo(string strNewUrl, bool bOverWrite) { CopyInto(strNewUrl, bOverWrite); }
        SPFile CopyInto(string newUrl, bool overwrite)
        {
            SPWeb web = Folder.web;
            string rel = web.WebRelative(newUrl);
            int slash = rel.LastIndexOf('/');
            SPFolder target = slash < 0 ? web.RootFolder : web.GetFolder(rel.Substring(0, slash));
            if (!target.Exists) throw new FileNotFoundException("The folder of " + newUrl + " does not exist.");
            return target.Files.Add(rel.Substring(slash + 1), OpenBinary(), overwrite);
        }
        public override string ToString() { return Url; }
    }


    public enum SPOpenBinaryOptions { None = 0, SkipVirusScan = 1 }

    public class SPFileCheckOutException : SPException
    {
        public SPFileCheckOutException(string message) : base(message) { }
    }

    public class SPFileVersion
    {
        readonly SPFile file;
        internal byte[] Content;
        internal SPFileVersion(SPFile file, string label, byte[] content, string comment, DateTime created) { this.file = file; VersionLabel = label; Content = content; CheckInComment = comment; Created = created; }
        public string VersionLabel { get; private set; }
        public int ID { get { return (int)(double.Parse(VersionLabel, System.Globalization.CultureInfo.InvariantCulture) * 512); } }
        public string CheckInComment { get; private set; }
        public DateTime Created { get; private set; }
        public SPUser CreatedBy { get { return file.Author; } }
        public SPFile File { get { return file; } }
        public string Url { get { return "_vti_history/" + ID + "/" + file.Url; } }
        public long Size { get { return Content == null ? 0 : Content.LongLength; } }
        /// <summary>
        /// Always Published in this stub. SharePoint versions can also be drafts.
        /// </summary>
        public SPFileLevel Level { get { return SPFileLevel.Published; } }
        public Hashtable Properties { get { return new Hashtable(); } }
        public byte[] OpenBinary() { return (byte[])Content.Clone(); }
        public void Delete() { file.Versions.Remove(this); FarmStore.Save(); }
    }

    public class SPFileVersionCollection : IEnumerable
    {
        readonly List<SPFileVersion> versions = new List<SPFileVersion>();
        readonly SPFile file;
        internal SPFileVersionCollection(SPFile file) { this.file = file; }
        internal void AddLoaded(SPFileVersion v) { versions.Add(v); }
        internal void Remove(SPFileVersion v) { versions.Remove(v); }
        public int Count { get { return versions.Count; } }
        public SPFileVersion this[int index] { get { return versions[index]; } }
        public SPFileVersion GetVersionFromID(int id) { return versions.FirstOrDefault(v => v.ID == id); }
        public void Delete(int index) { versions.RemoveAt(index); FarmStore.Save(); }
        public void DeleteByID(int vid) { versions.RemoveAll(v => v.ID == vid); FarmStore.Save(); }
        public void RestoreByID(int vid) { file.SaveBinary(GetVersionFromID(vid).Content); }
        public IEnumerator GetEnumerator() { return versions.ToList().GetEnumerator(); }
    }

    public class SPFileCollection : IEnumerable
    {
        internal List<SPFile> Items = new List<SPFile>();
        readonly SPFolder folder;
        internal SPFileCollection(SPFolder folder) { this.folder = folder; }
        internal void AddLoaded(SPFile f) { Items.Add(f); }
        public int Count { get { return Items.Count; } }
        public SPFolder Folder { get { return folder; } }
        public SPFile this[int index] { get { return Items[index]; } }
        public SPFile this[string urlOfFile]
        {
            get
            {
                string n = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
                SPFile f = Items.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new ArgumentException("The file " + urlOfFile + " does not exist.");
                return f;
            }
        }
        public SPFile Add(string urlOfFile, byte[] file) { return Add(urlOfFile, file, false); }
        public SPFile Add(string urlOfFile, Stream file) { return Add(urlOfFile, ReadAll(file), false); }
        public SPFile Add(string urlOfFile, Stream file, bool overwrite) { return Add(urlOfFile, ReadAll(file), overwrite); }
        /// <summary>
        /// The properties are ignored here, unlike SharePoint, which sets them on the new file.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite) { return Add(urlOfFile, file, overwrite); }
        public SPFile Add(string urlOfFile, Stream file, Hashtable properties, bool overwrite) { return Add(urlOfFile, ReadAll(file), overwrite); }
        /// <summary>
        /// The users and times are ignored here, unlike SharePoint, which stores them on the new
        /// file.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, SPUser createdBy, SPUser modifiedBy, DateTime timeCreated, DateTime timeLastModified) { return Add(urlOfFile, file, true); }
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite, string checkInComment, bool checkRequiredFields) { return Add(urlOfFile, file, overwrite); }
        static byte[] ReadAll(Stream s) { using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

        /// <summary>Adds a file to the folder (a URL with folders adds into the folder it names). In a list, the file gets its item.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            SPFolder target = folder;
            string name = urlOfFile;
            if (urlOfFile.Contains("/"))
            {
                string rel = folder.web.WebRelative(urlOfFile);
                int slash = rel.LastIndexOf('/');
                if (slash >= 0)
                {
                    SPFolder f = folder.web.GetFolder(rel.Substring(0, slash));
                    if (!f.Exists) throw new SPException("The folder of " + urlOfFile + " does not exist.");
                    target = f;
                }
                name = rel.Substring(slash + 1);
            }
            if (target != folder) return target.Files.Add(name, file, overwrite);
            if (folder.missing)
            {
                // A folder looked up before it was made: the file goes to the folder its URL names now.
                SPFolder now = folder.web.GetFolder(folder.Url);
                if (!now.Exists) throw new SPException("The folder " + folder.Url + " does not exist.");
                return now.Files.Add(name, file, overwrite);
            }
            SPFile old = Items.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (old != null)
            {
                if (!overwrite) throw new SPException("A file with the name " + old.Url + " already exists.");
                old.SaveBinary(file);
                return old;
            }
            SPFile nf = new SPFile(folder, name, file);
            Items.Add(nf);
            if (folder.list != null)
            {
                SPListItem item = new SPListItem(folder.list, 0, folder.ListRelativeUrl);
                item.FileIfAny = nf; nf.ItemRef = item;
                item.Values["FileLeafRef"] = name;
                item.Save(true, true);
            }
            else FarmStore.Save();
            return nf;
        }
        public void Delete(string urlOfFile) { this[urlOfFile].Delete(); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPFolder
    {
        internal SPWeb web;
        internal SPList list;
        readonly SPFolder parent;
        internal bool missing;
        SPListItem item;

        internal SPFolder(SPWeb web, SPList list, SPFolder parent, string name)
        {
            this.web = web; this.list = list; this.parent = parent; Name = name;
            Files = new SPFileCollection(this); SubFolders = new SPFolderCollection(this);
            Properties = new Hashtable();
            UniqueId = Guid.NewGuid();
        }
        internal IEnumerable<SPFolder> SelfAndDescendants() { yield return this; foreach (SPFolder f in SubFolders.Items) foreach (SPFolder d in f.SelfAndDescendants()) yield return d; }
        /// <summary>Path below the list's root folder ("" for the root folder itself).</summary>
        internal string ListRelativeUrl { get { return parent == null || parent.parent == null ? (parent == null ? "" : Name) : parent.ListRelativeUrl + "/" + Name; } }

        /// <summary>The list item standing for this folder, made on first use.</summary>
        internal SPListItem EnsureItem()
        {
            if (item != null || list == null || parent == null) return item;
            item = list.AllItems.FirstOrDefault(i => i.FileSystemObjectType == SPFileSystemObjectType.Folder && i.Values.TryGetValue("FileLeafRef", out object n) && (string)n == Name
                && string.Equals(i.FolderUrl, parent.ListRelativeUrl, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new SPListItem(list, 0, parent.ListRelativeUrl) { FileSystemObjectType = SPFileSystemObjectType.Folder };
                item.FolderIfAny = this;
                item.Values["FileLeafRef"] = Name;
                item.Values["Title"] = Name;
                item.Save(true, true);
            }
            item.FolderIfAny = this;
            return item;
        }

        public string Name { get; internal set; }
        public Guid UniqueId { get; internal set; }
        public bool Exists { get { return !missing; } }
        public string Url { get { return parent == null ? Name : (parent.Url.Length == 0 ? Name : parent.Url + "/" + Name); } }
        public string ServerRelativeUrl { get { return (web.ServerRelativeUrl.TrimEnd('/') + "/" + Url).TrimEnd('/'); } }
        public SPFolder ParentFolder { get { return parent; } }
        public SPWeb ParentWeb { get { return web; } }
        public Guid ParentListId { get { return list == null ? Guid.Empty : list.ID; } }
        public Guid ContainingDocumentLibrary { get { return list is SPDocumentLibrary ? list.ID : Guid.Empty; } }
        public SPFileCollection Files { get; private set; }
        public SPFolderCollection SubFolders { get; private set; }
        public SPListItem Item { get { return EnsureItem(); } }
        public Hashtable Properties { get; private set; }
        public void Update() { FarmStore.Save(); }
        public void Delete()
        {
            if (parent == null) throw new SPException("The root folder cannot be deleted.");
            if (list != null) foreach (SPListItem i in list.AllItems.Where(i => i.FolderUrl.Equals(ListRelativeUrl, StringComparison.OrdinalIgnoreCase) || i.FolderUrl.StartsWith(ListRelativeUrl + "/", StringComparison.OrdinalIgnoreCase) || i.FolderIfAny == this).ToList()) list.AllItems.Remove(i);
            parent.SubFolders.Items.Remove(this);
            FarmStore.Save();
        }
        public Guid Recycle() { Delete(); return Guid.NewGuid(); }
        /// <summary>
        /// Always throws in this stub, unlike SharePoint, which moves the folder.
        /// </summary>
        public void MoveTo(string newUrl) { throw new NotSupportedException("Moving folders is not supported by the SharePoint stand-in."); }
        public override string ToString() { return Url; }
    }

    public class SPFolderCollection : IEnumerable
    {
        internal List<SPFolder> Items = new List<SPFolder>();
        readonly SPFolder folder;
        internal SPFolderCollection(SPFolder folder) { this.folder = folder; }
        public int Count { get { return Items.Count; } }
        public SPFolder Folder { get { return folder; } }
        public SPFolder this[int index] { get { return Items[index]; } }
        public SPFolder this[string url]
        {
            get
            {
                SPFolder f = Items.FirstOrDefault(x => x.Name.Equals(url.Trim('/'), StringComparison.OrdinalIgnoreCase));
                if (f == null) { f = folder.web.GetFolder(url); if (!f.Exists) throw new ArgumentException("The folder " + url + " does not exist."); }
                return f;
            }
        }
        public SPFolder Add(string strUrl)
        {
            string rel = folder.web.WebRelative(strUrl.Contains("/") ? strUrl : (folder.Url.Length == 0 ? strUrl : folder.Url + "/" + strUrl));
            SPList l = folder.web.ListOfUrl(rel);
            if (l == null)
            {
                SPFolder f = Items.FirstOrDefault(x => x.Name.Equals(strUrl.Trim('/'), StringComparison.OrdinalIgnoreCase));
                if (f == null) { f = new SPFolder(folder.web, null, folder, strUrl.Trim('/')); Items.Add(f); FarmStore.Save(); }
                return f;
            }
            string inList = rel.Length > l.RootFolder.Url.Length ? rel.Substring(l.RootFolder.Url.Length + 1) : "";
            SPFolder nf = l.EnsureFolder(inList);
            nf.EnsureItem();
            FarmStore.Save();
            return nf;
        }
        public void Delete(string strUrl) { this[strUrl].Delete(); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }
}
