/*
 * Wraps three remote function calls on an SAP system behind typed C# methods, and supplies the
 * table and structure wrappers those calls take. Each call method opens the shared connection when
 * Ping returns false, creates the named function and copies scalar arguments into its exports. It
 * then renames each wrapper's table to its parameter name, binds it into the function's tables and
 * runs Execute. Row and structure wrappers expose their columns as string properties that read and
 * write the wrapped library object, so no row data is held twice. Tables are enumerated through
 * companion collection classes that act as their own enumerators, and every column width is a base
 * character count multiplied by a caller-supplied unicode factor.
 */
namespace Talberen.Athena.AthenaEngine.Recording
{
    using System;
    using System.Collections;
    using ERPConnect;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Proxy Recording class is entry point for making RFC calls or BAPI
    /// </summary>
    public class ProxyRecording
    {

        #region Global
        // Global variable to control the conversion factor
        // for unicode strings
        // normal 1; unicode 2;
        int mintUnicodeFactor;

        /// <summary>
        /// The one connection used by every call method. No constructor calls Open, so opening is
        /// left to the call methods, which open it only when Ping returns false.
        /// </summary>
        ERPConnect.R3Connection Connection;

        /// <summary>
        /// Creates a new connection object from the connection string and keeps the unicode factor.
        /// Nothing is opened here; the first call method that finds Ping false opens it.
        /// </summary>
        public ProxyRecording(string connectionString, int pintUnicodeFactor)
        {
            Connection = new R3Connection(connectionString);
            mintUnicodeFactor = pintUnicodeFactor;
        }

        /// <summary>
        /// Takes the connection held by the connector object instead of making one, so this
        /// instance and the connector share it. An Open triggered by a call method here also
        /// changes the connection the connector sees.
        /// </summary>
        public ProxyRecording(Talberen.Common.SapConnectorApi.SapConnector objSapConnector, int pintUnicodeFactor)
        {
            Connection = objSapConnector.SapConnectionObj;
            mintUnicodeFactor = pintUnicodeFactor;
        }

        /// <summary>
        /// Keeps the caller's connection object itself. Every other holder of that object shares
        /// its open or closed state with this instance.
        /// </summary>
        public ProxyRecording(ERPConnect.R3Connection pobjConnection, int pintUnicodeFactor)
        {
            Connection = pobjConnection;
            mintUnicodeFactor = pintUnicodeFactor;
        }
        #endregion

        #region /WINSHTLQ/QRT_TCODE_TO_TABLE
        /// <summary>
        /// Calls "/WINSHTLQ/QRT_TCODE_TO_TABLE" with the transaction code as its only scalar export
        /// and three caller-owned tables. The method returns nothing, so the caller keeps the three
        /// wrappers it passed in, and those are the objects bound into the function.
        /// </summary>
        public void _WINSHTLQ_QRT_TCODE_TO_TABLE(string TCODE, BDCDATATable BDCDATA, REJECTEDTable rejectedtable, SELECTEDTable selectedtable)
        {
            // Opening only when Ping returns false lets repeated calls reuse a live connection
            // instead of reopening it each time. The same check starts every call method.
            if (Connection.Ping() == false)
                	Connection.Open();
			
			ERPConnect.RFCFunction function;

	        function = Connection.CreateFunction("/WINSHTLQ/QRT_TCODE_TO_TABLE");

            function.Exports["TCODE"].ParamValue = TCODE;

            // Before binding, each table's Name is set to the key it is stored under, so the Name
            // matches the parameter it was last bound to. REJECTED and SELECTED below follow the
            // same two-step pattern.
            BDCDATA.Table.Name = "BDCDATA";
            function.Tables["BDCDATA"] = BDCDATA.Table;
            
            rejectedtable.Table.Name = "REJECTED";
            function.Tables["REJECTED"] = rejectedtable.Table;
            
            selectedtable.Table.Name = "SELECTED";
            function.Tables["SELECTED"] = selectedtable.Table;


            // Runs only after every export and table is in place. Nothing here catches exceptions,
            // so a failure from Execute reaches the caller unchanged.
            function.Execute();
        }
        #endregion


        #region BDC_RECORD_TRANSACTION
        /// <summary>
        /// Calls BDC_RECORD_TRANSACTION with five string exports, the OPTIONS structure and two
        /// tables. The BDCDATA wrapper is bound here under DYNPROTAB, not under the name its type
        /// suggests, and MESSTAB is bound under its own name.
        /// </summary>
        public void BDC_RECORD_TRANSACTION(string AUTHORITY_CHECK, string MODE, OPTIONSStructure OPTIONS, string TCODE, string UPDATE, BDCDATATable BdcdataTable, MESSTABTable messtabtable)
        {
            if (Connection.Ping() == false)
                Connection.Open();

            ERPConnect.RFCFunction function;

            function = Connection.CreateFunction("BDC_RECORD_TRANSACTION");

            function.Exports["AUTHORITY_CHECK"].ParamValue = AUTHORITY_CHECK;

            function.Exports["MODE"].ParamValue = MODE;

            // Passes the wrapped RFCStructure object, not a copy made here. Values set through the
            // OPTIONSStructure properties before this line are the ones the call receives.
            function.Exports["OPTIONS"].ParamValue = OPTIONS.Structure;

            function.Exports["TCODE"].ParamValue = TCODE;

            function.Exports["UPDATE"].ParamValue = UPDATE;

            // Renames the caller's BDCDATA table to DYNPROTAB. If the same BDCDATATable is later
            // passed to ABAP4_CALL_TRANSACTION it is renamed again to USING_TAB, so its Name only
            // reflects the latest call it was bound into.
            BdcdataTable.Table.Name = "DYNPROTAB";
            function.Tables["DYNPROTAB"] = BdcdataTable.Table;
            
            // The message table is named and bound under MESSTAB here, while
            // ABAP4_CALL_TRANSACTION binds the same wrapper type under MESS_TAB.
            messtabtable.Table.Name = "MESSTAB";
            function.Tables["MESSTAB"] = messtabtable.Table;


            function.Execute();
        }
        #endregion


