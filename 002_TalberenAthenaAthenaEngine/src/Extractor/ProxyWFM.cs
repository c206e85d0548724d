using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using ERPConnect;

namespace Talberen.Athena.AthenaEngine.Extractor
{
	// Name=/WINSHTLQ/QRE_RFC_SELECT
	// Ext Release = 700
	// Description = Execute a query
	// Type: Remote-Enabled
    public class ProxyWFM : ProxyBase
	{
        protected int WFMVersion;

        public ProxyWFM(Talberen.Common.SapConnectorApi.SapConnector objSapConnector, int pintUnicodeFactor)
            : base(objSapConnector, pintUnicodeFactor)
        {
            // A WFMVersion of 0 means the function module is not present on the server. Every
            // version check below then fails, so only the base parameters and tables are bound.
            this.WFMVersion = objSapConnector.FMExistence ? objSapConnector.ExpectedClientVersion : 0; 
        }

        public ProxyWFM(R3Connection pobjConnection, bool pblnFMExistence, int pintExpectedClientVersion, int pintUnicodeFactor)
            : base(pobjConnection, pintUnicodeFactor)
        {
            // This mirrors the connector-based constructor. The expected client version is kept
            // only when the caller says the function module exists; otherwise it stays 0.
            this.WFMVersion = pblnFMExistence ? pintExpectedClientVersion : 0;
        }

		/// <summary>
		/// This is the single-table variant. Results come back in the one DATA table of the
		/// collection, not in the width-split DATAxxx tables. It never sends QUERYID, RECPERCHUNK
		/// or CONVID.
		/// </summary>
		public int _WINSHTLQ_QRE_RFC_SELECT(
			string DELIMITER,
			string DISTINCT,
			int    KILLTIMEOUT,
			string NO_DATA,
			string QGETROWCOUNT,
			string QSELECT,
			string QUSER,
			int    ROWCOUNT,
			int    ROWSKIPS,
			ref DifferentDataTableCollection pobjDifferentTableCollection,
			FIELDSTable fieldstable,
			OPTIONSTable optionstable)
		{
            // The connection is reopened only when a ping fails, so a live connection is reused as
            // it is.
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRE_RFC_SELECT");
            
			fn.Exports["DELIMITER"].ParamValue = DELIMITER;
			fn.Exports["DISTINCT"].ParamValue = DISTINCT;
			fn.Exports["KILLTIMEOUT"].ParamValue = KILLTIMEOUT;
			fn.Exports["NO_DATA"].ParamValue = NO_DATA;
			fn.Exports["QGETROWCOUNT"].ParamValue = QGETROWCOUNT;
			fn.Exports["QSELECT"].ParamValue = QSELECT;
			fn.Exports["QUSER"].ParamValue = QUSER;
			fn.Exports["ROWCOUNT"].ParamValue = ROWCOUNT;
			fn.Exports["ROWSKIPS"].ParamValue = ROWSKIPS;

            // An ERPConnect table parameter is matched by name. The wrapper's table is renamed to
            // the parameter name before it is assigned, so the same RFCTable object is filled on
            // Execute.
            pobjDifferentTableCollection.DATATABLE_S.Table.Name = "DATA";
            fn.Tables["DATA"] = pobjDifferentTableCollection.DATATABLE_S.Table;

			fieldstable.Table.Name = "FIELDS";
			fn.Tables["FIELDS"] = fieldstable.Table;
			optionstable.Table.Name = "OPTIONS";
			fn.Tables["OPTIONS"] = optionstable.Table;
			fn.Execute();

            // This runs after Execute because the DATA tables hold rows only once the call has
            // returned. Running it earlier would see the empty tables.
            pobjDifferentTableCollection.SetDataTableType();

			// RTNROWCOUNT comes back as an RFC value and is converted with Convert.ToInt32. A
			// non-numeric value throws here rather than returning 0.
			return Convert.ToInt32(fn.Imports["RTNROWCOUNT"].ParamValue);

		}

        /// <summary>
        /// This overload exists for callers that have no conversion id. It forwards string.Empty as
        /// CONVID, which is only sent when WFMVersion is 10200 or higher.
        /// </summary>
        public int _WINSHTLQ_QRE_RFC_SELECT(
			string DELIMITER,
			string DISTINCT,
			int    KILLTIMEOUT,
			string NO_DATA,
			string QGETROWCOUNT,
			string QSELECT,
			string QUERYID,
			string QUSER,
			int    RECPERCHUNK,
			int    ROWCOUNT,
            int    ROWSKIPS,
            ref DifferentDataTableCollection pobjDifferentDataTableCollection,
			FIELDSTable    fieldstable,
			OPTIONSTable   optionstable)
        {
            return this._WINSHTLQ_QRE_RFC_SELECT(DELIMITER, DISTINCT, KILLTIMEOUT, NO_DATA, QGETROWCOUNT, QSELECT, QUERYID, QUSER, RECPERCHUNK, ROWCOUNT,
                ROWSKIPS, ref pobjDifferentDataTableCollection, fieldstable, optionstable, string.Empty);
        }

        /// <summary>
        /// This is the chunked select. Rows are returned in the DATAxxx table matching the row
        /// width. The set of tables bound and the CONVID parameter depend on WFMVersion.
        /// </summary>
        public int _WINSHTLQ_QRE_RFC_SELECT(
			string DELIMITER,
			string DISTINCT,
			int    KILLTIMEOUT,
			string NO_DATA,
			string QGETROWCOUNT,
			string QSELECT,
			string QUERYID,
			string QUSER,
			int    RECPERCHUNK,
			int    ROWCOUNT,
			int    ROWSKIPS,
            ref DifferentDataTableCollection pobjDifferentDataTableCollection,
			FIELDSTable    fieldstable,
			OPTIONSTable   optionstable,
            string CONVID)
		{
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRE_RFC_SELECT");
            
            // WFM version 10.20.0.0 & above
            if (this.WFMVersion >= 10200)
            {
                fn.Exports["CONVID"].ParamValue = CONVID;
            }

            fn.Exports["DELIMITER"].ParamValue = DELIMITER;
			fn.Exports["DISTINCT"].ParamValue = DISTINCT;
			fn.Exports["KILLTIMEOUT"].ParamValue = KILLTIMEOUT;
			fn.Exports["NO_DATA"].ParamValue = NO_DATA;
			fn.Exports["QGETROWCOUNT"].ParamValue = QGETROWCOUNT;
			fn.Exports["QSELECT"].ParamValue = QSELECT;
			fn.Exports["QUERYID"].ParamValue = QUERYID;
            fn.Exports["QUSER"].ParamValue = QUSER;
			fn.Exports["RECPERCHUNK"].ParamValue = RECPERCHUNK;
			fn.Exports["ROWCOUNT"].ParamValue = ROWCOUNT;
			fn.Exports["ROWSKIPS"].ParamValue = ROWSKIPS;

			// All seven width tables, from 64 to 4010, are bound on every call, whatever the
			// actual row width. The server decides which one it fills.
			pobjDifferentDataTableCollection.DATATABLE_1024.Table.Name = "DATA1024";
			fn.Tables["DATA1024"] = pobjDifferentDataTableCollection.DATATABLE_1024.Table;
			pobjDifferentDataTableCollection.DATATABLE_2048.Table.Name = "DATA2048";
			fn.Tables["DATA2048"] = pobjDifferentDataTableCollection.DATATABLE_2048.Table;
			pobjDifferentDataTableCollection.DATATABLE_256.Table.Name = "DATA256";
			fn.Tables["DATA256"] = pobjDifferentDataTableCollection.DATATABLE_256.Table;
			pobjDifferentDataTableCollection.DATATABLE_4010.Table.Name = "DATA4010";
			fn.Tables["DATA4010"] = pobjDifferentDataTableCollection.DATATABLE_4010.Table;
			pobjDifferentDataTableCollection.DATATABLE_512.Table.Name = "DATA512";
			fn.Tables["DATA512"] = pobjDifferentDataTableCollection.DATATABLE_512.Table;
			pobjDifferentDataTableCollection.DATATABLE_128.Table.Name = "DATA128";
			fn.Tables["DATA128"] = pobjDifferentDataTableCollection.DATATABLE_128.Table;
			pobjDifferentDataTableCollection.DATATABLE_64.Table.Name = "DATA64";
			fn.Tables["DATA64"] = pobjDifferentDataTableCollection.DATATABLE_64.Table;

            //Additional Data Tables for supporting short ROWWIDTH in WFM Query Version 10.00.0000 &
            if (this.WFMVersion >= 10000)
            {
                pobjDifferentDataTableCollection.DATATABLE_32.Table.Name = "DATA32";
                fn.Tables["DATA32"] = pobjDifferentDataTableCollection.DATATABLE_32.Table;
                pobjDifferentDataTableCollection.DATATABLE_16.Table.Name = "DATA16";
                fn.Tables["DATA16"] = pobjDifferentDataTableCollection.DATATABLE_16.Table;
                pobjDifferentDataTableCollection.DATATABLE_8.Table.Name = "DATA8";
                fn.Tables["DATA8"] = pobjDifferentDataTableCollection.DATATABLE_8.Table;
            }

			// FIELDS and OPTIONS are bound last. Their names must stay exactly "FIELDS" and
			// "OPTIONS" to match the function parameters.
			fieldstable.Table.Name = "FIELDS";
			fn.Tables["FIELDS"] = fieldstable.Table;
			optionstable.Table.Name = "OPTIONS";
			fn.Tables["OPTIONS"] = optionstable.Table;
			fn.Execute();

            pobjDifferentDataTableCollection.SetDataTableType();

			return Convert.ToInt32(fn.Imports["RTNROWCOUNT"].ParamValue);

		}

