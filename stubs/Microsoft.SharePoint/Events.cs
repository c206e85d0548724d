// Stand-in for SharePoint: event receivers (items, e-mail, features), their definitions, and the WSS2 list event sink.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType
    {
        InvalidReceiver = -1, ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5, ItemUncheckingOut = 6,
        ItemAttachmentAdding = 7, ItemAttachmentDeleting = 8, ItemFileMoving = 9, FieldAdding = 101, FieldUpdating = 102, FieldDeleting = 103,
        ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005, ItemUncheckedOut = 10006,
        ItemAttachmentAdded = 10007, ItemAttachmentDeleted = 10008, ItemFileMoved = 10009, ItemFileConverted = 10010,
        FieldAdded = 10101, FieldUpdated = 10102, FieldDeleted = 10103, EmailReceived = 20000, ContextEvent = 32766
    }

    public enum SPEventReceiverStatus { Continue = 0, CancelNoError = 1, CancelWithError = 2, CancelWithRedirectUrl = 3 }

    public class SPEventReceiverBase
    {
        [ThreadStatic] static int disabled;
        internal static bool FiringEnabled { get { return disabled == 0; } set { disabled = value ? 0 : 1; } }
        protected void DisableEventFiring() { disabled = 1; }
        protected void EnableEventFiring() { disabled = 0; }
        protected bool EventFiringEnabled { get { return disabled == 0; } set { disabled = value ? 0 : 1; } }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemDeleted(SPItemEventProperties properties) { }
        public virtual void ItemCheckingIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckedIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckingOut(SPItemEventProperties properties) { }
        public virtual void ItemCheckedOut(SPItemEventProperties properties) { }
        public virtual void ItemUncheckedOut(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentAdded(SPItemEventProperties properties) { }
        public virtual void ItemFileMoved(SPItemEventProperties properties) { }
    }

    /// <summary>Field values handed to a receiver (AfterProperties/BeforeProperties).</summary>
    public class SPItemEventDataCollection : IEnumerable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object this[string key] { get { return values.TryGetValue(key, out object v) ? v : null; } set { values[key] = value; } }
        public int Count { get { return values.Count; } }
        public IEnumerator GetEnumerator() { return values.Select(p => new DictionaryEntry(p.Key, p.Value)).ToList().GetEnumerator(); }
    }

    public class SPItemEventProperties : IDisposable
    {
        readonly SPList list;
        readonly SPListItem item;
        internal SPItemEventProperties(SPEventReceiverType type, SPList list, SPListItem item, SPItemEventDataCollection after, string data)
        {
            EventType = type; this.list = list; this.item = item; ReceiverData = data;
            AfterProperties = after ?? new SPItemEventDataCollection();
            BeforeProperties = item == null ? new SPItemEventDataCollection() : item.Snapshot();
            SPUser u = list.ParentWeb.CurrentUser;
            UserLoginName = u.LoginName; UserDisplayName = u.Name; CurrentUserId = u.ID;
        }
        public SPEventReceiverType EventType { get; private set; }
        public SPListItem ListItem { get { return item; } }
        public int ListItemId { get { return item == null ? 0 : item.ID; } }
        public SPList List { get { return list; } }
        public Guid ListId { get { return list.ID; } }
        public string ListTitle { get { return list.Title; } }
        public SPWeb Web { get { return list.ParentWeb; } }
        /// <summary>
        /// In this stub this returns the list's own parent web object. SharePoint instead opens a
        /// new SPWeb for each call.
        /// </summary>
        public SPWeb OpenWeb() { return list.ParentWeb; }
        public Guid WebId { get { return list.ParentWeb.ID; } }
        public Guid SiteId { get { return list.ParentWeb.Site.ID; } }
        public string WebUrl { get { return list.ParentWeb.Url; } }
        public string AfterUrl { get { return item == null ? null : item.Url; } }
        public SPItemEventDataCollection AfterProperties { get; private set; }
        public SPItemEventDataCollection BeforeProperties { get; private set; }
        public string UserLoginName { get; private set; }
        public string UserDisplayName { get; private set; }
        public int CurrentUserId { get; private set; }
        public string ReceiverData { get; private set; }
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// CancelNoError and CancelWithRedirectUrl read back as CancelWithError in this stub,
        /// because only Cancel is kept. SharePoint returns the status as it was set.
        /// </summary>
        public SPEventReceiverStatus Status { get { return Cancel ? SPEventReceiverStatus.CancelWithError : SPEventReceiverStatus.Continue; } set { Cancel = value != SPEventReceiverStatus.Continue; } }
        public void Dispose() { }
    }

    public class SPEventReceiverDefinition
    {
        internal SPEventReceiverDefinitionCollection owner;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public SPEventReceiverType Type { get; set; }
        public string Assembly { get; set; }
        public string Class { get; set; }
        public string Data { get; set; }
        public int SequenceNumber { get; set; }
        public void Update() { if (!owner.Items.Contains(this)) owner.Items.Add(this); FarmStore.Save(); }
        public void Delete() { owner.Items.Remove(this); FarmStore.Save(); }

        /// <summary>The receiver class: the assembly is loaded by name (found beside the programs), else searched among those loaded.</summary>
        internal Type ResolveType()
        {
            Type t = null;
            try { t = System.Reflection.Assembly.Load(Assembly).GetType(Class); } catch (Exception) { }
            if (t == null) t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(Class)).FirstOrDefault(x => x != null);
            return t;
        }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable
    {
        internal List<SPEventReceiverDefinition> Items = new List<SPEventReceiverDefinition>();
        public int Count { get { return Items.Count; } }
        public SPEventReceiverDefinition this[int index] { get { return Items[index]; } }
        public SPEventReceiverDefinition this[Guid id] { get { return Items.First(d => d.Id == id); } }
        /// <summary>A new definition; it joins the collection at its Update.</summary>
        public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition { owner = this }; }
        public void Add(SPEventReceiverType type, string assembly, string className)
        {
            Items.Add(new SPEventReceiverDefinition { owner = this, Type = type, Assembly = assembly, Class = className });
            FarmStore.Save();
        }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    // E-mail to a list.
    public class SPEmailEventReceiver : SPEventReceiverBase
    {
        public virtual void EmailReceived(SPList list, SPEmailMessage emailMessage, string receiverData) { }
    }

    public class SPEmailMessage
    {
        public SPEmailMessage() { Attachments = new SPEmailAttachmentCollection(); Headers = new SPEmailHeaderCollection(); }
        public string Sender { get; set; }
        public string HtmlBody { get; set; }
        public SPEmailAttachmentCollection Attachments { get; private set; }
        public SPEmailHeaderCollection Headers { get; private set; }
    }

    public class SPEmailHeader { public string Name { get; set; } public string Value { get; set; } }
    public class SPEmailHeaderCollection : List<SPEmailHeader>
    {
        // The value of the first header of that name (case ignored), or null.
        public string this[string name]
        {
            get
            {
                SPEmailHeader h = Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                return h == null ? null : h.Value;
            }
        }
    }

    public class SPEmailAttachment
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public System.IO.Stream ContentStream { get; set; }
    }

    public class SPEmailAttachmentCollection : List<SPEmailAttachment> { }

    // Features.
    public enum SPFeatureScope { ScopeInvalid = -1, Farm = 0, WebApplication = 1, Site = 2, Web = 3 }

    public class SPFeatureDefinition
    {
        public Guid Id { get; internal set; }
        public string DisplayName { get; set; }
        public SPFeatureScope Scope { get; set; }
        public string ReceiverAssembly { get; set; }
        public string ReceiverClass { get; set; }
        public string RootDirectory { get; set; }
        public SPFarm Farm { get { return FarmStore.Farm; } }
        public Hashtable Properties { get; } = new Hashtable();
        /// <summary>
        /// In this stub the culture is ignored and DisplayName is returned. SharePoint gives the
        /// title localized for that culture.
        /// </summary>
        public string GetTitle(System.Globalization.CultureInfo c) { return DisplayName; }
    }

    public class SPFeatureDefinitionCollection : IEnumerable
    {
        internal List<SPFeatureDefinition> Items = new List<SPFeatureDefinition>();
        public int Count { get { return Items.Count; } }
        public SPFeatureDefinition this[Guid id] { get { return Items.FirstOrDefault(d => d.Id == id); } }
        public SPFeatureDefinition this[string name] { get { return Items.FirstOrDefault(d => string.Equals(d.DisplayName, name, StringComparison.OrdinalIgnoreCase)); } }
        /// <summary>Installs a feature from its Feature.xml under the hive's TEMPLATE/FEATURES folder (Id, Title, Scope, ReceiverAssembly, ReceiverClass).</summary>
        public void Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            string path = System.IO.Path.Combine(Utilities.SPUtility.GetGenericSetupPath("TEMPLATE/FEATURES"), relativePathToFeatureManifest.Replace('\\', '/'));
            SPFeatureDefinition d = new SPFeatureDefinition { Id = solutionId, DisplayName = System.IO.Path.GetDirectoryName(relativePathToFeatureManifest.Replace('\\', '/')), RootDirectory = System.IO.Path.GetDirectoryName(path) };
            if (System.IO.File.Exists(path))
            {
                System.Xml.Linq.XElement x = System.Xml.Linq.XElement.Load(path);
                string id = (string)x.Attribute("Id");
                if (!string.IsNullOrEmpty(id)) d.Id = new Guid(id);
                d.ReceiverAssembly = (string)x.Attribute("ReceiverAssembly");
                d.ReceiverClass = (string)x.Attribute("ReceiverClass");
                if (Enum.TryParse((string)x.Attribute("Scope"), out SPFeatureScope scope)) d.Scope = scope;
            }
            SPFeatureDefinition old = this[d.Id];
            if (old != null)
            {
                if (!force) throw new SPException("A feature with ID " + d.Id + " has already been installed in this farm.");
                Items.Remove(old);
            }
            Items.Add(d);
            FarmStore.Save();
            SPFeatureReceiver r = SPFeatureCollection.Receiver(d);
            if (r != null) r.FeatureInstalled(new SPFeatureReceiverProperties(d));
        }
        public void Add(string relativePathToFeatureManifest, int compatibilityLevel, Guid solutionId, bool force) { Add(relativePathToFeatureManifest, solutionId, force); }
        public void Remove(Guid featureId, bool force) { Uninstall(Items.Where(d => d.Id == featureId).ToList()); }
        public void Remove(string relativePath, int compatibilityLevel, bool force) { Remove(relativePath, force); }
        public void Remove(string relativePath, bool force)
        {
            string name = System.IO.Path.GetDirectoryName(relativePath.Replace('\\', '/'));
            Uninstall(Items.Where(d => string.Equals(d.DisplayName, name, StringComparison.OrdinalIgnoreCase)).ToList());
        }
        void Uninstall(List<SPFeatureDefinition> defs)
        {
            foreach (SPFeatureDefinition d in defs)
            {
                SPFeatureReceiver r = SPFeatureCollection.Receiver(d);
                if (r != null) r.FeatureUninstalling(new SPFeatureReceiverProperties(d));
                Items.Remove(d);
            }
            FarmStore.Save();
        }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPFeature
    {
        internal SPFeature(Guid id, object parent) { DefinitionId = id; Parent = parent; }
        public Guid DefinitionId { get; private set; }
        public SPFeatureDefinition Definition { get { return FarmStore.Farm.FeatureDefinitions[DefinitionId] ?? new SPFeatureDefinition { Id = DefinitionId }; } }
        public object Parent { get; private set; }
        public SPFeaturePropertyCollection Properties { get; } = new SPFeaturePropertyCollection();
        public Version Version { get { return new Version(1, 0, 0, 0); } }
    }

    public class SPFeatureProperty { public string Name { get; set; } public string Value { get; set; } }
    public class SPFeaturePropertyCollection : List<SPFeatureProperty>
    {
        public SPFeatureProperty this[string name] { get { return this.FirstOrDefault(p => p.Name == name); } }
    }

    /// <summary>Features activated on a site, web or web application; activating and deactivating call the definition's receiver.</summary>
    public class SPFeatureCollection : IEnumerable
    {
        readonly List<Guid> ids;
        readonly object parent;
        internal SPFeatureCollection(List<Guid> ids, SPSite site, SPWeb web) { this.ids = ids; parent = (object)web ?? site; }
        internal SPFeatureCollection(List<Guid> ids, object parent) { this.ids = ids; this.parent = parent; }
        public int Count { get { return ids.Count; } }
        public SPFeature this[Guid id] { get { return ids.Contains(id) ? new SPFeature(id, parent) : null; } }
        public SPFeature Add(Guid featureId) { return Add(featureId, false); }
        public SPFeature Add(Guid featureId, bool force)
        {
            if (ids.Contains(featureId))
            {
                if (!force) throw new SPException("Feature with Id '" + featureId + "' is already activated at scope '" + parent + "'.");
                return this[featureId];
            }
            ids.Add(featureId);
            FarmStore.Save();
            SPFeature f = new SPFeature(featureId, parent);
            SPFeatureReceiver r = Receiver(f);
            if (r != null) r.FeatureActivated(new SPFeatureReceiverProperties(f));
            return f;
        }
        public void Remove(Guid featureId) { Remove(featureId, false); }
        public void Remove(Guid featureId, bool force)
        {
            if (!ids.Contains(featureId))
            {
                if (!force) throw new SPException("Feature with Id '" + featureId + "' is not activated at this scope.");
                return;
            }
            SPFeature f = new SPFeature(featureId, parent);
            SPFeatureReceiver r = Receiver(f);
            if (r != null) r.FeatureDeactivating(new SPFeatureReceiverProperties(f));
            ids.Remove(featureId);
            FarmStore.Save();
        }
        static SPFeatureReceiver Receiver(SPFeature f) { return Receiver(FarmStore.Farm.FeatureDefinitions[f.DefinitionId]); }
        internal static SPFeatureReceiver Receiver(SPFeatureDefinition d)
        {
            if (d == null || string.IsNullOrEmpty(d.ReceiverClass)) return null;
            Type t = null;
            try { t = System.Reflection.Assembly.Load(d.ReceiverAssembly).GetType(d.ReceiverClass); } catch (Exception) { }
            if (t == null) t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(d.ReceiverClass)).FirstOrDefault(x => x != null);
            return t == null ? null : Activator.CreateInstance(t) as SPFeatureReceiver;
        }
        public IEnumerator GetEnumerator() { return ids.Select(i => new SPFeature(i, parent)).ToList().GetEnumerator(); }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties() { }
        internal SPFeatureReceiverProperties(SPFeature f) { Feature = f; }
        internal SPFeatureReceiverProperties(SPFeatureDefinition d) { definition = d; }
        readonly SPFeatureDefinition definition;
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get { return definition ?? (Feature == null ? null : Feature.Definition); } }
    }

    // WSS2 list events.
    public enum SPListEventType
    {
        Invalid = -1, Insert = 1, Update = 2, Delete = 3, Move = 4, Copy = 5, CheckIn = 6, CheckOut = 7, UnCheckOut = 8, UncheckOut = 8,
        Add = 9, Change = 10, AttachmentAdded = 11, AttachmentRemoved = 12, ColumnAdded = 13, ColumnDeleted = 14, ContentTypeAdded = 15
    }

    public interface IListEventSink
    {
        void OnEvent(SPListEvent listEvent);
    }

    public class SPListEvent
    {
        public SPListEvent() { }
        public SPListEventType Type { get; set; }
        public SPSite Site { get; set; }
        public string WebUrl { get; set; }
        public Guid ListID { get; set; }
        public int ID { get; set; }
        public string UrlAfter { get; set; }
        public string UrlBefore { get; set; }
        public Hashtable PropertiesAfter { get; set; } = new Hashtable();
        public string UserLoginName { get; set; }
        public string UserDisplayName { get; set; }
        public int UserID { get; set; }
        public string SinkData { get; set; }
        public SPWeb OpenWeb() { return Site.OpenWeb(WebUrl); }
    }
}