        #region ABAP4_CALL_TRANSACTION
        /// <summary>
        /// Calls ABAP4_CALL_TRANSACTION with four string exports and three tables, then reads SUBRC
        /// back as an int. The argument order differs from the binding order below. The BDCDATA
        /// table ends up bound as USING_TAB, after MESS_TAB and SPAGPA_TAB.
        /// </summary>
        public void ABAP4_CALL_TRANSACTION(out int SUBRC, string MODE_VAL, string SKIP_SCREEN, string TCODE, string UPDATE_VAL, MESSTABTable mess_tabtable, SPAGPA_TABTable spagpa_tabtable, BDCDATATable BdcdataTable)
        {
            if (Connection.Ping() == false)
                Connection.Open();

            ERPConnect.RFCFunction function;

            function = Connection.CreateFunction("ABAP4_CALL_TRANSACTION");

            function.Exports["MODE_VAL"].ParamValue = MODE_VAL;

            function.Exports["SKIP_SCREEN"].ParamValue = SKIP_SCREEN;

            function.Exports["TCODE"].ParamValue = TCODE;

            function.Exports["UPDATE_VAL"].ParamValue = UPDATE_VAL;

            mess_tabtable.Table.Name = "MESS_TAB";
            function.Tables["MESS_TAB"] = mess_tabtable.Table;
            
            spagpa_tabtable.Table.Name = "SPAGPA_TAB";
            function.Tables["SPAGPA_TAB"] = spagpa_tabtable.Table;
            
            // Renames the caller's BDCDATA table to USING_TAB. A table earlier passed to
            // BDC_RECORD_TRANSACTION loses its DYNPROTAB name here.
            BdcdataTable.Table.Name = "USING_TAB";
            function.Tables["USING_TAB"] = BdcdataTable.Table;

            // The bare throw rethrows the same exception object with its stack trace intact. When
            // Execute throws, the SUBRC read below never runs and the out parameter is left
            // unassigned, because the method exits through the exception.
            try
            {
                function.Execute();
            }
            catch { throw; }

            // The cast unboxes, so the import must come back as a boxed int. Any other boxed type,
            // such as a short or a string, raises InvalidCastException after the remote call has
            // already run. Example: a boxed 0 gives SUBRC = 0.
            SUBRC = (int)function.Imports["SUBRC"].ParamValue;

        }
        #endregion

        

        #region OPTIONSStructure
        /// <summary>
        /// Wraps the OPTIONS structure that BDC_RECORD_TRANSACTION exports. It is either built
        /// standalone with seven one-character fields or wraps an existing structure. Each property
        /// reads or writes the field of the same name.
        /// </summary>
        public class OPTIONSStructure
        {
            private ERPConnect.RFCStructure _structure;

            /// <summary>
            /// Browsable(false) keeps the raw structure out of property grids, so only the seven
            /// string fields show there.
            /// </summary>
            [Browsable(false)]
            public RFCStructure Structure
            {
                get { return _structure; }
            }

            /// <summary>
            /// Like every field property in these wrappers, the getter casts the stored object to
            /// string and the setter writes straight into the wrapped structure, with no local
            /// copy.
            /// </summary>
            public string DISMODE
            {
                get { return (string)_structure["DISMODE"]; }
                set { _structure["DISMODE"] = value; }
            }

            public string UPDMODE
            {
                get { return (string)_structure["UPDMODE"]; }
                set { _structure["UPDMODE"] = value; }
            }

            public string CATTMODE
            {
                get { return (string)_structure["CATTMODE"]; }
                set { _structure["CATTMODE"] = value; }
            }

            public string DEFSIZE
            {
                get { return (string)_structure["DEFSIZE"]; }
                set { _structure["DEFSIZE"] = value; }
            }

            public string RACOMMIT
            {
                get { return (string)_structure["RACOMMIT"]; }
                set { _structure["RACOMMIT"] = value; }
            }

            public string NOBINPT
            {
                get { return (string)_structure["NOBINPT"]; }
                set { _structure["NOBINPT"] = value; }
            }

            public string NOBIEND
            {
                get { return (string)_structure["NOBIEND"]; }
                set { _structure["NOBIEND"] = value; }
            }