		/// <summary>
		/// This fetches one chunk of a query started by the chunked select. It returns CONTINUFLG
		/// as a string and passes the row count out through RTNROWCOUNT.
		/// </summary>
		public string _WINSHTLQ_QRE_MNG_CHUNK(
			out int   RTNROWCOUNT,
			int    CHUNKNO,
			string PURPOSE,
			string QUERYID,
			string REQUEST,
            ref DifferentDataTableCollection pobjDifferentDataTableCollection)
		{
			// Unlike the other calls, this one does not ping or reopen the connection. It must run
			// on a connection already opened, for example by the select that produced QUERYID.
			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRE_MNG_CHUNK");
			fn.Exports["CHUNKNO"].ParamValue = CHUNKNO;
			fn.Exports["PURPOSE"].ParamValue = PURPOSE;
			fn.Exports["QUERYID"].ParamValue = QUERYID;
			fn.Exports["REQUEST"].ParamValue = REQUEST;
            
			pobjDifferentDataTableCollection.DATATABLE_1024.Table.Name = "DATA1024";
			fn.Tables["DATA1024"] = pobjDifferentDataTableCollection.DATATABLE_1024.Table;
			pobjDifferentDataTableCollection.DATATABLE_2048.Table.Name = "DATA2048";
			fn.Tables["DATA2048"] = pobjDifferentDataTableCollection.DATATABLE_2048.Table;
			pobjDifferentDataTableCollection.DATATABLE_256.Table.Name = "DATA256";
			fn.Tables["DATA256"] = pobjDifferentDataTableCollection.DATATABLE_256.Table;
			pobjDifferentDataTableCollection.DATATABLE_4010.Table.Name = "DATA4010";
			fn.Tables["DATA4010"] = pobjDifferentDataTableCollection.DATATABLE_4010.Table;
			pobjDifferentDataTableCollection.DATATABLE_512.Table.Name = "DATA512";
			fn.Tables["DATA512"] = pobjDifferentDataTableCollection.DATATABLE_512.Table;
			pobjDifferentDataTableCollection.DATATABLE_128.Table.Name = "DATA128";
			fn.Tables["DATA128"] = pobjDifferentDataTableCollection.DATATABLE_128.Table;
			pobjDifferentDataTableCollection.DATATABLE_64.Table.Name = "DATA64";
			fn.Tables["DATA64"] = pobjDifferentDataTableCollection.DATATABLE_64.Table;

            //Additional Data Tables for supporting short ROWWIDTH in WFM Query Version 10.00.0000 &
            if (this.WFMVersion >= 10000)
            {
                pobjDifferentDataTableCollection.DATATABLE_32.Table.Name = "DATA32";
                fn.Tables["DATA32"] = pobjDifferentDataTableCollection.DATATABLE_32.Table;
                pobjDifferentDataTableCollection.DATATABLE_16.Table.Name = "DATA16";
                fn.Tables["DATA16"] = pobjDifferentDataTableCollection.DATATABLE_16.Table;
                pobjDifferentDataTableCollection.DATATABLE_8.Table.Name = "DATA8";
                fn.Tables["DATA8"] = pobjDifferentDataTableCollection.DATATABLE_8.Table;
            }

			// Execute fills the bound tables in place. SetDataTableType must follow it, as in the
			// select.
			fn.Execute();

            pobjDifferentDataTableCollection.SetDataTableType();

			// RTNROWCOUNT is read before CONTINUFLG. Both come from the same Execute, so the order
			// does not matter to the server.
			RTNROWCOUNT = Convert.ToInt32(fn.Imports["RTNROWCOUNT"].ParamValue);
			// The direct cast to string throws if the import value is not a string.
			return (string)fn.Imports["CONTINUFLG"].ParamValue;
		}

		/// <summary>
		/// This sends PURPOSE and USERID and reads nothing back. Any result is visible only on the
		/// server side.
		/// </summary>
		public void _WINSHTLQ_QRM_CHUNK_MONITOR(
			string PURPOSE,
			string USERID)
		{
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRM_CHUNK_MONITOR");
			fn.Exports["PURPOSE"].ParamValue = PURPOSE;
			fn.Exports["USERID"].ParamValue = USERID;
			fn.Execute();
		}

		public QueryDetailDataStructure _WINSHTLQ_QRE_QUERY_STOP(
			string QUERYID,
			string RESPONSE)
		{
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRE_QUERY_STOP");
			fn.Exports["QUERYID"].ParamValue = QUERYID;
			fn.Exports["RESPONSE"].ParamValue = RESPONSE;
			fn.Execute();
			// The DATA import is wrapped directly, without copying. Property reads go to the
			// RFCStructure returned by this call.
			return new QueryDetailDataStructure((RFCStructure)fn.Imports["DATA"].ParamValue);
		}

