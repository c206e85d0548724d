/*
 * Wraps one remote call to the /WINSHTLQ/QRL_LDB_PROCESS function module over the ERPConnect
 * connection inherited from ProxyWFM, and defines typed wrappers for the QWHERE selection table
 * that the call sends. The call reopens the connection if a ping fails and fills the export
 * parameters. It then binds ten size-graded output tables from a DifferentDataTableCollection,
 * plus the OPTIONS and QWHERE input tables, and executes. Afterwards it asks the collection to
 * sort the returned rows into its typed tables. QWHERETable, QWHEREStructure and
 * QWHEREStructureCollection hold references to an ERPConnect table, row or row collection and read
 * or write columns by name, so edits made through them land in the data sent to the server.
 */
using ERPConnect;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Common.SapConnectorApi;
using System.Windows.Forms;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Handles the logic related to the communication with the LDB function through the connection object
    /// </summary>
    public class ProxyLDB : ProxyWFM
    {

        /// <summary>
        /// Initializes this connection object
        /// </summary>
        /// <param name="pintUnicodeFactor">Factor applied to the field lengths of the transferred tables.</param>
        public ProxyLDB(SapConnector objSapConnector, int pintUnicodeFactor)
            : base(objSapConnector, pintUnicodeFactor)
        { }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="pobjConnection">The connection to be copied</param>
        public ProxyLDB(R3Connection pobjConnection, bool pblnFMExistence, int pintExpectedClientVersion, int pintUnicodeFactor)
            : base(pobjConnection, pblnFMExistence, pintExpectedClientVersion, pintUnicodeFactor)
        { }


        ///<summary>
        ///SAP Function Module: /WINSHTLQ/QRL_LDB_PROCESS<br></br>
        ///</summary>
        ///<param name="DELIMITER"> Delimiter character</param>
        ///<param name="KILLTIMEOUT"> long time out </param>
        ///<param name="LDBNAME"> Logical database</param>
        ///<param name="NO_DATA"> Override fields cut from output data:</param>
        ///<param name="QGETROWCOUNT"> Get the number of rows in selected table:</param>
        ///<param name="QSELECT"> Select Statement</param>
        ///<param name="QUERYID"> Override the Q Query id!</param>
        ///<param name="RECPERCHUNK"> Maximum recordsets per packet</param>
        ///<param name="ROWCOUNT"> Maximum Number of Reords:</param>
        ///<param name="pobjDifferentTableCollection"> As per the optimal table size, records data</param>
        ///<param name="optionstable"><br></br> Options imported from the Q</param>
        ///<param name="qwheretable"><br></br> Select Criteria</param>
        ///<param name="CONVID"> Connection Id, sent only when the function module version supports it.
        ///</param>
        ///<returns><br></br> Returns back number of rows</returns>
        public int _WINSHTLQ_QRL_LDB_PROCESS(
                string DELIMITER,
                int KILLTIMEOUT,
                string LDBNAME,
                string NO_DATA,
                string QGETROWCOUNT,
                string QSELECT,
                string QUERYID,
                int RECPERCHUNK,
                int ROWCOUNT,
                ref DifferentDataTableCollection pobjDifferentTableCollection,
                ProxyWFM.OPTIONSTable optionstable,         //Imported type
                QWHERETable qwheretable,                    //Imported type
                string CONVID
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
            ERPConnect.RFCFunction myFunction = Connection.CreateFunction("/WINSHTLQ/QRL_LDB_PROCESS");

            // Exports section
            if (WFMVersion >= 10200)
            {
                // CONVID is exported only when the function module version held by the base class
                // (WFMVersion) is 10200 or higher; for lower versions the parameter is never set,
                // so whatever the caller passes in CONVID has no effect on the call.
                myFunction.Exports["CONVID"].ParamValue = CONVID;
            }
            // The remaining exports are set on every call; Exports is indexed by the module's
            // parameter names, so each string key must match the remote parameter exactly.
            myFunction.Exports["DELIMITER"].ParamValue = DELIMITER;
            myFunction.Exports["KILLTIMEOUT"].ParamValue = KILLTIMEOUT;
            myFunction.Exports["LDBNAME"].ParamValue = LDBNAME;
            myFunction.Exports["NO_DATA"].ParamValue = NO_DATA;
            myFunction.Exports["QGETROWCOUNT"].ParamValue = QGETROWCOUNT;
            myFunction.Exports["QSELECT"].ParamValue = QSELECT;
            myFunction.Exports["QUERYID"].ParamValue = QUERYID;
            myFunction.Exports["RECPERCHUNK"].ParamValue = RECPERCHUNK;
            myFunction.Exports["ROWCOUNT"].ParamValue = ROWCOUNT;

            //Tables section
            pobjDifferentTableCollection.DATATABLE_1024.Table.Name = "DATA1024";
            // Each table's Name is set to the same string used as its key in myFunction.Tables, so
            // the ERPConnect table and the function parameter carry one name; the ten DATA tables
            // differ only in row width and are the ones that receive the output records.
            myFunction.Tables["DATA1024"] = pobjDifferentTableCollection.DATATABLE_1024.Table;
            pobjDifferentTableCollection.DATATABLE_128.Table.Name = "DATA128";
            myFunction.Tables["DATA128"] = pobjDifferentTableCollection.DATATABLE_128.Table;
            pobjDifferentTableCollection.DATATABLE_2048.Table.Name = "DATA2048";
            myFunction.Tables["DATA2048"] = pobjDifferentTableCollection.DATATABLE_2048.Table;
            pobjDifferentTableCollection.DATATABLE_256.Table.Name = "DATA256";
            myFunction.Tables["DATA256"] = pobjDifferentTableCollection.DATATABLE_256.Table;
            pobjDifferentTableCollection.DATATABLE_4010.Table.Name = "DATA4010";
            myFunction.Tables["DATA4010"] = pobjDifferentTableCollection.DATATABLE_4010.Table;
            pobjDifferentTableCollection.DATATABLE_512.Table.Name = "DATA512";
            myFunction.Tables["DATA512"] = pobjDifferentTableCollection.DATATABLE_512.Table;
            pobjDifferentTableCollection.DATATABLE_64.Table.Name = "DATA64";
            myFunction.Tables["DATA64"] = pobjDifferentTableCollection.DATATABLE_64.Table;
            pobjDifferentTableCollection.DATATABLE_32.Table.Name = "DATA32";
            myFunction.Tables["DATA32"] = pobjDifferentTableCollection.DATATABLE_32.Table;
            pobjDifferentTableCollection.DATATABLE_16.Table.Name = "DATA16";
            myFunction.Tables["DATA16"] = pobjDifferentTableCollection.DATATABLE_16.Table;
            pobjDifferentTableCollection.DATATABLE_8.Table.Name = "DATA8";
            myFunction.Tables["DATA8"] = pobjDifferentTableCollection.DATATABLE_8.Table;
            // OPTIONS uses the ProxyWFM table type while QWHERE uses the nested type below; both
            // are inputs that the caller fills before this method runs, and they are bound as they
            // stand.
            optionstable.Table.Name = "OPTIONS";
            myFunction.Tables["OPTIONS"] = optionstable.Table;
            qwheretable.Table.Name = "QWHERE";
            myFunction.Tables["QWHERE"] = qwheretable.Table;

            // Execute performs the remote call and fills the bound tables in place, which is why
            // the same pobjDifferentTableCollection objects are read afterwards instead of new
            // ones being built.
            myFunction.Execute();

            //Populating data into OPTIMAL Structures.
            pobjDifferentTableCollection.SetDataTableType();

            // The return comes only after SetDataTableType has moved the rows into the optimal
            // structures, so the caller sees the redistributed data; RTNROWCOUNT goes through
            // Convert.ToInt32, so a numeric string or any other convertible value becomes the
            // returned row count.
            return Convert.ToInt32(myFunction.Imports["RTNROWCOUNT"].ParamValue);
        }


        /// <summary>
        /// QWHERETable presents an ERPConnect RFCTable as a typed list of selection rows; every
        /// accessor wraps the table's own row objects in new QWHEREStructure instances, so reads
        /// and writes go straight to the table that is later bound to the function.
        /// </summary>
        public class QWHERETable : IEnumerable<QWHEREStructure>, IListSource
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

            /// <summary>
            /// Rows builds a new QWHEREStructureCollection on every access, so each enumeration
            /// through this table gets its own cursor starting at -1.
            /// </summary>
            public QWHEREStructureCollection Rows
            {
                get { return new QWHEREStructureCollection(_table.Rows); }
            }

            /// <summary>
            /// A new wrapper is created per call; two calls with the same index give two distinct
            /// wrapper objects over the same underlying row.
            /// </summary>
            public QWHEREStructure this[int index]
            {
                get { return new QWHEREStructure((ERPConnect.RFCStructure)_table[index]); }
            }

            /// <summary>
            /// Lays out a fixed-width row of six CHAR columns, with lengths and offsets both scaled
            /// by pintUnicodeFactor and offsets cumulative: SELNAME 8 at 0, KIND 1 at 8, SIGN 1 at
            /// 9, OPTION 2 at 10, LOW 45 at 12, HIGH 45 at 57, ending at 102. With a factor of 2,
            /// LOW starts at 24 with length 90 and HIGH at 114, giving a 204-wide row.
            /// QWHEREStructure(int) repeats this layout, so a change must be made in both.
            /// </summary>
            public QWHERETable(int pintUnicodeFactor)
            {
                _table = new ERPConnect.RFCTable();
                _table.Columns.Add("SELNAME", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
                _table.Columns.Add("KIND", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 8 * pintUnicodeFactor);
                _table.Columns.Add("SIGN", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 9 * pintUnicodeFactor);
                _table.Columns.Add("OPTION", 2 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 10 * pintUnicodeFactor);
                _table.Columns.Add("LOW", 45 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 12 * pintUnicodeFactor);
                _table.Columns.Add("HIGH", 45 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 57 * pintUnicodeFactor);
            }

            /// <summary>
            /// Wraps an existing table without adding columns; the structure accessors find columns
            /// by name, so that table must already have the QWHERE column names.
            /// </summary>
            public QWHERETable(ERPConnect.RFCTable table)
            {
                _table = table;
            }

            /// <summary>
            /// Appends a row to the underlying table and returns a wrapper over it; fields set on
            /// the wrapper are written into that new row.
            /// </summary>
            public QWHEREStructure AddRow()
            {
                return new QWHEREStructure(_table.AddRow());
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            IEnumerator<QWHEREStructure> IEnumerable<QWHEREStructure>.GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Copies the current rows into a new List of wrappers for data binding; the list is a
            /// snapshot, so rows added later do not appear in it, while edits made through a listed
            /// wrapper still reach the table.
            /// </summary>
            public IList GetList()
            {
                List<QWHEREStructure> result = new List<QWHEREStructure>();

                IEnumerator<QWHEREStructure> loopVar = Rows.GetEnumerator();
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
        /// QWHEREStructure exposes one selection row's columns as string properties, casting each
        /// stored column value to String on read.
        /// </summary>
        public class QWHEREStructure
        {
            ERPConnect.RFCStructure _structure;
            [Browsable(false)]
            public ERPConnect.RFCStructure Structure
            {
                get { return _structure; }
            }

            public String SELNAME
            {
                get { return (String)_structure["SELNAME"]; }
                set { _structure["SELNAME"] = value; }
            }

            public String KIND
            {
                get { return (String)_structure["KIND"]; }
                set { _structure["KIND"] = value; }
            }

            public String SIGN
            {
                get { return (String)_structure["SIGN"]; }
                set { _structure["SIGN"] = value; }
            }

            /// <summary>
            /// The property is OPTION1 but the column it reads and writes is OPTION, so code
            /// binding by property name uses OPTION1 while the table layout keeps OPTION.
            /// </summary>
            public String OPTION1
            {
                get { return (String)_structure["OPTION"]; }
                set { _structure["OPTION"] = value; }
            }

            public String LOW
            {
                get { return (String)_structure["LOW"]; }
                set { _structure["LOW"] = value; }
            }

            public String HIGH
            {
                get { return (String)_structure["HIGH"]; }
                set { _structure["HIGH"] = value; }
            }

            /// <summary>
            /// Builds a detached row with the same six-column layout as QWHERETable(int); it
            /// belongs to no table, so setting its fields adds nothing to a call's QWHERE table.
            /// </summary>
            public QWHEREStructure(int pintUnicodeFactor)
            {
                ERPConnect.RFCTableColumnCollection columns = new ERPConnect.RFCTableColumnCollection();
                columns.Add("SELNAME", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
                columns.Add("KIND", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 8 * pintUnicodeFactor);
                columns.Add("SIGN", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 9 * pintUnicodeFactor);
                columns.Add("OPTION", 2 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 10 * pintUnicodeFactor);
                columns.Add("LOW", 45 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 12 * pintUnicodeFactor);
                columns.Add("HIGH", 45 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 57 * pintUnicodeFactor);
                _structure = new ERPConnect.RFCStructure(columns);
            }

            public QWHEREStructure(ERPConnect.RFCStructure structure)
            {
                _structure = structure;
            }
        }

        /// <summary>
        /// The collection is both enumerable and its own enumerator: GetEnumerator returns this, so
        /// every enumeration of one instance shares _position. After a full pass, MoveNext keeps
        /// returning false until Reset sets the position back to -1.
        /// </summary>
        public class QWHEREStructureCollection : IEnumerator<QWHEREStructure>, IEnumerable<QWHEREStructure>, IListSource
        {
            private ERPConnect.RFCStructureCollection _collection;
            /// <summary>
            /// -1 stands for "before the first row"; MoveNext increments before comparing, so the
            /// first MoveNext lands on index 0.
            /// </summary>
            private int _position;

            QWHEREStructure System.Collections.Generic.IEnumerator<QWHEREStructure>.Current
            {
                get { return this[_position]; }
            }

            public object Current
            {
                get { return this[_position]; }
            }

            public QWHEREStructure this[int index]
            {
                get { return new QWHEREStructure(_collection[index]); }
            }

            public QWHEREStructureCollection(ERPConnect.RFCStructureCollection collection)
            {
                _collection = collection;
                _position = -1;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }

            public IEnumerator<QWHEREStructure> GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Pre-increments and then compares with Count: for 3 rows the calls move to 0, 1 and 2
            /// and return true, and the fourth call moves to 3 and returns false; for an empty
            /// collection the first call returns false.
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
            /// Adds a row through the underlying RFCStructureCollection and wraps it; the
            /// enumeration cursor is left where it was.
            /// </summary>
            public QWHEREStructure Add()
            {
                return new QWHEREStructure(_collection.Add());
            }

            public bool ContainsListCollection
            {
                get { return true; }
            }

            /// <summary>
            /// Walks this instance's shared cursor from its current position: on a fresh collection
            /// from Rows that starts at -1 and yields every row, but a second call on the same
            /// instance returns an empty list unless Reset runs in between.
            /// </summary>
            public IList GetList()
            {
                List<QWHEREStructure> result = new List<QWHEREStructure>();

                IEnumerator<QWHEREStructure> loopVar = GetEnumerator();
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
