/*
 * Writes extracted query results into a SQL Server table, treating ResultFileName as a connection
 * string and ResultDestination as the target table name. WriteReport is called once per chunk. On
 * chunk 0 it validates the settings and the column mapping, may empty the table, inserts a marker
 * row holding a tick count in the log column, and stores the mapped rows and source indexes that
 * later chunks reuse. Each chunk then gets an empty, column-shaped DataTable from a WHERE 1=2
 * query, fills it with values converted by destination column type, and bulk-copies it to the
 * server. PerformFinishingTasks later overwrites the marker row with the run log, so it must run
 * on the same instance after chunk 0.
 */
using System;
using System.Data;
using System.Data.OleDb;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using System.Data.SqlClient;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// The single SqlConnection held by this writer is shared by every method. Methods that touch
    /// the database usually open it themselves through OpenConnection and close it in a finally
    /// block, so callers need not manage it.
    /// </summary>
    public class SqlServerWriter : ResultWriter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SqlServerWriter));

        /// <summary>
        /// Represents database result source detail column names
        /// </summary>
        enum ResultSourceDetailColumns
        {
            /// <summary>
            /// Only the member names matter: their ToString() values become the column names of the
            /// table that GetTableFieldsDetail builds and that the validators and row builders
            /// query by name. The numeric values are not read anywhere in this class.
            /// </summary>
            FieldName = 0,
            FieldType,
            IsNullable,
            TABLE_SCHEMA,
            FieldSize
        }

        /// <summary>
        /// Created once in the constructor with no connection string. OpenConnection copies
        /// ResultFileName into it each time, so a changed setting takes effect on the next open.
        /// </summary>
        private SqlConnection mobjSqlConnection;
        /// <summary>
        /// Holds the tick string that WriteReport writes into the log column of a new marker row on
        /// chunk 0. PerformFinishingTasks uses it in its WHERE clause to find that same row again.
        /// </summary>
        private string mstrLogCellData = string.Empty;
        /// <summary>
        /// Filled together with intTableOrFieldIndex by GetRowFieldIndex only on chunk 0. Later
        /// chunks reuse both arrays, so those calls depend on chunk 0 having run first on this
        /// instance. Entry i of each array describes output column i.
        /// </summary>
        private DataRow[] objMappedRow;
        private int[] intTableOrFieldIndex;

        /// <summary>
        /// The three credential fields are read only by WriteReport, and only when DomainName is
        /// non-empty, to log on and impersonate before any database work.
        /// </summary>
        private string _userName = string.Empty;
        private string _userPasswd = string.Empty;
        private string _domainName = string.Empty;

        /// <summary>
        /// This is the lowest value that the SQL Server datetime type accepts.
        /// ConvertToSqlServerDateFormat reports earlier dates as "null", which makes the row
        /// builders store DBNull.
        /// </summary>
        private DateTime mdtSQLMinDate = new DateTime(1753, 1, 1);

        /// <summary>
        /// The connection string stays unset here; the first OpenConnection call supplies it from
        /// ResultFileName.
        /// </summary>
        public SqlServerWriter() { mobjSqlConnection = new SqlConnection(); }

        /// <summary>
        /// Gets or sets the User Name.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Gets or sets the User Password.
        /// </summary>
        public string UserPasswd
        {
            get { return _userPasswd; }
            set { _userPasswd = value; }
        }

        /// <summary>
        /// Gets or sets the Domain Name.
        /// </summary>
        public string DomainName
        {
            // A non-empty DomainName is the only switch that makes WriteReport perform a Windows
            // logon and impersonation. When it is empty, the write runs under the current
            // identity.
            get { return _domainName; }
            set { _domainName = value; }
        }

        /// <summary>
        /// Open the database connection
        /// </summary>
        public void OpenConnection()
        {
            //Only if connection is open it will be closed
            if (mobjSqlConnection.State == ConnectionState.Open)
            {
                // The close comes first because SqlConnection does not allow ConnectionString to
                // be changed while the connection is open. As a result, every call to this method
                // drops an open connection and opens a fresh one.
                mobjSqlConnection.Close();
            }

            // Update connection string if a new result file was specified
            if (!string.IsNullOrEmpty(ResultFileName))
            {
                // ResultFileName holds a connection string, not a path. When it is empty, the
                // previously assigned connection string is kept.
                mobjSqlConnection.ConnectionString = ResultFileName;
            }

            // only open the connection if it is Closed / Broken
            try
            {
                // After the close above, the state is normally Closed, so this branch opens the
                // connection with the current connection string.
                if (mobjSqlConnection.State == ConnectionState.Closed || mobjSqlConnection.State == ConnectionState.Broken)
                {
                    mobjSqlConnection.Open();
                }
            }
            catch (SqlException SqlEx)
            {
                log.Error("Error in the open call to the sql connection.", SqlEx);
                // The message names the target as DataSource.InitialCatalog, parsed from the
                // connection string. For example, "Data Source=srv;Initial Catalog=db" is shown as
                // "srv.db", followed by the server's own message.
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, GetFormattedResultFileName(ResultFileName)) + "\n \n" + SqlEx.Message);
            }
            catch (Exception Ex)
            {
                log.Error("Error in the open call to the sql connection.", Ex);
                // This catches non-SQL failures, such as a malformed connection string, and wraps
                // them in the same message format as above.
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, GetFormattedResultFileName(ResultFileName)) + "\n \n" + Ex.Message);
            }
        }

        /// <summary>
        /// Closes the file connection
        /// </summary>
        public void CloseConnection()
        {
            // Closing only an Open connection makes this safe to call from finally blocks, even
            // when the open itself failed.
            if (mobjSqlConnection.State == ConnectionState.Open)
            {
                mobjSqlConnection.Close();
            }
        }

        /// <summary>
        /// Returns the result table names of the result file.
        /// </summary>
        /// <returns>An array of the available table names.</returns>
        public string[] GetResultSourceList()
        {
            string[] tableArray = null;

            try
            {
                int index = 0;
                OpenConnection();
                // For SqlClient, the "Tables" schema collection returns TABLE_CATALOG,
                // TABLE_SCHEMA, TABLE_NAME and TABLE_TYPE in that order. The ItemArray[3] checks
                // below therefore test TABLE_TYPE, and rows reported as views are left out.
                DataTable tableSchema = this.mobjSqlConnection.GetSchema("Tables");

                // Two passes over the same rows give an array of exactly the right size. For
                // example, 3 base tables and 2 views produce a count of 3, and then a second pass
                // fills indexes 0 to 2.
                int count = 0;
                foreach (DataRow row in tableSchema.Rows)
                {
                    if (row.ItemArray[3].ToString() == "BASE TABLE" || row.ItemArray[3].ToString() == "LINK" || row.ItemArray[3].ToString() == "PASS-THROUGH")
                        count = count + 1;
                }

                tableArray = new String[count];

                foreach (DataRow row in tableSchema.Rows)
                {
                    if (row.ItemArray[3].ToString() == "BASE TABLE" || row.ItemArray[3].ToString() == "LINK" || row.ItemArray[3].ToString() == "PASS-THROUGH")
                    {
                        tableArray[index] = row["TABLE_NAME"].ToString();
                        index = index + 1;
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error("Error in getting the list of tables from sql.", ex);
                // Any failure, including one from OpenConnection, reaches the caller as a
                // ResultWriterException whose text starts with the resource prefix.
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ACCESS_Err_TableList + ex.Message);
            }
            finally
            {
                CloseConnection();
            }
            return tableArray;
        }

        /// <summary>
        /// Returns the result table column names of the result file.
        /// </summary>
        /// <param name="pstrTablename">The result table name.</param>
        /// <returns>An array of result columns.</returns>
        public string[] GetLogFieldList(string pstrTablename)
        {
            // Counting starts at 1 because slot 0 is reserved for the blank " " entry set below.
            // Matching columns therefore fill slots from index 1 upward.
            int intCount = 1;
            // The restrictions follow the SqlClient "Columns" order: catalog, schema, table,
            // column. Only the table name is restricted, so same-named tables in different schemas
            // all contribute rows.
            string[] strCriteria = { null, null, pstrTablename, null };
            string[] columnArray = null;
            try
            {
                OpenConnection();
                if (mobjSqlConnection.State == ConnectionState.Open)
                {
                    DataTable tableSchema = this.mobjSqlConnection.GetSchema("Columns", strCriteria);
                    // The array is sized for every column plus the blank entry, but only
                    // character-typed columns are written. For example, a table with 4 columns, of
                    // which 2 are nvarchar, returns [" ", a, b, null, null].
                    columnArray = new String[tableSchema.Rows.Count + 1];
                    columnArray[0] = " ";
                    foreach (DataRow row in tableSchema.Rows)
                    {
                        // Passing "string" yields the character type list (nvarchar, varchar,
                        // char, text). This limits the result to columns that can hold log text,
                        // which is how ValidateLogColumnTypeAndSize uses it.
                        string[] strSQLServerDataType = GetEquivalentSQLServerDataType("string");
                        foreach (string strDataType in strSQLServerDataType)
                        {
                            if (row["DATA_TYPE"].ToString() == strDataType)
                            {
                                columnArray[intCount] = row["COLUMN_NAME"].ToString();
                                intCount = intCount + 1;
                            }
                        }
                    }
                }
                else
                {
                    columnArray = new string[0];
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in getting the log fields info from the sql table.", ex);
                throw new ResultWriterException(ex.Message);
            }
            finally
            {
                CloseConnection();
            }
            return columnArray;
        }

        /// <summary>
        /// Writes the data item and informations into the sql server connection with the maapingdetail.
        /// </summary>
        /// <param name="pobjQueryResultDetail">QueryResultDetail instance which holds all the extracted data</param>
        /// <param name="pdtbMapperData">The mapping detail which holds the source and destination mapping</param>
        /// <param name="pobjAdvanceRunInfo">The advanced run options.</param>
        /// <returns>A boolean indicating whether the file was written successfully.</returns>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData,
          AdvanceRunInfo pobjAdvanceRunInfo)
        {
            string strSelectcommandText = string.Empty;
            try
            {
                // Impersonate User
                if (DomainName.Length > 0)
                {
                    IntPtr tokenHandle = IntPtr.Zero;
                    // LogonUser returns 0 on failure. The Win32 error code is then turned into a
                    // Win32Exception, which the catch below rewraps as a ResultWriterException.
                    int returnValue = Component.ImpersonationUtil.LogonUser(UserName,
                                            DomainName, UserPasswd,
                                            Component.ImpersonationUtil.LOGON32_LOGON_INTERACTIVE,
                                            Component.ImpersonationUtil.LOGON32_PROVIDER_DEFAULT,
                                            ref tokenHandle);

                    if (returnValue == 0)
                    {
                        throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }

                    // The token obtained from the interactive logon is passed on, so the database
                    // work that follows runs under the impersonated identity.
                    Component.ImpersonationUtil.ImpersonateValidUser(tokenHandle);
                    log.Info("User impersonation done in sql writer.");
                }

                // Settings are validated only for the first chunk. Later chunks of the same run
                // trust the result of that first check.
                if (ChunkWritingSpecs.CurrentChunkIndex == 0)
                    ValidateResultWriter();

                OpenConnection();

                // This needs the connection opened just above; otherwise GetTableFieldsDetail
                // returns an empty table. Auto-increment columns are already excluded, so they
                // never take part in mapping checks or required-field checks.
                DataTable tableFieldsDetails = GetTableFieldsDetail(ResultDestination);

                string strTABLE_SCHEMA = string.Empty;
                if (tableFieldsDetails.Rows.Count > 0)
                {
                    // The schema is read from the first column row. When the table has no column
                    // rows, it stays empty.
                    strTABLE_SCHEMA = System.Convert.ToString(tableFieldsDetails.Rows[0][ResultSourceDetailColumns.TABLE_SCHEMA.ToString()]);
                }

                if (ChunkWritingSpecs.CurrentChunkIndex == 0)
                {
                    // ValidateMappedColumn runs first so that missing columns produce a clear
                    // list. Otherwise the SELECT inside ValidateMappedColumnPrimaryKey would fail
                    // with a SQL error on an unknown column.
                    ValidateMappedColumn(pdtbMapperData, tableFieldsDetails);
                    ValidateMappedColumnPrimaryKey(pdtbMapperData, strTABLE_SCHEMA);
                    ValidateMappedColumnDataType(pdtbMapperData, tableFieldsDetails);
                    VerifyIsRequireField(pdtbMapperData, tableFieldsDetails);
                    // The table is cleared only after all four validations pass, so an invalid
                    // mapping leaves the existing rows untouched. Because this happens on chunk 0
                    // only, later chunks append.
                    if (pobjAdvanceRunInfo.IsClearResultSource)
                    { ClearResultDestination(pdtbMapperData); }
                    if (LogCellOrColumn.Trim().Length > 0)
                    {
                        // The current tick count is a large integer, and it serves as a marker.
                        // The marker row carries only this value in the log column, and the same
                        // string is kept in mstrLogCellData for the later UPDATE.
                        DateTime dt = DateTime.Now;
                        long ticks = dt.Ticks;
                        // Schema and table are wrapped in brackets as given, while the log column
                        // name goes through QuoteIdentifier. The tick digits are inserted as a
                        // quoted string literal.
                        string strLogQuery = "Insert into [" + strTABLE_SCHEMA + "].[" + ResultDestination + "](" + QuoteIdentifier(LogCellOrColumn) + ") Values ('" + ticks.ToString() + "')";
                        if (mobjSqlConnection != null || mobjSqlConnection.State != ConnectionState.Open)
                        {
                            // OpenConnection closes and reopens the connection here before the
                            // marker insert runs.
                            OpenConnection();
                            SqlCommand logCommand = new SqlCommand(strLogQuery, mobjSqlConnection);
                            logCommand.ExecuteNonQuery();
                        }
                        mstrLogCellData = ticks.ToString();
                    }
                    // GetRowFieldIndex fills the two fields reused by every later chunk. Position
                    // i in objMappedRow gives the destination column, and intTableOrFieldIndex[i]
                    // gives where its source value comes from.
                    GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out objMappedRow, out intTableOrFieldIndex, pobjQueryResultDetail.IsWithFM);
                }

                // This builds, for example, "SELECT [A_B], [C] FROM [dbo].[T] WHERE 1=2" from
                // mapped columns "A.B" and "C". The query returns no rows, only the column layout
                // in mapping order.
                strSelectcommandText = GetSelectStatementFromMapperDataByRow(objMappedRow, strTABLE_SCHEMA);
                if (mobjSqlConnection != null || mobjSqlConnection.State == ConnectionState.Closed)
                {
                    OpenConnection();
                }

                // Fill produces a zero-row table whose columns are in the same order as
                // objMappedRow. The row builders add positional object arrays, so this order must
                // match the mapping order exactly.
                using (SqlDataAdapter dataAdapter = new SqlDataAdapter(strSelectcommandText, mobjSqlConnection))
                {
                    using (DataTable dtDestinationResult = new DataTable(ResultDestination))
                    {
                        dataAdapter.Fill(dtDestinationResult);
                        // IsWithFM selects the source layout. When it is false, AlQueryResult
                        // holds DataTables indexed per column. When it is true, its first element
                        // is a collection of delimited text rows.
                        if (!pobjQueryResultDetail.IsWithFM)
                        {
                            GetResultDataForNonWFM(objMappedRow, intTableOrFieldIndex, pobjQueryResultDetail,
                                dtDestinationResult, tableFieldsDetails);
                        }
                        else
                        {
                            GetResultDataForWFM(objMappedRow, intTableOrFieldIndex, pobjQueryResultDetail,
                                dtDestinationResult, tableFieldsDetails);
                        }

                        // Clear references to QueryResultDetail object and set it to null.
                        // QueryResultDetail may hold large datasets when its associated with large datasets results.
                        pobjQueryResultDetail = null;

                        // With UseInternalTransaction and the default BatchSize of 0, the whole
                        // table is sent as one batch in one transaction. A failure therefore rolls
                        // back this chunk's rows as a unit.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(mobjSqlConnection, SqlBulkCopyOptions.UseInternalTransaction, null))
                        {
                            // The DataTable was named after ResultDestination, so the target
                            // resolves to "[schema].[table]".
                            bulkCopy.DestinationTableName = string.Format("[{0}].[{1}]", strTABLE_SCHEMA, dtDestinationResult.TableName);
                            foreach (DataColumn dataColumn in dtDestinationResult.Columns)
                            {
                                // Columns are mapped by name rather than by position. Destination
                                // columns that are not mapped, such as the log or identity column,
                                // therefore do not shift the data.
                                bulkCopy.ColumnMappings.Add(string.Format("[{0}]", dataColumn.ColumnName), string.Format("[{0}]", dataColumn.ColumnName));
                            }

                            bulkCopy.WriteToServer(dtDestinationResult);
                            bulkCopy.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception from SQL writer :" + ex.Message);
                log.Error(ex.StackTrace);
                // Failures never produce a false return. They reach the caller as a
                // ResultWriterException, and the finally block still closes the connection.
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + ex.Message);
            }
            finally
            {
                CloseConnection();
            }
            return true;
        }

        /// <summary>
        /// Gets all the available data to build the writer data table in query shuttle
        /// </summary>
        /// <returns></returns>
        public override DataTable GetWriterData()
        {
            // The result is a single-row table with three string columns. PopulateWriterProperty
            // reads back the same column names, so the two methods round-trip the writer settings.
            DataTable dtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());
            dtWriterData.Columns.Add(SqlServerWriterRunDataColumns.ResultFileName.ToString(), typeof(System.String));
            dtWriterData.Columns.Add(SqlServerWriterRunDataColumns.ResultSource.ToString(), typeof(System.String));
            dtWriterData.Columns.Add(SqlServerWriterRunDataColumns.LogColumn.ToString(), typeof(System.String));

            DataRow row = dtWriterData.NewRow();

            row[SqlServerWriterRunDataColumns.ResultFileName.ToString()] = this.ResultFileName;
            row[SqlServerWriterRunDataColumns.ResultSource.ToString()] = this.ResultDestination;
            row[SqlServerWriterRunDataColumns.LogColumn.ToString()] = this.LogCellOrColumn;

            dtWriterData.Rows.Add(row);

            return dtWriterData;
        }

        /// <summary>
        /// Checks whether to high lite the Browse button when the user selects an incorrect sql.
        /// Called when the user focus away from the result txt box.
        /// </summary>
        /// <returns>A boolean indicating whether to high lite the Browse button.</returns>
        public override bool CheckExtension()
        {
            // This returns true whatever the current setting is.
            return true;
        }

        /// <summary>
        /// Opens the current loaded sql file.
        /// </summary>
        /// <param name="blnLaunchFile">A boolean indicating whether to launch file.</param>
        /// <param name="blnMinimize">A boolean indicating whether to Minimize file.</param>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
        }

        /// <summary>
        /// This method will validate whether all the necessary information are available before doing
        /// extraction.
        /// It also needs to validate whether the log column name is valid.
        /// </summary>
        public override void ValidateResultWriter()
        {
            // All problems are collected into one message and thrown once at the end, so the user
            // sees every issue together rather than only the first.
            string strValidationMessage = string.Empty;
            bool isValidated = true;

            if (!string.IsNullOrEmpty(ResultFileName))
            {
                if (ResultDestination.Length == 0)
                {
                    strValidationMessage = strValidationMessage + AthenaEngineResource.QR_IDM_ACCESS_TableBlank + "\n";
                    isValidated = false;
                }

                // ValidateTableName also rejects an empty name. A blank table name therefore adds
                // both the blank-name message and the invalid-name message.
                if (!ValidateTableName())
                {
                    strValidationMessage = strValidationMessage + string.Format(AthenaEngineResource.QR_IDM_ACCESS_TableInValid, ResultDestination) + "\n";
                    isValidated = false;
                }

                //Check for existency of given destination table
                if (isValidated)
                {
                    if (!TableExists(ResultDestination))
                    {
                        strValidationMessage = strValidationMessage + string.Format(AthenaEngineResource.QR_IDM_ACCESS_TableNotFoundInfile, ResultDestination, GetFormattedResultFileName(ResultFileName)) + "\n";
                    }
                }
            }
            else
            {
                // Without a connection string, the table checks are skipped and only this message
                // is added.
                strValidationMessage = strValidationMessage + AthenaEngineResource.QR_IDM_SqlConnDetailsUnavailable + "\n";
            }

            // The log column is checked only when one is set. The helper returns size problems and
            // invalid-name text, or an empty string when both checks pass.
            if (LogCellOrColumn.Trim().Length != 0)
            {
                string strLogColumnSizeValidation = ValidateLogColumnTypeAndSize(ResultDestination, LogCellOrColumn);
                if (!string.IsNullOrEmpty(strLogColumnSizeValidation))
                {
                    strValidationMessage += strLogColumnSizeValidation;
                }
            }

            if (strValidationMessage.Length != 0)
            {
                throw new ResultWriterException(strValidationMessage);
            }
        }

        /// <summary>
        /// Used to popuplate the writer property before extraction
        /// </summary>
        /// <param name="pdtWriterData">Data table with writer data</param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            // Only the first row is read, and each property is assigned only when its column
            // exists. Missing columns leave the current values in place.
            if (pdtWriterData != null && pdtWriterData.Rows.Count > 0)
            {
                if (pdtWriterData.Columns.IndexOf(SqlServerWriterRunDataColumns.ResultFileName.ToString()) != -1)
                {
                    // A DBNull cell also passes this test, because DBNull.Value is not null. Its
                    // ToString() is empty, so the property becomes an empty string.
                    if (pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultFileName.ToString()] != null || pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultFileName.ToString()] == DBNull.Value)
                    { this.ResultFileName = pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultFileName.ToString()].ToString(); }
                }
                if (pdtWriterData.Columns.IndexOf(SqlServerWriterRunDataColumns.ResultSource.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultSource.ToString()] != null || pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultSource.ToString()] == DBNull.Value)
                    { this.ResultDestination = pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.ResultSource.ToString()].ToString(); }
                }
                if (pdtWriterData.Columns.IndexOf(SqlServerWriterRunDataColumns.LogColumn.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.LogColumn.ToString()] != null || pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.LogColumn.ToString()] == DBNull.Value)
                    { this.LogCellOrColumn = pdtWriterData.Rows[0][SqlServerWriterRunDataColumns.LogColumn.ToString()].ToString(); }
                }
            }
        }

        /// <summary>
        /// This method checks for the existing data in the current sql table.
        /// </summary>
        /// <param name="pdtMapperData">The Mapping profile.</param>
        /// <param name="plngNumberOfRows">Number of data rows that will be filled by extraction.</param>
        /// <returns>A boolean value which in turn represents the user's decision.</returns>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            try
            {
                // Validation runs first, so a bad setting surfaces as the validation error,
                // wrapped below, before any row count is attempted.
                ValidateResultWriter();
                OpenConnection();

                string strTABLE_SCHEMA = GetTABLE_SCHEMA();

                string strSql = "SELECT COUNT(*) FROM [" + strTABLE_SCHEMA + "].[" + ResultDestination + "];";
                SqlCommand sqlComm = new SqlCommand(strSql, mobjSqlConnection);
                // COUNT(*) comes back as an int, and Convert widens it to Int64. Any value above
                // zero means the table already holds data.
                Int64 talliedRowCount = Convert.ToInt64(sqlComm.ExecuteScalar());

                if (talliedRowCount > 0)
                {
                    // we have data in the sql table
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log.Error("Error while checking the existence of data in the current sql table.", ex);
                // Validation and SQL errors alike reach the caller wrapped in a
                // ResultWriterException with the generic error prefix.
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + ex.Message);
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Checks that the log column is not one of the mapped columns.
        /// </summary>
        /// <param name="pdtMapperData">The Mapping profile.</param>
        /// <param name="pstrLogColumn">The log column name.</param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {
            // A blank log column skips the check entirely.
            if (pstrLogColumn.Trim().Length > 0)
            {
                foreach (DataRow row in pdtMapperData.Rows)
                {
                    // The comparison ignores case and surrounding spaces, and dots become
                    // underscores. For example, mapped column "log.col" matches log column
                    // "LOG_COL" and causes the throw.
                    string strMappedColumn = row[MapperDataFields.MappedColumn.ToString()].ToString().ToUpper().Replace('.', '_');
                    if (strMappedColumn.Trim() == pstrLogColumn.ToUpper().Trim())
                    {
                        // This throws a plain Exception rather than a ResultWriterException, so
                        // callers that catch only ResultWriterException will not intercept it.
                        throw new Exception(AthenaEngineResource.QR_IDM_LogColContainsData);
                    }
                }
            }
        }

        private static string GetLogData(ref RunLogInfoStruct pRunLogInfoStruct)
        {
            // This only delegates to the base class formatter and returns its text.
            System.Text.StringBuilder strLogString = ResultWriter.GetLogString(pRunLogInfoStruct);
            return strLogString.ToString();
        }

        /// <summary>
        /// Builds the Log data in the destination Log cell once the extraction is successfully completed.
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">A boolean indicating whether the user requested for Saving the log information in the sql Table.</param>
        /// <param name="pRunLogInfoStruct">The Log information to be saved in the current sql Table.</param>
        /// <param name="blnMinimize">A boolean indicating whether to minimize the file.</param>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct,
            bool blnMinimize)
        {
            // Without a log column there was no marker row, so nothing is written.
            if (LogCellOrColumn.Trim().Length > 0)
            {
                try
                {
                    OpenConnection();
                    String strTABLE_SCHEMA = GetTABLE_SCHEMA();

                    // The UPDATE replaces the log column value of the marker row that WriteReport
                    // inserted, finding it by the tick string in mstrLogCellData. Both values are
                    // passed as parameters, and only the identifier parts are concatenated.
                    string strLogQuery = "Update [" + strTABLE_SCHEMA + "].[" + ResultDestination + "] SET " + QuoteIdentifier(LogCellOrColumn) + " = @LogData WHERE " + QuoteIdentifier(LogCellOrColumn) + " = @LogCellData;";

                    if (mobjSqlConnection != null || mobjSqlConnection.State != ConnectionState.Open)
                    {
                        // OpenConnection closes and reopens the connection before the update runs.
                        OpenConnection();
                        SqlCommand logCommand = new SqlCommand(strLogQuery, mobjSqlConnection);
                        logCommand.Parameters.AddWithValue("@LogData", GetLogData(ref pRunLogInfoStruct));
                        logCommand.Parameters.AddWithValue("@LogCellData", mstrLogCellData);
                        logCommand.ExecuteNonQuery();
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error in updating the current sql table with log information.", ex);
                    throw new ResultWriterException(ex.Message);
                }
                finally
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// This uses the connection as it stands and does not open it. WriteReport calls it right
        /// after OpenConnection and the validations.
        /// </summary>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            try
            {
                // The schema lookup can reopen the connection through GetAutoNumberColumn, which
                // leaves it open for the DELETE below.
                string strTABLE_SCHEMA = GetTABLE_SCHEMA();

                // DELETE removes every row of the destination table.
                string strSql = "DELETE FROM [" + strTABLE_SCHEMA + "].[" + ResultDestination + "];";
                SqlCommand sqlComm = new SqlCommand(strSql, mobjSqlConnection);
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                log.Error("Error in deleting the sql table contents.", Ex);
                throw new ResultWriterException("\n" + Ex.Message);
            }
        }

        private static string QuoteIdentifier(string pstrName)
        {
            // Closing brackets are doubled so that the name stays one identifier. For example,
            // "a]b" becomes "[a]]b]".
            return "[" + pstrName.Replace("]", "]]") + "]";
        }

        private static string GetFormattedResultFileName(string pstrResultFileName)
        {
            // This parses the connection string and keeps only server and database. For example,
            // "Data Source=srv;Initial Catalog=db" gives "srv.db".
            SqlConnectionStringBuilder objDbConn = new SqlConnectionStringBuilder(pstrResultFileName);
            return objDbConn.DataSource + "." + objDbConn.InitialCatalog;
        }

        /// <summary>
        /// Validates the ResultDestination table name for the Microsoft SQL server.
        /// </summary>
        private bool ValidateTableName()
        {
            // Names must be 1 to 65 characters long.
            if (ResultDestination.Length > 65 || ResultDestination.Length == 0)
            {
                return false;
            }

            // Any of the six characters . ! ' " [ ] rejects the name. For example, "Sales.Orders"
            // fails because of the dot, so a schema-qualified name cannot be entered here.
            string invalidChars = ".!'\"[]";
            char[] invalidCharArray = invalidChars.ToCharArray();

            for (int i = 0; i < invalidCharArray.Length; i++)
            {
                if (ResultDestination.IndexOf(invalidCharArray[i]) != -1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the existence of input table in database.
        /// </summary>
        /// <param name="pstrTableName">The result table name.</param>
        private bool TableExists(string pstrTableName)
        {
            // Only the table name is restricted, so the lookup covers all schemas of the database.
            string[] strCriteria = { null, null, pstrTableName, null };
            DataTable tableSchema = null;
            try
            {
                OpenConnection();
                // The connection is opened here and is not closed by this method.
                tableSchema = this.mobjSqlConnection.GetSchema("Tables", strCriteria);
            }
            catch (System.Exception ex)
            {
                log.Error("Error in checking the existence of table in the sql server.", ex);
                throw new ResultWriterException(ex.Message);
            }

            if (tableSchema.Rows.Count == 0)
            {
                return false;
            }
            foreach (DataRow row in tableSchema.Rows)
            {
                // The boxed name is compared with Equals against ResultDestination, not the
                // parameter. The match is exact and case-sensitive, so "orders" does not match a
                // table reported as "Orders".
                if (row["TABLE_NAME"].Equals(ResultDestination))
                {
                    return true;
                }
            }

            return false;
        }

        private string ValidateLogColumnTypeAndSize(string pstrTableName, string pstrLogColName)
        {
            string strSchemaValidation = string.Empty;
            string[] strCriteria = { null, null, pstrTableName, null };

            OpenConnection();
            if (mobjSqlConnection.State == ConnectionState.Open)
            {
                // The first pass checks size. The column is found by case-insensitive name, and
                // CHARACTER_MAXIMUM_LENGTH is read from its row.
                DataTable tableSchema = this.mobjSqlConnection.GetSchema("Columns", strCriteria);
                foreach (DataRow row in tableSchema.Rows)
                {
                    if (string.Compare(row["COLUMN_NAME"].ToString(), pstrLogColName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int intLogColumnSize = 0;
                        // Non-character columns report an empty length. TryParse then leaves 0,
                        // which falls below 255 and produces the size message with 0.
                        int.TryParse(row["CHARACTER_MAXIMUM_LENGTH"].ToString(), out intLogColumnSize);
                        // SQL Server reports -1 for (max) types, so nvarchar(max) passes, while
                        // nvarchar(100) yields the size message with 100.
                        if (intLogColumnSize < 255 && intLogColumnSize != -1)
                        {
                            strSchemaValidation = string.Format(AthenaEngineResource.QR_IDM_Access_LogColumnSize, intLogColumnSize);
                        }
                    }
                }
            }
            bool isCorrectLogColumnName = false;
            // The second check uses GetLogFieldList, which lists only character columns and closes
            // the connection afterwards. Its == comparison is case-sensitive, unlike the first
            // pass, so "Log" against a column "LOG" gets the invalid-column message.
            string[] logColumn = GetLogFieldList(ResultDestination);
            foreach (string columnName in logColumn)
            {
                if (columnName == pstrLogColName)
                {
                    isCorrectLogColumnName = true;
                    break;
                }
                else
                {
                    isCorrectLogColumnName = false;
                }
            }
            if (!isCorrectLogColumnName)
            {
                strSchemaValidation += AthenaEngineResource.QR_IDM_InvalidLogColumn;
            }

            return strSchemaValidation;
        }

        /// <summary>
        /// Type mismatches are collected across all mapped rows and thrown before any size
        /// mismatch. A mapped row whose column is absent counts as both kinds of mismatch.
        /// </summary>
        private static void ValidateMappedColumnDataType(DataTable pdtMappedTable, DataTable pdtSourceTableDetail)
        {
            string strFields = string.Empty;
            string strFieldSize = string.Empty;
            bool isDataTypeFound = false;
            bool isFieldHaveSufficientSize = false;
            foreach (DataRow row in pdtMappedTable.Rows)
            {
                isDataTypeFound = false;
                isFieldHaveSufficientSize = false;
                // Dots in mapped names become underscores so that they match destination column
                // names. For example, "A.B" is looked up as "A_B".
                string strMappedColumn = ReplaceDotWithUnderScore(row[MapperDataFields.MappedColumn.ToString()].ToString());
                string strMappedFieldType = row[MapperDataFields.FieldType.ToString()].ToString().ToUpper();
                DataRow[] rows = pdtSourceTableDetail.Select(ResultSourceDetailColumns.FieldName.ToString() + "='" + strMappedColumn + "'");
                if (rows.Length > 0)
                {
                    // The mapped type is translated into the SQL Server DATA_TYPE names it
                    // accepts. The destination type must equal one of them, ignoring case.
                    string[] strSQLServerDataType = GetEquivalentSQLServerDataType(row[MapperDataFields.FieldType.ToString()].ToString());
                    foreach (string strDataType in strSQLServerDataType)
                    {
                        if (String.Compare(strDataType, rows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            isDataTypeFound = true;
                            break;
                        }
                    }

                    if (isDataTypeFound)
                    {
                        // Only TIME and STRING mappings have a size check. Other accepted types
                        // are treated as large enough.
                        if (strMappedFieldType.Equals("TIME") || strMappedFieldType.Equals("STRING"))
                        {
                            // TIME always needs 8 characters, while STRING uses the mapped
                            // FieldSize, which must be stored as an Int32 for this cast to
                            // succeed.
                            int intMappedSize = strMappedFieldType.Equals("TIME") ? 8 : (int)row[MapperDataFields.FieldSize.ToString()];
                            // A destination size of "-1" marks a (max) column and is always large
                            // enough. For example, String size 40 into nvarchar(30) fails, and
                            // into nvarchar(50) it passes.
                            if (!rows[0][ResultSourceDetailColumns.FieldSize.ToString()].ToString().Equals("-1"))
                            {
                                int intSourceSize = 0;
                                bool blnReturnValue = int.TryParse(rows[0][ResultSourceDetailColumns.FieldSize.ToString()].ToString(), out intSourceSize);
                                if (blnReturnValue && intSourceSize >= intMappedSize)
                                {
                                    isFieldHaveSufficientSize = true;
                                }
                            }
                            else
                            {
                                isFieldHaveSufficientSize = true;
                            }
                        }
                        else
                        {
                            isFieldHaveSufficientSize = true;
                        }
                    }
                }

                if (!isDataTypeFound)
                {
                    strFields += strFields.Length == 0 ? row[MapperDataFields.MappedColumn.ToString()].ToString() : ", " + row[MapperDataFields.MappedColumn.ToString()].ToString();
                }
                if (!isFieldHaveSufficientSize)
                {
                    strFieldSize += strFieldSize.Length == 0 ? row[MapperDataFields.MappedColumn.ToString()].ToString() : ", " + row[MapperDataFields.MappedColumn.ToString()].ToString();
                }
            }

            if (strFields.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_DataTypeMissMatch, strFields));
            }
            if (strFieldSize.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_SizeMissMatch, strFieldSize));
            }
        }

        private static void ValidateMappedColumn(DataTable pdtMappedTable, DataTable pdtSourceTableDetail)
        {
            string strMappedField = string.Empty;
            foreach (DataRow dr in pdtMappedTable.Rows)
            {
                // Mapper rows with an empty mapped column are ignored. Every other mapped column
                // must exist in the destination under its underscored name.
                string strMappedColumn = ReplaceDotWithUnderScore(dr[MapperDataFields.MappedColumn.ToString()].ToString());
                if (strMappedColumn.Length > 0)
                {
                    DataRow[] rows = pdtSourceTableDetail.Select(ResultSourceDetailColumns.FieldName.ToString() + "='" + strMappedColumn + "'");

                    if (rows.Length == 0)
                    {
                        // The error lists the names as mapped, with dots, so the user recognises
                        // them.
                        strMappedField += strMappedField.Length == 0 ? dr[MapperDataFields.MappedColumn.ToString()].ToString() : ", " + dr[MapperDataFields.MappedColumn.ToString()].ToString();
                    }
                }
            }

            if (strMappedField.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ValidateMappedColumn, strMappedField));
            }
        }

        private void ValidateMappedColumnPrimaryKey(DataTable pdtMappedTable, string pstrTABLE_SCHEMA)
        {
            string strPrimaryKeyColumn = string.Empty;
            string selectCommand = GetSelectStatementFromMapperData(pdtMappedTable, pstrTABLE_SCHEMA);
            // The adapter runs a TOP 1 SELECT over the mapped columns only.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(selectCommand, mobjSqlConnection);

            DataTable dtDestinationResult = new DataTable(ResultDestination);

            // AddWithKey makes Fill load key information, so PrimaryKey is populated for the
            // selected columns.
            dataAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            dataAdapter.Fill(dtDestinationResult);
            DataColumn[] primaryKeyColumns = dtDestinationResult.PrimaryKey;
            // Any primary key column reported among the mapped columns fails the check, and every
            // such column is listed in one message.
            if (primaryKeyColumns.Length > 0)
            {
                foreach (DataColumn primaryKeyColumn in primaryKeyColumns)
                {
                    strPrimaryKeyColumn += strPrimaryKeyColumn.Length == 0 ? primaryKeyColumn.ColumnName : ", " + primaryKeyColumn.ColumnName;
                }
            }

            if (strPrimaryKeyColumn.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_MappedFieldPrimaryKeyError, strPrimaryKeyColumn, ResultDestination));
            }
        }

        /// <summary>
        /// Every non-nullable destination column must be mapped. Auto-increment columns were
        /// already excluded when the detail table was built, so identity columns are never
        /// required.
        /// </summary>
        private void VerifyIsRequireField(DataTable pdtMappedTable, DataTable pdtSourceTableDetail)
        {
            string strRequiredFields = string.Empty;
            foreach (DataRow dr in pdtSourceTableDetail.Rows)
            {
                if (!(bool)dr[ResultSourceDetailColumns.IsNullable.ToString()])
                {
                    string strFieldName = dr[ResultSourceDetailColumns.FieldName.ToString()].ToString();
                    // The mapper's FieldName is matched both with underscores turned into dots and
                    // as is. For example, the NOT NULL column "A_B" is satisfied by a mapper
                    // FieldName of "A.B" or "A_B".
                    strFieldName = strFieldName.Replace('_', '.');
                    DataRow[] rows = pdtMappedTable.Select(MapperDataFields.FieldName.ToString() + "='" + strFieldName + "' OR " + MapperDataFields.FieldName.ToString() + "='" + dr[ResultSourceDetailColumns.FieldName.ToString()].ToString() + "'");
                    if (rows.Length == 0)
                    {
                        // Columns whose type text is exactly "BOOLEAN" are not listed as required.
                        if (!dr[ResultSourceDetailColumns.FieldType.ToString()].ToString().Equals("BOOLEAN"))
                        {
                            strRequiredFields += strRequiredFields.Length == 0 ? dr[ResultSourceDetailColumns.FieldName.ToString()].ToString() : ", " + dr[ResultSourceDetailColumns.FieldName.ToString()].ToString();
                        }
                    }
                }
            }

            if (strRequiredFields.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_FieldRequired, this.ResultDestination, strRequiredFields));
            }
        }

        private DataTable GetTableFieldsDetail(string pstrTableName)
        {
            DataTable dtSqlResultSource = new DataTable("TableFieldDetails");
            dtSqlResultSource.Columns.Add(ResultSourceDetailColumns.FieldName.ToString(), typeof(System.String));
            dtSqlResultSource.Columns.Add(ResultSourceDetailColumns.FieldType.ToString(), typeof(System.String));
            dtSqlResultSource.Columns.Add(ResultSourceDetailColumns.IsNullable.ToString(), typeof(System.Boolean));
            dtSqlResultSource.Columns.Add(ResultSourceDetailColumns.TABLE_SCHEMA.ToString(), typeof(System.String));
            dtSqlResultSource.Columns.Add(ResultSourceDetailColumns.FieldSize.ToString(), typeof(System.String));
            string[] strCriteria = { null, null, pstrTableName, null };

            // Without an open connection, the method returns the empty five-column table, and
            // callers then see no columns and an empty schema.
            if (mobjSqlConnection.State == ConnectionState.Open)
            {
                DataTable tableSchema = this.mobjSqlConnection.GetSchema("Columns", strCriteria);
                string strTABLE_SCHEMA = string.Empty;
                if (tableSchema.Rows.Count > 0)
                {
                    // The schema of the first column row is used to query the table for its
                    // identity column.
                    strTABLE_SCHEMA = System.Convert.ToString(tableSchema.Rows[0]["TABLE_SCHEMA"]);
                }

                // GetAutoNumberColumn calls OpenConnection, which reopens the connection. The
                // column metadata above is already loaded into tableSchema, so the loop is not
                // affected.
                string strAutoNumberColumn = GetAutoNumberColumn(pstrTableName, strTABLE_SCHEMA);

                foreach (DataRow row in tableSchema.Rows)
                {
                    // The identity column is skipped by a case-insensitive name comparison, so it
                    // never appears in the detail table.
                    if (String.Compare(row["COLUMN_NAME"].ToString(), strAutoNumberColumn, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        DataRow existsRow = dtSqlResultSource.NewRow();
                        existsRow[ResultSourceDetailColumns.FieldName.ToString()] = row["COLUMN_NAME"].ToString();
                        existsRow[ResultSourceDetailColumns.FieldType.ToString()] = row["DATA_TYPE"].ToString();
                        // Only the text "NO" marks a column as not nullable; any other value
                        // counts as nullable.
                        existsRow[ResultSourceDetailColumns.IsNullable.ToString()] = (row["IS_NULLABLE"].ToString() == "NO" ? false : true);
                        existsRow[ResultSourceDetailColumns.TABLE_SCHEMA.ToString()] = row["TABLE_SCHEMA"].ToString();
                        // The size is kept as text. It is empty for non-character types and "-1"
                        // for (max) types, and ValidateMappedColumnDataType relies on both forms.
                        existsRow[ResultSourceDetailColumns.FieldSize.ToString()] = row["CHARACTER_MAXIMUM_LENGTH"].ToString();
                        dtSqlResultSource.Rows.Add(existsRow);
                    }
                }
            }
            return dtSqlResultSource;
        }

        private string GetAutoNumberColumn(string pstrTableName, string pstr_TABLE_SCHEMA)
        {
            string autoNumberColumn = string.Empty;
            OpenConnection();
            if (mobjSqlConnection.State == ConnectionState.Open)
            {
                // WHERE 1=0 returns no rows, so FillSchema reads only the column metadata,
                // including AutoIncrement, without transferring any data.
                SqlDataAdapter dataAdapter = new SqlDataAdapter("SELECT * FROM [" + pstr_TABLE_SCHEMA + "].[" + pstrTableName + "] WHERE 1=0", mobjSqlConnection);
                DataTable SampleSchemaTable = dataAdapter.FillSchema(new DataTable(), SchemaType.Source);

                for (int i = 0; i < SampleSchemaTable.Columns.Count; i++)
                {
                    if (SampleSchemaTable.Columns[i].AutoIncrement)
                    {
                        // The Caption defaults to the column name. Several auto-increment columns
                        // would be joined with commas.
                        autoNumberColumn += autoNumberColumn.Length == 0 ? SampleSchemaTable.Columns[i].Caption : "," + SampleSchemaTable.Columns[i].Caption;
                    }
                }
            }
            return autoNumberColumn;
        }

        private string GetSelectStatementFromMapperData(DataTable pdtbMapperData, string pstr_TABLE_SCHEMA)
        {
            // This differs from the by-row variant: it skips empty mapped columns and uses TOP 1
            // instead of an always-false filter. For example, "A.B" and "C" give "SELECT Top 1
            // [A_B], [C] FROM [dbo].[T]".
            string selectCommand = "SELECT Top 1 ";
            string destinationColumns = string.Empty;
            foreach (DataRow row in pdtbMapperData.Rows)
            {
                if (row[MapperDataFields.MappedColumn.ToString()] != null && row[MapperDataFields.MappedColumn.ToString()].ToString().Length > 0)
                {
                    string strMappedColumn = ReplaceDotWithUnderScore(row[MapperDataFields.MappedColumn.ToString()].ToString());
                    destinationColumns += destinationColumns.Length == 0 ? "[" + strMappedColumn + "]" : ", [" + strMappedColumn + "]";
                }
            }

            selectCommand += destinationColumns + " FROM [" + pstr_TABLE_SCHEMA + "].[" + ResultDestination + "]";

            return selectCommand;
        }

        private string GetSelectStatementFromMapperDataByRow(DataRow[] pobjRow, string pstr_TABLE_SCHEMA)
        {
            string selectCommand = "SELECT ";
            string destinationColumns = string.Empty;
            int intTotalRowsCount = pobjRow.Length;
            for (int intRowIndex = 0; intRowIndex < intTotalRowsCount; intRowIndex++)
            {
                // Every entry in pobjRow produces a column, in array order. This order fixes the
                // column order of the DataTable filled in WriteReport.
                string strMappedColumn = ReplaceDotWithUnderScore(pobjRow[intRowIndex][MapperDataFields.MappedColumn.ToString()].ToString());
                destinationColumns += destinationColumns.Length == 0 ? "[" + strMappedColumn + "]" : ", [" + strMappedColumn + "]";
            }

            // WHERE 1=2 is never true, so Fill returns only the schema of these columns.
            selectCommand = selectCommand + destinationColumns + " FROM [" + pstr_TABLE_SCHEMA + "].[" + ResultDestination + "]" + " WHERE 1=2";

            return selectCommand;
        }

        private void GetResultDataForNonWFM(DataRow[] padrMapperRow, Int32[] intTableOrFieldIndex,
            QueryResultDetail pobjQueryResultDetail, DataTable dtDestinationResult, DataTable dtResultSourceDetail)
        {
            // Numbers are parsed with en-US rules, so "." is the decimal separator and "," the
            // group separator.
            System.Globalization.CultureInfo culture = DataFormatting.GetENUSCulture();
            int intTotalRowsCount = padrMapperRow.Length;
            // Source row rowIndex becomes exactly one destination row. IntRecordCount sets how
            // many rows each source DataTable is expected to hold.
            for (int rowIndex = 0; rowIndex < pobjQueryResultDetail.IntRecordCount; rowIndex++)
            {
                // Every 50 rows, the thread sleeps for 1 ms, which periodically yields its time
                // slice during long chunks.
                if (rowIndex % 50 == 0)
                {
                    System.Threading.Thread.Sleep(1);
                }

                object[] dataItemArray = new object[intTotalRowsCount];
                for (int intColumnIndex = 0; intColumnIndex < intTotalRowsCount; intColumnIndex++)
                {
                    string strFieldName = padrMapperRow[intColumnIndex][MapperDataFields.MappedColumn.ToString()].ToString().Replace('.', '_');
                    string strExpression = padrMapperRow[intColumnIndex][MapperDataFields.Expression.ToString()].ToString();
                    // Each column reads from the source DataTable chosen by intTableOrFieldIndex,
                    // at the same row, in the column named by the mapper Expression.
                    string strValue = ((DataTable)pobjQueryResultDetail.AlQueryResult[intTableOrFieldIndex[intColumnIndex]]).Rows[rowIndex][strExpression].ToString();
                    // The destination type is looked up by underscored name. If there is no match,
                    // the slot is left null.
                    DataRow[] rows = dtResultSourceDetail.Select("FieldName='" + strFieldName + "'");

                    if (rows.Length > 0)
                    {
                        switch (rows[0]["FieldType"].ToString().ToUpper())
                        {
                            case "DATETIME": // the providers refer to it as 'DATE', but some servers refer to 'DATETIME'. works here.
                                string strType = padrMapperRow[intColumnIndex][MapperDataFields.FieldType.ToString()].ToString();
                                // Only a mapped DATE value of exactly 8 characters is converted.
                                // ConvertToSqlServerDateFormat serves here as a validity and range
                                // test, so a year before 1753 or an impossible date becomes
                                // DBNull.
                                if (strType.ToUpper().Equals("DATE") && strValue.Length == 8)
                                {
                                    string strConvertedSqlDate = ConvertToSqlServerDateFormat(strValue);
                                    if (strConvertedSqlDate == "null")
                                    {
                                        dataItemArray[intColumnIndex] = DBNull.Value;
                                        break;
                                    }
                                    else
                                    {
                                        dataItemArray[intColumnIndex] = DataFormatting.ConvertRAWToREGIONALDate(strValue);
                                        break;
                                    }
                                }
                                // DATETIME values that are not 8-character DATE mappings leave the
                                // slot null.
                                break;

                            case "DECIMAL":
                                // The value is passed through GetMinusInFront and then parsed with
                                // the en-US culture, so "1,234.5" becomes 1234.5. A blank value
                                // raises a FormatException that aborts the chunk.
                                strValue = DataFormatting.GetMinusInFront(strValue);
                                dataItemArray[intColumnIndex] = System.Convert.ToDecimal(strValue, culture); ;
                                break;

                            case "FLOAT":
                                if (padrMapperRow[intColumnIndex][MapperDataFields.FieldType.ToString()].ToString().Equals("Double"))
                                {
                                    // Only for Double mappings, commas are turned into dots before
                                    // parsing. For example, "12,5" becomes "12.5" and is parsed as
                                    // 12.5.
                                    strValue = strValue.Replace(",", ".");
                                }
                                strValue = DataFormatting.GetMinusInFront(strValue);
                                dataItemArray[intColumnIndex] = System.Convert.ToDouble(strValue, culture);
                                break;

                            default:
                                if (padrMapperRow[intColumnIndex][MapperDataFields.FieldType.ToString()].ToString().Equals("Int16")
                                    || padrMapperRow[intColumnIndex][MapperDataFields.FieldType.ToString()].ToString().Equals("Int32")
                                    || padrMapperRow[intColumnIndex][MapperDataFields.FieldType.ToString()].ToString().Equals("Byte"))
                                {
                                    // For Int16, Int32 and Byte mappings, dots, commas and spaces
                                    // are removed before GetMinusInFront. For example, "1.234"
                                    // becomes "1234".
                                    strValue = strValue.Replace(".", string.Empty);
                                    strValue = strValue.Replace(",", string.Empty);
                                    strValue = strValue.Replace(" ", string.Empty);
                                    strValue = DataFormatting.GetMinusInFront(strValue);
                                }
                                // The value is stored as text, and blank text becomes DBNull.
                                if (strValue.Trim().Length > 0)
                                {
                                    dataItemArray[intColumnIndex] = strValue;
                                }
                                else
                                {
                                    dataItemArray[intColumnIndex] = DBNull.Value;
                                }
                                break;
                        }
                    }

                }
                // The array positions match the column order of dtDestinationResult produced by
                // the by-row SELECT.
                dtDestinationResult.Rows.Add(dataItemArray);
            }
        }
        private void GetResultDataForWFM(DataRow[] padrMapperRow, Int32[] pintTableOrFieldIndex, QueryResultDetail pobjQueryResultDetail, DataTable dtDestinationResult, DataTable dtResultSourceDetail)
        {
            System.Globalization.CultureInfo culture = DataFormatting.GetENUSCulture();
            // In this layout, all data is one collection of delimited text rows in the first slot
            // of AlQueryResult.
            DifferentDataTableCollection objDifferentTableCollection = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
            string[] spstrRow = null;
            int intTotalRowsCount = padrMapperRow.Length;
            if (objDifferentTableCollection.RowCount > 0)
            {
                bool goNext = true;
                string strInputRowData = string.Empty;
                for (int rowIndex = 0, intRowsCount = objDifferentTableCollection.RowCount; rowIndex < intRowsCount; rowIndex++)
                {
                    try
                    {
                        if (rowIndex % 50 == 0)
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        spstrRow = null;
                        string strRowData = objDifferentTableCollection.GetRowData(rowIndex);
                        // NUL characters are replaced by spaces before the row is split.
                        strRowData = strRowData.Replace("\0", " ");

                        // A text row can be split across several entries, so pieces are joined
                        // until the row is complete. For example, with 3 fields and "|", "a|b"
                        // yields 2 pieces, and 1 is less than 3, so the loop waits. Appending
                        // "|c|" yields "a|b|c|" with 4 pieces, and 3 is at least 3, so the row is
                        // processed.
                        if (goNext)
                        {
                            strInputRowData = string.Empty;
                            strInputRowData = strRowData;
                        }
                        else
                        {
                            strInputRowData += strRowData;
                        }

                        // Only the first character of StrResultSeparator is used as the delimiter.
                        spstrRow = strInputRowData.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);
                        if ((spstrRow.Length - 1) < pobjQueryResultDetail.AstrFieldList.Length)
                        {
                            goNext = false;
                            continue;
                        }
                        else
                        {
                            goNext = true;
                        }

                        object[] dataItemArray = new object[intTotalRowsCount];

                        for (int intRowindex = 0; intRowindex < intTotalRowsCount; intRowindex++)
                        {
                            string strFieldName = padrMapperRow[intRowindex][MapperDataFields.MappedColumn.ToString()].ToString().Replace('.', '_');
                            string strValue = string.Empty;
                            // Here the index is a position among the split pieces, not an index
                            // into AlQueryResult.
                            int intTableOrFieldIColumnIndex = pintTableOrFieldIndex[intRowindex];

                            strValue = spstrRow[intTableOrFieldIColumnIndex].Trim();
                            // When a field's name differs from its caption,
                            // StrHRClusterFieldIdentifier is placed in front of the trimmed value.
                            if (pobjQueryResultDetail.AstrFieldList[intTableOrFieldIColumnIndex].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[intTableOrFieldIColumnIndex]))
                            {
                                strValue = spstrRow[intTableOrFieldIColumnIndex].Trim();
                            }
                            else
                            {
                                strValue = pobjQueryResultDetail.StrHRClusterFieldIdentifier + spstrRow[intTableOrFieldIColumnIndex].Trim();
                            }

                            // The same type handling as in the non-IsWithFM path applies, except
                            // that FLOAT skips the comma replacement and the default branch skips
                            // the integer cleanup.
                            DataRow[] aRows = dtResultSourceDetail.Select("FieldName='" + strFieldName + "'");
                            if (aRows.Length > 0)
                            {
                                switch (aRows[0]["FieldType"].ToString().ToUpper())
                                {
                                    case "DATETIME": // the providers refer to it as 'DATE', but some servers refer to 'DATETIME'. works here.
                                        string strType = padrMapperRow[intRowindex][MapperDataFields.FieldType.ToString()].ToString();
                                        if (strType.ToUpper().Equals("DATE") && strValue.Length == 8)
                                        {
                                            string strConvertedSqlDate = ConvertToSqlServerDateFormat(strValue);
                                            if (strConvertedSqlDate == "null")
                                            {
                                                dataItemArray[intRowindex] = DBNull.Value;
                                                break;
                                            }
                                            else
                                            {
                                                dataItemArray[intRowindex] = DataFormatting.ConvertRAWToREGIONALDate(strValue);
                                                break;
                                            }
                                        }
                                        break;

                                    case "DECIMAL":
                                        strValue = DataFormatting.GetMinusInFront(strValue);
                                        dataItemArray[intRowindex] = System.Convert.ToDecimal(strValue, culture);
                                        break;

                                    case "FLOAT":
                                        strValue = DataFormatting.GetMinusInFront(strValue);
                                        dataItemArray[intRowindex] = System.Convert.ToDouble(strValue, culture);
                                        break;

                                    default:
                                        if (strValue.Trim().Length > 0)
                                        {
                                            dataItemArray[intRowindex] = strValue;
                                        }
                                        else
                                        {
                                            dataItemArray[intRowindex] = DBNull.Value;
                                        }
                                        break;
                                }
                            }
                        }
                        // The completed row is added only after all its columns are built. An
                        // exception before this point leaves no partial row.
                        dtDestinationResult.Rows.Add(dataItemArray);
                    }
                    catch (ERPConnect.ERPException ex)
                    {
                        // An ERPException is logged with the row index and the assembled text, and
                        // the row is skipped. The loop continues.
                        log.Error("Description : " + rowIndex.ToString() + " " + strInputRowData);
                        log.Error("Exception message: " + ex.ABAPException);
                        log.Error(ex.StackTrace);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged and rethrown, so it ends the chunk.
                        // WriteReport then reports it as a ResultWriterException.
                        log.Error("Description : " + rowIndex.ToString() + " " + strInputRowData);
                        log.Error("Exception message: " + ex.Message);
                        log.Error(ex.StackTrace);
                        throw;
                    }
                }
            }
        }

        private string ConvertToSqlServerDateFormat(string pstrDateTime)
        {
            try
            {
                // The input is read positionally as yyyyMMdd. Non-digit text or an impossible
                // month or day throws, and the catch below turns that into "null".
                DateTime dt = new DateTime(System.Convert.ToInt32(pstrDateTime.Substring(0, 4)), System.Convert.ToInt32(pstrDateTime.Substring(4, 2)), System.Convert.ToInt32(pstrDateTime.Substring(6, 2)), 0, 0, 0);
                // Dates before 1753-01-01 return "null".
                if (dt < mdtSQLMinDate || dt > DateTime.MaxValue)
                {
                    return "null";
                }

                // The output is month-day-year without zero padding, so month 1, day 5 of year Y
                // gives "1-5-Y". Callers compare the result only against "null".
                return dt.Month.ToString() + "-" + dt.Day.ToString() + "-" + dt.Year.ToString();
            }
            catch (Exception ex)
            {
                // Conversion errors are logged and reported as the "null" text instead of being
                // thrown.
                log.Error(string.Format("Error in converting string '{0}' to sql date format.", pstrDateTime), ex); return "null";
            }
        }

        private static string ReplaceDotWithUnderScore(string pstrFieldName)
        {
            // Mapped names use dots where destination columns use underscores. For example,
            // "A.B.C" becomes "A_B_C".
            pstrFieldName = pstrFieldName.Replace('.', '_');
            return pstrFieldName;
        }

        private static string[] GetEquivalentSQLServerDataType(string pstrQuerySHUTTLEDataType)
        {
            // The mapped type name is matched case-insensitively and translated into the DATA_TYPE
            // names a destination column may have for that mapping.
            switch (pstrQuerySHUTTLEDataType.ToUpper())
            {
                case "INT16":
                    // Converted SmallInt is equal to Int16
                    return new String[] { "smallint" };
                case "INT32":
                    // Converted Int is equal to Int32
                    return new String[] { "int" };
                case "BYTE":
                    // Converted TinyInt is equal to byte
                    return new String[] { "tinyint" };
                case "DECIMAL":
                    return new String[] { "decimal" };
                case "DOUBLE":
                    return new String[] { "float" };
                case "DATE":
                    // A DATE mapping accepts only a column reported as datetime.
                    return new String[] { "datetime" };
                case "TIME":
                case "STRING":
                default:
                    // TIME, STRING and any unknown type name all accept the four character types,
                    // and GetLogFieldList uses this list too.
                    return new String[] { "nvarchar", "varchar", "char", "text" };
            }
        }

        private string GetTABLE_SCHEMA()
        {
            // This needs an open connection, because GetTableFieldsDetail returns an empty table
            // otherwise and the schema then stays empty.
            DataTable dtMappedTableFieldDetail = GetTableFieldsDetail(ResultDestination);
            string strTABLE_SCHEMA = string.Empty;
            if (dtMappedTableFieldDetail.Rows.Count > 0)
            {
                strTABLE_SCHEMA = System.Convert.ToString(dtMappedTableFieldDetail.Rows[0][ResultSourceDetailColumns.TABLE_SCHEMA.ToString()]);
            }

            return strTABLE_SCHEMA;
        }
    }
}
