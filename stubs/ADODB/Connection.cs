// Stand-in for ADODB.Connection: an ODBC connection (System.Data.Odbc). An OLE DB "Provider=" part
// of the connection string is dropped; the rest must be an ODBC connection string (DSN= or Driver=).
using System;
using System.Data;
using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace ADODB
{
    public class Connection
    {
        private readonly Errors errors = new Errors();
        internal OdbcConnection connection;

        public string ConnectionString { get; set; }
        public string Provider { get; set; }
        public Errors Errors { get { return errors; } }

        public int State
        {
            get { return connection != null && connection.State == ConnectionState.Open ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed; }
        }

        internal static string ToOdbc(string theConnectionString)
        {
            return Regex.Replace(theConnectionString, @"(^|;)\s*Provider\s*=[^;]*;?", "$1", RegexOptions.IgnoreCase);
        }

        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                this.ConnectionString = ConnectionString;
            }
            string odbc = ToOdbc(this.ConnectionString);
            if (!string.IsNullOrEmpty(UserID))
            {
                odbc += ";UID=" + UserID + ";PWD=" + Password;
            }
            connection = new OdbcConnection(odbc);
            errors.Clear();
            try
            {
                connection.Open();
            }
            catch (OdbcException e)
            {
                foreach (OdbcError error in e.Errors)
                {
                    errors.Add(error.Message);
                }
                throw;
            }
        }

        public void Close()
        {
            connection.Close();
        }

        /// <summary>
        /// Columns only: the restrictions are catalog, schema, table; DATA_TYPE is given as an ADO
        /// type code.
        /// </summary>
        public Recordset OpenSchema(SchemaEnum Schema, object Restrictions, object SchemaID)
        {
            // Schema and SchemaID are ignored, and only COLUMN_NAME and DATA_TYPE come back. ADO's
            // column schema also gives table names, sizes and more.
            object[] restrictions = (object[])Restrictions;
            DataTable columns = connection.GetSchema("Columns", new string[] { (string)restrictions[0], (string)restrictions[1], (string)restrictions[2] });
            DataTable table = new DataTable();
            table.Columns.Add("COLUMN_NAME", typeof(string));
            table.Columns.Add("DATA_TYPE", typeof(int));
            foreach (DataRow row in columns.Rows)
            {
                table.Rows.Add(row["COLUMN_NAME"], ToAdoType(Convert.ToInt32(row["DATA_TYPE"])));
            }
            return new Recordset(table);
        }

        private static int ToAdoType(int theOdbcType)
        {
            switch (theOdbcType)
            {
                case 1: return (int)DataTypeEnum.adChar;
                case 12: return (int)DataTypeEnum.adVarChar;
                case -1: return (int)DataTypeEnum.adLongVarChar;
                case -8: return (int)DataTypeEnum.adWChar;
                case -9: return (int)DataTypeEnum.adVarWChar;
                case -10: return (int)DataTypeEnum.adLongVarWChar;
                default: return theOdbcType;
            }
        }
    }

    public class ConnectionClass : Connection
    {
    }

    /// <summary>The driver's messages from the last failed Open.</summary>
    public class Errors
    {
        private readonly System.Collections.Generic.List<string> messages = new System.Collections.Generic.List<string>();

        public void Clear()
        {
            messages.Clear();
        }

        internal void Add(string theMessage)
        {
            messages.Add(theMessage);
        }

        public int Count
        {
            get { return messages.Count; }
        }

        public string this[int index]
        {
            get { return messages[index]; }
        }
    }
}