            /// <summary>
            /// Builds a standalone structure not tied to any function. Each field is one character
            /// times the factor: with factor 1 every field is 1 wide, and with factor 2 every field
            /// is 2 wide, giving 14 in total.
            /// </summary>
            public OPTIONSStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("DISMODE",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("UPDMODE",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("CATTMODE",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("DEFSIZE",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("RACOMMIT",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("NOBINPT",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("NOBIEND",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                _structure = new RFCStructure(tableColumnCollection);
            }
            /// <summary>
            /// Wraps a structure that already exists. Setters write into that object, so the
            /// wrapper can be used as a view over a structure obtained elsewhere.
            /// </summary>
            public OPTIONSStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion


        #region BDCDATATable
        /// <summary>
        /// Wraps the BDCDATA table of screen and field entries that all three call methods bind
        /// under different names. Rows are reached through the indexer, AddRow or enumeration, and
        /// each returns a new BDCDATAStructure over the row.
        /// </summary>
        public class BDCDATATable : System.Collections.Generic.IEnumerable<BDCDATAStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private ERPConnect.RFCTable _table;

            /// <summary>
            /// Only this table wrapper lets the table be replaced. After a set, RowCount, Rows, the
            /// indexer and Clear all act on the new table, and the call methods rename and bind
            /// whichever table is current.
            /// </summary>
            public RFCTable Table { get { return _table; } set { _table = value; } }
            public int RowCount { get { return _table.RowCount; } }
            /// <summary>
            /// Builds a new collection wrapper on each access. Each foreach over Rows therefore
            /// gets its own position starting at -1, while holding on to one Rows value shares that
            /// position.
            /// </summary>
            public BDCDATAStructureCollection Rows { get { return new BDCDATAStructureCollection(_table.Rows); } }
            /// <summary>
            /// Wraps _table[index] in a new BDCDATAStructure on every read. Two reads of the same
            /// index give distinct wrapper objects, so compare rows by their field values, not by
            /// reference.
            /// </summary>
            public BDCDATAStructure this[int index] { get { return new BDCDATAStructure(_table[index]); } }

            /// <summary>
            /// Empties the wrapped table's rows, for example before the same wrapper is filled
            /// again for another call.
            /// </summary>
            public void Clear()
            {
                _table.Clear();
            }

            /// <summary>
            /// Defines the five BDCDATA columns, with widths multiplied by the factor. With factor
            /// 1: PROGRAM 40, DYNPRO 4 (NUM), DYNBEGIN 1, FNAM 132, FVAL 132, 309 in all. With
            /// factor 2 each doubles, so FNAM becomes 264 and the total 618. The layout matches the
            /// BDCDATAStructure constructor.
            /// </summary>
            public BDCDATATable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("PROGRAM", pintUnicodeFactor * 40, 0, RFCTYPE.CHAR);
                _table.Columns.Add("DYNPRO", pintUnicodeFactor * 4, 0, RFCTYPE.NUM);
                _table.Columns.Add("DYNBEGIN", pintUnicodeFactor * 1, 0, RFCTYPE.CHAR);
                _table.Columns.Add("FNAM", pintUnicodeFactor * 132, 0, RFCTYPE.CHAR);
                _table.Columns.Add("FVAL", pintUnicodeFactor * 132, 0, RFCTYPE.CHAR);
            }

            /// <summary>
            /// Wraps an existing table as is, without adding columns. The caller's table must
            /// already carry the BDCDATA fields the properties read.
            /// </summary>
            public BDCDATATable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public BDCDATAStructure AddRow()
            {
                // Appends a row to the wrapped table and returns a wrapper bound to it. Setting
                // PROGRAM, FNAM and so on on the result fills that new row.
                return new BDCDATAStructure(_table.AddRow());
            }

            #region IEnumerable Members
            /// <summary>
            /// Both enumerator methods go through a fresh Rows, so enumerating the table again
            /// always starts from the first row.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
            #endregion

            #region IEnumerable<BDCDATAStructure> Members

            System.Collections.Generic.IEnumerator<BDCDATAStructure> System.Collections.Generic.IEnumerable<BDCDATAStructure>.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            #endregion

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies a wrapper for each row into a new List in row order. Example: a table with 3
            /// rows gives a list of Count 3 whose element 0 wraps row 0. The list is a snapshot, so
            /// rows added afterwards do not appear in it.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<BDCDATAStructure> arrlstBDCDATAStructure = new List<BDCDATAStructure>();
                IEnumerator<BDCDATAStructure> IEnumerator = this.Rows.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstBDCDATAStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstBDCDATAStructure;
            }

            #endregion
}
        #endregion
        #region BDCDATAStructure
        /// <summary>
        /// Views one BDCDATA row. The Structure setter repoints the same wrapper at another
        /// structure, and every property then reads and writes that one.
        /// </summary>
        public class BDCDATAStructure
        {
            private ERPConnect.RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure
            {
                get { return _structure; }
                set { _structure = value; }
            }

            public string PROGRAM
            {
                get { return (string)_structure["PROGRAM"]; }
                set { _structure["PROGRAM"] = value; }
            }

            /// <summary>
            /// DYNPRO is declared as a NUM column in both constructors, but it is still exposed as
            /// a string through the same cast as the other fields.
            /// </summary>
            public string DYNPRO
            {
                get { return (string)_structure["DYNPRO"]; }
                set { _structure["DYNPRO"] = value; }
            }

            public string DYNBEGIN
            {
                get { return (string)_structure["DYNBEGIN"]; }
                set { _structure["DYNBEGIN"] = value; }
            }

            public string FNAM
            {
                get { return (string)_structure["FNAM"]; }
                set { _structure["FNAM"] = value; }
            }

            public string FVAL
            {
                get { return (string)_structure["FVAL"]; }
                set { _structure["FVAL"] = value; }
            }
            /// <summary>
            /// Builds a standalone structure with the same five columns and widths as BDCDATATable.
            /// It is not added to any table by this constructor.
            /// </summary>
            public BDCDATAStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("PROGRAM",pintUnicodeFactor*40,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("DYNPRO",pintUnicodeFactor*4,0,RFCTYPE.NUM);
                tableColumnCollection.Add("DYNBEGIN",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("FNAM",pintUnicodeFactor*132,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("FVAL",pintUnicodeFactor*132,0,RFCTYPE.CHAR);
                _structure = new RFCStructure(tableColumnCollection);
            }
            public BDCDATAStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion

        #region BDCDATAStructureCollection
        /// <summary>
        /// Acts as both collection and enumerator over a structure collection. GetEnumerator
        /// returns the instance itself, so every enumeration of one instance shares _position.
        /// </summary>
        public class BDCDATAStructureCollection : System.Collections.Generic.IEnumerator<BDCDATAStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<BDCDATAStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            /// <summary>
            /// -1 means before the first row. MoveNext increments before comparing, so the first
            /// MoveNext lands on index 0.
            /// </summary>
            private int _position;

            BDCDATAStructure System.Collections.Generic.IEnumerator<BDCDATAStructure>.Current
            {
                get { return this[_position]; }
            }
            public object Current
            {
                get { return this[_position]; }
            }

            /// <summary>
            /// Each read wraps _collection[index] in a new BDCDATAStructure. Current uses this
            /// indexer with the current position.
            /// </summary>
            public BDCDATAStructure this[int index]
            {
                get { return new BDCDATAStructure(_collection[index]); }
            }

            public BDCDATAStructureCollection(RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerable<BDCDATAStructure> Members

            /// <summary>
            /// Returning this means a second foreach on the same instance continues where the first
            /// stopped, because nothing resets _position except Reset.
            /// </summary>
            public System.Collections.Generic.IEnumerator<BDCDATAStructure> GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<BDCDATAStructure> Members
            /// <summary>
            /// Example with Count 2: the first call gives position 0 and true, the second 1 and
            /// true, the third 2 and false. Later calls keep incrementing and keep returning false.
            /// </summary>
            public bool MoveNext()
            {
                return (++_position) < _collection.Count;
            }
            public void Reset()
            {
                _position = -1;
            }
            #endregion

            #region IDisposable Members
            /// <summary>
            /// Does nothing, so the end of a foreach leaves _position where the loop stopped.
            /// </summary>
            public void Dispose()
            {
            }
            #endregion

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public BDCDATAStructure Add()
            {
                // Appends to the underlying collection and wraps the new element. MoveNext
                // compares against the live Count, so the added row is counted by later MoveNext
                // calls.
                return new BDCDATAStructure(_collection.Add());
            }

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Walks from the current _position. On a fresh instance (position -1) it copies every
            /// row, and afterwards the position sits past the end until Reset is called.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<BDCDATAStructure> arrlstBDCDATAStructure = new List<BDCDATAStructure>();
                IEnumerator<BDCDATAStructure> IEnumerator = this.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstBDCDATAStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstBDCDATAStructure;
            }

            #endregion
        }
        #endregion


        #region MESSTABTable
        /// <summary>
        /// Wraps the message table that BDC_RECORD_TRANSACTION binds as MESSTAB and
        /// ABAP4_CALL_TRANSACTION binds as MESS_TAB. Unlike BDCDATATable, its Table property cannot
        /// be replaced.
        /// </summary>
        public class MESSTABTable : System.Collections.Generic.IEnumerable<MESSTABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private ERPConnect.RFCTable _table;

            public RFCTable Table { get { return _table; } }
            public int RowCount { get { return _table.RowCount; } }
            /// <summary>
            /// A fresh MESSTABStructureCollection per access, so each enumeration of the table
            /// starts at row 0.
            /// </summary>
            public MESSTABStructureCollection Rows { get { return new MESSTABStructureCollection(_table.Rows); } }
            public MESSTABStructure this[int index] { get { return new MESSTABStructure(_table[index]); } }

            /// <summary>
            /// Defines thirteen columns, all CHAR. With factor 1 the widths sum to 625: TCODE 20,
            /// DYNAME 40, DYNUMB 4, MSGTYP 1, MSGSPRA 1, MSGID 20, MSGNR 3, MSGV1 to MSGV4 at 100
            /// each, ENV 4 and FLDNAME 132. With factor 2 each doubles, so MSGV1 is 200 and the
            /// total 1250.
            /// </summary>
            public MESSTABTable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("TCODE", pintUnicodeFactor * 20, 0, RFCTYPE.CHAR);
                _table.Columns.Add("DYNAME", pintUnicodeFactor * 40, 0, RFCTYPE.CHAR);
                _table.Columns.Add("DYNUMB", pintUnicodeFactor * 4, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGTYP", pintUnicodeFactor * 1, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGSPRA", pintUnicodeFactor * 1, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGID", pintUnicodeFactor * 20, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGNR", pintUnicodeFactor * 3, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGV1", pintUnicodeFactor * 100, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGV2", pintUnicodeFactor * 100, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGV3", pintUnicodeFactor * 100, 0, RFCTYPE.CHAR);
                _table.Columns.Add("MSGV4", pintUnicodeFactor * 100, 0, RFCTYPE.CHAR);
                _table.Columns.Add("ENV", pintUnicodeFactor * 4, 0, RFCTYPE.CHAR);
                _table.Columns.Add("FLDNAME", pintUnicodeFactor * 132, 0, RFCTYPE.CHAR);
            }

            public MESSTABTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public MESSTABStructure AddRow()
            {
                // Appends a row and returns a MESSTABStructure bound to it, so properties set on
                // the result fill the new row.
                return new MESSTABStructure(_table.AddRow());
            }

            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
            #endregion

            #region IEnumerable<MESSTABStructure> Members

            System.Collections.Generic.IEnumerator<MESSTABStructure> System.Collections.Generic.IEnumerable<MESSTABStructure>.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            #endregion

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Snapshots every row into a new list through a fresh Rows, in row order, so later
            /// additions to the table are not in the returned list.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<MESSTABStructure> arrlstMESSTABStructure = new List<MESSTABStructure>();
                IEnumerator<MESSTABStructure> IEnumerator = this.Rows.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstMESSTABStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstMESSTABStructure;
            }

            #endregion
}
        #endregion
        #region MESSTABStructure
        /// <summary>
        /// Views one message row. Structure is read-only here, so a wrapper stays bound to the row
        /// it was created with.
        /// </summary>
        public class MESSTABStructure
        {
            private ERPConnect.RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure { get { return _structure; } }

            public string TCODE
            {
                get { return (string)_structure["TCODE"]; }
                set { _structure["TCODE"] = value; }
            }

            public string DYNAME
            {
                get { return (string)_structure["DYNAME"]; }
                set { _structure["DYNAME"] = value; }
            }

            public string DYNUMB
            {
                get { return (string)_structure["DYNUMB"]; }
                set { _structure["DYNUMB"] = value; }
            }

            public string MSGTYP
            {
                get { return (string)_structure["MSGTYP"]; }
                set { _structure["MSGTYP"] = value; }
            }

            public string MSGSPRA
            {
                get { return (string)_structure["MSGSPRA"]; }
                set { _structure["MSGSPRA"] = value; }
            }

            public string MSGID
            {
                get { return (string)_structure["MSGID"]; }
                set { _structure["MSGID"] = value; }
            }

            public string MSGNR
            {
                get { return (string)_structure["MSGNR"]; }
                set { _structure["MSGNR"] = value; }
            }

            public string MSGV1
            {
                get { return (string)_structure["MSGV1"]; }
                set { _structure["MSGV1"] = value; }
            }

            public string MSGV2
            {
                get { return (string)_structure["MSGV2"]; }
                set { _structure["MSGV2"] = value; }
            }

            public string MSGV3
            {
                get { return (string)_structure["MSGV3"]; }
                set { _structure["MSGV3"] = value; }
            }

            public string MSGV4
            {
                get { return (string)_structure["MSGV4"]; }
                set { _structure["MSGV4"] = value; }
            }

            public string ENV
            {
                get { return (string)_structure["ENV"]; }
                set { _structure["ENV"] = value; }
            }

            public string FLDNAME
            {
                get { return (string)_structure["FLDNAME"]; }
                set { _structure["FLDNAME"] = value; }
            }

            /// <summary>
            /// Builds a standalone structure with the same thirteen columns and widths as
            /// MESSTABTable, not attached to any table.
            /// </summary>
            public MESSTABStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("TCODE",pintUnicodeFactor*20,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("DYNAME",pintUnicodeFactor*40,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("DYNUMB",pintUnicodeFactor*4,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGTYP",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGSPRA",pintUnicodeFactor*1,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGID",pintUnicodeFactor*20,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGNR",pintUnicodeFactor*3,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGV1",pintUnicodeFactor*100,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGV2",pintUnicodeFactor*100,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGV3",pintUnicodeFactor*100,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("MSGV4",pintUnicodeFactor*100,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("ENV",pintUnicodeFactor*4,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("FLDNAME",pintUnicodeFactor*132,0,RFCTYPE.CHAR);
                _structure = new RFCStructure(tableColumnCollection);
            }
            public MESSTABStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion

        #region MESSTABStructureCollection
        /// <summary>
        /// Same self-enumerating pattern as BDCDATAStructureCollection, over message rows.
        /// Enumerations of one instance share _position.
        /// </summary>
        public class MESSTABStructureCollection : System.Collections.Generic.IEnumerator<MESSTABStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<MESSTABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            private int _position;

            MESSTABStructure System.Collections.Generic.IEnumerator<MESSTABStructure>.Current
            {
                get { return this[_position]; }
            }
            public object Current
            {
                get { return this[_position]; }
            }

            public MESSTABStructure this[int index]
            {
                get { return new MESSTABStructure(_collection[index]); }
            }

            public MESSTABStructureCollection(RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerable<MESSTABStructure> Members

            public System.Collections.Generic.IEnumerator<MESSTABStructure> GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<MESSTABStructure> Members
            public bool MoveNext()
            {
                // Pre-increment: with 0 rows the first call moves -1 to 0 and returns false, so an
                // empty table yields nothing.
                return (++_position) < _collection.Count;
            }
            public void Reset()
            {
                _position = -1;
            }
            #endregion

            #region IDisposable Members
            public void Dispose()
            {
            }
            #endregion

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public MESSTABStructure Add()
            {
                // Appends to the underlying collection and returns a wrapper over the new element.
                return new MESSTABStructure(_collection.Add());
            }

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies from the current position onward, so call it on a fresh instance or after
            /// Reset to get every row.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<MESSTABStructure> arrlstMESSTABStructure = new List<MESSTABStructure>();
                IEnumerator<MESSTABStructure> IEnumerator = this.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstMESSTABStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstMESSTABStructure;
            }

            #endregion
        }
        #endregion


        #region REJECTEDTable
        /// <summary>
        /// Wraps the REJECTED table of QRT_TCODE_TO_TABLE with four CHAR columns. These columns are
        /// added with a fifth argument equal to the running total of the earlier widths.
        /// </summary>
        public class REJECTEDTable : System.Collections.Generic.IEnumerable<REJECTEDStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private ERPConnect.RFCTable _table;

            public RFCTable Table { get { return _table; } }
            public int RowCount { get { return _table.RowCount; } }
            public REJECTEDStructureCollection Rows { get { return new REJECTEDStructureCollection(_table.Rows); } }
            public REJECTEDStructure this[int index] { get { return new REJECTEDStructure(_table[index]); } }

            /// <summary>
            /// The fifth arguments match cumulative widths. With factor 1: STRUCNAME 30 at 0,
            /// STRUC_DESC 60 at 30, FIELDNAME 30 at 90, FIELD_DESC 60 at 120, ending at 180. With
            /// factor 2: 60 at 0, 120 at 60, 60 at 180, 120 at 240, ending at 360. Changing a width
            /// means shifting every later fifth argument by the same amount.
            /// </summary>
            public REJECTEDTable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("STRUCNAME", pintUnicodeFactor * 30, 0, RFCTYPE.CHAR, 0);
                _table.Columns.Add("STRUC_DESC", pintUnicodeFactor * 60, 0, RFCTYPE.CHAR, pintUnicodeFactor * 30);
                _table.Columns.Add("FIELDNAME", pintUnicodeFactor * 30, 0, RFCTYPE.CHAR, pintUnicodeFactor * 90);
                _table.Columns.Add("FIELD_DESC", pintUnicodeFactor * 60, 0, RFCTYPE.CHAR, pintUnicodeFactor * 120);
            }

            public REJECTEDTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public REJECTEDStructure AddRow()
            {
                // Appends a row and returns a REJECTEDStructure bound to it.
                return new REJECTEDStructure(_table.AddRow());
            }

            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
            #endregion

            #region IEnumerable<REJECTEDStructure> Members

            System.Collections.Generic.IEnumerator<REJECTEDStructure> System.Collections.Generic.IEnumerable<REJECTEDStructure>.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            #endregion

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Builds a list of wrappers, one per row, from a fresh Rows in row order.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<REJECTEDStructure> arrlstREJECTEDStructure = new List<REJECTEDStructure>();
                IEnumerator<REJECTEDStructure> IEnumerator = this.Rows.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstREJECTEDStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstREJECTEDStructure;
            }

            #endregion
}
        #endregion
        #region REJECTEDStructure
        /// <summary>
        /// Views one REJECTED row through four string properties. Structure is read-only, so the
        /// binding is fixed at construction.
        /// </summary>
        public class REJECTEDStructure
        {
            private ERPConnect.RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure { get { return _structure; } }

            public string STRUCNAME
            {
                get { return (string)_structure["STRUCNAME"]; }
                set { _structure["STRUCNAME"] = value; }
            }

            public string STRUC_DESC
            {
                get { return (string)_structure["STRUC_DESC"]; }
                set { _structure["STRUC_DESC"] = value; }
            }

            public string FIELDNAME
            {
                get { return (string)_structure["FIELDNAME"]; }
                set { _structure["FIELDNAME"] = value; }
            }

            public string FIELD_DESC
            {
                get { return (string)_structure["FIELD_DESC"]; }
                set { _structure["FIELD_DESC"] = value; }
            }

            /// <summary>
            /// Uses the same widths and fifth arguments as REJECTEDTable, so a standalone structure
            /// and a table row share one layout. Example with factor 2: FIELDNAME is 60 wide with
            /// fifth argument 180.
            /// </summary>
            public REJECTEDStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("STRUCNAME",pintUnicodeFactor*30,0,RFCTYPE.CHAR,0);
                tableColumnCollection.Add("STRUC_DESC",pintUnicodeFactor*60,0,RFCTYPE.CHAR,pintUnicodeFactor*30);
                tableColumnCollection.Add("FIELDNAME",pintUnicodeFactor*30,0,RFCTYPE.CHAR,pintUnicodeFactor*90);
                tableColumnCollection.Add("FIELD_DESC",pintUnicodeFactor*60,0,RFCTYPE.CHAR,pintUnicodeFactor*120);
                _structure = new RFCStructure(tableColumnCollection);
            }
            public REJECTEDStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion

        #region REJECTEDStructureCollection
        /// <summary>
        /// Self-enumerating collection of REJECTED rows, with the same shared _position rule as the
        /// other collection classes.
        /// </summary>
        public class REJECTEDStructureCollection : System.Collections.Generic.IEnumerator<REJECTEDStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<REJECTEDStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            private int _position;

            REJECTEDStructure System.Collections.Generic.IEnumerator<REJECTEDStructure>.Current
            {
                get { return this[_position]; }
            }
            public object Current
            {
                get { return this[_position]; }
            }

            public REJECTEDStructure this[int index]
            {
                get { return new REJECTEDStructure(_collection[index]); }
            }

            public REJECTEDStructureCollection(RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerable<REJECTEDStructure> Members

            public System.Collections.Generic.IEnumerator<REJECTEDStructure> GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<REJECTEDStructure> Members
            public bool MoveNext()
            {
                // The first call reaches index 0. With Count 4, MoveNext returns true four times,
                // then false once _position reaches 4.
                return (++_position) < _collection.Count;
            }
            public void Reset()
            {
                _position = -1;
            }
            #endregion

            #region IDisposable Members
            public void Dispose()
            {
            }
            #endregion

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public REJECTEDStructure Add()
            {
                // Appends to the underlying collection and wraps the new element.
                return new REJECTEDStructure(_collection.Add());
            }

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Starts from the current _position and leaves it past the end. A second GetList on
            /// the same instance needs Reset first to copy the rows again.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<REJECTEDStructure> arrlstREJECTEDStructure = new List<REJECTEDStructure>();
                IEnumerator<REJECTEDStructure> IEnumerator = this.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstREJECTEDStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstREJECTEDStructure;
            }

            #endregion
        }
        #endregion


        #region SELECTEDTable
        /// <summary>
        /// Wraps the SELECTED table of QRT_TCODE_TO_TABLE: three 30-character columns whose fifth
        /// argument is also the running width total.
        /// </summary>
        public class SELECTEDTable : System.Collections.Generic.IEnumerable<SELECTEDStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private ERPConnect.RFCTable _table;

            public RFCTable Table { get { return _table; } }
            public int RowCount { get { return _table.RowCount; } }
            public SELECTEDStructureCollection Rows { get { return new SELECTEDStructureCollection(_table.Rows); } }
            public SELECTEDStructure this[int index] { get { return new SELECTEDStructure(_table[index]); } }

            /// <summary>
            /// With factor 1: TABNAME at 0, FIELDNAME at 30, FUNCTIONMODULE at 60, each 30 wide, 90
            /// in all. With factor 2 each is 60 wide, at 0, 60 and 120, ending at 180.
            /// </summary>
            public SELECTEDTable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("TABNAME", pintUnicodeFactor * 30, 0, RFCTYPE.CHAR, 0);
                _table.Columns.Add("FIELDNAME", pintUnicodeFactor * 30, 0, RFCTYPE.CHAR, pintUnicodeFactor * 30);
                _table.Columns.Add("FUNCTIONMODULE", pintUnicodeFactor * 30, 0, RFCTYPE.CHAR, pintUnicodeFactor * 60);
            }