		/// <summary>
		/// calling FM in background.
		/// </summary>
		public void _WINSHTLQ_QRB_BGD_RFC_SELECT(
			out string JOBCOUNT,
			out string JOBNAME,
			out string JOBSTATUS,
			string CONVID,
			string DELIMITER,
			string DISTINCT,
			string JOBCLASS,
			int    KILLTIMEOUT,
			string QSELECT,
			string QUERYID,
			string QUSER,
			int    RECPERCHUNK,
			string ROWCOUNT,
			JOBLOGTBLTable    joblogtbltable,
			OPTIONSTable      optionstable,
			string NO_DATA)
		{
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

			RFCFunction fn = this.Connection.CreateFunction("/WINSHTLQ/QRB_BGD_RFC_SELECT");
			fn.Exports["CONVID"].ParamValue = CONVID;
			fn.Exports["DELIMITER"].ParamValue = DELIMITER;
			fn.Exports["DISTINCT"].ParamValue = DISTINCT;
			fn.Exports["JOBCLASS"].ParamValue = JOBCLASS;
			fn.Exports["KILLTIMEOUT"].ParamValue = KILLTIMEOUT;
			fn.Exports["QSELECT"].ParamValue = QSELECT;
			fn.Exports["QUERYID"].ParamValue = QUERYID;
			fn.Exports["QUSER"].ParamValue = QUSER;
			fn.Exports["RECPERCHUNK"].ParamValue = RECPERCHUNK;
			fn.Exports["ROWCOUNT"].ParamValue = ROWCOUNT;
			fn.Exports["NO_DATA"].ParamValue = NO_DATA;
			// JOBLOGTBL and OPTIONS are bound by name like the other tables. JOBLOGTBL can carry
			// rows back after Execute.
			joblogtbltable.Table.Name = "JOBLOGTBL";
			fn.Tables["JOBLOGTBL"] = joblogtbltable.Table;
			optionstable.Table.Name = "OPTIONS";
			fn.Tables["OPTIONS"] = optionstable.Table;
			fn.Execute();
			JOBCOUNT = (string)fn.Imports["JOBCOUNT"].ParamValue;
			JOBNAME = (string)fn.Imports["JOBNAME"].ParamValue;
			JOBSTATUS = (string)fn.Imports["JOBSTATUS"].ParamValue;
		}

        /// <summary>
        /// This calls the standard function BDL_READ_JOB_STATUS. JOBNAME and JOBNUMBER identify the
        /// job, and the cast throws if JOBSTATUS is not a string.
        /// </summary>
        public string BDL_READ_JOB_STATUS(
            string JOBNAME,
            string JOBNUMBER)
        {
            if (!this.Connection.Ping())
            {
                this.Connection.Open();
            }

            RFCFunction fn = this.Connection.CreateFunction("BDL_READ_JOB_STATUS");
            fn.Exports["JOBNAME"].ParamValue = JOBNAME;
            fn.Exports["JOBNUMBER"].ParamValue = JOBNUMBER;
            fn.Execute();

            return (string)fn.Imports["JOBSTATUS"].ParamValue;
        }


		/// <summary>
		/// This is the single-column table for the one-table select. Its WA column is 4010
		/// characters times the unicode factor.
		/// </summary>
		public class DATATable : IEnumerable<DATAStructure>, IListSource
		{
			private RFCTable _table;
            private int _intUnicodeFactor;

			public RFCTable Table
			{
				get { return _table; }
			}

			public int RowCount
			{
				get { return _table.RowCount; }
			}

			public DATAStructureCollection Rows
			{
				get { return new DATAStructureCollection(_table.Rows); }
			}

			public DATAStructure this[int index]
			{
				get { return new DATAStructure((RFCStructure)_table[index]); }
			}

            /// <summary>
            /// Each read returns a new, detached row with its own column layout. It is not added to
            /// the table.
            /// </summary>
            public DATAStructure structure
            {
                get { return new DATAStructure(this._intUnicodeFactor); }
            }


            public DATATable(int pintUnicodeFactor)
            {
                this._intUnicodeFactor = pintUnicodeFactor;
                this._table = new RFCTable();
                // No offset argument is given, unlike the DATAxxx tables. For example, a factor of
                // 2 gives a WA width of 8020.
                this._table.Columns.Add("WA", 4010 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
            }

			public DATATable(RFCTable table)
			{
				_table = table;
			}

			public DATAStructure AddRow()
			{
				return new DATAStructure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATAStructure> IEnumerable<DATAStructure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATAStructure> innerList = new List<DATAStructure>();
				IEnumerator<DATAStructure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}

		public class DATAStructure
		{
			private RFCStructure _structure;

			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=4010 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATAStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 4010 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);

                _structure = new RFCStructure(columns);
            }

			public DATAStructure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

        /// <summary>
        /// This class is both the collection and its own enumerator. GetEnumerator returns this
        /// instance without resetting it, so two loops over the same instance share one position.
        /// Enumerate a fresh Rows value, or call Reset first.
        /// </summary>
        public class DATAStructureCollection : IEnumerator<DATAStructure>, IEnumerable<DATAStructure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			public DATAStructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				// A position of -1 means "before the first row". The first MoveNext moves it to
				// index 0.
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			public IEnumerator<DATAStructure> GetEnumerator()
			{
				return this;
			}

			DATAStructure IEnumerator<DATAStructure>.Current
			{
				// Reading Current before MoveNext, or after MoveNext returned false, indexes out
				// of range.
				get { return this[_position]; }
			}


			public object Current
			{
				get { return this[_position]; }
			}

			public DATAStructure this[int index]
			{
				// Each access wraps the row in a new object. The wrappers share the underlying
				// RFCStructure, so setting WA writes into the table row.
				get { return new DATAStructure(_collection[index]); }
			}

			public bool MoveNext()
			{
				// The position is incremented even when it passes Count. After the end, further
				// MoveNext calls keep returning false until Reset.
				return (++_position < _collection.Count);
			}

			public void Reset()
			{
				_position = -1;
			}

			public void Dispose()
			{

			}

			public DATAStructure Add()
			{
				return new DATAStructure(_collection.Add());
			}

			public bool ContainsListCollection
			{
				get { return true; }
			}


