// Stand-in for SharePoint's client object model: lists, list items and CAML queries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly Web web;

        internal ListCollection(Web web) : base(web.Context)
        {
            this.web = web;
        }

        protected override IEnumerable<List> ReadItems()
        {
            return web.Model.Lists.Select(l => new List(web, l.Id, null));
        }

        public List GetByTitle(string title)
        {
            var list = new List(web, Guid.Empty, title);
            Queue(list.Retrieve);
            return list;
        }

        public List GetById(Guid id)
        {
            var list = new List(web, id, null);
            Queue(list.Retrieve);
            return list;
        }
    }

    public class List : ClientObject
    {
        private readonly Guid id;
        private readonly string title;

        internal List(Web web, Guid id, string title) : base(web.Context)
        {
            ParentWeb = web;
            this.id = id;
            this.title = title;
        }

        internal Web ParentWeb { get; private set; }

        internal FarmList Model
        {
            get
            {
                FarmList list = ParentWeb.Model.Lists.FirstOrDefault(l => title == null ? l.Id == id : string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ServerException(title == null ? "List does not exist." : string.Format("List '{0}' does not exist at site with URL '{1}'.", title, Context.Url));
                return list;
            }
        }

        protected internal override void Retrieve()
        {
            GC.KeepAlive(Model);
        }

        public Guid Id { get { return Model.Id; } }

        public string Title { get { return Model.Title; } }

        public bool Hidden { get { return Model.Hidden; } }

        public BaseType BaseType { get { return Model.BaseType; } }

        public bool ForceCheckout { get { return Model.ForceCheckout; } }

        public int ItemCount { get { return Model.Items.Count; } }

        public Folder RootFolder
        {
            get { return new Folder(Context, ParentWeb.Model.RootFolderUrl(Model)); }
        }

        public string DefaultViewUrl
        {
            get { return RootFolder.ServerRelativeUrl + (BaseType == BaseType.DocumentLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx"); }
        }

        public BasePermissions EffectiveBasePermissions
        {
            get
            {
                var permissions = new BasePermissions();
                string granted = Model.Permissions;
                foreach (PermissionKind kind in Enum.GetValues(typeof(PermissionKind)))
                {
                    if (string.IsNullOrEmpty(granted) || granted.Split(',').Any(p => p.Trim() == kind.ToString())) permissions.Set(kind);
                }
                return permissions;
            }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return new ContentTypeCollection(this); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(this); }
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(this, query);
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            // The creation information is ignored here, unlike SharePoint, where it can name the
            // folder and leaf name of the new item.
            return new ListItem(this, (FarmItem)null);
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly List list;
        private readonly CamlQuery query;

        internal ListItemCollection(List list, CamlQuery query) : base(list.Context)
        {
            this.list = list;
            this.query = query;
        }

        /// <summary>The list's items in ID order, up to the query's RowLimit.</summary>
        protected override IEnumerable<ListItem> ReadItems()
        {
            // Only the query's RowLimit is applied; SharePoint also filters, orders and scopes the
            // items by the CAML query, which this stub ignores.
            IEnumerable<FarmItem> items = list.Model.Items.OrderBy(i => i.Id);
            Match rowLimit = Regex.Match(query == null || query.ViewXml == null ? "" : query.ViewXml, @"<RowLimit[^>]*>\s*(\d+)\s*</RowLimit>");
            if (rowLimit.Success) items = items.Take(int.Parse(rowLimit.Groups[1].Value));
            return items.Select(i => new ListItem(list, i, this)).ToList();
        }
    }

    public class ListItem : ClientObject
    {
        private readonly List list;
        private FarmItem model;
        private readonly ListItemCollection collection;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();
        private readonly Func<FarmItem> resolve;

        internal ListItem(List list, FarmItem model, ListItemCollection collection = null) : base(list.Context)
        {
            this.list = list;
            this.model = model;
            this.collection = collection;
        }

        internal ListItem(List list, Func<FarmItem> resolve) : base(list.Context)
        {
            this.list = list;
            this.resolve = resolve;
        }

        private FarmItem Model
        {
            get
            {
                if (model == null && resolve != null) model = resolve();
                if (model == null) throw new ServerException("Item does not exist. It may have been deleted by another user.");
                return model;
            }
        }

        protected internal override void Retrieve()
        {
            GC.KeepAlive(Model);
        }

        public List ParentList
        {
            get { return list; }
        }

        public int Id
        {
            get { return Model.Id; }
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                if (changes.TryGetValue(fieldName, out value)) return value;
                FieldValues.TryGetValue(fieldName, out value);
                return value;
            }
            set { changes[fieldName] = value; }
        }

        /// <summary>The item's stored values, with ID and (for files) FileRef, FileLeafRef and FSObjType; user fields as FieldUserValue.</summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                FarmItem item = Model;
                var values = new Dictionary<string, object>();
                values["ID"] = item.Id;
                if (item.FileRef != null)
                {
                    values["FileRef"] = item.FileRef;
                    values["FileLeafRef"] = item.FileRef.Substring(item.FileRef.LastIndexOf('/') + 1);
                    values["FSObjType"] = item.IsFolder ? "1" : "0";
                }
                foreach (FarmValue value in item.Values)
                {
                    FarmField farmField = list.Model.Fields.FirstOrDefault(f => f.InternalName == value.Name);
                    values[value.Name] = farmField != null && farmField.Type == "User" ? FieldUserValue.Parse(value.Text) : (object)value.Text;
                }
                return values;
            }
        }

        /// <summary>Queues the saving of the values set; a new item is added to the list.</summary>
        public void Update()
        {
            var pending = new Dictionary<string, object>(changes);
            changes.Clear();
            QueueChange(() =>
            {
                FarmList target = list.Model;
                if (model == null && resolve == null)
                {
                    model = new FarmItem { Id = NextId(target) };
                    target.Items.Add(model);
                }
                foreach (KeyValuePair<string, object> change in pending)
                {
                    Model.Set(change.Key, change.Value == null ? null : change.Value is FieldLookupValue ? ((FieldLookupValue)change.Value).ToString() : Convert.ToString(change.Value, System.Globalization.CultureInfo.InvariantCulture));
                }
                Model.Version++;
            });
        }

        /// <summary>Queues the deletion and drops the item from the collection it was read in.</summary>
        public void DeleteObject()
        {
            if (collection != null) collection.RemoveRetrieved(this);
            QueueChange(() => list.Model.Items.Remove(Model));
        }

        internal static int NextId(FarmList list)
        {
            return list.Items.Count == 0 ? 1 : list.Items.Max(i => i.Id) + 1;
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }
    }

    public sealed class ListItemCreationInformation
    {
    }

    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, string name) : base(context)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        private readonly List list;

        internal ContentTypeCollection(List list) : base(list.Context)
        {
            this.list = list;
        }

        protected override IEnumerable<ContentType> ReadItems()
        {
            return list.Model.ContentTypes.Select(c => new ContentType(Context, c));
        }
    }
}