            public SELECTEDTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public SELECTEDStructure AddRow()
            {
                // Appends a row and returns a SELECTEDStructure bound to it.
                return new SELECTEDStructure(_table.AddRow());
            }

            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
            #endregion

            #region IEnumerable<SELECTEDStructure> Members

            System.Collections.Generic.IEnumerator<SELECTEDStructure> System.Collections.Generic.IEnumerable<SELECTEDStructure>.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            #endregion

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Snapshot of all rows through a fresh Rows, in row order.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<SELECTEDStructure> arrlstSELECTEDStructure = new List<SELECTEDStructure>();
                IEnumerator<SELECTEDStructure> IEnumerator = this.Rows.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstSELECTEDStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstSELECTEDStructure;
            }

            #endregion
}
        #endregion
        #region SELECTEDStructure
        /// <summary>
        /// Views one SELECTED row. Structure is read-only, so the wrapper stays on its original
        /// row.
        /// </summary>
        public class SELECTEDStructure
        {
            private ERPConnect.RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure { get { return _structure; } }

            public string TABNAME
            {
                get { return (string)_structure["TABNAME"]; }
                set { _structure["TABNAME"] = value; }
            }

            public string FIELDNAME
            {
                get { return (string)_structure["FIELDNAME"]; }
                set { _structure["FIELDNAME"] = value; }
            }

