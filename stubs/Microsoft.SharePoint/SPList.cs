// Stand-in for SharePoint: lists and document libraries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum SPListTemplateType
    {
        InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104,
        Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109, DataSources = 110, WebTemplateCatalog = 111,
        UserInformation = 112, WebPartCatalog = 113, ListTemplateCatalog = 114, XMLForm = 115, MasterPageCatalog = 116, WebPageLibrary = 119,
        CustomGrid = 120, WorkflowHistory = 140, GanttTasks = 150, ExternalList = 600, IssueTracking = 1100
    }

    public class SPList : SPSecurableObject
    {
        internal SPWeb web;
        SPFolder rootFolder;
        internal List<SPListItem> AllItems = new List<SPListItem>();
        internal int NextItemId = 1;

        internal static SPList Create(SPWeb web, string title, string url, SPListTemplateType template, Guid id)
        {
            bool lib = template == SPListTemplateType.DocumentLibrary || template == SPListTemplateType.XMLForm || template == SPListTemplateType.PictureLibrary
                || template == SPListTemplateType.WebPageLibrary || template == SPListTemplateType.MasterPageCatalog || template == SPListTemplateType.WebPartCatalog;
            SPList l = lib ? new SPDocumentLibrary() : new SPList();
            l.web = web; l.ID = id; l.Title = title; l.BaseTemplate = template;
            l.BaseType = lib ? SPBaseType.DocumentLibrary : template == SPListTemplateType.Survey ? SPBaseType.Survey : template == SPListTemplateType.DiscussionBoard ? SPBaseType.DiscussionBoard : SPBaseType.GenericList;
            l.Fields = new SPFieldCollection(l);
            l.Fields.AddBuiltIns();
            l.rootFolder = new SPFolder(web, l, null, url);
            l.Views = new SPViewCollection(l);
            // A new list comes with its default view, as SharePoint's list templates make it.
            l.Views.Add(lib ? "All Documents" : "All Items", null, null, 100, true, true);
            l.EventReceivers = new SPEventReceiverDefinitionCollection();
            l.Created = DateTime.Now;
            return l;
        }

        internal override SPSecurableObject SecurityParent { get { return web; } }
        internal override SPWeb SecurityWeb { get { return web; } }

        public Guid ID { get; internal set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPBaseType BaseType { get; internal set; }
        public SPListTemplateType BaseTemplate { get; internal set; }
        public bool EnableVersioning { get; set; }
        public bool EnableModeration { get; set; }
        public bool ForceCheckout { get; set; }
        public bool Hidden { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool EnableAttachments { get; set; } = true;
        public DateTime Created { get; internal set; }
        public DateTime LastItemModifiedDate { get { return AllItems.Count == 0 ? Created : AllItems.Max(i => i.Modified); } }
        public SPUser Author { get { return web.Author; } }
        public SPWeb ParentWeb { get { return web; } }
        public SPWeb Lists { get { return web; } }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPView DefaultView { get { return Views.Count > 0 ? Views[0] : Views.Add("All Items", null, null, 100, true, true); } }
        public string DefaultViewUrl { get { return RootFolder.ServerRelativeUrl + (this is SPDocumentLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx"); } }
        public SPFolder RootFolder { get { return rootFolder; } }
        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, AllItems.Where(i => i.FileSystemObjectType != SPFileSystemObjectType.Folder).ToList()); } }
        public SPListItemCollection Folders { get { return new SPListItemCollection(this, AllItems.Where(i => i.FileSystemObjectType == SPFileSystemObjectType.Folder).ToList()); } }
        /// <summary>
        /// Only the list's ID and title are written here; SharePoint's list schema also carries its
        /// fields, views and other settings.
        /// </summary>
        public string SchemaXml { get { return "<List ID=\"{" + ID + "}\" Title=\"" + System.Security.SecurityElement.Escape(Title) + "\" />"; } }
        public string ImageUrl { get { return "/_layouts/images/itgen.gif"; } }
        public SPFormCollection Forms { get { return new SPFormCollection(this); } }
        public SPView GetView(Guid viewGuid) { return Views[viewGuid]; }
        // WSS2 event sink of the list: called with an SPListEvent after items change.
        public string EventSinkAssembly { get; set; }
        public string EventSinkClass { get; set; }
        public string EventSinkData { get; set; }

        internal IEnumerable<SPFolder> AllFolders { get { return rootFolder.SelfAndDescendants(); } }

        internal object ParseValue(string name, string text)
        {
            SPField f = Fields.Find(name);
            return f == null ? text : f.Parse(text);
        }

        internal SPFolder EnsureFolder(string listRelative)
        {
            SPFolder f = rootFolder;
            if (string.IsNullOrEmpty(listRelative)) return f;
            foreach (string part in listRelative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SPFolder c = f.SubFolders.Items.FirstOrDefault(x => x.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (c == null) { c = new SPFolder(web, this, f, part); f.SubFolders.Items.Add(c); }
                f = c;
            }
            return f;
        }

        /// <summary>The folder at a web-relative URL, or null.</summary>
        internal SPFolder FindFolder(string webRelative)
        {
            return AllFolders.FirstOrDefault(f => f.Url.Equals(webRelative.Trim('/'), StringComparison.OrdinalIgnoreCase));
        }

        internal SPFile FindFile(string webRelative)
        {
            string rel = webRelative.Trim('/');
            int slash = rel.LastIndexOf('/');
            if (slash < 0) return null;
            SPFolder f = FindFolder(rel.Substring(0, slash));
            return f == null ? null : f.Files.Items.FirstOrDefault(x => x.Name.Equals(rel.Substring(slash + 1), StringComparison.OrdinalIgnoreCase));
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem i = AllItems.FirstOrDefault(x => x.ID == id);
            if (i == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return i;
        }
        public SPListItem GetItemByUniqueId(Guid id)
        {
            SPListItem i = AllItems.FirstOrDefault(x => x.UniqueId == id);
            if (i == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return i;
        }
        public SPListItemCollection GetItems(SPQuery query) { return new SPListItemCollection(this, query.Run(this)); }
        /// <summary>
        /// Every item is returned whatever the view's query, fields and row limit; SharePoint
        /// applies the view.
        /// </summary>
        public SPListItemCollection GetItems(SPView view) { return Items; }
        public SPListItemCollection GetItems(params string[] fields) { return Items; }

        public void Update() { Update(false); }
        public void Update(bool bFromMigration) { FarmStore.Save(); }
        public void Delete() { web.Lists.Items.Remove(this); FarmStore.Save(); }
        /// <summary>
        /// This deletes the list outright; SharePoint moves it to the recycle bin instead.
        /// </summary>
        public void Recycle() { Delete(); }

        /// <summary>Calls the receivers of one event type registered on this list; a Cancel in a before-event throws as SharePoint does.</summary>
        internal void Fire(SPEventReceiverType type, SPListItem item, SPItemEventDataCollection after)
        {
            if (!SPEventReceiverBase.FiringEnabled) return;
            FireSink(type, item);
            foreach (SPEventReceiverDefinition d in EventReceivers.Cast<SPEventReceiverDefinition>().Where(x => x.Type == type).ToList())
            {
                Type t = d.ResolveType();
                if (t == null || !(Activator.CreateInstance(t) is SPItemEventReceiver r)) continue;
                SPItemEventProperties p = new SPItemEventProperties(type, this, item, after, d.Data);
                try
                {
                    switch (type)
                    {
                        case SPEventReceiverType.ItemAdding: r.ItemAdding(p); break;
                        case SPEventReceiverType.ItemAdded: r.ItemAdded(p); break;
                        case SPEventReceiverType.ItemUpdating: r.ItemUpdating(p); break;
                        case SPEventReceiverType.ItemUpdated: r.ItemUpdated(p); break;
                        case SPEventReceiverType.ItemDeleting: r.ItemDeleting(p); break;
                        case SPEventReceiverType.ItemDeleted: r.ItemDeleted(p); break;
                        case SPEventReceiverType.ItemCheckingIn: r.ItemCheckingIn(p); break;
                        case SPEventReceiverType.ItemCheckedIn: r.ItemCheckedIn(p); break;
                        case SPEventReceiverType.ItemCheckingOut: r.ItemCheckingOut(p); break;
                        case SPEventReceiverType.ItemCheckedOut: r.ItemCheckedOut(p); break;
                        case SPEventReceiverType.ItemUncheckedOut: r.ItemUncheckedOut(p); break;
                        case SPEventReceiverType.ItemFileMoved: r.ItemFileMoved(p); break;
                        case SPEventReceiverType.ItemAttachmentAdded: r.ItemAttachmentAdded(p); break;
                    }
                }
                catch (Exception e) when ((int)type >= 10000)
                {
                    // After-events run apart from the change, as SharePoint runs them: a failing receiver is logged, the change stands.
                    System.Diagnostics.Trace.TraceError("Event receiver " + d.Class + " failed on " + type + ": " + e);
                }
                finally
                {
                    // ... and on a thread of their own: firing that the receiver turned off is not left off for the caller.
                    if ((int)type >= 10000) SPEventReceiverBase.FiringEnabled = true;
                }
                if (p.Cancel) throw new SPException(string.IsNullOrEmpty(p.ErrorMessage) ? "The operation was cancelled by an event receiver." : p.ErrorMessage);
            }
        }
        /// <summary>Calls the list's WSS2 event sink (EventSinkAssembly/EventSinkClass) after an item changed.</summary>
        void FireSink(SPEventReceiverType type, SPListItem item)
        {
            if (string.IsNullOrEmpty(EventSinkClass) || item == null) return;
            SPListEventType t;
            switch (type)
            {
                case SPEventReceiverType.ItemAdded: t = SPListEventType.Insert; break;
                case SPEventReceiverType.ItemUpdated: t = SPListEventType.Update; break;
                case SPEventReceiverType.ItemDeleted: t = SPListEventType.Delete; break;
                case SPEventReceiverType.ItemCheckedIn: t = SPListEventType.CheckIn; break;
                case SPEventReceiverType.ItemCheckedOut: t = SPListEventType.CheckOut; break;
                case SPEventReceiverType.ItemUncheckedOut: t = SPListEventType.UnCheckOut; break;
                default: return;
            }
            Type sinkType = new SPEventReceiverDefinition { Assembly = EventSinkAssembly, Class = EventSinkClass }.ResolveType();
            if (sinkType == null || !(Activator.CreateInstance(sinkType) is IListEventSink sink)) return;
            SPUser u = web.CurrentUser;
            SPListEvent e = new SPListEvent
            {
                Type = t, Site = web.Site, WebUrl = web.Url, ListID = ID, ID = item.ID, UrlAfter = item.Url, UrlBefore = item.Url,
                UserLoginName = u.LoginName, UserDisplayName = u.Name, UserID = u.ID, SinkData = EventSinkData
            };
            foreach (KeyValuePair<string, object> v in item.Values) e.PropertiesAfter[v.Key] = v.Value;
            try { sink.OnEvent(e); }
            catch (Exception x) { System.Diagnostics.Trace.TraceError("List event sink " + EventSinkClass + " failed on " + t + ": " + x); }
        }

        public override string ToString() { return Title; }
    }

    public class SPDocumentLibrary : SPList
    {
        public string DocumentTemplateUrl { get; set; }
        public SPListItemCollection GetItemsInFolder(SPView view, SPFolder folder)
        {
            return new SPListItemCollection(this, AllItems.Where(i => string.Equals(i.FolderUrl, folder.ListRelativeUrl, StringComparison.OrdinalIgnoreCase)).ToList());
        }
        /// <summary>
        /// Always false in this stub; SharePoint answers true for its catalog libraries, such as
        /// the master page and web part galleries.
        /// </summary>
        public bool IsCatalog { get { return false; } }
    }

    public class SPListCollection : IEnumerable
    {
        internal List<SPList> Items = new List<SPList>();
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }
        public bool IncludeRootFolder { get; set; }
        internal void AddLoaded(SPList l) { Items.Add(l); }
        internal SPList Find(string title) { return Items.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)); }
        public int Count { get { return Items.Count; } }
        public SPWeb Web { get { return web; } }
        public SPList this[int index] { get { return Items[index]; } }
        public SPList this[string title] { get { SPList l = Find(title); if (l == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'."); return l; } }
        public SPList this[Guid id] { get { SPList l = Items.FirstOrDefault(x => x.ID == id); if (l == null) throw new SPException("List does not exist."); return l; } }
        public SPList TryGetList(string title) { return Find(title); }
        public SPList GetList(Guid id, bool fetchMetadata) { return this[id]; }
        public Guid Add(string title, string description, SPListTemplateType templateType) { return Add(title, description, null, templateType); }
        public Guid Add(string title, string description, string url, SPListTemplateType templateType)
        {
            if (Find(title) != null) throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            string u = string.IsNullOrEmpty(url) ? ((templateType == SPListTemplateType.DocumentLibrary || templateType == SPListTemplateType.XMLForm) ? title : "Lists/" + title) : url;
            SPList l = SPList.Create(web, title, u, templateType, Guid.NewGuid());
            l.Description = description;
            Items.Add(l);
            FarmStore.Save();
            return l.ID;
        }
        public Guid Add(string title, string description, SPListTemplate template) { return Add(title, description, template.Type); }
        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
        {
            // The feature ID and document template type are ignored here; SharePoint uses the
            // feature ID to find the template.
            return Add(title, description, url, (SPListTemplateType)templateType);
        }
        public void Delete(Guid id) { Items.RemoveAll(l => l.ID == id); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public enum PAGETYPE { PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPForm
    {
        internal SPForm(SPList list, PAGETYPE type, string leaf) { Type = type; Url = list.RootFolder.Url + (list is SPDocumentLibrary ? "/Forms/" : "/") + leaf; ServerRelativeUrl = list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        public PAGETYPE Type { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
    }

    public class SPFormCollection : IEnumerable
    {
        readonly SPList list;
        internal SPFormCollection(SPList list) { this.list = list; }
        public SPForm this[PAGETYPE type]
        {
            get
            {
                switch (type)
                {
                    case PAGETYPE.PAGE_DISPLAYFORM: return new SPForm(list, type, "DispForm.aspx");
                    case PAGETYPE.PAGE_EDITFORM: return new SPForm(list, type, "EditForm.aspx");
                    case PAGETYPE.PAGE_NEWFORM: return new SPForm(list, type, list is SPDocumentLibrary ? "Upload.aspx" : "NewForm.aspx");
                }
                return new SPForm(list, type, "AllItems.aspx");
            }
        }
        public IEnumerator GetEnumerator() { return new[] { this[PAGETYPE.PAGE_DISPLAYFORM], this[PAGETYPE.PAGE_EDITFORM], this[PAGETYPE.PAGE_NEWFORM] }.GetEnumerator(); }
    }

    public class SPListTemplate
    {
        public string Name { get; set; }
        public SPListTemplateType Type { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public bool Hidden { get; set; }
        public bool Unique { get; set; }
        public bool OnQuickLaunch { get; set; }
        public SPBaseType BaseType { get; set; }
        public string InternalName { get { return Name; } }
    }

    public class SPListTemplateCollection : IEnumerable
    {
        readonly List<SPListTemplate> items;
        /// <summary>SharePoint's own templates and those that the farm declares (installed by solutions).</summary>
        internal SPListTemplateCollection(IEnumerable<SPListTemplate> declared = null)
        {
            items = new List<SPListTemplate>
            {
                new SPListTemplate { Name = "Custom List", Type = SPListTemplateType.GenericList, BaseType = SPBaseType.GenericList },
                new SPListTemplate { Name = "Document Library", Type = SPListTemplateType.DocumentLibrary, BaseType = SPBaseType.DocumentLibrary },
                new SPListTemplate { Name = "Form Library", Type = SPListTemplateType.XMLForm, BaseType = SPBaseType.DocumentLibrary },
                new SPListTemplate { Name = "Tasks", Type = SPListTemplateType.Tasks, BaseType = SPBaseType.GenericList },
            };
            if (declared != null) items.AddRange(declared);
        }
        public int Count { get { return items.Count; } }
        public SPListTemplate this[int index] { get { return items[index]; } }
        public SPListTemplate this[string name] { get { return items.First(t => t.Name == name); } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPView
    {
        internal SPList list;
        public SPView() { ViewFields = new SPViewFieldCollection(); }
        public Guid ID { get; internal set; } = Guid.NewGuid();
        public string Title { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public bool Paged { get; set; }
        public bool DefaultView { get; set; }
        public bool Hidden { get; set; }
        public SPViewFieldCollection ViewFields { get; private set; }
        public SPList ParentList { get { return list; } }
        public string Url { get { return list.RootFolder.Url + "/" + (Title ?? "View").Replace(" ", "") + ".aspx"; } }
        public string ServerRelativeUrl { get { return list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        /// <summary>
        /// A fixed empty element in this stub; SharePoint gives the view's full schema, with its
        /// query and fields.
        /// </summary>
        public string SchemaXml { get { return "<View />"; } }
        public void Update() { FarmStore.Save(); }
    }

    public class SPViewFieldCollection : IEnumerable
    {
        readonly List<string> names = new List<string>();
        public int Count { get { return names.Count; } }
        public string this[int index] { get { return names[index]; } }
        public void Add(string name) { names.Add(name); }
        public void Add(SPField field) { names.Add(field.InternalName); }
        public void Delete(string name) { names.Remove(name); }
        public bool Exists(string name) { return names.Contains(name); }
        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public class SPViewCollection : IEnumerable
    {
        readonly List<SPView> views = new List<SPView>();
        readonly SPList list;
        internal SPViewCollection(SPList list) { this.list = list; }
        public int Count { get { return views.Count; } }
        public SPView this[int index] { get { return views[index]; } }
        public SPView this[string title] { get { SPView v = views.FirstOrDefault(x => x.Title == title); if (v == null) throw new ArgumentException("View does not exist."); return v; } }
        public SPView this[Guid id] { get { return views.First(x => x.ID == id); } }
        public SPView Add(string title, System.Collections.Specialized.StringCollection fields, string query, uint rowLimit, bool paged, bool makeDefault)
        {
            SPView v = new SPView { list = list, Title = title, Query = query, RowLimit = rowLimit, Paged = paged, DefaultView = makeDefault };
            if (fields != null) foreach (string f in fields) v.ViewFields.Add(f);
            if (makeDefault) views.Insert(0, v); else views.Add(v);
            return v;
        }
        public void Delete(Guid id) { views.RemoveAll(v => v.ID == id); }
        public IEnumerator GetEnumerator() { return views.GetEnumerator(); }
    }
}
