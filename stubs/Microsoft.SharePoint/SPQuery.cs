// Stand-in for SharePoint: SPQuery and the CAML Where/OrderBy it carries, evaluated on the list's items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public SPQuery() { }
        public SPQuery(SPView view) { Query = view.Query; }
        public SPQuery(SPQuery query) { Query = query.Query; ViewFields = query.ViewFields; RowLimit = query.RowLimit; Folder = query.Folder; ViewAttributes = query.ViewAttributes; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }

        /// <summary>The items of the list that the query selects: in its folder (all folders with Scope="Recursive"), passing Where, sorted by OrderBy, up to RowLimit.</summary>
        internal List<SPListItem> Run(SPList list)
        {
            XElement q = null;
            if (!string.IsNullOrEmpty(Query)) q = XElement.Parse("<Query>" + Query + "</Query>");
            XElement whereX = q == null ? null : q.Descendants("Where").FirstOrDefault();
            XElement orderX = q == null ? null : q.Descendants("OrderBy").FirstOrDefault();
            string scope = "";
            if (!string.IsNullOrEmpty(ViewAttributes))
            {
                int i = ViewAttributes.IndexOf("Scope=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0) scope = ViewAttributes.Substring(i + 6).Trim('"', '\'', ' ').Split('"', '\'', ' ')[0];
            }
            bool recursive = scope.StartsWith("Recursive", StringComparison.OrdinalIgnoreCase);
            bool filesOnly = scope.Equals("FilesOnly", StringComparison.OrdinalIgnoreCase) || scope.Equals("Recursive", StringComparison.OrdinalIgnoreCase);
            string folder = Folder == null || Folder.list != list ? "" : Folder.ListRelativeUrl;

            IEnumerable<SPListItem> items = list.AllItems.Where(i =>
                (recursive ? (folder.Length == 0 || i.FolderUrl.Equals(folder, StringComparison.OrdinalIgnoreCase) || i.FolderUrl.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                           : i.FolderUrl.Equals(folder, StringComparison.OrdinalIgnoreCase))
                && !(filesOnly && i.FileSystemObjectType == SPFileSystemObjectType.Folder));
            if (whereX != null && whereX.Elements().Any()) items = items.Where(i => Caml.Test(whereX.Elements().First(), i));
            List<SPListItem> result = items.ToList();
            if (orderX != null)
            {
                IOrderedEnumerable<SPListItem> sorted = null;
                foreach (XElement f in orderX.Elements("FieldRef"))
                {
                    string name = (string)f.Attribute("Name");
                    bool desc = "TRUE".Equals((string)f.Attribute("Ascending"), StringComparison.OrdinalIgnoreCase) ? false : "FALSE".Equals((string)f.Attribute("Ascending"), StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, object> key = i => Caml.SortKey(Caml.Value(i, name));
                    sorted = sorted == null ? (desc ? result.OrderByDescending(key, Caml.Comparer) : result.OrderBy(key, Caml.Comparer))
                                            : (desc ? sorted.ThenByDescending(key, Caml.Comparer) : sorted.ThenBy(key, Caml.Comparer));
                }
                if (sorted != null) result = sorted.ToList();
            }
            else result = result.OrderBy(i => i.ID).ToList();
            if (RowLimit > 0 && result.Count > RowLimit) result = result.Take((int)RowLimit).ToList();
            return result;
        }
    }

    /// <summary>CAML comparison operators (Eq, Neq, Gt, Lt, Geq, Leq, Contains, BeginsWith, IsNull, IsNotNull, In) joined by And/Or.</summary>
    internal static class Caml
    {
        internal static readonly IComparer<object> Comparer = Comparer<object>.Create(Compare);

        internal static object Value(SPListItem item, string name)
        {
            try { return item[name]; } catch (ArgumentException) { return null; }
        }

        internal static object SortKey(object v)
        {
            if (v is SPFieldLookupValue l) return l.LookupValue;
            if (v is string s && s.Contains(";#")) return new SPFieldLookupValue(s).LookupValue;
            return v;
        }

        static int Compare(object a, object b)
        {
            if (a == null || (a as string) == "") return b == null || (b as string) == "" ? 0 : -1;
            if (b == null || (b as string) == "") return 1;
            if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        static bool IsNumber(object o) { return o is int || o is double || o is long || o is float || o is decimal || o is short; }

        /// <summary>The CAML Value text converted to the kind of the item's value, so the two compare alike.</summary>
        static object Typed(XElement value, object itemValue, string fieldRefAttrs)
        {
            string text = value == null ? "" : value.Value;
            string type = value == null ? "Text" : (string)value.Attribute("Type") ?? "Text";
            if (value != null && value.Element("Today") != null)
            {
                int offset = (int?)value.Element("Today").Attribute("OffsetDays") ?? (int?)value.Element("Today").Attribute("Offset") ?? 0;
                return DateTime.Today.AddDays(offset);
            }
            if (value != null && value.Element("Now") != null) return DateTime.Now;
            if (value != null && value.Element("UserID") != null)
            {
                return null;
            }
            if (type.Equals("DateTime", StringComparison.OrdinalIgnoreCase) || itemValue is DateTime)
            {
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)) return d;
            }
            if (type.Equals("Boolean", StringComparison.OrdinalIgnoreCase) || itemValue is bool) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type.Equals("Integer", StringComparison.OrdinalIgnoreCase) || type.Equals("Counter", StringComparison.OrdinalIgnoreCase) || type.Equals("Number", StringComparison.OrdinalIgnoreCase) || IsNumber(itemValue))
            {
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return n;
            }
            return text;
        }

        /// <summary>The item's value as the CAML compares it: a lookup or user value by its id with LookupId="TRUE", else by its text.</summary>
        static object ItemSide(SPListItem item, XElement fieldRef, out bool byId)
        {
            string name = (string)fieldRef.Attribute("Name");
            object v = Value(item, name);
            byId = "TRUE".Equals((string)fieldRef.Attribute("LookupId"), StringComparison.OrdinalIgnoreCase);
            SPField f = item.ParentList.Fields.Find(name);
            if (v is string s && f != null && (f.Type == SPFieldType.User || f.Type == SPFieldType.Lookup)) v = new SPFieldLookupValue(s);
            if (v is SPFieldLookupValue l) return byId ? (object)l.LookupId : l.LookupValue;
            if (v is SPFieldUserValueCollection uc) return byId ? (object)(uc.Count > 0 ? uc[0].LookupId : 0) : uc.Count > 0 ? uc[0].LookupValue : null;
            if (v is bool b) return b;
            return v;
        }

        internal static bool Test(XElement e, SPListItem item)
        {
            switch (e.Name.LocalName)
            {
                case "And": return e.Elements().All(c => Test(c, item));
                case "Or": return e.Elements().Any(c => Test(c, item));
            }
            XElement fieldRef = e.Element("FieldRef");
            if (fieldRef == null) throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields.");
            object left = ItemSide(item, fieldRef, out bool byId);
            string op = e.Name.LocalName;
            if (op == "IsNull") return left == null || (left as string) == "";
            if (op == "IsNotNull") return !(left == null || (left as string) == "");
            if (op == "In")
            {
                XElement values = e.Element("Values");
                return values != null && values.Elements("Value").Any(v => Compare(left, Typed(v, left, null)) == 0);
            }
            XElement valueX = e.Element("Value");
            // In this stub, UserID is matched against the current user only for Eq and Neq; every
            // other operator treats the item as equal to it. SharePoint resolves UserID to the
            // current user for whichever operator holds it.
            if (valueX != null && valueX.Element("UserID") != null)
            {
                SPUser me = item.ParentList.ParentWeb.CurrentUser;
                object u = Value(item, (string)fieldRef.Attribute("Name"));
                int uid = u == null ? -1 : new SPFieldLookupValue(u.ToString()).LookupId;
                bool eq = uid == me.ID;
                return op == "Neq" ? !eq : eq;
            }
            object right = Typed(valueX, left, null);
            if (left is DateTime ld && right is DateTime rd && !"TRUE".Equals((string)valueX.Attribute("IncludeTimeValue"), StringComparison.OrdinalIgnoreCase))
            {
                left = ld.Date; right = rd.Date;
            }
            switch (op)
            {
                case "Eq": return left != null && Compare(left, right) == 0;
                case "Neq": return left == null || Compare(left, right) != 0;
                case "Gt": return left != null && Compare(left, right) > 0;
                case "Lt": return left != null && Compare(left, right) < 0;
                case "Geq": return left != null && Compare(left, right) >= 0;
                case "Leq": return left != null && Compare(left, right) <= 0;
                case "Contains": return left != null && Convert.ToString(left, CultureInfo.InvariantCulture).IndexOf(Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return left != null && Convert.ToString(left, CultureInfo.InvariantCulture).StartsWith(Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            // Operators not listed above, such as Membership or DateRangesOverlap, throw here,
            // whereas SharePoint evaluates them.
            throw new NotSupportedException("The CAML operator " + op + " is not supported by the SharePoint stand-in.");
        }
    }
}