            public string FUNCTIONMODULE
            {
                get { return (string)_structure["FUNCTIONMODULE"]; }
                set { _structure["FUNCTIONMODULE"] = value; }
            }

            /// <summary>
            /// Same three columns and fifth arguments as SELECTEDTable, built as a standalone
            /// structure.
            /// </summary>
            public SELECTEDStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("TABNAME",pintUnicodeFactor*30,0,RFCTYPE.CHAR,0);
                tableColumnCollection.Add("FIELDNAME",pintUnicodeFactor*30,0,RFCTYPE.CHAR,pintUnicodeFactor*30);
                tableColumnCollection.Add("FUNCTIONMODULE",pintUnicodeFactor*30,0,RFCTYPE.CHAR,pintUnicodeFactor*60);
                _structure = new RFCStructure(tableColumnCollection);
            }
            public SELECTEDStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion

        #region SELECTEDStructureCollection
        /// <summary>
        /// Self-enumerating collection of SELECTED rows. Use a new instance, or Reset, for each
        /// full pass.
        /// </summary>
        public class SELECTEDStructureCollection : System.Collections.Generic.IEnumerator<SELECTEDStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SELECTEDStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            private int _position;

            SELECTEDStructure System.Collections.Generic.IEnumerator<SELECTEDStructure>.Current
            {
                get { return this[_position]; }
            }
            public object Current
            {
                get { return this[_position]; }
            }

