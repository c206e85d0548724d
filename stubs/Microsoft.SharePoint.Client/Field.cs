// Stand-in for SharePoint's client object model: fields and field values.
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class Field : ClientObject
    {
        private readonly FarmField model;
        private string title;

        internal Field(ClientRuntimeContext context, FarmField model) : base(context)
        {
            this.model = model;
            title = model.Title;
        }

        public string InternalName { get { return model.InternalName; } }

        public string StaticName { get { return model.StaticName ?? model.InternalName; } }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>Queues the saving of the title.</summary>
        public void Update()
        {
            string value = title;
            QueueChange(() => model.Title = value);
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly List list;

        internal FieldCollection(List list) : base(list.Context)
        {
            this.list = list;
        }

        protected override IEnumerable<Field> ReadItems()
        {
            return list.Model.Fields.Select(f => new Field(Context, f)).ToList();
        }
    }

    public class FieldLookupValue : ClientValueObject
    {
        public int LookupId { get; set; }

        public string LookupValue { get; set; }

        /// <summary>SharePoint's "id;#value" form.</summary>
        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }
    }

    public class FieldUserValue : FieldLookupValue
    {
        internal static FieldUserValue Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int separator = text.IndexOf(";#");
            if (separator < 0) return new FieldUserValue { LookupId = int.Parse(text) };
            return new FieldUserValue { LookupId = int.Parse(text.Substring(0, separator)), LookupValue = text.Substring(separator + 2) };
        }
    }
}
