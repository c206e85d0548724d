// Stand-in for ADODB.Recordset, Fields, Field and Command: a static (fully read) result of an ODBC
// query.
using System;
using System.Data;
using System.Data.Odbc;

namespace ADODB
{
    public class Recordset
    {
        private DataTable table;
        private int position;

        public Recordset()
        {
        }

        internal Recordset(DataTable theTable)
        {
            table = theTable;
        }

        public bool EOF { get { return position >= table.Rows.Count; } }

        public int State { get { return table != null ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed; } }

        public Fields Fields { get { return new Fields(table, table.Rows[position]); } }

        /// <summary>
        /// Source is SQL text or a Command; ActiveConnection a Connection or a connection string
        /// (ignored when Source is a Command).
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            // CursorType, LockType and Options are ignored and the whole result is read at once,
            // whereas ADO opens the cursor and locking they ask for.
            Command command = Source as Command;
            OdbcConnection own = null;
            OdbcCommand odbc;
            if (command != null)
            {
                odbc = new OdbcCommand(command.CommandText, command.ActiveConnection.connection);
                foreach (OdbcParameter parameter in command.Parameters.list)
                {
                    odbc.Parameters.Add(parameter);
                }
            }
            else if (ActiveConnection is Connection)
            {
                odbc = new OdbcCommand((string)Source, ((Connection)ActiveConnection).connection);
            }
            else
            {
                own = new OdbcConnection(Connection.ToOdbc((string)ActiveConnection));
                own.Open();
                odbc = new OdbcCommand((string)Source, own);
            }
            try
            {
                table = new DataTable();
                new OdbcDataAdapter(odbc).Fill(table);
                position = 0;
            }
            finally
            {
                if (own != null)
                {
                    own.Close();
                }
            }
        }

        public void MoveNext()
        {
            // Moving on when EOF is already true raises no error here, unlike ADO, which raises
            // one.
            position++;
        }

        public void Close()
        {
            table = null;
        }
    }

    public class RecordsetClass : Recordset
    {
    }

    public class Fields
    {
        private readonly DataTable table;
        private readonly DataRow row;

        internal Fields(DataTable theTable, DataRow theRow)
        {
            table = theTable;
            row = theRow;
        }

        public int Count { get { return table.Columns.Count; } }

        public Field this[int index] { get { return new Field(table.Columns[index], row); } }

        public Field this[string name] { get { return new Field(table.Columns[name], row); } }
    }

    public class Field
    {
        private readonly DataColumn column;
        private readonly DataRow row;

        internal Field(DataColumn theColumn, DataRow theRow)
        {
            column = theColumn;
            row = theRow;
        }

        public string Name { get { return column.ColumnName; } }

        public object Value { get { return row[column]; } }

        /// <summary>Text columns report adVarWChar; ODBC results hold no chapters.</summary>
        public DataTypeEnum Type { get { return column.DataType == typeof(string) ? DataTypeEnum.adVarWChar : DataTypeEnum.adEmpty; } }
    }

    public class Command
    {
        private readonly Parameters parameters = new Parameters();

        public Connection ActiveConnection { get; set; }
        public string CommandText { get; set; }
        public CommandTypeEnum CommandType { get; set; }
        public Parameters Parameters { get { return parameters; } }

        public OdbcParameter CreateParameter(string Name, DataTypeEnum Type, ParameterDirectionEnum Direction, int Size, object Value)
        {
            // Type and Direction are ignored, so every parameter is an NVarChar input, whereas ADO
            // creates the parameter with the type and direction given.
            OdbcParameter parameter = new OdbcParameter(Name, OdbcType.NVarChar, Size);
            parameter.Value = Value;
            return parameter;
        }
    }

    public class Parameters
    {
        internal readonly System.Collections.Generic.List<OdbcParameter> list = new System.Collections.Generic.List<OdbcParameter>();

        public void Append(object Object)
        {
            list.Add((OdbcParameter)Object);
        }
    }
}
