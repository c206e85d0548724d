/*
 * Calls remote function modules over an ERPConnect connection and exposes their table parameters
 * as typed wrappers around the library's RFCTable and RFCStructure objects. Each table parameter
 * has three nested classes: a Table class that creates or adopts an RFCTable and lays out its
 * columns, a Structure class that reads and writes one row by column name, and a
 * StructureCollection that enumerates rows and serves as its own enumerator. Each call method
 * makes sure the connection answers, creates the function, sets its scalar exports, names and
 * attaches the table objects, runs Execute, and then reads imports or returns a table it created.
 * Row wrappers hold no data of their own, so every property read or write goes straight to the
 * library row, and rows the call leaves behind appear in the very tables the caller passed in.
 * Every column length and offset is multiplied by the unicode factor given when a table or
 * structure is built.
 */
namespace Talberen.Athena.AthenaEngine.Extractor {
    using System;
    using System.ComponentModel;
    using ERPConnect;
    
    
    /// <summary>
    /// Proxy for RFC Programm 'InfosetsQueries'
    /// </summary>
    public class ProxyInfosetsQueries : Talberen.Athena.AthenaEngine.Extractor.ProxyBase {
        
        /// <summary>
        /// Class for table parameter 'OUTPUT_TAB'
        /// </summary>
        public class OUTPUT_TABTable : System.Collections.Generic.IEnumerable<OUTPUT_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                // The same RFCTable object comes back on every call, so the call methods set its
                // Name and attach it through this getter, and a change made on it shows in every
                // wrapper built over it.
                get {
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Counts rows on the wrapped RFCTable directly, so after a call has run it
                    // already reflects the rows left in the table without any copying; a freshly
                    // built table reports 0.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public OUTPUT_TABStructureCollection Rows {
                get {
                    // A new collection is built on every read, starting before the first row,
                    // which is why each foreach or GetList on the table begins at row 0; a
                    // collection kept in a variable keeps its own position instead.
                    return new OUTPUT_TABStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public OUTPUT_TABStructure this[int index] {
                get {
                    // Each read wraps the row in a new OUTPUT_TABStructure, so two reads of the
                    // same index give two different objects over one row; compare rows by their
                    // ZEILE value, not by reference.
                    return new OUTPUT_TABStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public OUTPUT_TABTable(int pintUnicodeFactor) {
                // The empty RFCTable is created first and its column added before any row exists,
                // so every row added later carries the ZEILE layout.
                this._table = new ERPConnect.RFCTable();
                // One character column named ZEILE, starting at position 0, with length 256 times
                // the factor: factor 1 gives 256 and factor 2 gives 512. The structure constructor
                // below repeats this layout and has to stay in step with it.
                this._table.Columns.Add("ZEILE", (256 * pintUnicodeFactor), 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public OUTPUT_TABTable(ERPConnect.RFCTable table) {
                // No column is added here; the wrapper reads ZEILE by name, so the adopted table
                // is expected to define that column already.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public OUTPUT_TABStructure AddRow() {
                // The row is appended to the wrapped RFCTable itself, so filling the returned
                // wrapper fills the table that a call later sends.
                return new OUTPUT_TABStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Delegates to a fresh Rows collection, so a non-generic foreach over the table
                // starts at the first row every time.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<OUTPUT_TABStructure> Members
            System.Collections.Generic.IEnumerator<OUTPUT_TABStructure>
                System.Collections.Generic.IEnumerable<OUTPUT_TABStructure>.GetEnumerator() {
                // Same path as the non-generic form; both step over the live RFCTable rows, not
                // over a copy.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    // Returned unchanged to IListSource consumers, which read it alongside
                    // GetList.
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // The list is a snapshot of wrappers taken now: its length is fixed, rows added
                // later are not in it, yet edits made through the wrappers still land in the table
                // rows.
                System.Collections.Generic.List<OUTPUT_TABStructure> list = new System.Collections.Generic.List<OUTPUT_TABStructure>();
                System.Collections.Generic.IEnumerator<OUTPUT_TABStructure> e = this.Rows.GetEnumerator();
                // Rows.GetEnumerator hands back the new collection object itself, so e is set here
                // and the loop is reached even for an empty table.
                if ((e != null)) {
                    // With three rows MoveNext returns true at positions 0, 1 and 2 and false at
                    // 3, so three wrappers are added; with no rows the list stays empty.
                    while (e.MoveNext()){
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'OUTPUT_TABStructure'
        /// </summary>
        public class OUTPUT_TABStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Hidden from designers by Browsable(false) so a grid bound to these rows
                    // shows only the typed column property; code that copies values by column name
                    // goes through this raw structure.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// zeile
            /// </summary>
            public string ZEILE {
                get {
                    // Reads the ZEILE column by name and casts it; a null value comes back as
                    // null, and a value that is not a string makes the cast throw.
                    return ((string)(this._structure["ZEILE"]));
                }
                set {
                    // Writes straight into the wrapped row, so the new text becomes part of
                    // whatever table or structure this wrapper sits on.
                    this._structure["ZEILE"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public OUTPUT_TABStructure(int pintUnicodeFactor) {
                // A standalone column collection is built here because this structure belongs to
                // no table; its single ZEILE column matches the table constructor above.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // Same numbers as the table: length 256 times the factor at position 0.
                columns.Add("ZEILE", (256 * pintUnicodeFactor), 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // The structure is created from the prepared columns, so its layout is fixed
                // before any value is set.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public OUTPUT_TABStructure(ERPConnect.RFCStructure structure) {
                // Wraps a row that already exists, as the table indexer, AddRow and the collection
                // do; nothing is copied, so writes reach the original row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'OUTPUT_TABStructure'
        /// </summary>
        public class OUTPUT_TABStructureCollection : System.Collections.Generic.IEnumerator<OUTPUT_TABStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<OUTPUT_TABStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<OUTPUT_TABStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            OUTPUT_TABStructure System.Collections.Generic.IEnumerator<OUTPUT_TABStructure>.Current {
                get {
                    // Wraps the row at the current position; read before the first MoveNext it
                    // passes -1 to the indexer, and after MoveNext has returned false it passes
                    // Count or more.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Same lookup as the generic Current, returned as object for non-generic
                    // foreach and data binding.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public OUTPUT_TABStructure this[int index] {
                get {
                    // A new wrapper over the library row is made on each access, so holding one
                    // does not keep a separate copy of the data.
                    return new OUTPUT_TABStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public OUTPUT_TABStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Keeps the library collection by reference; rows added to it later are seen
                // through this wrapper.
                this._collection = collection;
                // -1 puts the position before the first row, so the first MoveNext lands on index
                // 0.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // The collection is its own enumerator, so every enumeration of this one instance
                // shares _position.
                return this;
            }
            #endregion
            #region IEnumerable<OUTPUT_TABStructure> Members
            
            public System.Collections.Generic.IEnumerator<OUTPUT_TABStructure> GetEnumerator() {
                // Returns this rather than a new enumerator; a second pass over the same instance
                // needs Reset first, while Rows on the table hands out a fresh instance each time.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Steps the position first and compares after: with Count 2 the calls give 0 true,
                // 1 true, 2 false, and further calls keep counting up and keep returning false.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Moves the position back before the first row, the only way to run this same
                // instance again.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Nothing is released and the position is left as it was, so the dispose that foreach
            /// performs does not rewind the collection.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public OUTPUT_TABStructure Add() {
                // Appends through the library collection and wraps the new row; because MoveNext
                // compares against the live Count, an enumeration in progress also reaches it.
                return new OUTPUT_TABStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Builds a new list of wrappers from this instance's own enumeration.
                System.Collections.Generic.List<OUTPUT_TABStructure> list = new System.Collections.Generic.List<OUTPUT_TABStructure>();
                // GetEnumerator returns this collection, so the loop moves its shared position to
                // the end; calling GetList again on the same instance without Reset gives an empty
                // list.
                System.Collections.Generic.IEnumerator<OUTPUT_TABStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    // The loop stops at the first false from MoveNext, that is once the position
                    // reaches Count.
                    while (e.MoveNext()){
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module INST_EXECUTE_REPORT
        /// </summary>
        public ProxyInfosetsQueries.OUTPUT_TABTable INST_EXECUTE_REPORT(string PROGRAM) {
            // Ping is tried first and Open is called only when it does not report true, so a
            // connection that answers is reused rather than reopened.
            if ((this.Connection.Ping() != true)) {
                // Opens the connection before CreateFunction, which builds the function through
                // it.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("INST_EXECUTE_REPORT");
            // Configure parameters
            func.Exports["PROGRAM"].ParamValue = PROGRAM;
            // Configure tables
            OUTPUT_TABTable Table_OUTPUT_TAB = new OUTPUT_TABTable(this.MintUnicodeFactor);Table_OUTPUT_TAB.Table.Name="OUTPUT_TAB";
            // The table was built with the proxy's MintUnicodeFactor and named OUTPUT_TAB;
            // attaching it under the same key ties it to that table parameter, and this very
            // object is returned after Execute with whatever rows the call left in it. PROGRAM is
            // the only scalar sent.
            func.Tables["OUTPUT_TAB"] = Table_OUTPUT_TAB.Table;
            // Execute
            func.Execute();
            // Retrieve results
            return Table_OUTPUT_TAB;
        }
        
        /// <summary>
        /// Class for table parameter 'FPAIRS'
        /// </summary>
        public class FPAIRSTable : System.Collections.Generic.IEnumerable<FPAIRSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                // Returns the wrapped RFCTable itself; RSAQ_REMOTE_QUERY_CALL names it FPAIRS and
                // attaches it through this getter.
                get {
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Reads the live row count, so after RSAQ_REMOTE_QUERY_CALL it shows the rows
                    // left in the table.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public FPAIRSStructureCollection Rows {
                get {
                    // Builds a new FPAIRSStructureCollection at position -1 on each read, so every
                    // enumeration through the table starts at the first pair.
                    return new FPAIRSStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public FPAIRSStructure this[int index] {
                get {
                    // Each read makes a new wrapper over the row at index; the wrapper holds no
                    // values of its own.
                    return new FPAIRSStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public FPAIRSTable(int pintUnicodeFactor) {
                // Empty table; the three columns are laid out before any row is added.
                this._table = new ERPConnect.RFCTable();
                // INDEX_A is numeric, 4 units long at position 0. Each later offset is the sum of
                // the lengths before it.
                this._table.Columns.Add("INDEX_A", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 0);
                // INDEX_U is numeric, 4 long at position 4; with factor 2 both numbers double,
                // giving length 8 at position 8.
                this._table.Columns.Add("INDEX_U", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 4*pintUnicodeFactor);
                // TYPE is one character at position 8, ending the row at 9 units; factor 2 gives
                // position 16 and a row of 18.
                this._table.Columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 8*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public FPAIRSTable(ERPConnect.RFCTable table) {
                // Adopts the given table as it is; INDEX_A, INDEX_U and TYPE are read by name, so
                // the table is expected to have them.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FPAIRSStructure AddRow() {
                // Appends a row to the wrapped table and returns a wrapper for filling its fields
                // before the call.
                return new FPAIRSStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Goes through Rows, so each foreach gets a fresh position.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<FPAIRSStructure> Members
            System.Collections.Generic.IEnumerator<FPAIRSStructure>
                System.Collections.Generic.IEnumerable<FPAIRSStructure>.GetEnumerator() {
                // Generic form of the same path over the live table rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    // Passed unchanged to IListSource consumers.
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers; the list length stays fixed even if rows are added
                // afterwards.
                System.Collections.Generic.List<FPAIRSStructure> list = new System.Collections.Generic.List<FPAIRSStructure>();
                System.Collections.Generic.IEnumerator<FPAIRSStructure> e = this.Rows.GetEnumerator();
                // e is the new Rows collection itself and is set here.
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row is added, in table order.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'FPAIRSStructure'
        /// </summary>
        public class FPAIRSStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers so bound grids show only the three
                    // typed fields.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Index to short text (input)
            /// </summary>
            public string INDEX_A {
                get {
                    // The numeric column is read through the same string cast as the character
                    // ones; it works only when the library hands back a string or null.
                    return ((string)(this._structure["INDEX_A"]));
                }
                set {
                    // Writes into the wrapped row, so a value set before the call is what is sent
                    // for that row.
                    this._structure["INDEX_A"] = value;
                }
            }
            
            /// <summary>
            /// Index to long text (input)
            /// </summary>
            public string INDEX_U {
                get {
                    // Reads INDEX_U by name with the same string cast.
                    return ((string)(this._structure["INDEX_U"]));
                }
                set {
                    this._structure["INDEX_U"] = value;
                }
            }
            
            /// <summary>
            /// Indicator for pair of indices (short or long text) (input)
            /// </summary>
            public string TYPE {
                get {
                    // TYPE is one unit wide, 1 times the factor, at the end of the row.
                    return ((string)(this._structure["TYPE"]));
                }
                set {
                    this._structure["TYPE"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public FPAIRSStructure(int pintUnicodeFactor) {
                // Builds its own columns because this row is not part of a table; the layout
                // matches FPAIRSTable.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // INDEX_A, 4 long at 0.
                columns.Add("INDEX_A", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 0);
                // INDEX_U, 4 long at 4.
                columns.Add("INDEX_U", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 4*pintUnicodeFactor);
                // TYPE, 1 long at 8, the same 9-unit row as the table.
                columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 8*pintUnicodeFactor);
                // Creates the standalone structure from the prepared columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public FPAIRSStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row without copying it.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'FPAIRSStructure'
        /// </summary>
        public class FPAIRSStructureCollection : System.Collections.Generic.IEnumerator<FPAIRSStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<FPAIRSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<FPAIRSStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            FPAIRSStructure System.Collections.Generic.IEnumerator<FPAIRSStructure>.Current {
                get {
                    // Wrapper at the current position; it points at a real row only between a
                    // MoveNext that returned true and the next MoveNext.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form of Current for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public FPAIRSStructure this[int index] {
                get {
                    // New wrapper on each access over the library row.
                    return new FPAIRSStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public FPAIRSStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // The library collection is kept by reference.
                this._collection = collection;
                // Starts before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself, so the position is shared by every enumeration of this instance.
                return this;
            }
            #endregion
            #region IEnumerable<FPAIRSStructure> Members
            
            public System.Collections.Generic.IEnumerator<FPAIRSStructure> GetEnumerator() {
                // Same instance again; Reset is needed before a second pass.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increments and then compares to the live Count: with one pair the first call is
                // true at 0 and the second false at 1.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; the position is left unchanged.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FPAIRSStructure Add() {
                // Appends a pair row through the library collection and wraps it.
                return new FPAIRSStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<FPAIRSStructure> list = new System.Collections.Generic.List<FPAIRSStructure>();
                // Enumerates this instance, leaving its position at the end.
                System.Collections.Generic.IEnumerator<FPAIRSStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // Adds one wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'LDATA'
        /// </summary>
        public class LDATATable : System.Collections.Generic.IEnumerable<LDATAStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                // Same RFCTable each time; the query call attaches it under LDATA.
                get {
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live count of the rows held in the wrapped table.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public LDATAStructureCollection Rows {
                get {
                    // Fresh collection per read, so enumeration through the table starts at row 0.
                    return new LDATAStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public LDATAStructure this[int index] {
                get {
                    // New wrapper per access over the row at index.
                    return new LDATAStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public LDATATable(int pintUnicodeFactor) {
                // Empty table created before its column is added.
                this._table = new ERPConnect.RFCTable();
                // One character column LINE from position 0 with length 1024 times the factor:
                // 1024 with factor 1, 2048 with factor 2, the widest single column here.
                this._table.Columns.Add("LINE", (1024*pintUnicodeFactor), 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public LDATATable(ERPConnect.RFCTable table) {
                // The adopted table is expected to have a LINE column, since the wrapper reads it
                // by name.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public LDATAStructure AddRow() {
                // Appends a row to the wrapped table and wraps it.
                return new LDATAStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<LDATAStructure> Members
            System.Collections.Generic.IEnumerator<LDATAStructure>
                System.Collections.Generic.IEnumerable<LDATAStructure>.GetEnumerator() {
                // Generic form, also through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot list of wrappers; rows added later are not included.
                System.Collections.Generic.List<LDATAStructure> list = new System.Collections.Generic.List<LDATAStructure>();
                System.Collections.Generic.IEnumerator<LDATAStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row, in order.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'LDATAStructure'
        /// </summary>
        public class LDATAStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Dataset
            /// </summary>
            public string LINE {
                get {
                    // LINE is read by name with a string cast.
                    return ((string)(this._structure["LINE"]));
                }
                set {
                    // Writes through to the wrapped row.
                    this._structure["LINE"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public LDATAStructure(int pintUnicodeFactor) {
                // Own column collection for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // LINE, 1024 times the factor at 0, the same layout as the table.
                columns.Add("LINE", (1024*pintUnicodeFactor), 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public LDATAStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'LDATAStructure'
        /// </summary>
        public class LDATAStructureCollection : System.Collections.Generic.IEnumerator<LDATAStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<LDATAStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<LDATAStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            LDATAStructure System.Collections.Generic.IEnumerator<LDATAStructure>.Current {
                get {
                    // Wrapper at the current position; before the first MoveNext this passes -1.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public LDATAStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new LDATAStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public LDATAStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself; the position is shared.
                return this;
            }
            #endregion
            #region IEnumerable<LDATAStructure> Members
            
            public System.Collections.Generic.IEnumerator<LDATAStructure> GetEnumerator() {
                // Same instance; Reset before a second pass.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare: with 4 lines, true for 0 to 3 and false at 4.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; no rewind.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public LDATAStructure Add() {
                // Appends a line row and wraps it.
                return new LDATAStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<LDATAStructure> list = new System.Collections.Generic.List<LDATAStructure>();
                // Uses this instance as the enumerator, moving its position to the end.
                System.Collections.Generic.IEnumerator<LDATAStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'LISTDESC'
        /// </summary>
        public class LISTDESCTable : System.Collections.Generic.IEnumerable<LISTDESCStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; the query call attaches it under LISTDESC.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public LISTDESCStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new LISTDESCStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public LISTDESCStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new LISTDESCStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public LISTDESCTable(int pintUnicodeFactor) {
                // Empty table; all 29 columns are added below before any row.
                this._table = new ERPConnect.RFCTable();
                // LID is 3 characters at 0. Each following position is the sum of the lengths
                // before it, all times the factor.
                this._table.Columns.Add("LID", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // FPOS is numeric, 2 long at 3; it is one of eight numeric columns, the rest being
                // character.
                this._table.Columns.Add("FPOS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 3*pintUnicodeFactor);
                // FCONT, numeric, 1 long at 5.
                this._table.Columns.Add("FCONT", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 5*pintUnicodeFactor);
                // FCURPOS, numeric, 3 long at 6, which ends at 9 where FGRAF starts.
                this._table.Columns.Add("FCURPOS", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 6*pintUnicodeFactor);
                this._table.Columns.Add("FGRAF", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                this._table.Columns.Add("FTYP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 10*pintUnicodeFactor);
                // FLEN, numeric, 3 long at 11.
                this._table.Columns.Add("FLEN", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 11*pintUnicodeFactor);
                // FDEC, numeric, 2 long at 14.
                this._table.Columns.Add("FDEC", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 14*pintUnicodeFactor);
                // FOLEN, numeric, 3 long at 16, ending at 19.
                this._table.Columns.Add("FOLEN", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 16*pintUnicodeFactor);
                this._table.Columns.Add("FCUR", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 19*pintUnicodeFactor);
                this._table.Columns.Add("FADD", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 20*pintUnicodeFactor);
                // FDESC is 40 long at 21, ending at 61 where FNAME starts.
                this._table.Columns.Add("FDESC", 40*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 21*pintUnicodeFactor);
                this._table.Columns.Add("FNAME", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 61*pintUnicodeFactor);
                this._table.Columns.Add("FCOL", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 91*pintUnicodeFactor);
                // FNAMENEW is 70 long at 121 and ends at 191, the start of FNAMEINT.
                this._table.Columns.Add("FNAMENEW", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 121*pintUnicodeFactor);
                // FNAMEINT, 30 long at 191, ending at 221.
                this._table.Columns.Add("FNAMEINT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 191*pintUnicodeFactor);
                this._table.Columns.Add("FKEY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 221*pintUnicodeFactor);
                this._table.Columns.Add("FGTYP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 222*pintUnicodeFactor);
                this._table.Columns.Add("FNZERO", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 223*pintUnicodeFactor);
                this._table.Columns.Add("FSUM", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 224*pintUnicodeFactor);
                this._table.Columns.Add("FSONLY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 225*pintUnicodeFactor);
                // FSORT, numeric, 2 long at 226.
                this._table.Columns.Add("FSORT", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 226*pintUnicodeFactor);
                this._table.Columns.Add("FSODS", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 228*pintUnicodeFactor);
                this._table.Columns.Add("FSUBT", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 229*pintUnicodeFactor);
                // FLPOS, numeric, 4 long at 230.
                this._table.Columns.Add("FLPOS", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 230*pintUnicodeFactor);
                this._table.Columns.Add("FNUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 234*pintUnicodeFactor);
                // FNUMBT is 24 long at 236 and ends at 260.
                this._table.Columns.Add("FNUMBT", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 236*pintUnicodeFactor);
                this._table.Columns.Add("FNOSUM", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 260*pintUnicodeFactor);
                // FSONP, one unit at 261, closes the row at 262 units; with factor 2 it starts at
                // 522 and the row is 524.
                this._table.Columns.Add("FSONP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 261*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public LISTDESCTable(ERPConnect.RFCTable table) {
                // Adopted table expected to carry all 29 column names the properties read.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public LISTDESCStructure AddRow() {
                // Appends a row to the wrapped table.
                return new LISTDESCStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<LISTDESCStructure> Members
            System.Collections.Generic.IEnumerator<LISTDESCStructure>
                System.Collections.Generic.IEnumerable<LISTDESCStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<LISTDESCStructure> list = new System.Collections.Generic.List<LISTDESCStructure>();
                System.Collections.Generic.IEnumerator<LISTDESCStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'LISTDESCStructure'
        /// </summary>
        public class LISTDESCStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers so grids show the 29 typed fields.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Record type
            /// </summary>
            public string LID {
                get {
                    // LID read by name with a string cast.
                    return ((string)(this._structure["LID"]));
                }
                set {
                    this._structure["LID"] = value;
                }
            }
            
            /// <summary>
            /// Starting column of field in list
            /// </summary>
            public string FPOS {
                get {
                    // FPOS is a numeric column yet is read through the string cast like the
                    // others.
                    return ((string)(this._structure["FPOS"]));
                }
                set {
                    this._structure["FPOS"] = value;
                }
            }
            
            /// <summary>
            /// No. of screen columns in which data is output
            /// </summary>
            public string FCONT {
                get {
                    return ((string)(this._structure["FCONT"]));
                }
                set {
                    this._structure["FCONT"] = value;
                }
            }
            
            /// <summary>
            /// Starting column in list
            /// </summary>
            public string FCURPOS {
                get {
                    return ((string)(this._structure["FCURPOS"]));
                }
                set {
                    this._structure["FCURPOS"] = value;
                }
            }
            
            /// <summary>
            /// Graphic Indicator for Field
            /// </summary>
            public string FGRAF {
                get {
                    return ((string)(this._structure["FGRAF"]));
                }
                set {
                    this._structure["FGRAF"] = value;
                }
            }
            
            /// <summary>
            /// Field type
            /// </summary>
            public string FTYP {
                get {
                    return ((string)(this._structure["FTYP"]));
                }
                set {
                    this._structure["FTYP"] = value;
                }
            }
            
            /// <summary>
            /// Field length
            /// </summary>
            public string FLEN {
                get {
                    // FLEN is numeric, 3 long, read as a string.
                    return ((string)(this._structure["FLEN"]));
                }
                set {
                    this._structure["FLEN"] = value;
                }
            }
            
            /// <summary>
            /// No. of decimals
            /// </summary>
            public string FDEC {
                get {
                    return ((string)(this._structure["FDEC"]));
                }
                set {
                    this._structure["FDEC"] = value;
                }
            }
            
            /// <summary>
            /// Output length
            /// </summary>
            public string FOLEN {
                get {
                    return ((string)(this._structure["FOLEN"]));
                }
                set {
                    this._structure["FOLEN"] = value;
                }
            }
            
            /// <summary>
            /// CUR/QUAN flags
            /// </summary>
            public string FCUR {
                get {
                    return ((string)(this._structure["FCUR"]));
                }
                set {
                    this._structure["FCUR"] = value;
                }
            }
            
            /// <summary>
            /// ADD flag
            /// </summary>
            public string FADD {
                get {
                    return ((string)(this._structure["FADD"]));
                }
                set {
                    this._structure["FADD"] = value;
                }
            }
            
            /// <summary>
            /// Field description
            /// </summary>
            public string FDESC {
                get {
                    // FDESC is the 40-unit description column.
                    return ((string)(this._structure["FDESC"]));
                }
                set {
                    this._structure["FDESC"] = value;
                }
            }
            
            /// <summary>
            /// Field name
            /// </summary>
            public string FNAME {
                get {
                    return ((string)(this._structure["FNAME"]));
                }
                set {
                    this._structure["FNAME"] = value;
                }
            }
            
            /// <summary>
            /// Group column
            /// </summary>
            public string FCOL {
                get {
                    return ((string)(this._structure["FCOL"]));
                }
                set {
                    this._structure["FCOL"] = value;
                }
            }
            
            /// <summary>
            /// Unique field ID
            /// </summary>
            public string FNAMENEW {
                get {
                    // FNAMENEW is the 70-unit column at 121.
                    return ((string)(this._structure["FNAMENEW"]));
                }
                set {
                    this._structure["FNAMENEW"] = value;
                }
            }
            
            /// <summary>
            /// Internal field name
            /// </summary>
            public string FNAMEINT {
                get {
                    return ((string)(this._structure["FNAMEINT"]));
                }
                set {
                    this._structure["FNAMEINT"] = value;
                }
            }
            
            /// <summary>
            /// Generated field
            /// </summary>
            public string FKEY {
                get {
                    return ((string)(this._structure["FKEY"]));
                }
                set {
                    this._structure["FKEY"] = value;
                }
            }
            
            /// <summary>
            /// Field with subtotals
            /// </summary>
            public string FGTYP {
                get {
                    return ((string)(this._structure["FGTYP"]));
                }
                set {
                    this._structure["FGTYP"] = value;
                }
            }
            
            /// <summary>
            /// Omit zeros
            /// </summary>
            public string FNZERO {
                get {
                    return ((string)(this._structure["FNZERO"]));
                }
                set {
                    this._structure["FNZERO"] = value;
                }
            }
            
            /// <summary>
            /// Total field
            /// </summary>
            public string FSUM {
                get {
                    return ((string)(this._structure["FSUM"]));
                }
                set {
                    this._structure["FSUM"] = value;
                }
            }
            
            /// <summary>
            /// Current total
            /// </summary>
            public string FSONLY {
                get {
                    return ((string)(this._structure["FSONLY"]));
                }
                set {
                    this._structure["FSONLY"] = value;
                }
            }
            
            /// <summary>
            /// Sorting position in SORT buffer
            /// </summary>
            public string FSORT {
                get {
                    // FSORT is numeric, 2 long at 226.
                    return ((string)(this._structure["FSORT"]));
                }
                set {
                    this._structure["FSORT"] = value;
                }
            }
            
            /// <summary>
            /// Sorting direction in SORT buffer
            /// </summary>
            public string FSODS {
                get {
                    return ((string)(this._structure["FSODS"]));
                }
                set {
                    this._structure["FSODS"] = value;
                }
            }
            
            /// <summary>
            /// Subtraction
            /// </summary>
            public string FSUBT {
                get {
                    return ((string)(this._structure["FSUBT"]));
                }
                set {
                    this._structure["FSUBT"] = value;
                }
            }
            
            /// <summary>
            /// Field position
            /// </summary>
            public string FLPOS {
                get {
                    return ((string)(this._structure["FLPOS"]));
                }
                set {
                    this._structure["FLPOS"] = value;
                }
            }
            
            /// <summary>
            /// Field nr
            /// </summary>
            public string FNUMB {
                get {
                    return ((string)(this._structure["FNUMB"]));
                }
                set {
                    this._structure["FNUMB"] = value;
                }
            }
            
            /// <summary>
            /// Group name
            /// </summary>
            public string FNUMBT {
                get {
                    return ((string)(this._structure["FNUMBT"]));
                }
                set {
                    this._structure["FNUMBT"] = value;
                }
            }
            
            /// <summary>
            /// Fieldname begins with NO_SUM
            /// </summary>
            public string FNOSUM {
                get {
                    return ((string)(this._structure["FNOSUM"]));
                }
                set {
                    this._structure["FNOSUM"] = value;
                }
            }
            
            /// <summary>
            /// First character of domain name = P
            /// </summary>
            public string FSONP {
                get {
                    // FSONP is the last column, one unit at 261.
                    return ((string)(this._structure["FSONP"]));
                }
                set {
                    this._structure["FSONP"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public LISTDESCStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table; the 29 definitions repeat the table
                // constructor and must change with it.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // LID, 3 at 0.
                columns.Add("LID", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("FPOS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 3*pintUnicodeFactor);
                columns.Add("FCONT", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 5*pintUnicodeFactor);
                columns.Add("FCURPOS", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 6*pintUnicodeFactor);
                columns.Add("FGRAF", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                columns.Add("FTYP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 10*pintUnicodeFactor);
                columns.Add("FLEN", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 11*pintUnicodeFactor);
                columns.Add("FDEC", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 14*pintUnicodeFactor);
                columns.Add("FOLEN", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 16*pintUnicodeFactor);
                columns.Add("FCUR", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 19*pintUnicodeFactor);
                columns.Add("FADD", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 20*pintUnicodeFactor);
                columns.Add("FDESC", 40*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 21*pintUnicodeFactor);
                columns.Add("FNAME", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 61*pintUnicodeFactor);
                columns.Add("FCOL", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 91*pintUnicodeFactor);
                // FNAMENEW, 70 at 121.
                columns.Add("FNAMENEW", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 121*pintUnicodeFactor);
                columns.Add("FNAMEINT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 191*pintUnicodeFactor);
                columns.Add("FKEY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 221*pintUnicodeFactor);
                columns.Add("FGTYP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 222*pintUnicodeFactor);
                columns.Add("FNZERO", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 223*pintUnicodeFactor);
                columns.Add("FSUM", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 224*pintUnicodeFactor);
                columns.Add("FSONLY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 225*pintUnicodeFactor);
                columns.Add("FSORT", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 226*pintUnicodeFactor);
                columns.Add("FSODS", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 228*pintUnicodeFactor);
                columns.Add("FSUBT", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 229*pintUnicodeFactor);
                columns.Add("FLPOS", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 230*pintUnicodeFactor);
                columns.Add("FNUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 234*pintUnicodeFactor);
                columns.Add("FNUMBT", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 236*pintUnicodeFactor);
                columns.Add("FNOSUM", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 260*pintUnicodeFactor);
                // FSONP, 1 at 261, making the same 262-unit row.
                columns.Add("FSONP", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 261*pintUnicodeFactor);
                // Creates the structure from the prepared columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public LISTDESCStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'LISTDESCStructure'
        /// </summary>
        public class LISTDESCStructureCollection : System.Collections.Generic.IEnumerator<LISTDESCStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<LISTDESCStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<LISTDESCStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            LISTDESCStructure System.Collections.Generic.IEnumerator<LISTDESCStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public LISTDESCStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new LISTDESCStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public LISTDESCStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<LISTDESCStructure> Members
            
            public System.Collections.Generic.IEnumerator<LISTDESCStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to the live Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public LISTDESCStructure Add() {
                // Appends a description row and wraps it.
                return new LISTDESCStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<LISTDESCStructure> list = new System.Collections.Generic.List<LISTDESCStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<LISTDESCStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'SELECTION_TABLE'
        /// </summary>
        public class SELECTION_TABLETable : System.Collections.Generic.IEnumerable<SELECTION_TABLEStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; the query call attaches it under SELECTION_TABLE.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public SELECTION_TABLEStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new SELECTION_TABLEStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public SELECTION_TABLEStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new SELECTION_TABLEStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public SELECTION_TABLETable(int pintUnicodeFactor) {
                // Empty table; six character columns follow.
                this._table = new ERPConnect.RFCTable();
                // SELNAME, 8 long at 0.
                this._table.Columns.Add("SELNAME", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // KIND, one unit at 8.
                this._table.Columns.Add("KIND", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 8*pintUnicodeFactor);
                // SIGN, one unit at 9.
                this._table.Columns.Add("SIGN", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                // OPTION, 2 long at 10; its property is named OPTION1 in the structure.
                this._table.Columns.Add("OPTION", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 10*pintUnicodeFactor);
                // LOW, 45 long at 12, ending at 57.
                this._table.Columns.Add("LOW", 45*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                // HIGH, 45 long at 57, closing the row at 102 units; factor 2 gives 204.
                this._table.Columns.Add("HIGH", 45*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 57*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public SELECTION_TABLETable(ERPConnect.RFCTable table) {
                // Adopted table expected to have the six column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SELECTION_TABLEStructure AddRow() {
                // Appends a selection row; fill SELNAME, SIGN, OPTION1, LOW and HIGH on it before
                // the call.
                return new SELECTION_TABLEStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<SELECTION_TABLEStructure> Members
            System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure>
                System.Collections.Generic.IEnumerable<SELECTION_TABLEStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<SELECTION_TABLEStructure> list = new System.Collections.Generic.List<SELECTION_TABLEStructure>();
                System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'SELECTION_TABLEStructure'
        /// </summary>
        public class SELECTION_TABLEStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE NAME
            /// </summary>
            public string SELNAME {
                get {
                    // SELNAME read by name with a string cast.
                    return ((string)(this._structure["SELNAME"]));
                }
                set {
                    this._structure["SELNAME"] = value;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE KIND
            /// </summary>
            public string KIND {
                get {
                    return ((string)(this._structure["KIND"]));
                }
                set {
                    this._structure["KIND"] = value;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE SIGN
            /// </summary>
            public string SIGN {
                get {
                    return ((string)(this._structure["SIGN"]));
                }
                set {
                    this._structure["SIGN"] = value;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE OPERATOR
            /// </summary>
            public string OPTION1 {
                get {
                    // The property is OPTION1 but the column is OPTION; renaming either side alone
                    // breaks the mapping.
                    return ((string)(this._structure["OPTION"]));
                }
                set {
                    // Writes the OPTION column, not one named OPTION1.
                    this._structure["OPTION"] = value;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE low value
            /// </summary>
            public string LOW {
                get {
                    // LOW, 45 units wide.
                    return ((string)(this._structure["LOW"]));
                }
                set {
                    this._structure["LOW"] = value;
                }
            }
            
            /// <summary>
            /// SELECTION_TABLE high value
            /// </summary>
            public string HIGH {
                get {
                    // HIGH, 45 units wide at 57.
                    return ((string)(this._structure["HIGH"]));
                }
                set {
                    this._structure["HIGH"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public SELECTION_TABLEStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("SELNAME", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("KIND", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 8*pintUnicodeFactor);
                columns.Add("SIGN", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                // OPTION, 2 at 10, as in the table.
                columns.Add("OPTION", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 10*pintUnicodeFactor);
                columns.Add("LOW", 45*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                // HIGH, 45 at 57, for the same 102-unit row.
                columns.Add("HIGH", 45*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 57*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public SELECTION_TABLEStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'SELECTION_TABLEStructure'
        /// </summary>
        public class SELECTION_TABLEStructureCollection : System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SELECTION_TABLEStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<SELECTION_TABLEStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            SELECTION_TABLEStructure System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public SELECTION_TABLEStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new SELECTION_TABLEStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public SELECTION_TABLEStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<SELECTION_TABLEStructure> Members
            
            public System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure> GetEnumerator() {
                // Same instance; Reset for a second pass.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SELECTION_TABLEStructure Add() {
                // Appends a selection row and wraps it.
                return new SELECTION_TABLEStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<SELECTION_TABLEStructure> list = new System.Collections.Generic.List<SELECTION_TABLEStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<SELECTION_TABLEStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_QUERY_CALL
        /// </summary>
        public void RSAQ_REMOTE_QUERY_CALL(out string LISTTEXT, out string LIST_ID, out string PROGRAM, out string USED_VARIANT, string DATA_TO_MEMORY, int DBACC, string EXTERNAL_PRESENTATION, string QUERY, string SKIP_SELSCREEN, string USERGROUP, string VARIANT, string WORKSPACE, ProxyInfosetsQueries.FPAIRSTable fpairstable, ProxyInfosetsQueries.LDATATable ldatatable, ProxyInfosetsQueries.LISTDESCTable listdesctable, ProxyInfosetsQueries.SELECTION_TABLETable selection_tabletable) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_QUERY_CALL");
            // Configure parameters
            func.Exports["DATA_TO_MEMORY"].ParamValue = DATA_TO_MEMORY;
            // DBACC is the only integer export; the others are strings.
            func.Exports["DBACC"].ParamValue = DBACC;
            // Each export is set by key on the created function before Execute.
            func.Exports["EXTERNAL_PRESENTATION"].ParamValue = EXTERNAL_PRESENTATION;
            func.Exports["QUERY"].ParamValue = QUERY;
            func.Exports["SKIP_SELSCREEN"].ParamValue = SKIP_SELSCREEN;
            func.Exports["USERGROUP"].ParamValue = USERGROUP;
            func.Exports["VARIANT"].ParamValue = VARIANT;
            // WORKSPACE is the last of eight scalar exports.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            fpairstable.Table.Name="FPAIRS";
            // All four tables come from the caller and each is dereferenced for its Name, so none
            // may be null; a null one throws before Execute, with the exports already set but
            // nothing sent.
            func.Tables["FPAIRS"] = fpairstable.Table;
            ldatatable.Table.Name="LDATA";
            // LDATA is attached under its key; whatever rows the call leaves there are read later
            // from the caller's own LDATATable.
            func.Tables["LDATA"] = ldatatable.Table;
            listdesctable.Table.Name="LISTDESC";
            // LISTDESC is attached the same way, so its rows are reached through the caller's
            // table after the call.
            func.Tables["LISTDESC"] = listdesctable.Table;
            selection_tabletable.Table.Name="SELECTION_TABLE";
            // SELECTION_TABLE is attached last; rows added to it before the call are what is sent.
            func.Tables["SELECTION_TABLE"] = selection_tabletable.Table;
            // Execute
            func.Execute();
            // Retrieve results
            LISTTEXT = ((string)(func.Imports["LISTTEXT"].ParamValue));
            // Each import is read only after Execute and cast to string; a null value gives null
            // and a non-string value makes the cast throw.
            LIST_ID = ((string)(func.Imports["LIST_ID"].ParamValue));
            // PROGRAM comes back as an out value.
            PROGRAM = ((string)(func.Imports["PROGRAM"].ParamValue));
            // USED_VARIANT is the last of four out values; all four are assigned only when Execute
            // returns.
            USED_VARIANT = ((string)(func.Imports["USED_VARIANT"].ParamValue));
        }
        
        /// <summary>
        /// Class constructor
        /// </summary>
        public ProxyInfosetsQueries(string connectionString, int pintUnicodeFactor) : 
                base(connectionString, pintUnicodeFactor) {
        }

        /// <summary>
        /// Passes an existing SapConnector and the factor straight to the base constructor.
        /// </summary>
        public ProxyInfosetsQueries(Talberen.Common.SapConnectorApi.SapConnector objSapConnector, int pintUnicodeFactor)
            : base(objSapConnector, pintUnicodeFactor)
        {
        }
        
        /// <summary>
        /// Passes an existing R3Connection and the factor to the base constructor.
        /// </summary>
        public ProxyInfosetsQueries(ERPConnect.R3Connection pobjConnection, int pintUnicodeFactor) : 
                base(pobjConnection, pintUnicodeFactor)
        {
        }

        /// <summary>
        /// Class for table parameter 'FUNCAREACATALOG'
        /// </summary>
        public class FUNCAREACATALOGTable : System.Collections.Generic.IEnumerable<FUNCAREACATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_FUNCAREA_CATALOG attaches and returns
                    // it.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count, filled by the catalog call.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public FUNCAREACATALOGStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new FUNCAREACATALOGStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public FUNCAREACATALOGStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new FUNCAREACATALOGStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public FUNCAREACATALOGTable(int pintUnicodeFactor) {
                // Empty table; five character columns follow.
                this._table = new ERPConnect.RFCTable();
                // CLAS, 24 long at 0.
                this._table.Columns.Add("CLAS", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // CTEXT, 63 long at 24, ending at 87.
                this._table.Columns.Add("CTEXT", 63*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 24*pintUnicodeFactor);
                // ART, one unit at 87.
                this._table.Columns.Add("ART", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 87*pintUnicodeFactor);
                // LOGDB, 20 long at 88.
                this._table.Columns.Add("LOGDB", 20*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 88*pintUnicodeFactor);
                // TSTRUC, 30 long at 108, closing the row at 138 units; factor 2 gives 276.
                this._table.Columns.Add("TSTRUC", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 108*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public FUNCAREACATALOGTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have the five column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FUNCAREACATALOGStructure AddRow() {
                // Appends a row and wraps it.
                return new FUNCAREACATALOGStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<FUNCAREACATALOGStructure> Members
            System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure>
                System.Collections.Generic.IEnumerable<FUNCAREACATALOGStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<FUNCAREACATALOGStructure> list = new System.Collections.Generic.List<FUNCAREACATALOGStructure>();
                System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'FUNCAREACATALOGStructure'
        /// </summary>
        public class FUNCAREACATALOGStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Tech.Name
            /// </summary>
            public string CLAS {
                get {
                    // CLAS read by name with a string cast.
                    return ((string)(this._structure["CLAS"]));
                }
                set {
                    this._structure["CLAS"] = value;
                }
            }
            
            /// <summary>
            /// Technical name of logical database
            /// </summary>
            public string CTEXT {
                get {
                    // CTEXT is the 63-unit column.
                    return ((string)(this._structure["CTEXT"]));
                }
                set {
                    this._structure["CTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Classification
            /// </summary>
            public string ART {
                get {
                    // ART is one unit wide.
                    return ((string)(this._structure["ART"]));
                }
                set {
                    this._structure["ART"] = value;
                }
            }
            
            /// <summary>
            /// Name of logical database
            /// </summary>
            public string LOGDB {
                get {
                    // LOGDB, 20 units.
                    return ((string)(this._structure["LOGDB"]));
                }
                set {
                    this._structure["LOGDB"] = value;
                }
            }
            
            /// <summary>
            /// Tech.Infoset name
            /// </summary>
            public string TSTRUC {
                get {
                    // TSTRUC, 30 units at 108.
                    return ((string)(this._structure["TSTRUC"]));
                }
                set {
                    this._structure["TSTRUC"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public FUNCAREACATALOGStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("CLAS", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("CTEXT", 63*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 24*pintUnicodeFactor);
                columns.Add("ART", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 87*pintUnicodeFactor);
                columns.Add("LOGDB", 20*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 88*pintUnicodeFactor);
                // TSTRUC, 30 at 108, as in the table.
                columns.Add("TSTRUC", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 108*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public FUNCAREACATALOGStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'FUNCAREACATALOGStructure'
        /// </summary>
        public class FUNCAREACATALOGStructureCollection : System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<FUNCAREACATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<FUNCAREACATALOGStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            FUNCAREACATALOGStructure System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public FUNCAREACATALOGStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new FUNCAREACATALOGStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public FUNCAREACATALOGStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<FUNCAREACATALOGStructure> Members
            
            public System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FUNCAREACATALOGStructure Add() {
                // Appends a row and wraps it.
                return new FUNCAREACATALOGStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<FUNCAREACATALOGStructure> list = new System.Collections.Generic.List<FUNCAREACATALOGStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<FUNCAREACATALOGStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'USERGROUPCATALOG'
        /// </summary>
        public class USERGROUPCATALOGTable : System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_USERGROUP_CATALOG attaches and returns
                    // it.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public USERGROUPCATALOGStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new USERGROUPCATALOGStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public USERGROUPCATALOGStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new USERGROUPCATALOGStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public USERGROUPCATALOGTable(int pintUnicodeFactor) {
                // Empty table; two character columns follow.
                this._table = new ERPConnect.RFCTable();
                // NUM, 12 long at 0.
                this._table.Columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // UTEXT, 30 long at 12, closing the row at 42 units; USERGROUPCATALOGTableWFM
                // places its UTEXT at 82 instead.
                this._table.Columns.Add("UTEXT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public USERGROUPCATALOGTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have NUM and UTEXT.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public USERGROUPCATALOGStructure AddRow() {
                // Appends a row and wraps it.
                return new USERGROUPCATALOGStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<USERGROUPCATALOGStructure> Members
            System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure>
                System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<USERGROUPCATALOGStructure> list = new System.Collections.Generic.List<USERGROUPCATALOGStructure>();
                System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'USERGROUPCATALOGStructure'
        /// </summary>
        public class USERGROUPCATALOGStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Generic group name
            /// </summary>
            public string NUM {
                get {
                    // NUM read by name with a string cast.
                    return ((string)(this._structure["NUM"]));
                }
                set {
                    this._structure["NUM"] = value;
                }
            }
            
            /// <summary>
            /// Generic group text
            /// </summary>
            public string UTEXT {
                get {
                    // UTEXT read the same way.
                    return ((string)(this._structure["UTEXT"]));
                }
                set {
                    this._structure["UTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public USERGROUPCATALOGStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // UTEXT, 30 at 12, the same 42-unit row.
                columns.Add("UTEXT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public USERGROUPCATALOGStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'USERGROUPCATALOGStructure'
        /// </summary>
        public class USERGROUPCATALOGStructureCollection : System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<USERGROUPCATALOGStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            USERGROUPCATALOGStructure System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public USERGROUPCATALOGStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new USERGROUPCATALOGStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public USERGROUPCATALOGStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<USERGROUPCATALOGStructure> Members
            
            public System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public USERGROUPCATALOGStructure Add() {
                // Appends a row and wraps it.
                return new USERGROUPCATALOGStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<USERGROUPCATALOGStructure> list = new System.Collections.Generic.List<USERGROUPCATALOGStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'QUERYCATALOG'
        /// </summary>
        public class QUERYCATALOGTable : System.Collections.Generic.IEnumerable<QUERYCATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_QUERY_CATALOG attaches and returns it.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public QUERYCATALOGStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new QUERYCATALOGStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public QUERYCATALOGStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new QUERYCATALOGStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public QUERYCATALOGTable(int pintUnicodeFactor) {
                // Empty table; four character columns follow.
                this._table = new ERPConnect.RFCTable();
                // NUM, 12 long at 0.
                this._table.Columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // QUERY, 14 long at 12, ending at 26.
                this._table.Columns.Add("QUERY", 14*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                // QTEXT, 60 long at 26, ending at 86.
                this._table.Columns.Add("QTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 26*pintUnicodeFactor);
                // CLAS, 24 long at 86, closing the row at 110 units.
                this._table.Columns.Add("CLAS", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 86*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public QUERYCATALOGTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have the four column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public QUERYCATALOGStructure AddRow() {
                // Appends a row and wraps it.
                return new QUERYCATALOGStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<QUERYCATALOGStructure> Members
            System.Collections.Generic.IEnumerator<QUERYCATALOGStructure>
                System.Collections.Generic.IEnumerable<QUERYCATALOGStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<QUERYCATALOGStructure> list = new System.Collections.Generic.List<QUERYCATALOGStructure>();
                System.Collections.Generic.IEnumerator<QUERYCATALOGStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'QUERYCATALOGStructure'
        /// </summary>
        public class QUERYCATALOGStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Q-Query number display
            /// </summary>
            public string NUM {
                get {
                    // NUM read by name with a string cast.
                    return ((string)(this._structure["NUM"]));
                }
                set {
                    this._structure["NUM"] = value;
                }
            }
            
            /// <summary>
            /// Name
            /// </summary>
            public string QUERY {
                get {
                    // QUERY is the 14-unit column.
                    return ((string)(this._structure["QUERY"]));
                }
                set {
                    this._structure["QUERY"] = value;
                }
            }
            
            /// <summary>
            /// Q-Query Text
            /// </summary>
            public string QTEXT {
                get {
                    // QTEXT is 60 units.
                    return ((string)(this._structure["QTEXT"]));
                }
                set {
                    this._structure["QTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Tech.Name
            /// </summary>
            public string CLAS {
                get {
                    // CLAS is 24 units at 86.
                    return ((string)(this._structure["CLAS"]));
                }
                set {
                    this._structure["CLAS"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public QUERYCATALOGStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("QUERY", 14*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                columns.Add("QTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 26*pintUnicodeFactor);
                // CLAS, 24 at 86, as in the table.
                columns.Add("CLAS", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 86*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public QUERYCATALOGStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'QUERYCATALOGStructure'
        /// </summary>
        public class QUERYCATALOGStructureCollection : System.Collections.Generic.IEnumerator<QUERYCATALOGStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<QUERYCATALOGStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<QUERYCATALOGStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            QUERYCATALOGStructure System.Collections.Generic.IEnumerator<QUERYCATALOGStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public QUERYCATALOGStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new QUERYCATALOGStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public QUERYCATALOGStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<QUERYCATALOGStructure> Members
            
            public System.Collections.Generic.IEnumerator<QUERYCATALOGStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public QUERYCATALOGStructure Add() {
                // Appends a row and wraps it.
                return new QUERYCATALOGStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<QUERYCATALOGStructure> list = new System.Collections.Generic.List<QUERYCATALOGStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<QUERYCATALOGStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_FUNCAREA_CATALOG
        /// </summary>
        public ProxyInfosetsQueries.FUNCAREACATALOGTable RSAQ_REMOTE_FUNCAREA_CATALOG(string GENERIC_FUNCAREA, string GENERIC_USERGROUP, string WORKSPACE) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_FUNCAREA_CATALOG");
            // Configure parameters
            func.Exports["GENERIC_FUNCAREA"].ParamValue = GENERIC_FUNCAREA;
            // GENERIC_USERGROUP is sent as given.
            func.Exports["GENERIC_USERGROUP"].ParamValue = GENERIC_USERGROUP;
            // WORKSPACE is the last of three exports.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            FUNCAREACATALOGTable Table_FUNCAREACATALOG = new FUNCAREACATALOGTable(this.MintUnicodeFactor);Table_FUNCAREACATALOG.Table.Name="FUNCAREACATALOG";
            // The result table is created here with MintUnicodeFactor, attached under
            // FUNCAREACATALOG and returned after Execute; the caller gets a new table on each
            // call.
            func.Tables["FUNCAREACATALOG"] = Table_FUNCAREACATALOG.Table;
            // Execute
            func.Execute();
            // Retrieve results
            return Table_FUNCAREACATALOG;
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_USERGROUP_CATALOG
        /// </summary>
        public ProxyInfosetsQueries.USERGROUPCATALOGTable RSAQ_REMOTE_USERGROUP_CATALOG(string GENERIC_USERGROUP, string WORKSPACE) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_USERGROUP_CATALOG");
            // Configure parameters
            func.Exports["GENERIC_USERGROUP"].ParamValue = GENERIC_USERGROUP;
            // Two exports: GENERIC_USERGROUP and WORKSPACE.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            USERGROUPCATALOGTable Table_USERGROUPCATALOG = new USERGROUPCATALOGTable(this.MintUnicodeFactor);Table_USERGROUPCATALOG.Table.Name="USERGROUPCATALOG";
            // New USERGROUPCATALOGTable attached under USERGROUPCATALOG and returned after
            // Execute.
            func.Tables["USERGROUPCATALOG"] = Table_USERGROUPCATALOG.Table;
            // Execute
            func.Execute();
            // Retrieve results
            return Table_USERGROUPCATALOG;
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_QUERY_CATALOG
        /// </summary>
        public ProxyInfosetsQueries.QUERYCATALOGTable RSAQ_REMOTE_QUERY_CATALOG(string GENERIC_FUNCAREA, string GENERIC_QUERYNAME, string GENERIC_USERGROUP, string WITH_SYSTEM_OBJECTS, string WORKSPACE) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_QUERY_CATALOG");
            // Configure parameters
            func.Exports["GENERIC_FUNCAREA"].ParamValue = GENERIC_FUNCAREA;
            // GENERIC_QUERYNAME is the second of five string exports.
            func.Exports["GENERIC_QUERYNAME"].ParamValue = GENERIC_QUERYNAME;
            func.Exports["GENERIC_USERGROUP"].ParamValue = GENERIC_USERGROUP;
            // WITH_SYSTEM_OBJECTS is passed as a string like the others.
            func.Exports["WITH_SYSTEM_OBJECTS"].ParamValue = WITH_SYSTEM_OBJECTS;
            // WORKSPACE is the last export.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            QUERYCATALOGTable Table_QUERYCATALOG = new QUERYCATALOGTable(this.MintUnicodeFactor);Table_QUERYCATALOG.Table.Name="QUERYCATALOG";
            // New QUERYCATALOGTable attached under QUERYCATALOG and returned after Execute.
            func.Tables["QUERYCATALOG"] = Table_QUERYCATALOG.Table;
            // Execute
            func.Execute();
            // Retrieve results
            return Table_QUERYCATALOG;
        }
        
        /// <summary>
        /// Class for table parameter 'FIELDLIST'
        /// </summary>
        public class FIELDLISTTable : System.Collections.Generic.IEnumerable<FIELDLISTStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_FUNCAREA_FIELDLIST attaches and returns
                    // it.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public FIELDLISTStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new FIELDLISTStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public FIELDLISTStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new FIELDLISTStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public FIELDLISTTable(int pintUnicodeFactor) {
                // Empty table; ten columns follow, all character even where the name suggests a
                // number.
                this._table = new ERPConnect.RFCTable();
                // NUMB, 2 long at 0.
                this._table.Columns.Add("NUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // SGNA, 30 long at 2, ending at 32.
                this._table.Columns.Add("SGNA", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 2*pintUnicodeFactor);
                // NAME, 70 long at 32, ending at 102.
                this._table.Columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 32*pintUnicodeFactor);
                // FTEXT, 60 long at 102, ending at 162.
                this._table.Columns.Add("FTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 102*pintUnicodeFactor);
                // TYPE, one unit at 162.
                this._table.Columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 162*pintUnicodeFactor);
                // OLENG is a character column here, 3 long at 163, while the FIELDS table of
                // RSAQ_REMOTE_QUERY_FIELDLIST makes it numeric.
                this._table.Columns.Add("OLENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 163*pintUnicodeFactor);
                // DECIMALS, 2 long at 166, also character.
                this._table.Columns.Add("DECIMALS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 166*pintUnicodeFactor);
                // CURRY, one unit at 168.
                this._table.Columns.Add("CURRY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 168*pintUnicodeFactor);
                // LENG, 3 long at 169, ending at 172.
                this._table.Columns.Add("LENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 169*pintUnicodeFactor);
                // LIKEFIELD, 70 long at 172, closing the row at 242 units.
                this._table.Columns.Add("LIKEFIELD", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 172*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public FIELDLISTTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have the ten column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDLISTStructure AddRow() {
                // Appends a row and wraps it.
                return new FIELDLISTStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<FIELDLISTStructure> Members
            System.Collections.Generic.IEnumerator<FIELDLISTStructure>
                System.Collections.Generic.IEnumerable<FIELDLISTStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<FIELDLISTStructure> list = new System.Collections.Generic.List<FIELDLISTStructure>();
                System.Collections.Generic.IEnumerator<FIELDLISTStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'FIELDLISTStructure'
        /// </summary>
        public class FIELDLISTStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Field number within a query (relative to query, hence LID & LINE not needed)
            /// </summary>
            public string NUMB {
                get {
                    // NUMB read by name with a string cast.
                    return ((string)(this._structure["NUMB"]));
                }
                set {
                    this._structure["NUMB"] = value;
                }
            }
            
            /// <summary>
            /// Special field contents
            /// </summary>
            public string SGNA {
                get {
                    return ((string)(this._structure["SGNA"]));
                }
                set {
                    this._structure["SGNA"] = value;
                }
            }
            
            /// <summary>
            /// Field name
            /// </summary>
            public string NAME {
                get {
                    return ((string)(this._structure["NAME"]));
                }
                set {
                    this._structure["NAME"] = value;
                }
            }
            
            /// <summary>
            /// Field text
            /// </summary>
            public string FTEXT {
                get {
                    return ((string)(this._structure["FTEXT"]));
                }
                set {
                    this._structure["FTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Field type
            /// </summary>
            public string TYPE {
                get {
                    return ((string)(this._structure["TYPE"]));
                }
                set {
                    this._structure["TYPE"] = value;
                }
            }
            
            /// <summary>
            /// Output length
            /// </summary>
            public string OLENG {
                get {
                    // OLENG is a character column in this structure.
                    return ((string)(this._structure["OLENG"]));
                }
                set {
                    this._structure["OLENG"] = value;
                }
            }
            
            /// <summary>
            /// Number of decimals
            /// </summary>
            public string DECIMALS {
                get {
                    return ((string)(this._structure["DECIMALS"]));
                }
                set {
                    this._structure["DECIMALS"] = value;
                }
            }
            
            /// <summary>
            /// CUR/QUAN Indicator
            /// </summary>
            public string CURRY {
                get {
                    return ((string)(this._structure["CURRY"]));
                }
                set {
                    this._structure["CURRY"] = value;
                }
            }
            
            /// <summary>
            /// Field length
            /// </summary>
            public string LENG {
                get {
                    return ((string)(this._structure["LENG"]));
                }
                set {
                    this._structure["LENG"] = value;
                }
            }
            
            /// <summary>
            /// Defined field of nametab
            /// </summary>
            public string LIKEFIELD {
                get {
                    // LIKEFIELD, 70 units at 172.
                    return ((string)(this._structure["LIKEFIELD"]));
                }
                set {
                    this._structure["LIKEFIELD"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public FIELDLISTStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("NUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("SGNA", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 2*pintUnicodeFactor);
                columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 32*pintUnicodeFactor);
                columns.Add("FTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 102*pintUnicodeFactor);
                columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 162*pintUnicodeFactor);
                columns.Add("OLENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 163*pintUnicodeFactor);
                columns.Add("DECIMALS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 166*pintUnicodeFactor);
                columns.Add("CURRY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 168*pintUnicodeFactor);
                columns.Add("LENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 169*pintUnicodeFactor);
                // LIKEFIELD, 70 at 172, the same 242-unit row.
                columns.Add("LIKEFIELD", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 172*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public FIELDLISTStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'FIELDLISTStructure'
        /// </summary>
        public class FIELDLISTStructureCollection : System.Collections.Generic.IEnumerator<FIELDLISTStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<FIELDLISTStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<FIELDLISTStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            FIELDLISTStructure System.Collections.Generic.IEnumerator<FIELDLISTStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public FIELDLISTStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new FIELDLISTStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public FIELDLISTStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<FIELDLISTStructure> Members
            
            public System.Collections.Generic.IEnumerator<FIELDLISTStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDLISTStructure Add() {
                // Appends a row and wraps it.
                return new FIELDLISTStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<FIELDLISTStructure> list = new System.Collections.Generic.List<FIELDLISTStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<FIELDLISTStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'GROUP_LIST'
        /// </summary>
        public class GROUP_LISTTable : System.Collections.Generic.IEnumerable<GROUP_LISTStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; the field list call attaches the caller's instance
                    // under GROUP_LIST.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public GROUP_LISTStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new GROUP_LISTStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public GROUP_LISTStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new GROUP_LISTStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public GROUP_LISTTable(int pintUnicodeFactor) {
                // Empty table; two character columns follow.
                this._table = new ERPConnect.RFCTable();
                // NUMB, 2 long at 0.
                this._table.Columns.Add("NUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // NUMBT, 24 long at 2, closing the row at 26 units.
                this._table.Columns.Add("NUMBT", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 2*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public GROUP_LISTTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have NUMB and NUMBT.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public GROUP_LISTStructure AddRow() {
                // Appends a row and wraps it.
                return new GROUP_LISTStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<GROUP_LISTStructure> Members
            System.Collections.Generic.IEnumerator<GROUP_LISTStructure>
                System.Collections.Generic.IEnumerable<GROUP_LISTStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<GROUP_LISTStructure> list = new System.Collections.Generic.List<GROUP_LISTStructure>();
                System.Collections.Generic.IEnumerator<GROUP_LISTStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'GROUP_LISTStructure'
        /// </summary>
        public class GROUP_LISTStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Group number
            /// </summary>
            public string NUMB {
                get {
                    // NUMB read by name with a string cast.
                    return ((string)(this._structure["NUMB"]));
                }
                set {
                    this._structure["NUMB"] = value;
                }
            }
            
            /// <summary>
            /// Group name
            /// </summary>
            public string NUMBT {
                get {
                    // NUMBT, 24 units.
                    return ((string)(this._structure["NUMBT"]));
                }
                set {
                    this._structure["NUMBT"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public GROUP_LISTStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("NUMB", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // NUMBT, 24 at 2, as in the table.
                columns.Add("NUMBT", 24*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 2*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public GROUP_LISTStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'GROUP_LISTStructure'
        /// </summary>
        public class GROUP_LISTStructureCollection : System.Collections.Generic.IEnumerator<GROUP_LISTStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<GROUP_LISTStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<GROUP_LISTStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            GROUP_LISTStructure System.Collections.Generic.IEnumerator<GROUP_LISTStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public GROUP_LISTStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new GROUP_LISTStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public GROUP_LISTStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<GROUP_LISTStructure> Members
            
            public System.Collections.Generic.IEnumerator<GROUP_LISTStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public GROUP_LISTStructure Add() {
                // Appends a row and wraps it.
                return new GROUP_LISTStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<GROUP_LISTStructure> list = new System.Collections.Generic.List<GROUP_LISTStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<GROUP_LISTStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'SEL_FIELDS'
        /// </summary>
        public class SEL_FIELDSTable : System.Collections.Generic.IEnumerable<SEL_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; two calls attach a caller's instance under
                    // SEL_FIELDS.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public SEL_FIELDSStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new SEL_FIELDSStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public SEL_FIELDSStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new SEL_FIELDSStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public SEL_FIELDSTable(int pintUnicodeFactor) {
                // Empty table; eleven character columns follow.
                this._table = new ERPConnect.RFCTable();
                // KIND, one unit at 0.
                this._table.Columns.Add("KIND", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // SPNAME, 8 long at 1, so its position is the bare factor.
                this._table.Columns.Add("SPNAME", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, pintUnicodeFactor);
                // FNAME, 70 long at 9, ending at 79.
                this._table.Columns.Add("FNAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                // FTEXT, 60 long at 79, ending at 139.
                this._table.Columns.Add("FTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 79*pintUnicodeFactor);
                // STDSEL, one unit at 139.
                this._table.Columns.Add("STDSEL", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 139*pintUnicodeFactor);
                // TYPE, one unit at 140.
                this._table.Columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 140*pintUnicodeFactor);
                // LENGTH, 3 long at 141.
                this._table.Columns.Add("LENGTH", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 141*pintUnicodeFactor);
                // CHE_RAD, one unit at 144.
                this._table.Columns.Add("CHE_RAD", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 144*pintUnicodeFactor);
                // RGROUP, 4 long at 145.
                this._table.Columns.Add("RGROUP", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 145*pintUnicodeFactor);
                // NODISPLAY, one unit at 149.
                this._table.Columns.Add("NODISPLAY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 149*pintUnicodeFactor);
                // OBLIGATORY, one unit at 150, closing the row at 151 units.
                this._table.Columns.Add("OBLIGATORY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 150*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public SEL_FIELDSTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have the eleven column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SEL_FIELDSStructure AddRow() {
                // Appends a row and wraps it.
                return new SEL_FIELDSStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<SEL_FIELDSStructure> Members
            System.Collections.Generic.IEnumerator<SEL_FIELDSStructure>
                System.Collections.Generic.IEnumerable<SEL_FIELDSStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<SEL_FIELDSStructure> list = new System.Collections.Generic.List<SEL_FIELDSStructure>();
                System.Collections.Generic.IEnumerator<SEL_FIELDSStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'SEL_FIELDSStructure'
        /// </summary>
        public class SEL_FIELDSStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Field from field catalog list
            /// </summary>
            public string KIND {
                get {
                    // KIND read by name with a string cast.
                    return ((string)(this._structure["KIND"]));
                }
                set {
                    this._structure["KIND"] = value;
                }
            }
            
            /// <summary>
            /// Screen field name
            /// </summary>
            public string SPNAME {
                get {
                    // SPNAME, 8 units at 1.
                    return ((string)(this._structure["SPNAME"]));
                }
                set {
                    this._structure["SPNAME"] = value;
                }
            }
            
            /// <summary>
            /// Field name, referencing structure field: dataset field or table join
            /// </summary>
            public string FNAME {
                get {
                    // FNAME, 70 units at 9.
                    return ((string)(this._structure["FNAME"]));
                }
                set {
                    this._structure["FNAME"] = value;
                }
            }
            
            /// <summary>
            /// Field description in other language
            /// </summary>
            public string FTEXT {
                get {
                    return ((string)(this._structure["FTEXT"]));
                }
                set {
                    this._structure["FTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Standard selection active or not
            /// </summary>
            public string STDSEL {
                get {
                    return ((string)(this._structure["STDSEL"]));
                }
                set {
                    this._structure["STDSEL"] = value;
                }
            }
            
            /// <summary>
            /// Field type
            /// </summary>
            public string TYPE {
                get {
                    return ((string)(this._structure["TYPE"]));
                }
                set {
                    this._structure["TYPE"] = value;
                }
            }
            
            /// <summary>
            /// Field length
            /// </summary>
            public string LENGTH {
                get {
                    // LENGTH, 3 units, character.
                    return ((string)(this._structure["LENGTH"]));
                }
                set {
                    this._structure["LENGTH"] = value;
                }
            }
            
            /// <summary>
            /// Radiobutton action
            /// </summary>
            public string CHE_RAD {
                get {
                    return ((string)(this._structure["CHE_RAD"]));
                }
                set {
                    this._structure["CHE_RAD"] = value;
                }
            }
            
            /// <summary>
            /// The group to which this field belongs
            /// </summary>
            public string RGROUP {
                get {
                    // RGROUP, 4 units at 145.
                    return ((string)(this._structure["RGROUP"]));
                }
                set {
                    this._structure["RGROUP"] = value;
                }
            }
            
            /// <summary>
            /// Invisible field
            /// </summary>
            public string NODISPLAY {
                get {
                    return ((string)(this._structure["NODISPLAY"]));
                }
                set {
                    this._structure["NODISPLAY"] = value;
                }
            }
            
            /// <summary>
            /// Obligatory attribute of field
            /// </summary>
            public string OBLIGATORY {
                get {
                    return ((string)(this._structure["OBLIGATORY"]));
                }
                set {
                    this._structure["OBLIGATORY"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public SEL_FIELDSStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("KIND", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // SPNAME at the bare factor, as in the table.
                columns.Add("SPNAME", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, pintUnicodeFactor);
                columns.Add("FNAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                columns.Add("FTEXT", 60*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 79*pintUnicodeFactor);
                columns.Add("STDSEL", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 139*pintUnicodeFactor);
                columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 140*pintUnicodeFactor);
                columns.Add("LENGTH", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 141*pintUnicodeFactor);
                columns.Add("CHE_RAD", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 144*pintUnicodeFactor);
                columns.Add("RGROUP", 4*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 145*pintUnicodeFactor);
                columns.Add("NODISPLAY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 149*pintUnicodeFactor);
                // OBLIGATORY, 1 at 150, the same 151-unit row.
                columns.Add("OBLIGATORY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 150*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public SEL_FIELDSStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'SEL_FIELDSStructure'
        /// </summary>
        public class SEL_FIELDSStructureCollection : System.Collections.Generic.IEnumerator<SEL_FIELDSStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SEL_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<SEL_FIELDSStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            SEL_FIELDSStructure System.Collections.Generic.IEnumerator<SEL_FIELDSStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public SEL_FIELDSStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new SEL_FIELDSStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public SEL_FIELDSStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<SEL_FIELDSStructure> Members
            
            public System.Collections.Generic.IEnumerator<SEL_FIELDSStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SEL_FIELDSStructure Add() {
                // Appends a row and wraps it.
                return new SEL_FIELDSStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<SEL_FIELDSStructure> list = new System.Collections.Generic.List<SEL_FIELDSStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<SEL_FIELDSStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_FUNCAREA_FIELDLIST
        /// </summary>
        public ProxyInfosetsQueries.FIELDLISTTable RSAQ_REMOTE_FUNCAREA_FIELDLIST(string FUNCAREA, string WORKSPACE, ProxyInfosetsQueries.GROUP_LISTTable group_listtable, ProxyInfosetsQueries.SEL_FIELDSTable sel_fieldstable) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_FUNCAREA_FIELDLIST");
            // Configure parameters
            func.Exports["FUNCAREA"].ParamValue = FUNCAREA;
            // Two exports: FUNCAREA and WORKSPACE.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            FIELDLISTTable Table_FIELDLIST = new FIELDLISTTable(this.MintUnicodeFactor);Table_FIELDLIST.Table.Name="FIELDLIST";
            // FIELDLIST is created here and returned; the other two tables come from the caller.
            func.Tables["FIELDLIST"] = Table_FIELDLIST.Table;
            group_listtable.Table.Name="GROUP_LIST";
            // GROUP_LIST is the caller's table, dereferenced for its Name, so it may not be null;
            // its rows after the call are read from that object.
            func.Tables["GROUP_LIST"] = group_listtable.Table;
            sel_fieldstable.Table.Name="SEL_FIELDS";
            // SEL_FIELDS is the caller's table as well; only FIELDLIST is returned, so these two
            // results are reached through the arguments.
            func.Tables["SEL_FIELDS"] = sel_fieldstable.Table;
            // Execute
            func.Execute();
            // Retrieve results
            return Table_FIELDLIST;
        }
        
        /// <summary>
        /// Class for table parameter 'FIELDS'
        /// </summary>
        public class FIELDSTable : System.Collections.Generic.IEnumerable<FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_QUERY_GENERATION attaches the caller's
                    // instance under FIELDS.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public FIELDSStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new FIELDSStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public FIELDSStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new FIELDSStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public FIELDSTable(int pintUnicodeFactor) {
                // Empty table with a single column.
                this._table = new ERPConnect.RFCTable();
                // NAME, 70 long at 0; the FIELDS table of the query field list call uses a
                // ten-column layout under the same parameter name.
                this._table.Columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public FIELDSTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have NAME.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDSStructure AddRow() {
                // Appends a row; one row per field name to send.
                return new FIELDSStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<FIELDSStructure> Members
            System.Collections.Generic.IEnumerator<FIELDSStructure>
                System.Collections.Generic.IEnumerable<FIELDSStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<FIELDSStructure> list = new System.Collections.Generic.List<FIELDSStructure>();
                System.Collections.Generic.IEnumerator<FIELDSStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'FIELDSStructure'
        /// </summary>
        public class FIELDSStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Field name
            /// </summary>
            public string NAME {
                get {
                    // NAME read by name with a string cast.
                    return ((string)(this._structure["NAME"]));
                }
                set {
                    // Writes through to the wrapped row.
                    this._structure["NAME"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public FIELDSStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // NAME, 70 at 0, as in the table.
                columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public FIELDSStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'FIELDSStructure'
        /// </summary>
        public class FIELDSStructureCollection : System.Collections.Generic.IEnumerator<FIELDSStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<FIELDSStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            FIELDSStructure System.Collections.Generic.IEnumerator<FIELDSStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public FIELDSStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new FIELDSStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public FIELDSStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<FIELDSStructure> Members
            
            public System.Collections.Generic.IEnumerator<FIELDSStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDSStructure Add() {
                // Appends a row and wraps it.
                return new FIELDSStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<FIELDSStructure> list = new System.Collections.Generic.List<FIELDSStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<FIELDSStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'SELECT_FIELDS'
        /// </summary>
        public class SELECT_FIELDSTable : System.Collections.Generic.IEnumerable<SELECT_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_QUERY_GENERATION attaches it under
                    // SELECT_FIELDS.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public SELECT_FIELDSStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new SELECT_FIELDSStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public SELECT_FIELDSStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new SELECT_FIELDSStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public SELECT_FIELDSTable(int pintUnicodeFactor) {
                // Empty table with a single column.
                this._table = new ERPConnect.RFCTable();
                // NAME, 70 long at 0, the same layout as FIELDSTable.
                this._table.Columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public SELECT_FIELDSTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have NAME.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SELECT_FIELDSStructure AddRow() {
                // Appends a row and wraps it.
                return new SELECT_FIELDSStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<SELECT_FIELDSStructure> Members
            System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure>
                System.Collections.Generic.IEnumerable<SELECT_FIELDSStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<SELECT_FIELDSStructure> list = new System.Collections.Generic.List<SELECT_FIELDSStructure>();
                System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'SELECT_FIELDSStructure'
        /// </summary>
        public class SELECT_FIELDSStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Field name
            /// </summary>
            public string NAME {
                get {
                    // NAME read by name with a string cast.
                    return ((string)(this._structure["NAME"]));
                }
                set {
                    // Writes through to the wrapped row.
                    this._structure["NAME"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public SELECT_FIELDSStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                // NAME, 70 at 0.
                columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public SELECT_FIELDSStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'SELECT_FIELDSStructure'
        /// </summary>
        public class SELECT_FIELDSStructureCollection : System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SELECT_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<SELECT_FIELDSStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            SELECT_FIELDSStructure System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public SELECT_FIELDSStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new SELECT_FIELDSStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public SELECT_FIELDSStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<SELECT_FIELDSStructure> Members
            
            public System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SELECT_FIELDSStructure Add() {
                // Appends a row and wraps it.
                return new SELECT_FIELDSStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<SELECT_FIELDSStructure> list = new System.Collections.Generic.List<SELECT_FIELDSStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<SELECT_FIELDSStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for table parameter 'SORT_FIELDS'
        /// </summary>
        public class SORT_FIELDSTable : System.Collections.Generic.IEnumerable<SORT_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_QUERY_GENERATION attaches it under
                    // SORT_FIELDS.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public SORT_FIELDSStructureCollection Rows {
                get {
                    // Fresh collection per read.
                    return new SORT_FIELDSStructureCollection(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public SORT_FIELDSStructure this[int index] {
                get {
                    // New wrapper per access.
                    return new SORT_FIELDSStructure(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public SORT_FIELDSTable(int pintUnicodeFactor) {
                // Empty table; two character columns follow.
                this._table = new ERPConnect.RFCTable();
                // NAME, 70 long at 0.
                this._table.Columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // DESCENDING, one unit at 70, closing the row at 71 units; factor 2 puts it at
                // 140.
                this._table.Columns.Add("DESCENDING", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 70*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public SORT_FIELDSTable(ERPConnect.RFCTable table) {
                // Adopted table expected to have NAME and DESCENDING.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SORT_FIELDSStructure AddRow() {
                // Appends a row and wraps it.
                return new SORT_FIELDSStructure(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<SORT_FIELDSStructure> Members
            System.Collections.Generic.IEnumerator<SORT_FIELDSStructure>
                System.Collections.Generic.IEnumerable<SORT_FIELDSStructure>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<SORT_FIELDSStructure> list = new System.Collections.Generic.List<SORT_FIELDSStructure>();
                System.Collections.Generic.IEnumerator<SORT_FIELDSStructure> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'SORT_FIELDSStructure'
        /// </summary>
        public class SORT_FIELDSStructure {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Field name
            /// </summary>
            public string NAME {
                get {
                    // NAME read by name with a string cast.
                    return ((string)(this._structure["NAME"]));
                }
                set {
                    this._structure["NAME"] = value;
                }
            }
            
            /// <summary>
            /// Field descending
            /// </summary>
            public string DESCENDING {
                get {
                    // DESCENDING is one unit wide.
                    return ((string)(this._structure["DESCENDING"]));
                }
                set {
                    // Writes the one-unit DESCENDING column.
                    this._structure["DESCENDING"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public SORT_FIELDSStructure(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // DESCENDING, 1 at 70, as in the table.
                columns.Add("DESCENDING", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 70*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public SORT_FIELDSStructure(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'SORT_FIELDSStructure'
        /// </summary>
        public class SORT_FIELDSStructureCollection : System.Collections.Generic.IEnumerator<SORT_FIELDSStructure>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<SORT_FIELDSStructure>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<SORT_FIELDSStructure> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            SORT_FIELDSStructure System.Collections.Generic.IEnumerator<SORT_FIELDSStructure>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public SORT_FIELDSStructure this[int index] {
                get {
                    // New wrapper on each access.
                    return new SORT_FIELDSStructure(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public SORT_FIELDSStructureCollection(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<SORT_FIELDSStructure> Members
            
            public System.Collections.Generic.IEnumerator<SORT_FIELDSStructure> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public SORT_FIELDSStructure Add() {
                // Appends a row and wraps it.
                return new SORT_FIELDSStructure(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<SORT_FIELDSStructure> list = new System.Collections.Generic.List<SORT_FIELDSStructure>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<SORT_FIELDSStructure> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_QUERY_GENERATION
        /// </summary>
        public void RSAQ_REMOTE_QUERY_GENERATION(out string QUERY, out string USERGROUP, string DISPLAY_BY_ALV, string FUNCAREA, string QU_TITLE, string WORKSPACE, ProxyInfosetsQueries.FIELDSTable fieldstable, ProxyInfosetsQueries.SELECT_FIELDSTable select_fieldstable, ProxyInfosetsQueries.SORT_FIELDSTable sort_fieldstable) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_QUERY_GENERATION");
            // Configure parameters
            func.Exports["DISPLAY_BY_ALV"].ParamValue = DISPLAY_BY_ALV;
            // FUNCAREA is the second of four string exports.
            func.Exports["FUNCAREA"].ParamValue = FUNCAREA;
            func.Exports["QU_TITLE"].ParamValue = QU_TITLE;
            // WORKSPACE is the last export.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            fieldstable.Table.Name="FIELDS";
            // All three tables come from the caller and are dereferenced for their Name, so none
            // may be null.
            func.Tables["FIELDS"] = fieldstable.Table;
            select_fieldstable.Table.Name="SELECT_FIELDS";
            // SELECT_FIELDS is attached under its own key after FIELDS.
            func.Tables["SELECT_FIELDS"] = select_fieldstable.Table;
            sort_fieldstable.Table.Name="SORT_FIELDS";
            // SORT_FIELDS is attached last; its NAME and DESCENDING rows are sent as filled.
            func.Tables["SORT_FIELDS"] = sort_fieldstable.Table;
            // Execute
            func.Execute();
            // Retrieve results
            QUERY = ((string)(func.Imports["QUERY"].ParamValue));
            // QUERY and USERGROUP are read only after Execute and cast to string; both out values
            // are set only if Execute returns.
            USERGROUP = ((string)(func.Imports["USERGROUP"].ParamValue));
        }
        
        /// <summary>
        /// Class for table parameter 'FIELDS'
        /// </summary>
        public class FIELDSTable_QUERY_FIELDLIST : System.Collections.Generic.IEnumerable<FIELDSStructure_QUERY_FIELDLIST>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; RSAQ_REMOTE_QUERY_FIELDLIST attaches the caller's
                    // instance under FIELDS.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public FIELDSStructureCollection_QUERY_FIELDLIST Rows {
                get {
                    // Fresh collection per read.
                    return new FIELDSStructureCollection_QUERY_FIELDLIST(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST this[int index] {
                get {
                    // New wrapper per access.
                    return new FIELDSStructure_QUERY_FIELDLIST(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public FIELDSTable_QUERY_FIELDLIST(int pintUnicodeFactor) {
                // Empty table; ten columns follow, five of them numeric.
                this._table = new ERPConnect.RFCTable();
                // LID, 3 characters at 0.
                this._table.Columns.Add("LID", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                // LINE, numeric, 2 long at 3.
                this._table.Columns.Add("LINE", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 3*pintUnicodeFactor);
                // POS, numeric, 2 long at 5.
                this._table.Columns.Add("POS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 5*pintUnicodeFactor);
                // SORT, numeric, 2 long at 7.
                this._table.Columns.Add("SORT", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 7*pintUnicodeFactor);
                // NAME, 70 long at 9, ending at 79.
                this._table.Columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                // TYPE, one unit at 79.
                this._table.Columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 79*pintUnicodeFactor);
                // OLENG, numeric, 3 long at 80.
                this._table.Columns.Add("OLENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 80*pintUnicodeFactor);
                // DECIMALS, numeric, 2 long at 83.
                this._table.Columns.Add("DECIMALS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 83*pintUnicodeFactor);
                // CURRY, one unit at 85.
                this._table.Columns.Add("CURRY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 85*pintUnicodeFactor);
                // DESCENDING, one unit at 86, closing the row at 87 units.
                this._table.Columns.Add("DESCENDING", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 86*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public FIELDSTable_QUERY_FIELDLIST(ERPConnect.RFCTable table) {
                // Adopted table expected to have the ten column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST AddRow() {
                // Appends a row and wraps it.
                return new FIELDSStructure_QUERY_FIELDLIST(this._table.AddRow());
            }
            
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<FIELDSStructure_QUERY_FIELDLIST> Members
            System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST>
                System.Collections.Generic.IEnumerable<FIELDSStructure_QUERY_FIELDLIST>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<FIELDSStructure_QUERY_FIELDLIST> list = new System.Collections.Generic.List<FIELDSStructure_QUERY_FIELDLIST>();
                System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'FIELDSStructure_QUERY_FIELDLIST'
        /// </summary>
        public class FIELDSStructure_QUERY_FIELDLIST {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Record type (Hide)
            /// </summary>
            public string LID {
                get {
                    // LID read by name with a string cast.
                    return ((string)(this._structure["LID"]));
                }
                set {
                    this._structure["LID"] = value;
                }
            }
            
            /// <summary>
            /// Logical field list
            /// </summary>
            public string LINE {
                get {
                    // LINE is a numeric column, read as a string.
                    return ((string)(this._structure["LINE"]));
                }
                set {
                    this._structure["LINE"] = value;
                }
            }
            
            /// <summary>
            /// Position of field in list (Hide)
            /// </summary>
            public string POS {
                get {
                    // POS, numeric, 2 units at 5.
                    return ((string)(this._structure["POS"]));
                }
                set {
                    this._structure["POS"] = value;
                }
            }
            
            /// <summary>
            /// Sort Criteria
            /// </summary>
            public string SORT {
                get {
                    return ((string)(this._structure["SORT"]));
                }
                set {
                    this._structure["SORT"] = value;
                }
            }
            
            /// <summary>
            /// Field name (output)
            /// </summary>
            public string NAME {
                get {
                    return ((string)(this._structure["NAME"]));
                }
                set {
                    this._structure["NAME"] = value;
                }
            }
            
            /// <summary>
            /// Field type (Hide)
            /// </summary>
            public string TYPE {
                get {
                    return ((string)(this._structure["TYPE"]));
                }
                set {
                    this._structure["TYPE"] = value;
                }
            }
            
            /// <summary>
            /// Output length (Hide)
            /// </summary>
            public string OLENG {
                get {
                    // OLENG is numeric here, unlike in FIELDLISTStructure.
                    return ((string)(this._structure["OLENG"]));
                }
                set {
                    this._structure["OLENG"] = value;
                }
            }
            
            /// <summary>
            /// Number of decimals (Hide)
            /// </summary>
            public string DECIMALS {
                get {
                    return ((string)(this._structure["DECIMALS"]));
                }
                set {
                    this._structure["DECIMALS"] = value;
                }
            }
            
            /// <summary>
            /// CUR/QUAN field (Hide)
            /// </summary>
            public string CURRY {
                get {
                    return ((string)(this._structure["CURRY"]));
                }
                set {
                    this._structure["CURRY"] = value;
                }
            }
            
            /// <summary>
            /// Sort Criteria
            /// </summary>
            public string DESCENDING {
                get {
                    // DESCENDING is one unit at 86.
                    return ((string)(this._structure["DESCENDING"]));
                }
                set {
                    this._structure["DESCENDING"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST(int pintUnicodeFactor) {
                // Own columns for a row outside any table.
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("LID", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("LINE", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 3*pintUnicodeFactor);
                columns.Add("POS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 5*pintUnicodeFactor);
                columns.Add("SORT", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 7*pintUnicodeFactor);
                columns.Add("NAME", 70*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 9*pintUnicodeFactor);
                columns.Add("TYPE", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 79*pintUnicodeFactor);
                columns.Add("OLENG", 3*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 80*pintUnicodeFactor);
                columns.Add("DECIMALS", 2*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_NUM, 83*pintUnicodeFactor);
                columns.Add("CURRY", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 85*pintUnicodeFactor);
                // DESCENDING, 1 at 86, the same 87-unit row.
                columns.Add("DESCENDING", pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 86*pintUnicodeFactor);
                // Creates the structure from those columns.
                this._structure = new ERPConnect.RFCStructure(columns);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'FIELDSStructure_QUERY_FIELDLIST'
        /// </summary>
        public class FIELDSStructureCollection_QUERY_FIELDLIST : System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<FIELDSStructure_QUERY_FIELDLIST>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<FIELDSStructure_QUERY_FIELDLIST> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            FIELDSStructure_QUERY_FIELDLIST System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST this[int index] {
                get {
                    // New wrapper on each access.
                    return new FIELDSStructure_QUERY_FIELDLIST(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public FIELDSStructureCollection_QUERY_FIELDLIST(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<FIELDSStructure_QUERY_FIELDLIST> Members
            
            public System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public FIELDSStructure_QUERY_FIELDLIST Add() {
                // Appends a row and wraps it.
                return new FIELDSStructure_QUERY_FIELDLIST(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<FIELDSStructure_QUERY_FIELDLIST> list = new System.Collections.Generic.List<FIELDSStructure_QUERY_FIELDLIST>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<FIELDSStructure_QUERY_FIELDLIST> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_QUERY_FIELDLIST
        /// </summary>
        public void RSAQ_REMOTE_QUERY_FIELDLIST(string QUERY, string USERGROUP, string WORKSPACE, ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST FIELDS, ProxyInfosetsQueries.SEL_FIELDSTable SEL_FIELDS) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_QUERY_FIELDLIST");
            // Configure parameters
            func.Exports["QUERY"].ParamValue = QUERY;
            // USERGROUP is the second of three string exports.
            func.Exports["USERGROUP"].ParamValue = USERGROUP;
            // WORKSPACE is the last export.
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // Configure tables
            FIELDS.Table.Name="FIELDS";
            // FIELDS is the caller's table; nothing is returned, so the field rows are read from
            // this argument after the call.
            func.Tables["FIELDS"] = FIELDS.Table;
            SEL_FIELDS.Table.Name="SEL_FIELDS";
            // SEL_FIELDS is the caller's table too; both must be non-null because each is
            // dereferenced for its Name.
            func.Tables["SEL_FIELDS"] = SEL_FIELDS.Table;
            // Execute
            func.Execute();
        }

        /// <summary>
        /// Executes the remote-enabled function module RSAQ_REMOTE_QUERY_DELETE
        /// </summary>
        public void RSAQ_REMOTE_QUERY_DELETE(string QUERY, string USERGROUP, string WORKSPACE, string QUESTION) {
            // Opens the connection only when Ping does not report true.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Create function
            ERPConnect.RFCFunction func = this.Connection.CreateFunction("RSAQ_REMOTE_QUERY_DELETE");
            // Configure parameters
            func.Exports["QUERY"].ParamValue = QUERY;
            // USERGROUP and QUERY together pick the query this call acts on.
            func.Exports["USERGROUP"].ParamValue = USERGROUP;
            func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
            // QUESTION is the last of four string exports; no tables and no imports are used, so
            // nothing comes back beyond an exception from Execute.
            func.Exports["QUESTION"].ParamValue = QUESTION;
            // Execute
            func.Execute();
        }
        
        /// <summary>
        /// Class for table parameter 'USERGROUPCATALOG'
        /// </summary>
        public class USERGROUPCATALOGTableWFM : System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructureWFM>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCTable instance
            /// </summary>
            private ERPConnect.RFCTable _table;
            
            /// <summary>
            /// Access to the ERPConnect.RFCTable instance
            /// </summary>
            public ERPConnect.RFCTable Table {
                get {
                    // Same RFCTable each time; the group call attaches the caller's instance under
                    // USERGROUPCATALOG.
                    return this._table;
                }
            }
            
            /// <summary>
            /// Returns rows count
            /// </summary>
            public int RowCount {
                get {
                    // Live row count.
                    return this._table.RowCount;
                }
            }
            
            /// <summary>
            /// Access to the rows collection
            /// </summary>
            public USERGROUPCATALOGStructureCollectionWFM Rows {
                get {
                    // Fresh collection per read.
                    return new USERGROUPCATALOGStructureCollectionWFM(this._table.Rows);
                }
            }
            
            /// <summary>
            /// Row access by row index
            /// </summary>
            public USERGROUPCATALOGStructureWFM this[int index] {
                get {
                    // New wrapper per access.
                    return new USERGROUPCATALOGStructureWFM(((ERPConnect.RFCStructure)(this._table[index])));
                }
            }
            
            /// <summary>
            /// Constructor to create typed table
            /// </summary>
            public USERGROUPCATALOGTableWFM(int pintUnicodeFactor) {
                this._table = new ERPConnect.RFCTable();
                // Offsets follow from the lengths. With factor 1 the columns are NUM 0..11, BGCNAM
                // 12..23, BGCDAT 24..31, BGUNAM 32..43, BGUDAT 44..51, DEVC 52..81 and UTEXT
                // 82..111, which gives a row of 112 characters.
                this._table.Columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                this._table.Columns.Add("BGCNAM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                this._table.Columns.Add("BGCDAT", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 24*pintUnicodeFactor);
                this._table.Columns.Add("BGUNAM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 32*pintUnicodeFactor);
                this._table.Columns.Add("BGUDAT", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 44*pintUnicodeFactor);
                this._table.Columns.Add("DEVC", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 52*pintUnicodeFactor);
                // USERGROUPCATALOGTable has UTEXT 30 long at 12, while this layout puts it at 82,
                // so the two table classes cannot stand in for each other.
                this._table.Columns.Add("UTEXT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 82*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCTable instance
            /// </summary>
            public USERGROUPCATALOGTableWFM(ERPConnect.RFCTable table) {
                // Adopted table expected to have the seven column names.
                this._table = table;
            }
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public USERGROUPCATALOGStructureWFM AddRow() {
                // Appends a row to the wrapped table and wraps it; Add below builds on this.
                return new USERGROUPCATALOGStructureWFM(this._table.AddRow());
            }
            
            /// <summary>
            /// Adds a new row to the table
            /// </summary>
            public void Add(USERGROUPCATALOGStructureWFM item)
            {
                // A null item is rejected before any row is appended.
                if (item == null)
                {
                    // The exception names the item parameter.
                    throw new System.ArgumentNullException("item");
                }
                // The new row is appended first, so if copying throws part way the half-filled row
                // stays in the table.
                USERGROUPCATALOGStructureWFM row = AddRow();
                // Walks the new row's columns, so every column of this table layout is copied
                // whatever order item's columns have.
                foreach (ERPConnect.RFCTableColumn c in row.Structure.Columns)
                {
                    // Copies by column name; item is expected to carry each of the seven names,
                    // and values are set as read, not converted.
                    row.Structure[c.Name] = item.Structure[c.Name];
                }
            }
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                // Through a fresh Rows collection.
                return this.Rows.GetEnumerator();
            }
            #endregion
            
            #region IEnumerable<USERGROUPCATALOGStructureWFM> Members
            System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM>
                System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructureWFM>.GetEnumerator() {
                // Generic form through fresh Rows.
                return this.Rows.GetEnumerator();
            }
            #endregion
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                // Snapshot of wrappers.
                System.Collections.Generic.List<USERGROUPCATALOGStructureWFM> list = new System.Collections.Generic.List<USERGROUPCATALOGStructureWFM>();
                System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM> e = this.Rows.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }
        
        /// <summary>
        /// Class for structure 'USERGROUPCATALOGStructureWFM'
        /// </summary>
        public class USERGROUPCATALOGStructureWFM {
            
            /// <summary>
            /// ERPConnect.RFCStructure instance
            /// </summary>
            private ERPConnect.RFCStructure _structure;
            
            /// <summary>
            /// Access to the ERPConnect.RFCStructure instance
            /// </summary>
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure {
                get {
                    // Raw structure, hidden from designers; Add on the table reads values through
                    // it.
                    return this._structure;
                }
            }
            
            /// <summary>
            /// Generic group name
            /// </summary>
            public string NUM {
                get {
                    // NUM read by name with a string cast.
                    return ((string)(this._structure["NUM"]));
                }
                set {
                    this._structure["NUM"] = value;
                }
            }
            
            /// <summary>
            /// Created by
            /// </summary>
            public string BGCNAM {
                get {
                    // BGCNAM, 12 units at 12.
                    return ((string)(this._structure["BGCNAM"]));
                }
                set {
                    this._structure["BGCNAM"] = value;
                }
            }
            
            /// <summary>
            /// Created on
            /// </summary>
            public string BGCDAT {
                get {
                    // BGCDAT, 8 units at 24.
                    return ((string)(this._structure["BGCDAT"]));
                }
                set {
                    this._structure["BGCDAT"] = value;
                }
            }
            
            /// <summary>
            /// Changed by
            /// </summary>
            public string BGUNAM {
                get {
                    return ((string)(this._structure["BGUNAM"]));
                }
                set {
                    this._structure["BGUNAM"] = value;
                }
            }
            
            /// <summary>
            /// Changed on
            /// </summary>
            public string BGUDAT {
                get {
                    return ((string)(this._structure["BGUDAT"]));
                }
                set {
                    this._structure["BGUDAT"] = value;
                }
            }
            
            /// <summary>
            /// A 30-unit character column at offset 52 times the factor.
            /// </summary>
            public string DEVC {
                get {
                    return ((string)(this._structure["DEVC"]));
                }
                set {
                    this._structure["DEVC"] = value;
                }
            }
            
            /// <summary>
            /// Generic group text
            /// </summary>
            public string UTEXT {
                get {
                    // UTEXT is the last column, at 82.
                    return ((string)(this._structure["UTEXT"]));
                }
                set {
                    this._structure["UTEXT"] = value;
                }
            }
            
            /// <summary>
            /// Constructor to create a typed structure instance
            /// </summary>
            public USERGROUPCATALOGStructureWFM(int pintUnicodeFactor) {
                // Creates an empty RFCStructure and adds its columns in place, rather than passing
                // a prepared column collection as the other structure constructors do; the layout
                // matches the table constructor.
                this._structure = new ERPConnect.RFCStructure();
                // NUM, 12 at 0.
                this._structure.Columns.Add("NUM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 0);
                this._structure.Columns.Add("BGCNAM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 12*pintUnicodeFactor);
                this._structure.Columns.Add("BGCDAT", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 24*pintUnicodeFactor);
                this._structure.Columns.Add("BGUNAM", 12*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 32*pintUnicodeFactor);
                this._structure.Columns.Add("BGUDAT", 8*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 44*pintUnicodeFactor);
                this._structure.Columns.Add("DEVC", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 52*pintUnicodeFactor);
                // UTEXT, 30 at 82, for the same 112-unit row.
                this._structure.Columns.Add("UTEXT", 30*pintUnicodeFactor, 0, ERPConnect.RFCTYPE.RFCTYPE_CHAR, 82*pintUnicodeFactor);
            }
            
            /// <summary>
            /// Constructor to submit an existing ERPConnect.RFCStructure instance
            /// </summary>
            public USERGROUPCATALOGStructureWFM(ERPConnect.RFCStructure structure) {
                // Wraps an existing row.
                this._structure = structure;
            }
        }
        
        /// <summary>
        /// Class for a typed collection of
        /// 'USERGROUPCATALOGStructureWFM'
        /// </summary>
        public class USERGROUPCATALOGStructureCollectionWFM : System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<USERGROUPCATALOGStructureWFM>, System.Collections.IEnumerable, System.ComponentModel.IListSource {
            
            /// <summary>
            /// ERPConnect.RFCStructureCollection instance
            /// </summary>
            private ERPConnect.RFCStructureCollection _collection;
            
            /// <summary>
            /// Current index
            /// </summary>
            private int _position;
            #region IEnumerator<USERGROUPCATALOGStructureWFM> Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            USERGROUPCATALOGStructureWFM System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM>.Current {
                get {
                    // Wrapper at the current position.
                    return this[this._position];
                }
            }
            #endregion
            #region IEnumerator Members
            
            /// <summary>
            /// Current element within the foreach enumeration
            /// </summary>
            public object Current {
                get {
                    // Object form for non-generic foreach.
                    return this[this._position];
                }
            }
            #endregion
            
            /// <summary>
            /// Element access
            /// </summary>
            public USERGROUPCATALOGStructureWFM this[int index] {
                get {
                    // New wrapper on each access.
                    return new USERGROUPCATALOGStructureWFM(this._collection[index]);
                }
            }
            
            /// <summary>
            /// Constructor to create a typed collection
            /// </summary>
            public USERGROUPCATALOGStructureCollectionWFM(ERPConnect.RFCStructureCollection collection) {
                // Library collection kept by reference.
                this._collection = collection;
                // Before the first row.
                this._position = -1;
            }
            #region IEnumerable Members
            
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                // Returns itself.
                return this;
            }
            #endregion
            #region IEnumerable<USERGROUPCATALOGStructureWFM> Members
            
            public System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM> GetEnumerator() {
                // Same instance; shared position.
                return this;
            }
            #endregion
            #region IEnumerator Members
            
            public bool MoveNext() {
                // Increment then compare to Count.
                return (((this._position = (this._position + 1)) 
                            < this._collection.Count));
            }
            
            public void Reset() {
                // Rewinds to -1.
                this._position = -1;
            }
            #endregion
            #region IDisposable Members
            
            /// <summary>
            /// Empty; position kept.
            /// </summary>
            public void Dispose() {
            }
            #endregion
            
            /// <summary>
            /// Adds a new row to the collection
            /// </summary>
            public USERGROUPCATALOGStructureWFM Add() {
                // Appends a row and wraps it.
                return new USERGROUPCATALOGStructureWFM(this._collection.Add());
            }
            #region IListSource Members
            public bool ContainsListCollection {
                get {
                    return true;
                }
            }
            
            /// <summary>
            /// Returns a System.Collections.IList instance to be used as a DataGrid.DataSource
            /// </summary>
            public System.Collections.IList GetList() {
                System.Collections.Generic.List<USERGROUPCATALOGStructureWFM> list = new System.Collections.Generic.List<USERGROUPCATALOGStructureWFM>();
                // Enumerates this instance to its end.
                System.Collections.Generic.IEnumerator<USERGROUPCATALOGStructureWFM> e = this.GetEnumerator();
                if ((e != null)) {
                    while (e.MoveNext()){
                        // One wrapper per row.
                        list.Add(e.Current);
                    }
                }
                return list;
            }
            #endregion
        }

        /// <summary>
        /// Executes the remote-enabled function module /ELVITRO/QIQR_GET_USRGRP
        /// </summary>
        public void _ELVITRO_QIQR_GET_USRGRP(string GENERIC_USERGROUP, string USER, string WORKSPACE, ProxyInfosetsQueries.USERGROUPCATALOGTableWFM usergroupcatalogtable) {
            // Opens the connection only when Ping does not report true; this check sits outside
            // the try below.
            if ((this.Connection.Ping() != true)) {
                // Opened before the function is created.
                this.Connection.Open();
            }
            // Declared ahead of the try so it is in scope there; it stays null if CreateFunction
            // throws.
            ERPConnect.RFCFunction func = null;
            // The try covers function creation, the exports, attaching the table and Execute.
            try {
                // Create function
                func = this.Connection.CreateFunction("/ELVITRO/QIQR_GET_USRGRP");
                // Configure parameters
                func.Exports["GENERIC_USERGROUP"].ParamValue = GENERIC_USERGROUP;
                // USER is the second of three string exports.
                func.Exports["USER"].ParamValue = USER;
                // WORKSPACE is the last export.
                func.Exports["WORKSPACE"].ParamValue = WORKSPACE;
                // Configure tables
                usergroupcatalogtable.Table.Name="USERGROUPCATALOG";
                // The caller's table is attached under USERGROUPCATALOG; the method returns
                // nothing, so the rows left after the call are read from that argument.
                func.Tables["USERGROUPCATALOG"] = usergroupcatalogtable.Table;
                // Execute
                func.Execute();

            }
            catch (System.Exception ex) {
                // The caught exception object is passed on to the caller, with nothing handled
                // here.
                throw ex;
            }
        }
    }
}
