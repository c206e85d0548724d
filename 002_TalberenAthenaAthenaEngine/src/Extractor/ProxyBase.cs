/*
 * Calls the SAP function RHF4_RFC_FIELD_VALUE_REQUEST over an ERPConnect R3Connection and returns
 * its RETURN_TAB table wrapped in typed classes. ProxyBase holds the connection and a unicode
 * factor that scales every column length and offset in the table layouts. A call opens the
 * connection if Ping fails, sets two export parameters, binds an empty RETURN_TAB table, raises
 * the static GUILaunched event with true before execution and with false in a finally block, and
 * then closes the connection. RETURN_TABTable, RETURN_TABStructureCollection and
 * RETURN_TABStructure wrap the RFC table, its rows and each row, expose the columns as string
 * properties, and support enumeration and IListSource data binding.
 */
using ERPConnect;
using System;
using Talberen.Common.SapConnectorApi;
using System.Collections;
using System.ComponentModel;
using Microsoft.Win32;
using log4net;


namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Summary description for RFCHelpers.
    /// </summary>
    public class ProxyBase
    {
        /// <summary>
        /// Static, so one subscriber list serves every ProxyBase instance. Because the false raise
        /// sits in the finally block, a subscriber can get false without a preceding true if the
        /// call throws before the true raise.
        /// </summary>
        public static event IsGUILaunched GUILaunched;
        /// <summary>
        /// Multiplies every column length and offset in the RETURN_TAB layouts, e.g. a factor of 2
        /// gives FIELDVAL 264 bytes at offset 128 instead of 132 bytes at offset 64.
        /// </summary>
        private int mintUnicodeFactor = 0;

        /// <summary>
        /// Only creates the connection object; it is opened on demand inside
        /// RHF4_RFC_FIELD_VALUE_REQUEST.
        /// </summary>
        public ProxyBase(string connectionString, int pintUnicodeFactor)
        {
            this.Connection = new ERPConnect.R3Connection(connectionString);
            this.mintUnicodeFactor = pintUnicodeFactor;
        }

        public ProxyBase(Talberen.Common.SapConnectorApi.SapConnector objSapConnector, int pintUnicodeFactor)
        {
            this.Connection = objSapConnector.SapConnectionObj;
            this.mintUnicodeFactor = pintUnicodeFactor;
        }

        public ProxyBase(ERPConnect.R3Connection pobjConnection, int pintUnicodeFactor)
        {
            this.Connection = pobjConnection;
            this.mintUnicodeFactor = pintUnicodeFactor;
        }

        /// <summary>
        /// Read-only access for subclasses, so their own table layouts can use the same factor as
        /// this class.
        /// </summary>
        protected int MintUnicodeFactor
        {
            get { return this.mintUnicodeFactor; }
        }

        /// <summary>
        /// Set by every constructor and used by each RFC call; RHF4_RFC_FIELD_VALUE_REQUEST closes
        /// it when it finishes.
        /// </summary>
        protected ERPConnect.R3Connection Connection = null;

      
        /// <summary>
        /// Fills RETURN_TAB for the given field and table. The returned wrapper holds rows already
        /// read, since the connection is closed before the caller gets it.
        /// </summary>
        public RETURN_TABTable RHF4_RFC_FIELD_VALUE_REQUEST(string FIELDNAME, string TABNAME)
        {
            try
            {
                // Make Sure the Connection is Open

                if (this.Connection.Ping() == false)
                {
                    // Opens only when Ping reports no live connection, so an already open
                    // connection is reused for this call.
                    this.Connection.Open();
                }

                // Function Definition

                RFCFunction Function = this.Connection.CreateFunction("RHF4_RFC_FIELD_VALUE_REQUEST");
                Function.Exports["FIELDNAME"].ParamValue = FIELDNAME;
                Function.Exports["TABNAME"].ParamValue = TABNAME;
                // Uses the same unicode factor as the connection so the column widths match what
                // the server sends back.
                RETURN_TABTable table0 = new RETURN_TABTable(this.mintUnicodeFactor);
                // The table name is set to match the key it is bound under in Function.Tables.
                table0.Table.Name = "RETURN_TAB";
                Function.Tables["RETURN_TAB"] = table0.Table;

                // Null check is needed because raising an event with no subscribers would throw.
                if (GUILaunched != null)
                {
                    GUILaunched(this, new GUILauncherArgs(true));
                }

                // Execution

                Function.Execute();

                return table0;
            }
            finally
            {
                if (GUILaunched != null)
                {
                    GUILaunched(this, new GUILauncherArgs(false));
                }

                // Runs even when Execute throws, so a failed call still closes the connection.
                this.Connection.Close();
            }
        }

        public class RETURN_TABTable : System.Collections.Generic.IEnumerable<RETURN_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCTable _table;

            public RFCTable Table
            {
                get { return this._table; }
            }

            public int RowCount
            {
                get { return this._table.RowCount; }
            }

            public RETURN_TABStructureCollection Rows
            {
                get
                {
                    // Builds a new wrapper on every access, each starting at position -1, so
                    // separate reads of Rows enumerate independently.
                    return new RETURN_TABStructureCollection(this._table.Rows);
                }
            }

            public RETURN_TABStructure this[int index]
            {
                get
                {
                    // Each indexer access wraps the underlying row afresh; writes through its
                    // properties go to the RFC table itself.
                    return new RETURN_TABStructure(this._table[index]);
                }
            }

            public RETURN_TABTable(int pintUnicodeFactor)
            {
                this._table = new RFCTable();
                // Each offset equals the previous offset plus the previous length: 0, 30, 60, 64,
                // 196, so a row spans 328 bytes at factor 1 and 656 at factor 2.
                this._table.Columns.Add("SHLPNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 0);
                this._table.Columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 30 * pintUnicodeFactor);
                this._table.Columns.Add("RECORDPOS", 4 * pintUnicodeFactor, 0, RFCTYPE.NUM, 60 * pintUnicodeFactor);
                this._table.Columns.Add("FIELDVAL", 132 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 64 * pintUnicodeFactor);
                this._table.Columns.Add("RETFIELD", 132 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 196 * pintUnicodeFactor);
            }

            public RETURN_TABTable(RFCTable table)
            {
                this._table = table;
            }

            public RETURN_TABStructure AddRow()
            {
                return new RETURN_TABStructure(this._table.AddRow());
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                // Goes through Rows, so each enumeration gets its own fresh collection and
                // position.
                return this.Rows.GetEnumerator();
            }

            System.Collections.Generic.IEnumerator<RETURN_TABStructure> System.Collections.Generic.IEnumerable<RETURN_TABStructure>.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies the rows into a new List, so a bound control sees a snapshot rather than the
            /// live RFC table.
            /// </summary>
            public System.Collections.IList GetList()
            {
                System.Collections.Generic.List<RETURN_TABStructure> list = new System.Collections.Generic.List<RETURN_TABStructure>();

                System.Collections.Generic.IEnumerator<RETURN_TABStructure> enumerator = this.Rows.GetEnumerator();

                if (null != enumerator)
                {
                    while (enumerator.MoveNext())
                    {
                        list.Add(enumerator.Current);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Typed view over one RFC row; every property reads and writes the named column directly
        /// in the wrapped RFCStructure.
        /// </summary>
        public class RETURN_TABStructure
        {
            private RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure
            {
                get { return this._structure; }
            }

            public string SHLPNAME
            {
                // The RFCStructure indexer returns object, so the value is cast to string.
                get { return (string)this._structure["SHLPNAME"]; }
                set { this._structure["SHLPNAME"] = value; }
            }

            public string FIELDNAME
            {
                get { return (string)this._structure["FIELDNAME"]; }
                set { this._structure["FIELDNAME"] = value; }
            }

            public string RECORDPOS
            {
                // RECORDPOS is a NUM column, but it is read and written here as a string.
                get { return (string)this._structure["RECORDPOS"]; }
                set { this._structure["RECORDPOS"] = value; }
            }

            public string FIELDVAL
            {
                get { return (string)this._structure["FIELDVAL"]; }
                set { this._structure["FIELDVAL"] = value; }
            }

            public string RETFIELD
            {
                get { return (string)this._structure["RETFIELD"]; }
                set { this._structure["RETFIELD"] = value; }
            }

            /// <summary>
            /// Builds a standalone row with the same layout as the RETURN_TABTable constructor; the
            /// two column lists have to change together.
            /// </summary>
            public RETURN_TABStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("SHLPNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 0);
                columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 30 * pintUnicodeFactor);
                columns.Add("RECORDPOS", 4 * pintUnicodeFactor, 0, RFCTYPE.NUM, 60 * pintUnicodeFactor);
                columns.Add("FIELDVAL", 132 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 64 * pintUnicodeFactor);
                columns.Add("RETFIELD", 132 * pintUnicodeFactor, 0, RFCTYPE.CHAR, 196 * pintUnicodeFactor);
                this._structure = new RFCStructure(columns);
            }

            public RETURN_TABStructure(RFCStructure structure)
            {
                this._structure = structure;
            }
        }

        /// <summary>
        /// Serves as both the enumerable and its own enumerator, so _position is shared by every
        /// consumer of one instance.
        /// </summary>
        public class RETURN_TABStructureCollection : System.Collections.Generic.IEnumerator<RETURN_TABStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<RETURN_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            private int _position;

            RETURN_TABStructure System.Collections.Generic.IEnumerator<RETURN_TABStructure>.Current
            {
                // Before the first MoveNext, _position is -1, so reading Current then indexes row
                // -1.
                get { return this[this._position]; }
            }

            public object Current
            {
                get { return this[this._position]; }
            }

            public RETURN_TABStructure this[int index]
            {
                get
                {
                    return new RETURN_TABStructure(this._collection[index]);
                }
            }

            public RETURN_TABStructureCollection(RFCStructureCollection collection)
            {
                this._collection = collection;
                this._position = -1;
            }

            public System.Collections.Generic.IEnumerator<RETURN_TABStructure> GetEnumerator()
            {
                // Returns this instance rather than a new enumerator, so a second enumeration of
                // the same object continues from the current position unless Reset is called.
                return (this);
            }

            public bool MoveNext()
            {
                // Pre-increments and compares with the row count, e.g. with 3 rows MoveNext
                // returns true at positions 0, 1 and 2 and false at 3.
                return (++this._position < ((System.Collections.CollectionBase)this._collection).Count);
            }

            public void Reset()
            {
                this._position = -1;
            }

            /// <summary>
            /// Holds nothing to release; it exists to satisfy IEnumerator&lt;T&gt;.
            /// </summary>
            public void Dispose()
            {
            }

            public RETURN_TABStructure Add()
            {
                // Appends a row to the underlying RFC collection and returns a wrapper over it.
                return new RETURN_TABStructure(this._collection.Add());
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return (this);
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            public System.Collections.IList GetList()
            {
                System.Collections.Generic.List<RETURN_TABStructure> list = new System.Collections.Generic.List<RETURN_TABStructure>();

                // Since GetEnumerator returns this, building the list advances this instance's
                // position to the end, and a later GetList on the same instance without Reset
                // returns an empty list.
                System.Collections.Generic.IEnumerator<RETURN_TABStructure> enumerator = this.GetEnumerator();

                if (null != enumerator)
                {
                    while (enumerator.MoveNext())
                    {
                        list.Add(enumerator.Current);
                    }
                }

                return list;
            }
        }




    }

}
