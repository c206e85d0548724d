// Stand-in for ERPConnect (the commercial SAP RFC library): the RFC function, parameter, table and
// structure types that the query engine calls. Calls go to the SAP stand-in (SapSystem.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace ERPConnect
{
    public enum RFCTYPE
    {
        CHAR, NUM, INT, DATE, TIME, BCD, FLOAT, BYTE,
        RFCTYPE_CHAR = CHAR, RFCTYPE_NUM = NUM, RFCTYPE_INT = INT, RFCTYPE_DATE = DATE, RFCTYPE_TIME = TIME
    }

    /// <summary>An error raised by the SAP system; ABAPException holds the ABAP exception name.</summary>
    public class ERPException : Exception
    {
        public ERPException(string message) : this(message, string.Empty) { }
        public ERPException(string message, string abapException) : base(message) { ABAPException = abapException ?? string.Empty; }
        public string ABAPException { get; private set; }
    }

    /// <summary>Attributes of an open RFC connection.</summary>
    internal struct RFC_ATTRIBUTES
    {
        internal string CPIC_convid;
    }

    public class RFCTableColumn
    {
        public RFCTableColumn(string name, int length, int decimals, RFCTYPE type, int offset)
        {
            Name = name; Length = length; Decimals = decimals; Type = type; Offset = offset;
        }
        public string Name { get; private set; }
        public int Length { get; private set; }
        public int Decimals { get; private set; }
        public RFCTYPE Type { get; private set; }
        public int Offset { get; private set; }
    }

    public class RFCTableColumnCollection : CollectionBase
    {
        public RFCTableColumn Add(string name, int length, int decimals, RFCTYPE type, int offset)
        {
            RFCTableColumn column = new RFCTableColumn(name, length, decimals, type, offset);
            List.Add(column);
            return column;
        }
        /// <summary>Adds a column after the last one.</summary>
        public RFCTableColumn Add(string name, int length, int decimals, RFCTYPE type)
        {
            int offset = Count == 0 ? 0 : this[Count - 1].Offset + this[Count - 1].Length;
            return Add(name, length, decimals, type, offset);
        }
        public RFCTableColumn this[int index] { get { return (RFCTableColumn)List[index]; } }
        public RFCTableColumn this[string name]
        {
            get
            {
                foreach (RFCTableColumn c in List) if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
                return null;
            }
        }
    }

    /// <summary>One row of an RFC table, or a structure parameter: values by column name.</summary>
    public class RFCStructure
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public RFCStructure() : this(new RFCTableColumnCollection()) { }
        public RFCStructure(RFCTableColumnCollection columns) { Columns = columns; }

        public RFCTableColumnCollection Columns { get; private set; }

        public object this[string name]
        {
            get
            {
                object value;
                if (_values.TryGetValue(name, out value)) return value;
                return Columns != null && Columns[name] != null && Columns[name].Type == RFCTYPE.INT ? (object)0 : string.Empty;
            }
            set { _values[name] = value; }
        }

        public object this[int index]
        {
            get { return this[Columns[index].Name]; }
            set { this[Columns[index].Name] = value; }
        }
    }

    public class RFCStructureCollection : CollectionBase
    {
        private readonly RFCTableColumnCollection _columns;
        public RFCStructureCollection(RFCTableColumnCollection columns) { _columns = columns; }
        public RFCStructure Add()
        {
            RFCStructure row = new RFCStructure(_columns);
            List.Add(row);
            return row;
        }
        public RFCStructure this[int index] { get { return (RFCStructure)List[index]; } }
    }

    public class RFCTable
    {
        public RFCTable()
        {
            Columns = new RFCTableColumnCollection();
            Rows = new RFCStructureCollection(Columns);
        }
        public string Name { get; set; }
        public RFCTableColumnCollection Columns { get; private set; }
        public RFCStructureCollection Rows { get; private set; }
        public int RowCount { get { return Rows.Count; } }
        public RFCStructure this[int index] { get { return Rows[index]; } }
        public RFCStructure AddRow() { return Rows.Add(); }
        public void Clear() { Rows.Clear(); }
        public RFCTable Clone()
        {
            RFCTable copy = new RFCTable();
            copy.Name = Name;
            foreach (RFCTableColumn c in Columns) copy.Columns.Add(c.Name, c.Length, c.Decimals, c.Type, c.Offset);
            return copy;
        }
    }

    public class RFCParameter
    {
        public RFCParameter(string name) { Name = name; ParamValue = string.Empty; }
        public string Name { get; private set; }
        public object ParamValue { get; set; }
    }

    /// <summary>Parameters by name; a name not yet set reads as an empty value.</summary>
    public class RFCParameterCollection
    {
        private readonly Dictionary<string, RFCParameter> _items = new Dictionary<string, RFCParameter>(StringComparer.OrdinalIgnoreCase);
        public RFCParameter this[string name]
        {
            get
            {
                RFCParameter p;
                if (!_items.TryGetValue(name, out p)) _items[name] = p = new RFCParameter(name);
                return p;
            }
        }
        internal string Text(string name)
        {
            RFCParameter p;
            return _items.TryGetValue(name, out p) && p.ParamValue != null ? Convert.ToString(p.ParamValue) : string.Empty;
        }
    }

    public class RFCTableCollection : IEnumerable
    {
        public IEnumerator GetEnumerator() { return _items.Values.GetEnumerator(); }
        private readonly Dictionary<string, RFCTable> _items = new Dictionary<string, RFCTable>(StringComparer.OrdinalIgnoreCase);
        public RFCTable this[string name]
        {
            get
            {
                RFCTable t;
                if (!_items.TryGetValue(name, out t)) _items[name] = t = new RFCTable { Name = name };
                return t;
            }
            set { _items[name] = value; }
        }
        internal bool Contains(string name) { return _items.ContainsKey(name); }
    }

    /// <summary>A remote function module: Exports go to SAP, Imports and Tables come back.</summary>
    public class RFCFunction
    {
        private readonly R3Connection _connection;
        internal RFCFunction(R3Connection connection, string name)
        {
            _connection = connection;
            Name = name;
            Exports = new RFCParameterCollection();
            Imports = new RFCParameterCollection();
            Tables = new RFCTableCollection();
            SapSystem.Describe(this);
        }
        public string Name { get; private set; }
        public RFCParameterCollection Exports { get; private set; }
        public RFCParameterCollection Imports { get; private set; }
        public RFCTableCollection Tables { get; private set; }

        public void Execute()
        {
            _connection.System.Call(this);
        }
    }
}
