// Stand-in for ERPConnect.Utils.ReadTable: reads an SAP table through RFC_READ_TABLE (or the custom
// function set by SetCustomFunctionName) into a DataTable.
using System;
using System.Collections.Generic;
using System.Data;

namespace ERPConnect.Utils
{
    public class ReadTableField
    {
        public string FieldName { get; internal set; }
        public string FieldText { get; internal set; }
        public int Offset { get; internal set; }
        public int Length { get; internal set; }
        public string Type { get; internal set; }
    }

    public class ReadTableFieldCollection : List<ReadTableField> { }

    public class ReadTable
    {
        private readonly R3Connection _connection;
        private readonly List<string> _fieldNames = new List<string>();
        private string _functionName = "RFC_READ_TABLE";

        public ReadTable(R3Connection connection)
        {
            _connection = connection;
            Fields = new ReadTableFieldCollection();
            Delimiter = string.Empty;
            WhereClause = string.Empty;
        }

        public string TableName { get; set; }
        public string WhereClause { get; set; }
        public int RowCount { get; set; }
        public int RowSkip { get; set; }
        public string Delimiter { get; set; }
        public DataTable Result { get; private set; }
        public ReadTableFieldCollection Fields { get; private set; }

        public void AddField(string fieldName) { _fieldNames.Add(fieldName); }

        /// <summary>Asks for every field of the table (no data) and fills Fields.</summary>
        public void RetrieveAllFieldsOfTable()
        {
            _fieldNames.Clear();
            int rowCount = RowCount;
            RowCount = 1;
            Run();
            RowCount = rowCount;
        }

        public void SetCustomFunctionName(string functionName) { _functionName = functionName; }

        public void Run()
        {
            RFCFunction function = _connection.CreateFunction(_functionName);
            function.Exports["QUERY_TABLE"].ParamValue = TableName;
            function.Exports["DELIMITER"].ParamValue = Delimiter;
            function.Exports["ROWCOUNT"].ParamValue = RowCount;
            function.Exports["ROWSKIPS"].ParamValue = RowSkip;
            RFCTable options = function.Tables["OPTIONS"];
            options.Columns.Add("TEXT", 72, 0, RFCTYPE.CHAR, 0);
            // The clause goes over in lines of up to 72 characters, broken between words.
            string line = string.Empty;
            foreach (string word in (WhereClause ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > 72)
                {
                    options.AddRow()["TEXT"] = line;
                    line = string.Empty;
                }
                line = line.Length == 0 ? word : line + " " + word;
            }
            if (line.Length > 0) options.AddRow()["TEXT"] = line;
            RFCTable fields = function.Tables["FIELDS"];
            fields.Columns.Add("FIELDNAME", 30, 0, RFCTYPE.CHAR, 0);
            fields.Columns.Add("OFFSET", 6, 0, RFCTYPE.NUM, 30);
            fields.Columns.Add("LENGTH", 6, 0, RFCTYPE.NUM, 36);
            fields.Columns.Add("TYPE", 1, 0, RFCTYPE.CHAR, 42);
            fields.Columns.Add("FIELDTEXT", 60, 0, RFCTYPE.CHAR, 43);
            foreach (string name in _fieldNames) fields.AddRow()["FIELDNAME"] = name;

            function.Execute();

            Fields.Clear();
            DataTable result = new DataTable(TableName);
            foreach (RFCStructure f in fields.Rows)
            {
                ReadTableField field = new ReadTableField
                {
                    FieldName = Convert.ToString(f["FIELDNAME"]).Trim(),
                    FieldText = Convert.ToString(f["FIELDTEXT"]).Trim(),
                    Offset = int.Parse(Convert.ToString(f["OFFSET"])),
                    Length = int.Parse(Convert.ToString(f["LENGTH"])),
                    Type = Convert.ToString(f["TYPE"])
                };
                Fields.Add(field);
                result.Columns.Add(field.FieldName, typeof(string));
            }
            foreach (RFCStructure row in function.Tables["DATA"].Rows)
            {
                string wa = Convert.ToString(row["WA"]);
                DataRow r = result.NewRow();
                if (Delimiter.Length > 0)
                {
                    string[] values = wa.Split(new[] { Delimiter }, StringSplitOptions.None);
                    for (int i = 0; i < Fields.Count && i < values.Length; i++) r[i] = values[i];
                }
                else
                {
                    for (int i = 0; i < Fields.Count; i++)
                        r[i] = Fields[i].Offset < wa.Length ? wa.Substring(Fields[i].Offset, Math.Min(Fields[i].Length, wa.Length - Fields[i].Offset)).TrimEnd() : string.Empty;
                }
                result.Rows.Add(r);
            }
            Result = result;
        }
    }
}
