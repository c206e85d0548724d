// Stand-in for SharePoint: fields (columns) of a list and the values they hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9,
        Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18,
        Attachments = 19, User = 20, UserMulti = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25,
        PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29, WorkflowEventType = 30, MaxItems = 31
    }

    public enum SPDateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }
    public enum SPChoiceFormatType { Dropdown = 0, RadioButtons = 1 }
    public enum SPNumberFormatTypes { Automatic = 0, NoDecimal = 1, OneDecimal = 2, TwoDecimals = 3, ThreeDecimals = 4, FourDecimals = 5, FiveDecimals = 6 }
    public enum SPUrlFieldFormatType { Hyperlink = 0, Image = 1 }

    public class SPField
    {
        internal SPFieldCollection fields;
        internal bool BuiltIn;

        public SPField(SPFieldCollection fields, string fieldName) : this(fields, SPFieldType.Text.ToString(), fieldName) { }
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            this.fields = fields; Title = displayName; InternalName = XmlName(displayName); StaticName = InternalName;
            Type = Enum.TryParse(typeName, out SPFieldType t) ? t : SPFieldType.Text; Id = Guid.NewGuid();
        }
        static string XmlName(string s) { return (s ?? "").Replace(" ", "_x0020_"); }

        public Guid Id { get; internal set; }
        public string Title { get; set; }
        public string InternalName { get; internal set; }
        public string StaticName { get; set; }
        public SPFieldType Type { get; set; }
        public string TypeAsString { get { return Type.ToString(); } }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; set; }
        public bool FromBaseType { get { return BuiltIn; } }
        public string DefaultValue { get; set; }
        public string DefaultFormula { get; set; }
        public string Group { get; set; }
        public SPList ParentList { get { return fields == null ? null : fields.list; } }
        /// <summary>
        /// Setting SchemaXml does nothing in this stub; in SharePoint it replaces the field's
        /// schema definition.
        /// </summary>
        public string SchemaXml { get { return ToXml().ToString(SaveOptions.DisableFormatting); } set { } }

        public virtual void Update() { FarmStore.Save(); }
        /// <summary>
        /// pushChanges is ignored in this stub; in SharePoint it decides whether a site column's
        /// change is pushed down to the lists that use it.
        /// </summary>
        public virtual void Update(bool pushChanges) { Update(); }
        public void Delete() { fields.Delete(InternalName); }
        public virtual string GetFieldValueAsText(object value) { return value == null ? "" : value is DateTime d ? d.ToString(CultureInfo.CurrentCulture) : ValueToString(value); }
        public override string ToString() { return Title; }

        /// <summary>A value as SharePoint hands it out for this field type: dates as DateTime, numbers as double, yes/no as bool, else text (a user or lookup as "id;#text").</summary>
        internal object Normalize(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is string s) return Parse(s);
            switch (Type)
            {
                case SPFieldType.User: case SPFieldType.Lookup:
                    if (value is SPPrincipal p) return p.ID + ";#" + p.Name;
                    if (value is int id) return id + ";#";
                    return value.ToString();
                case SPFieldType.Number: case SPFieldType.Currency: return value is double ? value : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case SPFieldType.Integer: case SPFieldType.Counter: return value is int ? value : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean: return value is bool ? value : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        internal object Parse(string text)
        {
            if (text == null) return null;
            switch (Type)
            {
                case SPFieldType.DateTime:
                    if (text.Length == 0) return null;
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d) ? (object)d
                        : DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? (object)d : text;
                case SPFieldType.Number: case SPFieldType.Currency:
                    if (text.Length == 0) return null;
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? (object)n : text;
                case SPFieldType.Integer: case SPFieldType.Counter:
                    return int.TryParse(text, out int i) ? (object)i : text.Length == 0 ? null : text;
                case SPFieldType.Boolean:
                    if (text.Length == 0) return null;
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }

        internal static string ValueToString(object value)
        {
            if (value == null) return null;
            if (value is DateTime d) return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "1" : "0";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal virtual XElement ToXml()
        {
            XElement x = new XElement("Field", new XAttribute("ID", Id.ToString("B")), new XAttribute("Type", Type), new XAttribute("Name", InternalName),
                new XAttribute("StaticName", StaticName ?? InternalName), new XAttribute("DisplayName", Title ?? ""), new XAttribute("Required", Required ? "TRUE" : "FALSE"));
            if (Hidden) x.Add(new XAttribute("Hidden", "TRUE"));
            if (ReadOnlyField) x.Add(new XAttribute("ReadOnly", "TRUE"));
            if (!string.IsNullOrEmpty(Description)) x.Add(new XAttribute("Description", Description));
            if (DefaultValue != null) x.Add(new XElement("Default", DefaultValue));
            AddXml(x);
            return x;
        }
        internal virtual void AddXml(XElement x) { }
        internal virtual void ReadXml(XElement x) { }

        internal static SPField FromXml(SPFieldCollection fields, XElement x)
        {
            string type = (string)x.Attribute("Type") ?? "Text";
            string name = (string)x.Attribute("Name") ?? (string)x.Attribute("DisplayName");
            string title = (string)x.Attribute("DisplayName") ?? name;
            SPField f = fields.Create(type, title);
            f.InternalName = name;
            f.StaticName = (string)x.Attribute("StaticName") ?? name;
            string id = (string)x.Attribute("ID");
            if (!string.IsNullOrEmpty(id)) f.Id = new Guid(id);
            f.Required = "TRUE".Equals((string)x.Attribute("Required"), StringComparison.OrdinalIgnoreCase);
            f.Hidden = "TRUE".Equals((string)x.Attribute("Hidden"), StringComparison.OrdinalIgnoreCase);
            f.ReadOnlyField = "TRUE".Equals((string)x.Attribute("ReadOnly"), StringComparison.OrdinalIgnoreCase);
            f.Description = (string)x.Attribute("Description");
            f.DefaultValue = (string)x.Element("Default");
            f.ReadXml(x);
            return f;
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, "Text", fieldName) { }
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public int MaxLength { get; set; } = 255;
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, "Note", fieldName) { }
        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public int NumberOfLines { get; set; } = 6;
        public bool RichText { get; set; }
        public bool UnlimitedLengthInDocumentLibrary { get; set; }
        internal override void AddXml(XElement x) { x.Add(new XAttribute("NumLines", NumberOfLines), new XAttribute("RichText", RichText ? "TRUE" : "FALSE")); }
        internal override void ReadXml(XElement x) { NumberOfLines = (int?)x.Attribute("NumLines") ?? 6; RichText = "TRUE".Equals((string)x.Attribute("RichText"), StringComparison.OrdinalIgnoreCase); }
    }

    public class SPFieldNumber : SPField
    {
        public SPFieldNumber(SPFieldCollection fields, string fieldName) : base(fields, "Number", fieldName) { }
        public SPFieldNumber(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public double MinimumValue { get; set; } = double.MinValue;
        public double MaximumValue { get; set; } = double.MaxValue;
        public SPNumberFormatTypes DisplayFormat { get; set; }
    }

    public class SPFieldCurrency : SPFieldNumber
    {
        public SPFieldCurrency(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldBoolean : SPField
    {
        public SPFieldBoolean(SPFieldCollection fields, string fieldName) : base(fields, "Boolean", fieldName) { }
        public SPFieldBoolean(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public override string GetFieldValueAsText(object value) { return value == null ? "" : Convert.ToBoolean(value) ? "Yes" : "No"; }
    }

    public class SPFieldDateTime : SPField
    {
        public SPFieldDateTime(SPFieldCollection fields, string fieldName) : base(fields, "DateTime", fieldName) { }
        public SPFieldDateTime(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public SPDateTimeFieldFormatType DisplayFormat { get; set; } = SPDateTimeFieldFormatType.DateTime;
        public override string GetFieldValueAsText(object value)
        {
            if (!(value is DateTime d)) return Convert.ToString(value);
            return DisplayFormat == SPDateTimeFieldFormatType.DateOnly ? d.ToShortDateString() : d.ToShortDateString() + " " + d.ToShortTimeString();
        }
        internal override void AddXml(XElement x) { x.Add(new XAttribute("Format", DisplayFormat)); }
        internal override void ReadXml(XElement x) { DisplayFormat = "DateOnly".Equals((string)x.Attribute("Format")) ? SPDateTimeFieldFormatType.DateOnly : SPDateTimeFieldFormatType.DateTime; }
    }

    public class SPFieldUrl : SPField
    {
        public SPFieldUrl(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public SPUrlFieldFormatType DisplayFormat { get; set; }
    }

    public class SPFieldMultiChoice : SPField
    {
        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName) : base(fields, "MultiChoice", fieldName) { Choices = new StringCollection(); }
        public SPFieldMultiChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { Choices = new StringCollection(); }
        public StringCollection Choices { get; private set; }
        public bool FillInChoice { get; set; }
        internal override void AddXml(XElement x) { x.Add(new XElement("CHOICES", Choices.Cast<string>().Select(c => new XElement("CHOICE", c)))); }
        internal override void ReadXml(XElement x)
        {
            XElement c = x.Element("CHOICES");
            if (c != null) foreach (XElement e in c.Elements("CHOICE")) Choices.Add(e.Value);
            FillInChoice = "TRUE".Equals((string)x.Attribute("FillInChoice"), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, "Choice", fieldName) { }
        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public SPChoiceFormatType EditFormat { get; set; }
    }

    public class SPFieldCalculated : SPField
    {
        public SPFieldCalculated(SPFieldCollection fields, string fieldName) : base(fields, "Calculated", fieldName) { }
        public SPFieldCalculated(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public string Formula { get; set; }
        public SPFieldType OutputType { get; set; } = SPFieldType.Text;
        public SPDateTimeFieldFormatType DateFormat { get; set; }
        internal override void AddXml(XElement x) { if (Formula != null) x.Add(new XElement("Formula", Formula)); }
        internal override void ReadXml(XElement x) { Formula = (string)x.Element("Formula"); }
    }

    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(SPFieldCollection fields, string fieldName) : base(fields, "Lookup", fieldName) { }
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public string LookupList { get; set; }
        public string LookupField { get; set; } = "Title";
        public bool AllowMultipleValues { get; set; }
        public override string GetFieldValueAsText(object value)
        {
            if (value == null) return "";
            return string.Join("; ", new SPFieldLookupValueCollection(value.ToString().Contains(";#") ? value.ToString() : value + ";#" + value).Select(x => x.LookupValue));
        }
        internal override void AddXml(XElement x) { x.Add(new XAttribute("List", LookupList ?? ""), new XAttribute("ShowField", LookupField ?? "Title"), new XAttribute("Mult", AllowMultipleValues ? "TRUE" : "FALSE")); }
        internal override void ReadXml(XElement x)
        {
            LookupList = (string)x.Attribute("List"); LookupField = (string)x.Attribute("ShowField") ?? "Title";
            AllowMultipleValues = "TRUE".Equals((string)x.Attribute("Mult"), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        public SPFieldUser(SPFieldCollection fields, string fieldName) : base(fields, "User", fieldName) { }
        public SPFieldUser(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public int SelectionGroup { get; set; }
    }

    /// <summary>"id;#text" as SharePoint stores a lookup value.</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }
        public SPFieldLookupValue(int lookupId, string lookupValue) { LookupId = lookupId; LookupValue = lookupValue; }
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int i = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            if (i < 0) { int.TryParse(fieldValue, out int n); LookupId = n; return; }
            int.TryParse(fieldValue.Substring(0, i), out int id);
            LookupId = id; LookupValue = fieldValue.Substring(i + 2);
        }
        public int LookupId { get; set; }
        public string LookupValue { get; protected set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            string[] p = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < p.Length; i += 2) Add(new SPFieldLookupValue(p[i] + ";#" + p[i + 1]));
        }
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        readonly SPWeb web;
        public SPFieldUserValue() { }
        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { this.web = web; }
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { this.web = web; }
        public SPUser User { get { return web == null ? null : web.SiteUsers.FindById(LookupId); } }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection() { }
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            string[] p = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < p.Length; i += 2) { int.TryParse(p[i], out int id); Add(new SPFieldUserValue(web, id, p[i + 1])); }
        }
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }

    public class SPFieldCollection : SPBaseCollection
    {
        internal readonly SPList list;
        readonly List<SPField> fields = new List<SPField>();
        internal SPFieldCollection(SPList list) { this.list = list; }

        internal void AddBuiltIns()
        {
            void B(SPField f, bool hidden, bool ro) { f.BuiltIn = true; f.Hidden = hidden; f.ReadOnlyField = ro; fields.Add(f); }
            B(new SPField(this, "Counter", "ID"), false, true);
            B(new SPFieldText(this, "Title") { Required = list != null && list.BaseType != SPBaseType.DocumentLibrary }, false, false);
            B(new SPFieldDateTime(this, "Created"), false, true);
            B(new SPFieldDateTime(this, "Modified"), false, true);
            B(new SPFieldUser(this, "Author") { Title = "Created By" }, false, true);
            B(new SPFieldUser(this, "Editor") { Title = "Modified By" }, false, true);
            B(new SPField(this, "Text", "FileRef") { Title = "URL Path" }, true, true);
            B(new SPField(this, "Text", "FileLeafRef") { Title = "Name" }, false, false);
            B(new SPField(this, "Text", "FileDirRef") { Title = "Path" }, true, true);
            B(new SPField(this, "Integer", "FSObjType") { Title = "Item Type" }, true, true);
            B(new SPField(this, "Text", "ContentType") { Title = "Content Type" }, true, true);
            B(new SPField(this, "Text", "_UIVersionString") { Title = "Version" }, false, true);
            B(new SPField(this, "Guid", "GUID"), true, true);
            B(new SPField(this, "Text", "EncodedAbsUrl"), true, true);
            B(new SPField(this, "Text", "ServerUrl"), true, true);
            B(new SPField(this, "Computed", "LinkTitle"), false, true);
            B(new SPField(this, "Computed", "LinkFilename"), false, true);
            B(new SPField(this, "Text", "BaseName"), true, true);
            B(new SPField(this, "Note", "_ModerationComments") { Title = "Approver Comments" }, true, false);
            B(new SPField(this, "ModStat", "_ModerationStatus") { Title = "Approval Status" }, true, false);
            if (list != null && list.BaseType == SPBaseType.DocumentLibrary)
            {
                B(new SPFieldUser(this, "CheckoutUser") { Title = "Checked Out To" }, false, true);
                B(new SPField(this, "Text", "File_x0020_Size") { Title = "File Size" }, false, true);
            }
            foreach (SPField f in fields) if (f.InternalName == "LinkTitle") f.Title = "Title";
        }

        internal SPField Create(string type, string name)
        {
            switch (type)
            {
                case "Text": return new SPFieldText(this, type, name);
                case "Note": return new SPFieldMultiLineText(this, type, name);
                case "Number": return new SPFieldNumber(this, type, name);
                case "Currency": return new SPFieldCurrency(this, type, name);
                case "Boolean": return new SPFieldBoolean(this, type, name);
                case "DateTime": return new SPFieldDateTime(this, type, name);
                case "Choice": return new SPFieldChoice(this, type, name);
                case "MultiChoice": return new SPFieldMultiChoice(this, type, name);
                case "Calculated": return new SPFieldCalculated(this, type, name);
                case "Lookup": case "LookupMulti": return new SPFieldLookup(this, "Lookup", name) { AllowMultipleValues = type == "LookupMulti" };
                case "User": case "UserMulti": return new SPFieldUser(this, "User", name) { AllowMultipleValues = type == "UserMulti" };
                case "URL": return new SPFieldUrl(this, type, name);
            }
            return new SPField(this, type, name);
        }

        internal void AddLoaded(SPField f)
        {
            f.fields = this;
            fields.RemoveAll(x => x.InternalName.Equals(f.InternalName, StringComparison.OrdinalIgnoreCase));
            fields.Add(f);
        }

        /// <summary>The field of a display name or internal name, or null.</summary>
        internal SPField Find(string name)
        {
            return fields.FirstOrDefault(f => f.InternalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault(f => string.Equals(f.StaticName, name, StringComparison.OrdinalIgnoreCase));
        }

        public override int Count { get { return fields.Count; } }
        public SPList List { get { return list; } }
        public SPWeb Web { get { return list == null ? null : list.ParentWeb; } }
        public string SchemaXml { get { return new XElement("Fields", fields.Select(f => f.ToXml())).ToString(SaveOptions.DisableFormatting); } }
        public SPField this[int index] { get { return fields[index]; } }
        public SPField this[string displayName]
        {
            get
            {
                SPField f = fields.FirstOrDefault(x => string.Equals(x.Title, displayName, StringComparison.OrdinalIgnoreCase)) ?? Find(displayName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }
        public SPField this[Guid id] { get { SPField f = fields.FirstOrDefault(x => x.Id == id); if (f == null) throw new ArgumentException("Value does not fall within the expected range."); return f; } }
        public SPField GetField(string name) { return this[name]; }
        public SPField GetFieldByInternalName(string name)
        {
            SPField f = fields.FirstOrDefault(x => x.InternalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            return f;
        }
        public bool ContainsField(string name) { return Find(name) != null; }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField f = Create(type.ToString(), strDisplayName);
            f.Required = bRequired;
            return Add(f);
        }
        public string Add(string strDisplayName, SPFieldType type, bool bRequired, bool bCompactName, StringCollection choices)
        {
            SPField f = Create(type.ToString(), strDisplayName);
            f.Required = bRequired;
            if (choices != null && f is SPFieldMultiChoice m) foreach (string c in choices) m.Choices.Add(c);
            return Add(f);
        }
        public string Add(SPField field)
        {
            if (Find(field.InternalName) != null && fields.Any(f => f.InternalName.Equals(field.InternalName, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
            AddLoaded(field);
            FarmStore.Save();
            return field.InternalName;
        }
        public void Delete(string strName)
        {
            SPField f = Find(strName);
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            fields.Remove(f);
            FarmStore.Save();
        }
        public override IEnumerator GetEnumerator() { return fields.ToList().GetEnumerator(); }
    }
}
