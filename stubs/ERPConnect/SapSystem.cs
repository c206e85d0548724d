// Stand-in for the SAP system behind ERPConnect: its tables come from a DataSet XML file (with schema)
// named by the environment variable SAP_SYSTEM (default sap.xml in the working directory). It runs
// RFC_READ_TABLE, EM_GET_NUMBER_OF_ENTRIES, CATT_GET_TABLE_ENTRIES and RFC_GET_FUNCTION_INTERFACE on
// those tables and describes them in its dictionary tables DD02L, DD02T and DD03L; any other function
// module is not found.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ERPConnect
{
    internal class SapSystem
    {
        private readonly DataSet _tables;

        private SapSystem(DataSet tables) { _tables = tables; }

        internal static SapSystem Load()
        {
            string path = Environment.GetEnvironmentVariable("SAP_SYSTEM");
            if (string.IsNullOrEmpty(path)) path = "sap.xml";
            DataSet tables = new DataSet("SAP");
            if (File.Exists(path)) tables.ReadXml(path, XmlReadMode.ReadSchema);
            return new SapSystem(tables);
        }

        internal void Call(RFCFunction function)
        {
            switch (function.Name.ToUpperInvariant())
            {
                case "RFC_READ_TABLE":
                    ReadTable(function);
                    break;
                case "EM_GET_NUMBER_OF_ENTRIES":
                    foreach (RFCStructure row in function.Tables["IT_TABLES"].Rows)
                    {
                        DataTable counted = Table(Convert.ToString(row["TABNAME"]));
                        row["TABROWS"] = counted == null ? 0 : counted.Rows.Count;
                    }
                    break;
                case "CATT_GET_TABLE_ENTRIES":
                    function.Imports["ANZAHL"].ParamValue = Select(function.Exports.Text("TABLE"), function.Exports.Text("WHERE1")).Length;
                    break;
                // Only checks that the module exists. SAP's RFC_GET_FUNCTION_INTERFACE also
                // describes the interface in its PARAMS table, which nothing fills here.
                case "RFC_GET_FUNCTION_INTERFACE":
                    if (!Implements(function.Exports.Text("FUNCNAME")))
                        throw new ERPException("Function module " + function.Exports.Text("FUNCNAME") + " not found", "FU_NOT_FOUND");
                    break;
                default:
                    throw new ERPException("Function module " + function.Name + " not found", "FU_NOT_FOUND");
            }
        }

        private static bool Implements(string name)
        {
            string n = (name ?? string.Empty).Trim().ToUpperInvariant();
            return n == "RFC_READ_TABLE" || n == "EM_GET_NUMBER_OF_ENTRIES" || n == "CATT_GET_TABLE_ENTRIES" || n == "RFC_GET_FUNCTION_INTERFACE";
        }

        /// <summary>Lays out the tables of a function module's interface, as SAP hands them to a new call.</summary>
        internal static void Describe(RFCFunction function)
        {
            // Only this module's table is laid out here, unlike ERPConnect, which takes every
            // module's interface from the system. RFC_READ_TABLE lays out its own tables when it
            // is called.
            if (function.Name.ToUpperInvariant() == "EM_GET_NUMBER_OF_ENTRIES")
            {
                AddColumns(function.Tables["IT_TABLES"], "TABNAME", 30, "TABROWS", 10);
            }
        }

        private DataRow[] Select(string name, string where)
        {
            DataTable table = Table(name);
            if (table == null) throw new ERPException("Table " + name + " is not available", "TABLE_NOT_AVAILABLE");
            return Select(table, where);
        }

        private static DataRow[] Select(DataTable table, string where)
        {
            try
            {
                return table.Select(RowFilter(where));
            }
            catch (Exception e)
            {
                throw new ERPException("Option not valid: " + e.Message, "OPTION_NOT_VALID");
            }
        }

        private DataTable Table(string name)
        {
            name = name.Trim();
            if (_tables.Tables.Contains(name)) return _tables.Tables[name];
            switch (name.ToUpperInvariant())
            {
                case "DD02L": return Dictionary(name, new[] { "TABNAME", "TABCLASS" }, t => new object[] { t.TableName, "TRANSP" }, null);
                // There is one English text per table here, while SAP's DD02T keeps a row for each
                // language that has a text.
                case "DD02T": return Dictionary(name, new[] { "TABNAME", "DDLANGUAGE", "DDTEXT" }, t => new object[] { t.TableName, "E", t.ExtendedProperties["Text"] ?? t.TableName }, null);
                case "DD03L":
                    // DECIMALS is always 000000 here, where SAP's DD03L gives each field's decimal
                    // places.
                    return Dictionary(name, new[] { "TABNAME", "FIELDNAME", "POSITION", "KEYFLAG", "DATATYPE", "LENG", "DECIMALS", "INTTYPE" }, null,
                        t => t.Columns.Cast<DataColumn>().Select(c => new object[] {
                            t.TableName, c.ColumnName, (c.Ordinal + 1).ToString("0000"), t.PrimaryKey.Contains(c) ? "X" : "",
                            DataType(c), Length(t, c).ToString("000000"), "000000", TypeCode(c) }));
            }
            return null;
        }

        private DataTable Dictionary(string name, string[] columns, Func<DataTable, object[]> row, Func<DataTable, IEnumerable<object[]>> rows)
        {
            DataTable result = new DataTable(name);
            foreach (string c in columns) result.Columns.Add(c, typeof(string));
            foreach (DataTable t in _tables.Tables)
            {
                if (row != null) result.Rows.Add(row(t));
                else foreach (object[] r in rows(t)) result.Rows.Add(r);
            }
            return result;
        }

        private static string DataType(DataColumn c)
        {
            switch (TypeCode(c)) { case "I": return "INT4"; case "P": return "DEC"; case "D": return "DATS"; case "T": return "TIMS"; default: return "CHAR"; }
        }

        private static string TypeCode(DataColumn c)
        {
            Type t = c.DataType;
            if (t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(byte)) return "I";
            if (t == typeof(decimal) || t == typeof(double) || t == typeof(float)) return "P";
            if (t == typeof(DateTime)) return "D";
            if (t == typeof(TimeSpan)) return "T";
            return "C";
        }

        private static int Length(DataTable t, DataColumn c)
        {
            if (c.MaxLength > 0) return c.MaxLength;
            int length = 1;
            foreach (DataRow r in t.Rows) length = Math.Max(length, Text(r[c]).Length);
            return length;
        }

        private static string Text(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            if (value is DateTime) return ((DateTime)value).ToString("yyyyMMdd");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>RFC_READ_TABLE: rows of QUERY_TABLE that meet OPTIONS, the FIELDS asked (all when none), into DATA.</summary>
        private void ReadTable(RFCFunction function)
        {
            string name = function.Exports.Text("QUERY_TABLE");
            DataTable table = Table(name);
            if (table == null) throw new ERPException("Table " + name + " is not available", "TABLE_NOT_AVAILABLE");

            RFCTable fields = function.Tables["FIELDS"];
            if (fields.Columns.Count == 0) AddColumns(fields, "FIELDNAME", 30, "OFFSET", 6, "LENGTH", 6, "TYPE", 1, "FIELDTEXT", 60);
            List<DataColumn> columns = new List<DataColumn>();
            if (fields.RowCount == 0)
            {
                foreach (DataColumn c in table.Columns) fields.AddRow()["FIELDNAME"] = c.ColumnName;
            }
            foreach (RFCStructure f in fields.Rows)
            {
                string fieldName = Convert.ToString(f["FIELDNAME"]).Trim();
                if (!table.Columns.Contains(fieldName)) throw new ERPException("Field " + fieldName + " is not valid", "FIELD_NOT_VALID");
                columns.Add(table.Columns[fieldName]);
            }
            int offset = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                int length = Length(table, columns[i]);
                RFCStructure f = fields.Rows[i];
                f["OFFSET"] = offset.ToString("000000");
                f["LENGTH"] = length.ToString("000000");
                f["TYPE"] = TypeCode(columns[i]);
                f["FIELDTEXT"] = string.IsNullOrEmpty(columns[i].Caption) ? columns[i].ColumnName : columns[i].Caption;
                offset += length;
            }

            StringBuilder where = new StringBuilder();
            foreach (RFCStructure line in function.Tables["OPTIONS"].Rows) where.Append(Convert.ToString(line["TEXT"])).Append(' ');
            DataRow[] rows = Select(table, where.ToString());

            RFCTable data = function.Tables["DATA"];
            if (data.Columns.Count == 0) AddColumns(data, "WA", 512);
            if (function.Exports.Text("NO_DATA").Trim().Length > 0) return;
            string delimiter = function.Exports.Text("DELIMITER");
            int skip = Number(function.Exports.Text("ROWSKIPS"));
            int count = Number(function.Exports.Text("ROWCOUNT"));
            foreach (DataRow row in rows.Skip(skip).Take(count > 0 ? count : int.MaxValue))
            {
                StringBuilder wa = new StringBuilder();
                for (int i = 0; i < columns.Count; i++)
                {
                    if (i > 0) wa.Append(delimiter);
                    string value = Text(row[columns[i]]);
                    wa.Append(delimiter.Length > 0 ? value : value.PadRight(Number(Convert.ToString(fields.Rows[i]["LENGTH"]))));
                }
                // Rows are not checked against the 512-character WA. SAP's RFC_READ_TABLE raises
                // DATA_BUFFER_EXCEEDED when the chosen fields are wider.
                data.AddRow()["WA"] = wa.ToString();
            }
        }

        private static void AddColumns(RFCTable table, params object[] nameLength)
        {
            int offset = 0;
            for (int i = 0; i < nameLength.Length; i += 2)
            {
                table.Columns.Add((string)nameLength[i], (int)nameLength[i + 1], 0, RFCTYPE.CHAR, offset);
                offset += (int)nameLength[i + 1];
            }
        }

        private static int Number(string text)
        {
            int value;
            return int.TryParse(text.Trim(), out value) ? value : 0;
        }

        /// <summary>Turns an Open SQL WHERE clause into a DataTable filter.</summary>
        internal static string RowFilter(string where)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < where.Length)
            {
                char ch = where[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                if (ch == '\'')
                {
                    int end = i + 1;
                    while (end < where.Length && !(where[end] == '\'' && (end + 1 >= where.Length || where[end + 1] != '\''))) end += where[end] == '\'' ? 2 : 1;
                    tokens.Add(where.Substring(i, Math.Min(end + 1, where.Length) - i));
                    i = end + 1;
                }
                else if ("()=<>,".IndexOf(ch) >= 0)
                {
                    int len = (i + 1 < where.Length && (where.Substring(i, 2) == "<=" || where.Substring(i, 2) == ">=" || where.Substring(i, 2) == "<>")) ? 2 : 1;
                    tokens.Add(where.Substring(i, len));
                    i += len;
                }
                else
                {
                    int start = i;
                    while (i < where.Length && !char.IsWhiteSpace(where[i]) && "()=<>,'".IndexOf(where[i]) < 0) i++;
                    tokens.Add(where.Substring(start, i - start));
                }
            }

            Dictionary<string, string> ops = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "EQ", "=" }, { "NE", "<>" }, { "GT", ">" }, { "LT", "<" }, { "GE", ">=" }, { "LE", "<=" } };
            HashSet<string> words = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AND", "OR", "NOT", "LIKE", "IN", "IS", "NULL" };
            StringBuilder filter = new StringBuilder();
            for (int t = 0; t < tokens.Count; t++)
            {
                string token = tokens[t];
                if (t + 4 < tokens.Count && string.Equals(tokens[t + 1], "BETWEEN", StringComparison.OrdinalIgnoreCase))
                {
                    filter.AppendFormat("([{0}] >= {1} AND [{0}] <= {2}) ", token, tokens[t + 2], tokens[t + 4]);
                    t += 4;
                }
                else if (ops.ContainsKey(token)) filter.Append(ops[token]).Append(' ');
                else if (token.StartsWith("'") || words.Contains(token) || "()=<>,<=>=<>".Contains(token)) filter.Append(token).Append(' ');
                else filter.Append('[').Append(token).Append("] ");
            }
            return filter.ToString().Trim();
        }
    }
}