			public System.Collections.IList GetList()
			{

				List<DATAStructure> innerList = new List<DATAStructure>();
				// This starts from the current position. If this instance was partly enumerated,
				// the list holds only the remaining rows.
				IEnumerator<DATAStructure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// Wrapping class for the FIELDS internal table
		/// </summary>
		public class FIELDSTable : IEnumerable<FIELDSStructure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of FIELDSStructure
			/// </summary>
			public FIELDSStructureCollection Rows
			{
				get { return new FIELDSStructureCollection(_table.Rows); }
			}

			public FIELDSStructure this[int index]
			{
				get { return new FIELDSStructure((RFCStructure)_table[index]); }
			}

			/// <summary>
			/// Each width is the ABAP length times the unicode factor. With a factor of 2,
			/// FIELDNAME is 60, OFFSET and LENGTH are 12, TYPE is 2 and FIELDTEXT is 120.
			/// </summary>
			public FIELDSTable(int pintUnicodeFactor)
			{
				_table = new RFCTable();
				_table.Columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
				// OFFSET and LENGTH are NUM columns but are exposed as strings, so values are
				// digit text and not ints.
				_table.Columns.Add("OFFSET", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
				_table.Columns.Add("LENGTH", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
				// TYPE is one character wide before scaling, so the width is the factor itself.
				_table.Columns.Add("TYPE", pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
				_table.Columns.Add("FIELDTEXT", 60 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
			}

			/// <summary>
			/// Construct a new FIELDS internal table wrapping a RFCTable
			/// </summary>
			public FIELDSTable(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a FIELDSStructure to the FIELDS internal table
			/// </summary>
			public FIELDSStructure AddRow()
			{
				return new FIELDSStructure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<FIELDSStructure> IEnumerable<FIELDSStructure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<FIELDSStructure> innerList = new List<FIELDSStructure>();
				IEnumerator<FIELDSStructure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// Wrapping single row of the FIELDS table (a structured parameter)
		/// </summary>
		public class FIELDSStructure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=30 (FIELDS) - Field name defined in the ABAP Dictionary
			public string FIELDNAME
			{
				get { return (string)_structure["FIELDNAME"]; }
				set { _structure["FIELDNAME"] = value; }
			}
			// Length=6 (FIELDS) - Offset into data field (in bytes)
			public string OFFSET
			{
				get { return (string)_structure["OFFSET"]; }
				set { _structure["OFFSET"] = value; }
			}
			// Length=6 (FIELDS) - Length of selected portion of data field (in bytes)
			public string LENGTH
			{
				get { return (string)_structure["LENGTH"]; }
				set { _structure["LENGTH"] = value; }
			}
			// Length=1 (FIELDS) - Data type of field (in internal R/3 notation)
			public string TYPE
			{
				get { return (string)_structure["TYPE"]; }
				set { _structure["TYPE"] = value; }
			}
			// Length=60 (FIELDS) - Field text
			public string FIELDTEXT
			{
				get { return (string)_structure["FIELDTEXT"]; }
				set { _structure["FIELDTEXT"] = value; }
			}
            
            public FIELDSStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("FIELDNAME", 30 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                columns.Add("OFFSET", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                columns.Add("LENGTH", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM);
                columns.Add("TYPE", pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
                columns.Add("FIELDTEXT", 60 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public FIELDSStructure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of FIELDSStructures (used to enable foreach-loops)
		/// </summary>
		public class FIELDSStructureCollection : IEnumerator<FIELDSStructure>, IEnumerable<FIELDSStructure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public FIELDSStructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (FIELDSStructureCollection)
			/// </summary>
			public IEnumerator<FIELDSStructure> GetEnumerator()
			{
				return this;
			}

			FIELDSStructure IEnumerator<FIELDSStructure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public FIELDSStructure this[int index]
			{
				get { return new FIELDSStructure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the FIELDS internal table using a wrapping FIELDSStructure - required by design-time data binding
			/// </summary>
			public FIELDSStructure Add()
			{
				return new FIELDSStructure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<FIELDSStructure> innerList = new List<FIELDSStructure>();
				IEnumerator<FIELDSStructure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// Wrapping class for the OPTIONS internal table
		/// </summary>
		public class OPTIONSTable : IEnumerable<OPTIONSStructure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of OPTIONSStructure
			/// </summary>
			public OPTIONSStructureCollection Rows
			{
				get { return new OPTIONSStructureCollection(_table.Rows); }
			}

			public OPTIONSStructure this[int index]
			{
				get { return new OPTIONSStructure((RFCStructure)_table[index]); }
			}

            public OPTIONSTable(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                // OPTIONS rows are 72 characters before scaling. A longer condition has to be
                // split across several rows by the caller.
                _table.Columns.Add("TEXT", 72 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);
            }

			/// <summary>
			/// Construct a new OPTIONS internal table wrapping a RFCTable
			/// </summary>
			public OPTIONSTable(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a OPTIONSStructure to the OPTIONS internal table
			/// </summary>
			public OPTIONSStructure AddRow()
			{
				return new OPTIONSStructure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<OPTIONSStructure> IEnumerable<OPTIONSStructure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<OPTIONSStructure> innerList = new List<OPTIONSStructure>();
				IEnumerator<OPTIONSStructure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// Wrapping single row of the OPTIONS table (a structured parameter)
		/// </summary>
		public class OPTIONSStructure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=72 (OPTIONS) - ABAP/4: 72-character-length character string
			public string TEXT1
			{
				get { return (string)_structure["TEXT"]; }
				set { _structure["TEXT"] = value; }
			}
            
            public OPTIONSStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("TEXT", 72 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public OPTIONSStructure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of OPTIONSStructures (used to enable foreach-loops)
		/// </summary>
		public class OPTIONSStructureCollection : IEnumerator<OPTIONSStructure>, IEnumerable<OPTIONSStructure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public OPTIONSStructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (OPTIONSStructureCollection)
			/// </summary>
			public IEnumerator<OPTIONSStructure> GetEnumerator()
			{
				return this;
			}

			OPTIONSStructure IEnumerator<OPTIONSStructure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public OPTIONSStructure this[int index]
			{
				get { return new OPTIONSStructure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the OPTIONS internal table using a wrapping OPTIONSStructure - required by design-time data binding
			/// </summary>
			public OPTIONSStructure Add()
			{
				return new OPTIONSStructure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{
				List<OPTIONSStructure> innerList = new List<OPTIONSStructure>();
				IEnumerator<OPTIONSStructure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This is one of the width-split result tables. The select binds it as DATA1024, and rows
		/// are fixed-width 1024 times the unicode factor.
		/// </summary>
		public class DATA1024Table : IEnumerable<DATA1024Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA1024Structure
			/// </summary>
			public DATA1024StructureCollection Rows
			{
				get { return new DATA1024StructureCollection(_table.Rows); }
			}

			public DATA1024Structure this[int index]
			{
				get { return new DATA1024Structure((RFCStructure)_table[index]); }
			}

            public DATA1024Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                // The trailing 0 is the column offset. As the only column, WA starts at the
                // beginning of the row. With a factor of 2, the width is 2048.
                _table.Columns.Add("WA", 1024 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
            }

			/// <summary>
			/// Construct a new DATA1024 internal table wrapping a RFCTable
			/// </summary>
			public DATA1024Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA1024Structure to the DATA1024 internal table
			/// </summary>
			public DATA1024Structure AddRow()
			{
				return new DATA1024Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA1024Structure> IEnumerable<DATA1024Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA1024Structure> innerList = new List<DATA1024Structure>();
				IEnumerator<DATA1024Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA1024Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=1024 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA1024Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 1024 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA1024Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA1024Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA1024StructureCollection : IEnumerator<DATA1024Structure>, IEnumerable<DATA1024Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA1024StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA1024StructureCollection)
			/// </summary>
			public IEnumerator<DATA1024Structure> GetEnumerator()
			{
				return this;
			}

            DATA1024Structure IEnumerator<DATA1024Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA1024Structure this[int index]
			{
				get { return new DATA1024Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA1024 internal table using a wrapping DATA1024Structure - required by design-time data binding
			/// </summary>
			public DATA1024Structure Add()
			{
                return new DATA1024Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA1024Structure> innerList = new List<DATA1024Structure>();
				IEnumerator<DATA1024Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This result table is bound as DATA2048, with rows of 2048 times the unicode factor.
		/// </summary>
		public class DATA2048Table : IEnumerable<DATA2048Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA2048Structure
			/// </summary>
			public DATA2048StructureCollection Rows
			{
				get { return new DATA2048StructureCollection(_table.Rows); }
			}

			public DATA2048Structure this[int index]
			{
				get { return new DATA2048Structure((RFCStructure)_table[index]); }
			}

            public DATA2048Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 2048 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
            }

			/// <summary>
			/// Construct a new DATA2048 internal table wrapping a RFCTable
			/// </summary>
			public DATA2048Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA2048Structure to the DATA2048 internal table
			/// </summary>
			public DATA2048Structure AddRow()
			{
				return new DATA2048Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA2048Structure> IEnumerable<DATA2048Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA2048Structure> innerList = new List<DATA2048Structure>();
				IEnumerator<DATA2048Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA2048Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=2048 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA2048Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 2048 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA2048Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA2048Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA2048StructureCollection : IEnumerator<DATA2048Structure>, IEnumerable<DATA2048Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA2048StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA2048StructureCollection)
			/// </summary>
			public IEnumerator<DATA2048Structure> GetEnumerator()
			{
				return this;
			}

            DATA2048Structure IEnumerator<DATA2048Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA2048Structure this[int index]
			{
				get { return new DATA2048Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA2048 internal table using a wrapping DATA2048Structure - required by design-time data binding
			/// </summary>
			public DATA2048Structure Add()
			{
                return new DATA2048Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA2048Structure> innerList = new List<DATA2048Structure>();
				IEnumerator<DATA2048Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This result table is bound as DATA256, with rows of 256 times the unicode factor.
		/// </summary>
		public class DATA256Table : IEnumerable<DATA256Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA256Structure
			/// </summary>
			public DATA256StructureCollection Rows
			{
				get { return new DATA256StructureCollection(_table.Rows); }
			}

			public DATA256Structure this[int index]
			{
				get { return new DATA256Structure((RFCStructure)_table[index]); }
			}

            public DATA256Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 256 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
            }

			/// <summary>
			/// Construct a new DATA256 internal table wrapping a RFCTable
			/// </summary>
			public DATA256Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA256Structure to the DATA256 internal table
			/// </summary>
			public DATA256Structure AddRow()
			{
				return new DATA256Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA256Structure> IEnumerable<DATA256Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA256Structure> innerList = new List<DATA256Structure>();
				IEnumerator<DATA256Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA256Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=256 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA256Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 256 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA256Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA256Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA256StructureCollection : IEnumerator<DATA256Structure>, IEnumerable<DATA256Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA256StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA256StructureCollection)
			/// </summary>
			public IEnumerator<DATA256Structure> GetEnumerator()
			{
				return this;
			}

            DATA256Structure IEnumerator<DATA256Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA256Structure this[int index]
			{
				get { return new DATA256Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA256 internal table using a wrapping DATA256Structure - required by design-time data binding
			/// </summary>
			public DATA256Structure Add()
			{
                return new DATA256Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA256Structure> innerList = new List<DATA256Structure>();
				IEnumerator<DATA256Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This is the widest result table, bound as DATA4010, with the same 4010 width as the
		/// single-table DATATable.
		/// </summary>
		public class DATA4010Table : IEnumerable<DATA4010Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA4010Structure
			/// </summary>
			public DATA4010StructureCollection Rows
			{
				get { return new DATA4010StructureCollection(_table.Rows); }
			}

			public DATA4010Structure this[int index]
			{
				get { return new DATA4010Structure((RFCStructure)_table[index]); }
			}

            public DATA4010Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 4010 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
            }

            /// <summary>
			/// Construct a new DATA4010 internal table wrapping a RFCTable
			/// </summary>
			public DATA4010Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA4010Structure to the DATA4010 internal table
			/// </summary>
			public DATA4010Structure AddRow()
			{
				return new DATA4010Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA4010Structure> IEnumerable<DATA4010Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA4010Structure> innerList = new List<DATA4010Structure>();
				IEnumerator<DATA4010Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA4010Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=4010 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA4010Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 4010 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }
    
			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA4010Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA4010Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA4010StructureCollection : IEnumerator<DATA4010Structure>, IEnumerable<DATA4010Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA4010StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA4010StructureCollection)
			/// </summary>
			public IEnumerator<DATA4010Structure> GetEnumerator()
			{
				return this;
			}

            DATA4010Structure IEnumerator<DATA4010Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA4010Structure this[int index]
			{
				get { return new DATA4010Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA4010 internal table using a wrapping DATA4010Structure - required by design-time data binding
			/// </summary>
			public DATA4010Structure Add()
			{
                return new DATA4010Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA4010Structure> innerList = new List<DATA4010Structure>();
				IEnumerator<DATA4010Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This result table is bound as DATA512, with rows of 512 times the unicode factor.
		/// </summary>
		public class DATA512Table : IEnumerable<DATA512Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA512Structure
			/// </summary>
			public DATA512StructureCollection Rows
			{
				get { return new DATA512StructureCollection(_table.Rows); }
			}

			public DATA512Structure this[int index]
			{
				get { return new DATA512Structure((RFCStructure)_table[index]); }
			}

            public DATA512Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 512 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
            }

            /// <summary>
			/// Construct a new DATA512 internal table wrapping a RFCTable
			/// </summary>
			public DATA512Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA512Structure to the DATA512 internal table
			/// </summary>
			public DATA512Structure AddRow()
			{
				return new DATA512Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA512Structure> IEnumerable<DATA512Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA512Structure> innerList = new List<DATA512Structure>();
				IEnumerator<DATA512Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA512Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=512 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA512Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 512 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA512Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA512Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA512StructureCollection : IEnumerator<DATA512Structure>, IEnumerable<DATA512Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA512StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA512StructureCollection)
			/// </summary>
			public IEnumerator<DATA512Structure> GetEnumerator()
			{
				return this;
			}

            DATA512Structure IEnumerator<DATA512Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA512Structure this[int index]
			{
				get { return new DATA512Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA512 internal table using a wrapping DATA512Structure - required by design-time data binding
			/// </summary>
			public DATA512Structure Add()
			{
                return new DATA512Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA512Structure> innerList = new List<DATA512Structure>();
				IEnumerator<DATA512Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This is the narrowest table bound at every version, as DATA64.
		/// </summary>
		public class DATA64Table : IEnumerable<DATA64Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA64Structure
			/// </summary>
			public DATA64StructureCollection Rows
			{
				get { return new DATA64StructureCollection(_table.Rows); }
			}

			public DATA64Structure this[int index]
			{
				get { return new DATA64Structure((RFCStructure)_table[index]); }
			}

            public DATA64Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 64 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
            }

			/// <summary>
			/// Construct a new DATA64 internal table wrapping a RFCTable
			/// </summary>
			public DATA64Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA64Structure to the DATA64 internal table
			/// </summary>
			public DATA64Structure AddRow()
			{
				return new DATA64Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA64Structure> IEnumerable<DATA64Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA64Structure> innerList = new List<DATA64Structure>();
				IEnumerator<DATA64Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA64Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=64 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA64Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 64 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA64Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA64Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA64StructureCollection : IEnumerator<DATA64Structure>, IEnumerable<DATA64Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA64StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA64StructureCollection)
			/// </summary>
			public IEnumerator<DATA64Structure> GetEnumerator()
			{
				return this;
			}

            DATA64Structure IEnumerator<DATA64Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA64Structure this[int index]
			{
				get { return new DATA64Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA64 internal table using a wrapping DATA64Structure - required by design-time data binding
			/// </summary>
			public DATA64Structure Add()
			{
                return new DATA64Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA64Structure> innerList = new List<DATA64Structure>();
				IEnumerator<DATA64Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This result table is bound as DATA128, with rows of 128 times the unicode factor.
		/// </summary>
		public class DATA128Table : IEnumerable<DATA128Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA128Structure
			/// </summary>
			public DATA128StructureCollection Rows
			{
				get { return new DATA128StructureCollection(_table.Rows); }
			}

			public DATA128Structure this[int index]
			{
				get { return new DATA128Structure((RFCStructure)_table[index]); }
			}

            public DATA128Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 128 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
            }

			/// <summary>
			/// Construct a new DATA128 internal table wrapping a RFCTable
			/// </summary>
			public DATA128Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA128Structure to the DATA128 internal table
			/// </summary>
			public DATA128Structure AddRow()
			{
				return new DATA128Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA128Structure> IEnumerable<DATA128Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA128Structure> innerList = new List<DATA128Structure>();
				IEnumerator<DATA128Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA128Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=128 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA128Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 128 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA128Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA128Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA128StructureCollection : IEnumerator<DATA128Structure>, IEnumerable<DATA128Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA128StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA128StructureCollection)
			/// </summary>
			public IEnumerator<DATA128Structure> GetEnumerator()
			{
				return this;
			}

            DATA128Structure IEnumerator<DATA128Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA128Structure this[int index]
			{
				get { return new DATA128Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA128 internal table using a wrapping DATA128Structure - required by design-time data binding
			/// </summary>
			public DATA128Structure Add()
			{
                return new DATA128Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA128Structure> innerList = new List<DATA128Structure>();
				IEnumerator<DATA128Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This table is bound as DATA16, and only when WFMVersion is 10000 or higher.
		/// </summary>
		public class DATA16Table : IEnumerable<DATA16Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA16Structure
			/// </summary>
			public DATA16StructureCollection Rows
			{
				get { return new DATA16StructureCollection(_table.Rows); }
			}

			public DATA16Structure this[int index]
			{
				get { return new DATA16Structure((RFCStructure)_table[index]); }
			}

            public DATA16Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 16 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
            }

			/// <summary>
			/// Construct a new DATA16 internal table wrapping a RFCTable
			/// </summary>
			public DATA16Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA16Structure to the DATA16 internal table
			/// </summary>
			public DATA16Structure AddRow()
			{
				return new DATA16Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA16Structure> IEnumerable<DATA16Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA16Structure> innerList = new List<DATA16Structure>();
				IEnumerator<DATA16Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA16Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=16 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA16Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 16 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA16Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA16Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA16StructureCollection : IEnumerator<DATA16Structure>, IEnumerable<DATA16Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA16StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA16StructureCollection)
			/// </summary>
			public IEnumerator<DATA16Structure> GetEnumerator()
			{
				return this;
			}

            DATA16Structure IEnumerator<DATA16Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA16Structure this[int index]
			{
				get { return new DATA16Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA16 internal table using a wrapping DATA16Structure - required by design-time data binding
			/// </summary>
			public DATA16Structure Add()
			{
                return new DATA16Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA16Structure> innerList = new List<DATA16Structure>();
				IEnumerator<DATA16Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This table is bound as DATA32, and only when WFMVersion is 10000 or higher.
		/// </summary>
		public class DATA32Table : IEnumerable<DATA32Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA32Structure
			/// </summary>
			public DATA32StructureCollection Rows
			{
				get { return new DATA32StructureCollection(_table.Rows); }
			}

			public DATA32Structure this[int index]
			{
				get { return new DATA32Structure((RFCStructure)_table[index]); }
			}

            public DATA32Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 32 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);
            }

			/// <summary>
			/// Construct a new DATA32 internal table wrapping a RFCTable
			/// </summary>
			public DATA32Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA32Structure to the DATA32 internal table
			/// </summary>
			public DATA32Structure AddRow()
			{
				return new DATA32Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA32Structure> IEnumerable<DATA32Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA32Structure> innerList = new List<DATA32Structure>();
				IEnumerator<DATA32Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA32Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=32 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA32Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 32 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA32Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA32Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA32StructureCollection : IEnumerator<DATA32Structure>, IEnumerable<DATA32Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA32StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA32StructureCollection)
			/// </summary>
			public IEnumerator<DATA32Structure> GetEnumerator()
			{
				return this;
			}

            DATA32Structure IEnumerator<DATA32Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA32Structure this[int index]
			{
				get { return new DATA32Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA32 internal table using a wrapping DATA32Structure - required by design-time data binding
			/// </summary>
			public DATA32Structure Add()
			{
                return new DATA32Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA32Structure> innerList = new List<DATA32Structure>();
				IEnumerator<DATA32Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This table is bound as DATA8, and only when WFMVersion is 10000 or higher. It is the
		/// narrowest width.
		/// </summary>
		public class DATA8Table : IEnumerable<DATA8Structure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of DATA8Structure
			/// </summary>
			public DATA8StructureCollection Rows
			{
				get { return new DATA8StructureCollection(_table.Rows); }
			}

			public DATA8Structure this[int index]
			{
				get { return new DATA8Structure((RFCStructure)_table[index]); }
			}

            public DATA8Table(int pintUnicodeFactor)
            {
                _table = new RFCTable();
                _table.Columns.Add("WA", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
            }

			/// <summary>
			/// Construct a new DATA8 internal table wrapping a RFCTable
			/// </summary>
			public DATA8Table(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a DATA8Structure to the DATA8 internal table
			/// </summary>
			public DATA8Structure AddRow()
			{
				return new DATA8Structure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<DATA8Structure> IEnumerable<DATA8Structure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<DATA8Structure> innerList = new List<DATA8Structure>();
				IEnumerator<DATA8Structure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		public class DATA8Structure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=8 (DATA) - SEGMENT
			public string WA
			{
				get { return (string)_structure["WA"]; }
				set { _structure["WA"] = value; }
			}
            
            public DATA8Structure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                columns.Add("WA", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 0);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public DATA8Structure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of DATA8Structures (used to enable foreach-loops)
		/// </summary>
        public class DATA8StructureCollection : IEnumerator<DATA8Structure>, IEnumerable<DATA8Structure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public DATA8StructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (DATA8StructureCollection)
			/// </summary>
			public IEnumerator<DATA8Structure> GetEnumerator()
			{
				return this;
			}

            DATA8Structure IEnumerator<DATA8Structure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public DATA8Structure this[int index]
			{
				get { return new DATA8Structure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the DATA8 internal table using a wrapping DATA8Structure - required by design-time data binding
			/// </summary>
			public DATA8Structure Add()
			{
                return new DATA8Structure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<DATA8Structure> innerList = new List<DATA8Structure>();
				IEnumerator<DATA8Structure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// This wraps the DATA structure returned by the query stop call. Every field is character
		/// data exposed as a string, including the elapsed times.
		/// </summary>
		public class QueryDetailDataStructure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=3 (DATA) - ABAP/4 Types: Single Character
			public string MANDT
			{
				get { return (string)_structure["MANDT"]; }
				set { _structure["MANDT"] = value; }
			}
			// Length=30 (DATA) - Table Field alias
			public string TABNAME
			{
				get { return (string)_structure["TABNAME"]; }
				set { _structure["TABNAME"] = value; }
			}
			// Length=36 (DATA) - Unique Id of Asynchronous Query
			public string QUERYID
			{
				get { return (string)_structure["QUERYID"]; }
				set { _structure["QUERYID"] = value; }
			}
			// Length=1 (DATA) - ABAP/4 Types: Single Character
			public string LAST_TABLE
			{
				get { return (string)_structure["LAST_TABLE"]; }
				set { _structure["LAST_TABLE"] = value; }
			}
			// Length=10 (DATA) - Latest Record Elapse Time
			public string TABLE_EREC
			{
				get { return (string)_structure["TABLE_EREC"]; }
				set { _structure["TABLE_EREC"] = value; }
			}
			// Length=10 (DATA) - Elapse Time per Table
			public string TABLE_ETE
			{
				get { return (string)_structure["TABLE_ETE"]; }
				set { _structure["TABLE_ETE"] = value; }
			}
			// Length=10 (DATA) - Elapse Time of Query
			public string QUERY_RTE
			{
				get { return (string)_structure["QUERY_RTE"]; }
				set { _structure["QUERY_RTE"] = value; }
			}
			// Length=1 (DATA) - ABAP/4 Types: Single Character
			public string LESS_MEMORY
			{
				get { return (string)_structure["LESS_MEMORY"]; }
				set { _structure["LESS_MEMORY"] = value; }
			}
			// Length=1 (DATA) - ABAP/4 Types: Single Character
			public string QUERY_LARGE
			{
				get { return (string)_structure["QUERY_LARGE"]; }
				set { _structure["QUERY_LARGE"] = value; }
			}

            // Length=1 (DATA)- ABAP/4 Types: Single Character
            public string ABORT_PROCESS
            {
                get { return (string)_structure["ABORT_PROCESS"]; }
                set { _structure["ABORT_PROCESS"] = value; }
            }
			
            public QueryDetailDataStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                // Offsets are the running sum of earlier widths times the factor. With a factor of
                // 1: MANDT 0, then 3, QUERYID 33, LAST_TABLE 69, TABLE_EREC 70, TABLE_ETE 80,
                // QUERY_RTE 90, LESS_MEMORY 100, QUERY_LARGE 101, ABORT_PROCESS 102, for a total
                // of 103.
                columns.Add("MANDT", 3 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,0);
                columns.Add("TABLE_NAME", 30 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,3 * pintUnicodeFactor);
                // This is 33 times the factor, so with a factor of 2, QUERYID starts at 66.
                columns.Add("QUERYID", 36 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,(3 * pintUnicodeFactor) + (30 * pintUnicodeFactor));
                columns.Add("LAST_TABLE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,(33 * pintUnicodeFactor) + (36 * pintUnicodeFactor));
                // Here 33 + 37 = 70, which is the end of LAST_TABLE (69 + 1). Any field inserted
                // earlier shifts every offset from here on.
                columns.Add("TABLE_EREC", 10 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (37 * pintUnicodeFactor));
                columns.Add("TABLE_ETE", 10 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (47 * pintUnicodeFactor));
                columns.Add("QUERY_RTE", 10 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (57 * pintUnicodeFactor));
                columns.Add("LESS_MEMORY", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (67 * pintUnicodeFactor));
                columns.Add("QUERY_LARGE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (68 * pintUnicodeFactor));
                // This is the last column, so the structure is 103 times the factor wide, or 206
                // with a factor of 2.
                columns.Add("ABORT_PROCESS", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, (33 * pintUnicodeFactor) + (69 * pintUnicodeFactor));

			_structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public QueryDetailDataStructure(RFCStructure structure)
			{
				_structure = structure;
			}
		}
		/// <summary>
		/// Wrapping class for the JOBLOGTBL internal table
		/// </summary>
		public class JOBLOGTBLTable : IEnumerable<JOBLOGTBLStructure>, IListSource
		{
			private RFCTable _table;

			/// <summary>
			/// Native ERPConnect RFC Table
			/// </summary>
			public RFCTable Table
			{
				get { return _table; }
			}

			/// <summary>
			/// Number of rows in RFC Table
			/// </summary>
			public int RowCount
			{
				get { return _table.RowCount; }
			}

			/// <summary>
			/// The rows of the table as a collection of JOBLOGTBLStructure
			/// </summary>
			public JOBLOGTBLStructureCollection Rows
			{
				get { return new JOBLOGTBLStructureCollection(_table.Rows); }
			}

			public JOBLOGTBLStructure this[int index]
			{
				get { return new JOBLOGTBLStructure((RFCStructure)_table[index]); }
			}

			public JOBLOGTBLTable(int pintUnicodeFactor)
			{
				_table = new RFCTable();
				// The offsets are cumulative widths. With a factor of 1: ENTERTIME 0, ENTERDATE 6,
				// MSGID 14, MSGNO 34, MSGTYPE 37, TEXT 38, and RABAXKEY 238, which is 38 + 200.
				_table.Columns.Add("ENTERTIME", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_TIME,0);
				// ENTERTIME and ENTERDATE use the RFC TIME and DATE types but are still exposed as
				// strings by the row wrapper.
				_table.Columns.Add("ENTERDATE", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_DATE,6 * pintUnicodeFactor);
				_table.Columns.Add("MSGID", 20 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,14 * pintUnicodeFactor);
				_table.Columns.Add("MSGNO", 3 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM,34 * pintUnicodeFactor);
				_table.Columns.Add("MSGTYPE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,37 * pintUnicodeFactor);
				_table.Columns.Add("TEXT", 200 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,38 * pintUnicodeFactor);
				_table.Columns.Add("RABAXKEY", 64 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,238 * pintUnicodeFactor);
				// RABAXKEYLN is an INT column two units wide times the factor, and it is read back
				// with a direct (int) cast.
				_table.Columns.Add("RABAXKEYLN", 2 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_INT,302 * pintUnicodeFactor);
				_table.Columns.Add("MSGV1", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,304 * pintUnicodeFactor);
				_table.Columns.Add("MSGV2", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,354 * pintUnicodeFactor);
				_table.Columns.Add("MSGV3", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,404 * pintUnicodeFactor);
				_table.Columns.Add("MSGV4", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,454 * pintUnicodeFactor);
				_table.Columns.Add("PROGRAM", 40 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,504 * pintUnicodeFactor);
				_table.Columns.Add("PFKEY", 20 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,544 * pintUnicodeFactor);
				// DYNPRO ends at 568 times the factor, which is the full row width. With a factor
				// of 2, that is 1136.
				_table.Columns.Add("DYNPRO", 4 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR,564 * pintUnicodeFactor);
			}

			/// <summary>
			/// Construct a new JOBLOGTBL internal table wrapping a RFCTable
			/// </summary>
			public JOBLOGTBLTable(RFCTable table)
			{
				_table = table;
			}

			/// <summary>
			/// Create and append a JOBLOGTBLStructure to the JOBLOGTBL internal table
			/// </summary>
			public JOBLOGTBLStructure AddRow()
			{
				return new JOBLOGTBLStructure(_table.AddRow());
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			IEnumerator<JOBLOGTBLStructure> IEnumerable<JOBLOGTBLStructure>.GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}

			public System.Collections.IList GetList()
			{
				List<JOBLOGTBLStructure> innerList = new List<JOBLOGTBLStructure>();
				IEnumerator<JOBLOGTBLStructure> myEnum = Rows.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}


		/// <summary>
		/// Wrapping single row of the JOBLOGTBL table (a structured parameter)
		/// </summary>
		public class JOBLOGTBLStructure
		{
			private RFCStructure _structure;

			/// <summary>
			/// Native ERPConnect RFC Structure
			/// </summary>
			[Browsable(false)]
			public RFCStructure Structure
			{
				get { return _structure; }
			}

			// Length=6 (JOBLOGTBL) - Column
			public string ENTERTIME
			{
				get { return (string)_structure["ENTERTIME"]; }
				set { _structure["ENTERTIME"] = value; }
			}
			// Length=8 (JOBLOGTBL) - Column
			public string ENTERDATE
			{
				get { return (string)_structure["ENTERDATE"]; }
				set { _structure["ENTERDATE"] = value; }
			}
			// Length=20 (JOBLOGTBL) - Column
			public string MSGID
			{
				get { return (string)_structure["MSGID"]; }
				set { _structure["MSGID"] = value; }
			}
			// Length=3 (JOBLOGTBL) - Column
			public string MSGNO
			{
				get { return (string)_structure["MSGNO"]; }
				set { _structure["MSGNO"] = value; }
			}
			// Length=1 (JOBLOGTBL) - Column
			public string MSGTYPE
			{
				get { return (string)_structure["MSGTYPE"]; }
				set { _structure["MSGTYPE"] = value; }
			}
			// Length=200 (JOBLOGTBL) - Column
			public string TEXT1
			{
				get { return (string)_structure["TEXT"]; }
				set { _structure["TEXT"] = value; }
			}
			// Length=64 (JOBLOGTBL) - Column
			public string RABAXKEY
			{
				get { return (string)_structure["RABAXKEY"]; }
				set { _structure["RABAXKEY"] = value; }
			}
			// Length=2 (JOBLOGTBL) - Column
			public int RABAXKEYLN
			{
				// The direct cast throws if the RFC value is not boxed as an int, for example on
				// an empty or unexpected type.
				get { return (int)_structure["RABAXKEYLN"]; }
				set { _structure["RABAXKEYLN"] = value; }
			}
			// Length=50 (JOBLOGTBL) - Column
			public string MSGV1
			{
				get { return (string)_structure["MSGV1"]; }
				set { _structure["MSGV1"] = value; }
			}
			// Length=50 (JOBLOGTBL) - Column
			public string MSGV2
			{
				get { return (string)_structure["MSGV2"]; }
				set { _structure["MSGV2"] = value; }
			}
			// Length=50 (JOBLOGTBL) - Column
			public string MSGV3
			{
				get { return (string)_structure["MSGV3"]; }
				set { _structure["MSGV3"] = value; }
			}
			// Length=50 (JOBLOGTBL) - Column
			public string MSGV4
			{
				get { return (string)_structure["MSGV4"]; }
				set { _structure["MSGV4"] = value; }
			}
			// Length=40 (JOBLOGTBL) - Column
			public string PROGRAM
			{
				get { return (string)_structure["PROGRAM"]; }
				set { _structure["PROGRAM"] = value; }
			}
			// Length=20 (JOBLOGTBL) - Column
			public string PFKEY
			{
				get { return (string)_structure["PFKEY"]; }
				set { _structure["PFKEY"] = value; }
			}
			// Length=4 (JOBLOGTBL) - Column
			public string DYNPRO
			{
				get { return (string)_structure["DYNPRO"]; }
				set { _structure["DYNPRO"] = value; }
			}
            
            public JOBLOGTBLStructure(int pintUnicodeFactor)
            {
                RFCTableColumnCollection columns = new RFCTableColumnCollection();
                // This keeps the same layout as JOBLOGTBLTable. Both column lists must change
                // together or detached rows will not match the table.
                columns.Add("ENTERTIME", 6 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_TIME, 0);
                columns.Add("ENTERDATE", 8 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_DATE, 6 * pintUnicodeFactor);
                columns.Add("MSGID", 20 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 14 * pintUnicodeFactor);
                columns.Add("MSGNO", 3 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_NUM, 34 * pintUnicodeFactor);
                columns.Add("MSGTYPE", 1 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 37 * pintUnicodeFactor);
                columns.Add("TEXT", 200 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 38 * pintUnicodeFactor);
                columns.Add("RABAXKEY", 64 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 238 * pintUnicodeFactor);
                columns.Add("RABAXKEYLN", 2 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_INT, 302 * pintUnicodeFactor);
                columns.Add("MSGV1", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 304 * pintUnicodeFactor);
                columns.Add("MSGV2", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 354 * pintUnicodeFactor);
                columns.Add("MSGV3", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 404 * pintUnicodeFactor);
                columns.Add("MSGV4", 50 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 454 * pintUnicodeFactor);
                columns.Add("PROGRAM", 40 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 504 * pintUnicodeFactor);
                columns.Add("PFKEY", 20 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 544 * pintUnicodeFactor);
                columns.Add("DYNPRO", 4 * pintUnicodeFactor, 0, RFCTYPE.RFCTYPE_CHAR, 564 * pintUnicodeFactor);

                _structure = new RFCStructure(columns);
            }

			/// <summary>
			/// Construct a new wrapper instance for a given RFCStructure
			/// </summary>
			public JOBLOGTBLStructure(RFCStructure structure)
			{
				_structure = structure;
			}
		}

		/// <summary>
		/// Iterator over a list of JOBLOGTBLStructures (used to enable foreach-loops)
		/// </summary>
		public class JOBLOGTBLStructureCollection : IEnumerator<JOBLOGTBLStructure>, IEnumerable<JOBLOGTBLStructure>, IListSource
		{
			private RFCStructureCollection _collection;
			private int _position;

			/// <summary>
			/// Construct a wrapping iterator from an RFCStructureCollection (usually from a native RFC Table)
			/// </summary>
			public JOBLOGTBLStructureCollection(RFCStructureCollection collection)
			{
				_collection = collection;
				_position = -1;
			}

			IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Get iterator type (JOBLOGTBLStructureCollection)
			/// </summary>
			public IEnumerator<JOBLOGTBLStructure> GetEnumerator()
			{
				return this;
			}

			JOBLOGTBLStructure IEnumerator<JOBLOGTBLStructure>.Current
			{
				get { return this[_position]; }
			}


			/// <summary>
			/// Get the current element of the enumerator
			/// </summary>
			public object Current
			{
				get { return this[_position]; }
			}

			/// <summary>
			/// Returns a wrapped element of the iteration by its index
			/// </summary>
			public JOBLOGTBLStructure this[int index]
			{
				get { return new JOBLOGTBLStructure(_collection[index]); }
			}

			/// <summary>
			/// Moves the enumerator forward by one position
			/// </summary>
			public bool MoveNext()
			{
				return (++_position < _collection.Count);
			}

			/// <summary>
			/// Resets the iterator to the initial (empty) position
			/// </summary>
			public void Reset()
			{
				_position = -1;
			}

			/// <summary>
			/// No implementation for Dispose - required by IEnumerator
			/// </summary>
			public void Dispose()
			{

			}

			/// <summary>
			/// Create and append a RFCStructure to the JOBLOGTBL internal table using a wrapping JOBLOGTBLStructure - required by design-time data binding
			/// </summary>
			public JOBLOGTBLStructure Add()
			{
				return new JOBLOGTBLStructure(_collection.Add());
			}

			/// <summary>
			/// Indicates if this instance of IListSource contains collections of lists. Implemented as required by IListSource, but not used (always returns true).
			/// </summary>
			public bool ContainsListCollection
			{
				get { return true; }
			}


			/// <summary>
			/// Returns the list for this instance of IListSource. Required by design-time data binding.
			/// </summary>
			public System.Collections.IList GetList()
			{

				List<JOBLOGTBLStructure> innerList = new List<JOBLOGTBLStructure>();
				IEnumerator<JOBLOGTBLStructure> myEnum = this.GetEnumerator();
				if (myEnum != null)
				{
					while (myEnum.MoveNext())
						innerList.Add(myEnum.Current);
				}
				return innerList;
			}
		}
	}
}
