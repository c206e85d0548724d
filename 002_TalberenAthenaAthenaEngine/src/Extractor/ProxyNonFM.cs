/*
 * Calls four standard SAP function modules (CATT_GET_TABLE_ENTRIES, RFC_READ_TABLE,
 * AUTHORITY_CHECK and RFC_GET_FUNCTION_INTERFACE) over the ERPConnect connection held by
 * ProxyBase. It also defines typed wrappers for the DATA, FIELDS and OPTIONS tables that
 * RFC_READ_TABLE exchanges. Each call runs in the same order: ping and reopen the connection if
 * needed, create the function by name, set the exports, bind any tables under their parameter
 * names, then execute. Only two calls read anything back: the count from ANZAHL and the filled
 * DATA table. The Table, Structure and StructureCollection types are views over ERPConnect objects
 * that read and write columns by name, with widths scaled by the Unicode factor when built from
 * one.
 */
using System;
using Talberen.Common.SapConnectorApi;
using ERPConnect;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Handles the logic related to the communication with the common non-FM functions through the connection object.
    /// </summary>
    public class ProxyNonFM : ProxyBase
    {
        /// <summary>
        /// Initializes this connection object
        /// </summary>
        /// <param name="connectionString">the connectionstring for erpconnect</param>
        public ProxyNonFM(string connectionString, int pintUnicodeFactor)
            : base(connectionString, pintUnicodeFactor)
        { }

        /// <summary>
        /// Copy constructor for SAP connector object
        /// </summary>
        /// <param name="objSapConnector">This Object's content will be copied to current object</param>
        public ProxyNonFM(SapConnector objSapConnector, int pintUnicodeFactor)
            : base(objSapConnector, pintUnicodeFactor)
        { }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="pobjConnection">Connection to be copied to current connection.</param>
        public ProxyNonFM(R3Connection pobjConnection, int pintUnicodeFactor)
            : base(pobjConnection, pintUnicodeFactor)
        { }


        ///<summary>
        ///SAP Function Module: CATT_GET_TABLE_ENTRIES<br></br>
        /// returns the count of the records in the given table. 
        /// As this is a non-FM function and called using the direct SQl query from the AthenaEngine<br></br>
        /// Direct call may not work as the standard queries are timing out 
        ///</summary>
        ///<param name="TABLE"> Table Name</param>
        ///<param name="WHERE1"> Where Clause </param>
        ///<returns><br></br> Count of the records</returns>
        public int CATT_GET_TABLE_ENTRIES(string TABLE, string WHERE1)
        {
            //==================================
            // Check that connection is valid
            //==================================
            if (!Connection.Ping())
                Connection.Open();

            //==================================
            // Call the function
            //==================================
            ERPConnect.RFCFunction myFunction = Connection.CreateFunction("CATT_GET_TABLE_ENTRIES");

            // Exports section
            myFunction.Exports["TABLE"].ParamValue = TABLE;
            // TABLE and WHERE1 are passed through unchanged; together they decide which rows of
            // which table the module counts.
            myFunction.Exports["WHERE1"].ParamValue = WHERE1;

            // The ping-and-open step above runs before CreateFunction, so the function is created
            // and executed on a connection that has just been checked or reopened.
            myFunction.Execute();

            // ANZAHL is unboxed with a direct (int) cast, unlike the Convert.ToInt32 used for
            // RTNROWCOUNT in the LDB call, so the import value has to be a boxed Int32; a value of
            // any other type makes the cast throw InvalidCastException.
            return (int)myFunction.Imports["ANZAHL"].ParamValue;
        }


        ///<summary>
        ///SAP Function Module: RFC_READ_TABLE<br></br>
        ///</summary>
        ///<param name="DELIMITER"> Field delimiter</param>
        ///<param name="NO_DATA"> Character Field: length 1</param>
        ///<param name="QUERY_TABLE"> Table name</param>
        ///<param name="ROWCOUNT"> Numeric 10.0 N</param>
        ///<param name="ROWSKIPS"> Numeric 10.0 N</param>
        ///<param name="fieldstable"><br></br> Fields to be extracted</param>
        ///<param name="optionstable"><br></br> Filter condition</param>
        ///<returns><br></br> Results table</returns>
        public DATATable RFC_READ_TABLE(
                string DELIMITER,
                string NO_DATA,
                string QUERY_TABLE,
                int ROWCOUNT,
                int ROWSKIPS,
                FIELDSTable fieldstable,    //Imported type
                OPTIONSTable optionstable   //Imported type
            )
        {
            //==================================
            // Check that connection is valid
            //==================================
            if (!Connection.Ping())
                Connection.Open();

            //==================================
            // Call the function
            //==================================
            ERPConnect.RFCFunction myFunction = Connection.CreateFunction("RFC_READ_TABLE");

            // Exports section
            myFunction.Exports["DELIMITER"].ParamValue = DELIMITER;
            // NO_DATA, QUERY_TABLE, ROWCOUNT and ROWSKIPS are handed to the module unchanged;
            // DELIMITER above is the character the module places between field values in each
            // result line.
            myFunction.Exports["NO_DATA"].ParamValue = NO_DATA;
            myFunction.Exports["QUERY_TABLE"].ParamValue = QUERY_TABLE;
            myFunction.Exports["ROWCOUNT"].ParamValue = ROWCOUNT;
            // ROWSKIPS together with ROWCOUNT lets a caller read the table in pages: for example,
            // ROWSKIPS 1000 with ROWCOUNT 500 asks for at most five hundred rows following the
            // first thousand.
            myFunction.Exports["ROWSKIPS"].ParamValue = ROWSKIPS;

            // Tables section
            DATATable DATA = new DATATable(MintUnicodeFactor);
            // The DATA table is created here rather than by the caller, using the base class's
            // MintUnicodeFactor; each result row is a single 512×factor CHAR line in column WA
            // that holds the selected fields joined by DELIMITER.
            DATA.Table.Name = "DATA";
            myFunction.Tables["DATA"] = DATA.Table;
            // The caller's FIELDS and OPTIONS tables are renamed to their parameter keys and bound
            // as they are, so whatever rows they hold at this point are exactly what the module
            // receives.
            fieldstable.Table.Name = "FIELDS";
            myFunction.Tables["FIELDS"] = fieldstable.Table;
            optionstable.Table.Name = "OPTIONS";
            myFunction.Tables["OPTIONS"] = optionstable.Table;

            // Execute fills the bound tables in place, so the DATA wrapper created above already
            // holds the returned lines when it is handed back, with no copy made.
            myFunction.Execute();

            return DATA;
        }


        ///<summary>
        ///SAP Function Module: AUTHORITY_CHECK<br></br>
        ///</summary>
        ///<param name="FIELD1"> Authorization Field</param>
        ///<param name="FIELD2"> Authorization field </param>
        ///<param name="OBJECT1"> Authorization Object to be Checked</param>
        ///<param name="USER"> User to be checked</param>
        ///<param name="VALUE1"> Authorization value</param>
        ///<param name="VALUE2"> Authorization value </param>
        public void AUTHORITY_CHECK(
                string FIELD1,
                string FIELD2,
                string OBJECT1,
                string USER,
                string VALUE1,
                string VALUE2
        )
        {
            //==================================
            // Check that connection is valid
            //==================================
            if (!Connection.Ping())
                Connection.Open();

            //==================================
            // Call the function
            //==================================
            ERPConnect.RFCFunction myFunction = Connection.CreateFunction("AUTHORITY_CHECK");

            // Exports section
            myFunction.Exports["FIELD1"].ParamValue = FIELD1;
            myFunction.Exports["FIELD2"].ParamValue = FIELD2;
            // The OBJECT1 argument is exported under the parameter name OBJECT; in this method it
            // is the only parameter whose C# name differs from the module's name.
            myFunction.Exports["OBJECT"].ParamValue = OBJECT1;
            myFunction.Exports["USER"].ParamValue = USER;
            myFunction.Exports["VALUE1"].ParamValue = VALUE1;
            myFunction.Exports["VALUE2"].ParamValue = VALUE2;

            // No import or table is read after Execute and the method returns void, so the caller
            // gets nothing back beyond the call completing normally.
            myFunction.Execute();
        }


        ///<summary>
        ///SAP Function Module: RFC_GET_FUNCTION_INTERFACE<br></br>
        ///</summary>
        ///<param name="FUNCNAME"> Name of Function Module</param>
        ///<param name="LANGUAGE"> Language</param>
        public void RFC_GET_FUNCTION_INTERFACE(string FUNCNAME, string LANGUAGE, string NONE_UNICODE_LENGTH)
        {
            //==================================
            // Check that connection is valid
            //==================================
            if (!Connection.Ping())
                Connection.Open();

            //==================================
            // Call the function
            //==================================
            ERPConnect.RFCFunction myFunction = Connection.CreateFunction("RFC_GET_FUNCTION_INTERFACE");

            // Exports section
            myFunction.Exports["FUNCNAME"].ParamValue = FUNCNAME;
            myFunction.Exports["LANGUAGE"].ParamValue = LANGUAGE;

            myFunction.Execute();
        }

        /// <summary>
        /// DATATable wraps the RFCTable that receives RFC_READ_TABLE result lines; it also
        /// remembers the Unicode factor so the structure property can build a detached row from it.
        /// </summary>
        public class DATATable : IEnumerable<DATAStructure>, IListSource
        {
            ERPConnect.RFCTable _table;
            /// <summary>
            /// Set only by the int constructor; a DATATable built from an existing RFCTable keeps
            /// the default value 0.
            /// </summary>
            private int _intUnicodeFactor;

            public ERPConnect.RFCTable Table
            {
                get { return _table; }
            }

            public int RowCount
            {
                get { return _table.RowCount; }
            }

            /// <summary>
            /// Rows makes a new DATAStructureCollection on each access, giving every enumeration of
            /// this table a fresh cursor at -1.
            /// </summary>
            public DATAStructureCollection Rows
            {
                get { return new DATAStructureCollection(_table.Rows); }
            }

            public DATAStructure this[int index]
            {
                get { return new DATAStructure((ERPConnect.RFCStructure)_table[index]); }
            }

            /// <summary>
            /// Each access builds a new detached DATAStructure from _intUnicodeFactor; it is not
            /// attached to this table (AddRow is the way to get a row that is). Its WA column is
            /// 4010×factor wide, against 512×factor for the table's own WA, and with a factor of 0
            /// its width is 0.
            /// </summary>
            public DATAStructure structure
            {
                get { return new DATAStructure(_intUnicodeFactor); }
            }

            /// <summary>
            /// One CHAR column WA of 512 characters per factor, so with a factor of 2 each line is
            /// 1024 wide; unlike the QWHERE layout, no offset argument is passed.
            /// </summary>
            public DATATable(int pintUnicodeFactor)
            {
                _intUnicodeFactor = pintUnicodeFactor;

                _table = new ERPConnect.RFCTable();
                _table.Columns.Add("WA", 512 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
            }

            /// <summary>
            /// Wraps an existing table as it is; the Unicode factor stays 0 here, which is what the
            /// structure property then uses.
            /// </summary>
            public DATATable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Appends a row to the underlying table and returns a wrapper whose WA property writes
            /// into that row.
            /// </summary>
            public DATAStructure AddRow()
            {
                return new DATAStructure(_table.AddRow());
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            IEnumerator<DATAStructure> IEnumerable<DATAStructure>.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Returns a new List of wrappers over the current rows for data binding; rows added
            /// afterwards are not reflected in the returned list.
            /// </summary>
            public IList GetList()
            {
                List<DATAStructure> result = new List<DATAStructure>();

                IEnumerator<DATAStructure> loopVar = Rows.GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// DATAStructure wraps a single WA text line; its getter casts the stored column value to
        /// String.
        /// </summary>
        public class DATAStructure
        {
            ERPConnect.RFCStructure _structure;
            /// <summary>
            /// Browsable(false) hides the raw ERPConnect structure from designers and bound grids
            /// so that only WA is shown.
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure
            {
                get { return _structure; }
            }

            public String WA
            {
                get { return (String)_structure["WA"]; }
                set { _structure["WA"] = value; }
            }

            /// <summary>
            /// Builds a standalone row whose WA column is 4010×factor wide, for example 8020 with a
            /// factor of 2; it belongs to no table.
            /// </summary>
            public DATAStructure(int pintUnicodeFactor)
            {
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("WA", 4010 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                _structure = new ERPConnect.RFCStructure(columns);
            }

            public DATAStructure(ERPConnect.RFCStructure structure)
            {
                _structure = structure;
            }
        }

        /// <summary>
        /// Like the other StructureCollection types, this collection is its own enumerator:
        /// GetEnumerator returns the same instance, so one instance yields its rows once until
        /// Reset is called.
        /// </summary>
        public class DATAStructureCollection : IEnumerator<DATAStructure>, IEnumerable<DATAStructure>, IListSource
        {
            private ERPConnect.RFCStructureCollection _collection;
            private int _position;

            DATAStructure System.Collections.Generic.IEnumerator<DATAStructure>.Current
            {
                get { return this[_position]; }
            }

            public object Current
            {
                get { return this[_position]; }
            }

            /// <summary>
            /// Each index access wraps the collection's row in a new DATAStructure; Current reads
            /// through this indexer at _position, so it points at a row only after a MoveNext that
            /// returned true.
            /// </summary>
            public DATAStructure this[int index]
            {
                get { return new DATAStructure(_collection[index]); }
            }

            public DATAStructureCollection(ERPConnect.RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }

            public IEnumerator<DATAStructure> GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Increments first, so the first call moves from -1 to 0; it returns false once the
            /// position reaches Count, and on the very first call when the collection is empty.
            /// </summary>
            public bool MoveNext()
            {
                return ++_position < _collection.Count;
            }

            public void Reset()
            {
                _position = -1;
            }

            public void Dispose()
            { }

            /// <summary>
            /// Appends through the underlying collection and wraps the new row without moving the
            /// enumeration cursor.
            /// </summary>
            public DATAStructure Add()
            {
                return new DATAStructure(_collection.Add());
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Consumes this instance's shared cursor: a fresh instance from Rows returns all rows,
            /// but a second call on the same instance returns an empty list unless Reset runs
            /// first.
            /// </summary>
            public IList GetList()
            {
                List<DATAStructure> result = new List<DATAStructure>();

                IEnumerator<DATAStructure> loopVar = GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// FIELDSTable holds the field list for RFC_READ_TABLE; each row names one column to read,
        /// and the module fills in OFFSET, LENGTH, TYPE and FIELDTEXT, which give that field's
        /// place in each DATA line.
        /// </summary>
        public class FIELDSTable : IEnumerable<FIELDSStructure>, IListSource
        {
            ERPConnect.RFCTable _table;

            public ERPConnect.RFCTable Table
            {
                get { return _table; }
            }

            public int RowCount
            {
                get { return _table.RowCount; }
            }

            public FIELDSStructureCollection Rows
            {
                get { return new FIELDSStructureCollection(_table.Rows); }
            }

            public FIELDSStructure this[int index]
            {
                get { return new FIELDSStructure((ERPConnect.RFCStructure)_table[index]); }
            }

            /// <summary>
            /// Five columns with widths scaled by the factor and no explicit offsets: FIELDNAME 30,
            /// OFFSET 6, LENGTH 6, TYPE 1 and FIELDTEXT 60, for 103 per factor (206 with a factor
            /// of 2). OFFSET and LENGTH are declared RFCTYPE_NUM even though the wrapper exposes
            /// them as strings.
            /// </summary>
            public FIELDSTable(int pintUnicodeFactor)
            {
                _table = new ERPConnect.RFCTable();
                _table.Columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                _table.Columns.Add("OFFSET", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                _table.Columns.Add("LENGTH", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                _table.Columns.Add("TYPE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                _table.Columns.Add("FIELDTEXT", 60 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
            }

            /// <summary>
            /// Wraps an existing table without adding columns; FIELDSStructure looks up columns by
            /// name, so that table must carry these five names.
            /// </summary>
            public FIELDSTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Appends an empty field row; the caller sets FIELDNAME on the returned wrapper before
            /// the table is sent.
            /// </summary>
            public FIELDSStructure AddRow()
            {
                return new FIELDSStructure(_table.AddRow());
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            IEnumerator<FIELDSStructure> IEnumerable<FIELDSStructure>.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Returns a snapshot List of wrappers over the current rows; later additions to the
            /// table do not show up in it.
            /// </summary>
            public IList GetList()
            {
                List<FIELDSStructure> result = new List<FIELDSStructure>();

                IEnumerator<FIELDSStructure> loopVar = Rows.GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// FIELDSStructure reads and writes one field-list row by column name, casting each value
        /// to String.
        /// </summary>
        public class FIELDSStructure
        {
            ERPConnect.RFCStructure _structure;
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure
            {
                get { return _structure; }
            }

            public String FIELDNAME
            {
                get { return (String)_structure["FIELDNAME"]; }
                set { _structure["FIELDNAME"] = value; }
            }

            /// <summary>
            /// OFFSET and LENGTH are NUM columns read with a String cast, so callers receive text
            /// and have to parse it before using it as a position or width.
            /// </summary>
            public String OFFSET
            {
                get { return (String)_structure["OFFSET"]; }
                set { _structure["OFFSET"] = value; }
            }

            public String LENGTH
            {
                get { return (String)_structure["LENGTH"]; }
                set { _structure["LENGTH"] = value; }
            }

            public String TYPE
            {
                get { return (String)_structure["TYPE"]; }
                set { _structure["TYPE"] = value; }
            }

            public String FIELDTEXT
            {
                get { return (String)_structure["FIELDTEXT"]; }
                set { _structure["FIELDTEXT"] = value; }
            }

            /// <summary>
            /// Detached row with the same five-column layout as FIELDSTable(int); a change to one
            /// layout has to be mirrored in the other.
            /// </summary>
            public FIELDSStructure(int pintUnicodeFactor)
            {
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                columns.Add("OFFSET", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                columns.Add("LENGTH", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                columns.Add("TYPE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                columns.Add("FIELDTEXT", 60 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                _structure = new ERPConnect.RFCStructure(columns);
            }

            public FIELDSStructure(ERPConnect.RFCStructure structure)
            {
                _structure = structure;
            }
        }

        /// <summary>
        /// Its own enumerator like the other collections: all enumerations of one instance share
        /// _position, giving a single pass per instance until Reset is called.
        /// </summary>
        public class FIELDSStructureCollection : IEnumerator<FIELDSStructure>, IEnumerable<FIELDSStructure>, IListSource
        {
            private ERPConnect.RFCStructureCollection _collection;
            private int _position;

            FIELDSStructure System.Collections.Generic.IEnumerator<FIELDSStructure>.Current
            {
                get { return this[_position]; }
            }

            public object Current
            {
                get { return this[_position]; }
            }

            public FIELDSStructure this[int index]
            {
                get { return new FIELDSStructure(_collection[index]); }
            }

            public FIELDSStructureCollection(ERPConnect.RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }

            public IEnumerator<FIELDSStructure> GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// For 2 rows, the first two calls move to positions 0 and 1 and return true, and the
            /// third call moves to 2 and returns false.
            /// </summary>
            public bool MoveNext()
            {
                return ++_position < _collection.Count;
            }

            public void Reset()
            {
                _position = -1;
            }

            public void Dispose()
            { }

            public FIELDSStructure Add()
            {
                return new FIELDSStructure(_collection.Add());
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Drains this instance's shared cursor into a new list; repeating it on the same
            /// instance without Reset returns an empty list.
            /// </summary>
            public IList GetList()
            {
                List<FIELDSStructure> result = new List<FIELDSStructure>();

                IEnumerator<FIELDSStructure> loopVar = GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// OPTIONSTable carries the RFC_READ_TABLE filter condition as lines of text in one TEXT
        /// column; the module reads the lines in row order as one condition.
        /// </summary>
        public class OPTIONSTable : IEnumerable<OPTIONSStructure>, IListSource
        {
            ERPConnect.RFCTable _table;

            public ERPConnect.RFCTable Table
            {
                get { return _table; }
            }

            public int RowCount
            {
                get { return _table.RowCount; }
            }

            public OPTIONSStructureCollection Rows
            {
                get { return new OPTIONSStructureCollection(_table.Rows); }
            }

            public OPTIONSStructure this[int index]
            {
                get { return new OPTIONSStructure((ERPConnect.RFCStructure)_table[index]); }
            }

            /// <summary>
            /// TEXT is 72 characters per factor (144 with a factor of 2), so a condition longer
            /// than one line has to be split across several rows by the caller.
            /// </summary>
            public OPTIONSTable(int pintUnicodeFactor)
            {
                _table = new ERPConnect.RFCTable();
                _table.Columns.Add("TEXT", 72 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
            }

            public OPTIONSTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Appends one condition line and returns its wrapper, whose TEXT1 property writes into
            /// the TEXT column.
            /// </summary>
            public OPTIONSStructure AddRow()
            {
                return new OPTIONSStructure(_table.AddRow());
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            IEnumerator<OPTIONSStructure> IEnumerable<OPTIONSStructure>.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Returns a snapshot List of line wrappers for binding; it does not track rows added
            /// later.
            /// </summary>
            public IList GetList()
            {
                List<OPTIONSStructure> result = new List<OPTIONSStructure>();

                IEnumerator<OPTIONSStructure> loopVar = Rows.GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// OPTIONSStructure wraps one condition line of the OPTIONS table.
        /// </summary>
        public class OPTIONSStructure
        {
            ERPConnect.RFCStructure _structure;
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure
            {
                get { return _structure; }
            }

            /// <summary>
            /// The property is TEXT1 but the column it reads and writes is TEXT; the property name
            /// differs from the column name.
            /// </summary>
            public String TEXT1
            {
                get { return (String)_structure["TEXT"]; }
                set { _structure["TEXT"] = value; }
            }

            /// <summary>
            /// Detached line with the same 72×factor TEXT column as OPTIONSTable(int); it is not
            /// part of any table.
            /// </summary>
            public OPTIONSStructure(int pintUnicodeFactor)
            {
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("TEXT", 72 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                _structure = new ERPConnect.RFCStructure(columns);
            }

            public OPTIONSStructure(ERPConnect.RFCStructure structure)
            {
                _structure = structure;
            }
        }

        /// <summary>
        /// Enumerates itself through a shared _position, like the other collection types, so one
        /// instance gives one pass over its lines until Reset.
        /// </summary>
        public class OPTIONSStructureCollection : IEnumerator<OPTIONSStructure>, IEnumerable<OPTIONSStructure>, IListSource
        {
            private ERPConnect.RFCStructureCollection _collection;
            private int _position;

            OPTIONSStructure System.Collections.Generic.IEnumerator<OPTIONSStructure>.Current
            {
                get { return this[_position]; }
            }

            public object Current
            {
                get { return this[_position]; }
            }

            public OPTIONSStructure this[int index]
            {
                get { return new OPTIONSStructure(_collection[index]); }
            }

            public OPTIONSStructureCollection(ERPConnect.RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }

            public IEnumerator<OPTIONSStructure> GetEnumerator()
            {
                return this;
            }

            public bool MoveNext()
            {
                // Pre-increments and compares with Count, so an empty collection returns false on
                // the first call and a 1-line collection returns true once.
                return ++_position < _collection.Count;
            }

            public void Reset()
            {
                _position = -1;
            }

            public void Dispose()
            { }

            /// <summary>
            /// Appends a line through the underlying collection and wraps it, leaving the cursor
            /// unchanged.
            /// </summary>
            public OPTIONSStructure Add()
            {
                return new OPTIONSStructure(_collection.Add());
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Walks the shared cursor from its current position into a new list; on a fresh
            /// instance from Rows it returns every line.
            /// </summary>
            public IList GetList()
            {
                List<OPTIONSStructure> result = new List<OPTIONSStructure>();

                IEnumerator<OPTIONSStructure> loopVar = GetEnumerator();
                if (loopVar != null)
                {
                    while (loopVar.MoveNext())
                    {
                        result.Add(loopVar.Current);
                    }
                }

                return result;
            }
        }
    }
}