            public SELECTEDStructure this[int index]
            {
                get { return new SELECTEDStructure(_collection[index]); }
            }

            public SELECTEDStructureCollection(RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerable<SELECTEDStructure> Members

            public System.Collections.Generic.IEnumerator<SELECTEDStructure> GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<SELECTEDStructure> Members
            public bool MoveNext()
            {
                // The increment happens before the comparison, so after the loop ends _position
                // equals Count, not Count - 1.
                return (++_position) < _collection.Count;
            }
            public void Reset()
            {
                _position = -1;
            }
            #endregion

            #region IDisposable Members
            public void Dispose()
            {
            }
            #endregion

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public SELECTEDStructure Add()
            {
                // Appends to the underlying collection and wraps the new element.
                return new SELECTEDStructure(_collection.Add());
            }

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies rows from the current position onward into a new list, leaving the position
            /// past the end.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<SELECTEDStructure> arrlstSELECTEDStructure = new List<SELECTEDStructure>();
                IEnumerator<SELECTEDStructure> IEnumerator = this.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstSELECTEDStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstSELECTEDStructure;
            }

            #endregion
        }
        #endregion


        #region SPAGPA_TABTable
        /// <summary>
        /// Wraps the SPAGPA_TAB table that ABAP4_CALL_TRANSACTION binds: two CHAR columns, PARID
        /// and PARVAL.
        /// </summary>
        public class SPAGPA_TABTable : System.Collections.Generic.IEnumerable<SPAGPA_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private ERPConnect.RFCTable _table;

            public RFCTable Table { get { return _table; } }
            public int RowCount { get { return _table.RowCount; } }
            public SPAGPA_TABStructureCollection Rows { get { return new SPAGPA_TABStructureCollection(_table.Rows); } }
            public SPAGPA_TABStructure this[int index] { get { return new SPAGPA_TABStructure(_table[index]); } }

            /// <summary>
            /// With factor 1, PARID is 20 wide and PARVAL 250, 270 in all. With factor 2 they
            /// become 40 and 500.
            /// </summary>
            public SPAGPA_TABTable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("PARID", pintUnicodeFactor * 20, 0, RFCTYPE.CHAR);
                _table.Columns.Add("PARVAL", pintUnicodeFactor * 250, 0, RFCTYPE.CHAR);
            }

            public SPAGPA_TABTable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public SPAGPA_TABStructure AddRow()
            {
                // Appends a row and returns a SPAGPA_TABStructure bound to it. This and the
                // indexer are the main ways to get a row wrapper, because the factor constructor
                // of that type is private.
                return new SPAGPA_TABStructure(_table.AddRow());
            }

            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
            #endregion

            #region IEnumerable<SPAGPA_TABStructure> Members

            System.Collections.Generic.IEnumerator<SPAGPA_TABStructure> System.Collections.Generic.IEnumerable<SPAGPA_TABStructure>.GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            #endregion

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies a wrapper for every row into a new list, via a fresh Rows.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<SPAGPA_TABStructure> arrlstSPAGPA_TABStructure = new List<SPAGPA_TABStructure>();
                IEnumerator<SPAGPA_TABStructure> IEnumerator = this.Rows.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstSPAGPA_TABStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstSPAGPA_TABStructure;
            }

            #endregion
}
        #endregion
        #region SPAGPA_TABStructure
        /// <summary>
        /// Views one SPAGPA_TAB row through PARID and PARVAL. Structure is read-only.
        /// </summary>
        public class SPAGPA_TABStructure
        {
            private ERPConnect.RFCStructure _structure;

            [Browsable(false)]
            public RFCStructure Structure { get { return _structure; } }

            public string PARID
            {
                get { return (string)_structure["PARID"]; }
                set { _structure["PARID"] = value; }
            }

            public string PARVAL
            {
                get { return (string)_structure["PARVAL"]; }
                set { _structure["PARVAL"] = value; }
            }

            /// <summary>
            /// Private, so code outside this type cannot build a standalone structure with it.
            /// Outside callers get wrappers only over existing structures, such as rows from
            /// AddRow, the indexer or enumeration.
            /// </summary>
            private SPAGPA_TABStructure(int pintUnicodeFactor)
            {
                var tableColumnCollection = new RFCTableColumnCollection();
                tableColumnCollection.Add("PARID",pintUnicodeFactor*20,0,RFCTYPE.CHAR);
                tableColumnCollection.Add("PARVAL",pintUnicodeFactor*250,0,RFCTYPE.CHAR);
                _structure = new RFCStructure(tableColumnCollection);
            }
            /// <summary>
            /// Public wrapping constructor. Setters write into the given structure.
            /// </summary>
            public SPAGPA_TABStructure(RFCStructure structure)
            {
                _structure = structure;
            }
        }
        #endregion

        #region SPAGPA_TABStructureCollection
        /// <summary>
        /// Self-enumerating collection of SPAGPA_TAB rows, with one shared _position per instance.
        /// </summary>
        public class SPAGPA_TABStructureCollection : System.Collections.Generic.IEnumerator<SPAGPA_TABStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SPAGPA_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource
        {
            private RFCStructureCollection _collection;
            private int _position;

            SPAGPA_TABStructure System.Collections.Generic.IEnumerator<SPAGPA_TABStructure>.Current
            {
                get { return this[_position]; }
            }
            public object Current
            {
                get { return this[_position]; }
            }

            public SPAGPA_TABStructure this[int index]
            {
                get { return new SPAGPA_TABStructure(_collection[index]); }
            }

            public SPAGPA_TABStructureCollection(RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerable<SPAGPA_TABStructure> Members

            public System.Collections.Generic.IEnumerator<SPAGPA_TABStructure> GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<SPAGPA_TABStructure> Members
            public bool MoveNext()
            {
                // With an empty collection the first call returns false right away. With one row,
                // one true and then false.
                return (++_position) < _collection.Count;
            }
            public void Reset()
            {
                _position = -1;
            }
            #endregion

            #region IDisposable Members
            public void Dispose()
            {
            }
            #endregion

            /// <summary>
            /// Adds new row to the underlying table
            /// </summary>
            public SPAGPA_TABStructure Add()
            {
                // Appends to the underlying collection and returns a wrapper over the new element.
                return new SPAGPA_TABStructure(_collection.Add());
            }

            #region IListSource Members

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Enumerates the instance itself from its current position, so a fresh instance yields
            /// every row and a used one only the rows after its position.
            /// </summary>
            public System.Collections.IList GetList()
            {
                List<SPAGPA_TABStructure> arrlstSPAGPA_TABStructure = new List<SPAGPA_TABStructure>();
                IEnumerator<SPAGPA_TABStructure> IEnumerator = this.GetEnumerator();
                if (IEnumerator != null)
                {
                    while (IEnumerator.MoveNext())
                    {
                        arrlstSPAGPA_TABStructure.Add(IEnumerator.Current);
                    }
                }
                return arrlstSPAGPA_TABStructure;
            }

            #endregion
        }
        #endregion
        
        
    }
}
