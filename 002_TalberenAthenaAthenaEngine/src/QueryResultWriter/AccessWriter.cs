/*
 * Writes mapped query results into a table of an Access database file through OLE DB, and supplies
 * the table lists, validation and settings round trip that surround that write. A run passes
 * ValidateResultWriter and then calls WriteReport once per chunk. Chunk zero checks the mapper
 * against the destination schema, can empty the table, inserts a placeholder log row, and stores
 * the mapper-to-result index arrays in fields that later chunks reuse. Each chunk's values are
 * converted by destination column type and inserted in one transaction. PerformFinishingTasks then
 * overwrites the placeholder log row with the run log text. All access goes through one shared
 * connection, and OpenConnection closes and reopens it on every call, so those calls must come
 * before a transaction begins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

using ERPConnect;
using log4net;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// Throughout the class, ResultDestination is used as the destination table name and
    /// LogCellOrColumn as the optional log column name; an empty or blank LogCellOrColumn turns
    /// every log step off.
    /// </summary>
    public class AccessWriter : ResultWriter
    {
        #region Instance variables
        /// <summary>
        /// This enum contains the columns of the destination table.
        /// </summary>
        private enum ResultSourceDetailColumns
        {            
            /// <summary>
            /// The member names, read through ToString, become the column names of the table that
            /// GetTableFieldsDetail builds, in this order.
            /// </summary>
            FieldName=0,
            FieldType,
            IsNullable
        }
        
        // String formatting is not localized as field and tablename are same as database
        private OleDbConnection mobjConnection;
        /// <summary>
        /// mobjDataTable, mobjArrRestriction, mstrArrReturnValue and mintCounter are scratch values
        /// that several schema methods overwrite on each call, so a value only means something
        /// inside the method that last set it.
        /// </summary>
        private DataTable mobjDataTable;
        private object[] mobjArrRestriction;
        private string[] mstrArrReturnValue;
        private int mintCounter;        
        /// <summary>
        /// Holds the tick count that WriteReport writes into the log column's placeholder row.
        /// PerformFinishingTasks finds that row by this exact text, so the two calls must run on
        /// the same writer instance.
        /// </summary>
        private string mstrLogCellData = string.Empty;
        /// <summary>
        /// Database password that GetConnectionString reads; an empty value selects the admin user
        /// with a blank password instead.
        /// </summary>
        private string _password = string.Empty;

        private static readonly ILog log = LogManager.GetLogger(typeof(AccessWriter));
        /// <summary>
        /// Lower bound checked in ConvertToAccessDateFormat: a date before year 100 is returned as
        /// the null marker, so DBNull is stored instead of that date.
        /// </summary>
        private DateTime mdtAccessMinDate = new DateTime(100, 1, 1);

        /// <summary>
        /// This contains the mapper file rows list for the mapped fields.
        /// </summary>
        private DataRow[] objMappedRow;
        /// <summary>
        /// This contains the list of query result index corresponding to each row of objMappedRow.
        /// </summary>
        private int [] intTableOrFieldIndex;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public AccessWriter()            
        {
            // The connection object lives as long as the writer; OpenConnection replaces its
            // connection string from the current file name and password each time before opening.
            mobjConnection = new OleDbConnection(); 
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets/Sets the property Password for connecting to protected database file
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        #endregion

        #region Base Class Implementation
        /// <summary>
        /// check whether source has data or not
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="plngNumberOfRows"></param>
        /// <returns></returns>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows) 
        {
            // Returns true when the destination table holds at least one row, after a full
            // ValidateResultWriter pass. Any failure, validation included, comes out as a
            // ResultWriterException prefixed with the generic error text, and the connection is
            // closed on every path.
            try
            {
                ValidateResultWriter();
                OpenConnection();
                // ValidateResultWriter has already rejected table names that contain brackets or
                // quotes, so the bracketed name in this text cannot close early.
                string lstrCommandText = "SELECT COUNT(*) FROM ["+ResultDestination+"];";
                
                OleDbCommand objOleDbCommand = new OleDbCommand(lstrCommandText, mobjConnection);
                Int64 llngCount = Convert.ToInt64(objOleDbCommand.ExecuteScalar());
                if (llngCount>0) 
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex) 
            {
                log.Error("Error while checking for the existence of data in access file:", ex);
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + ex.Message);
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Writes the report.
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result.</param>
        /// <param name="pdtbMapperData">Mapped fields.</param>
        /// <param name="pobjAdvanceRunInfo">Advance run info related object pointer.</param>
        /// <returns>True if successful.</returns>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {
            string lstrTableFieldsSelectQuery = string.Empty;
            try
            {
                // Validation and the schema checks below run only for chunk zero. Later chunks
                // rely on chunk zero having passed and on objMappedRow and intTableOrFieldIndex,
                // which it sets at the end of this block.
                if (ChunkWritingSpecs.CurrentChunkIndex == 0)
                {
                    ValidateResultWriter();
                }
                
                OpenConnection();

                // Fetched for every chunk because both converters look up each destination
                // column's type code in it; the auto-number column is left out of it.
                DataTable ldtTableFieldsDetail = GetTableFieldsDetail(this.ResultDestination);

                if (ChunkWritingSpecs.CurrentChunkIndex == 0)
                {
                    // Missing or mistyped columns are reported first, then primary keys, then
                    // required fields. All three checks run before anything is deleted or
                    // inserted, so a failed check leaves the table unchanged.
                    ValidateMappedColExistenceAndType(pdtbMapperData, ldtTableFieldsDetail);
                    
                    ValidateMappedColumnPrimaryKey(pdtbMapperData);

                    VerifyIsRequireField(pdtbMapperData, ldtTableFieldsDetail);

                    if (pobjAdvanceRunInfo.IsClearResultSource)
                    {
                        // The delete runs on the plain connection, before the transaction below is
                        // begun, so a later failed insert does not bring the deleted rows back.
                        ClearResultDestination(pdtbMapperData);
                    }

                    if (LogCellOrColumn.Trim().Length > 0)
                    {
                        // The placeholder row gets only the current DateTime.Now.Ticks text in the
                        // log column, and every other column receives its default or null.
                        // Doubling any ']' keeps the log column name inside its bracket quoting.
                        long llngRunDateTime = DateTime.Now.Ticks;
                        string lstrLogDataUpdateSQL = "Insert into [" + ResultDestination + "]([" + LogCellOrColumn.Replace("]", "]]") + "]) Values ('" + llngRunDateTime.ToString() + "')";
                        if (this.mobjConnection != null || mobjConnection.State != ConnectionState.Open)
                        {
                            OpenConnection();
                            OleDbCommand objOleDbCommand = new OleDbCommand(lstrLogDataUpdateSQL, mobjConnection);
                            objOleDbCommand.ExecuteNonQuery();
                            log.Info("dummy data dumped in log column of access database");

                        }
                        // Stored so that PerformFinishingTasks can later target the placeholder
                        // row by this exact text.
                        this.mstrLogCellData = llngRunDateTime.ToString();
                    }

                    // Fills objMappedRow and intTableOrFieldIndex, which are kept in fields for
                    // the later chunks of the run. With the field manager, each index selects a
                    // part of the split record text; without it, each index selects a table in
                    // AlQueryResult.
                    ResultWriter.GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out this.objMappedRow, out this.intTableOrFieldIndex, pobjQueryResultDetail.IsWithFM);
                }
                
                // Columns are listed in objMappedRow order, the same order in which the converters
                // fill each object array, so positions line up when rows are added by position.
                lstrTableFieldsSelectQuery = GetSelectStatementFromMapperDataByRow(objMappedRow, objMappedRow.Length);
                if (this.mobjConnection != null || mobjConnection.State == ConnectionState.Closed)               
                {
                    OpenConnection();
                }
                // The transaction is begun only after the last OpenConnection call. OpenConnection
                // closes an open connection first, which would end a transaction already begun on
                // it.
                using (OleDbTransaction loTransaction = this.mobjConnection.BeginTransaction())
                {
                    using (OleDbDataAdapter loDataAdapter = (OleDbDataAdapter)OleDbFactory.Instance.CreateDataAdapter())
                    {
                        using (OleDbCommand command = this.mobjConnection.CreateCommand())
                        {
                            // OleDb requires a command run on a connection with a pending local
                            // transaction to be enlisted in that transaction.
                            command.Transaction = loTransaction;
                            command.CommandText = lstrTableFieldsSelectQuery;
                            loDataAdapter.SelectCommand = command;

                            using (OleDbCommandBuilder loDataAdapterCmdBuilder = (OleDbCommandBuilder)OleDbFactory.Instance.CreateCommandBuilder())
                            {
                                loDataAdapterCmdBuilder.DataAdapter = loDataAdapter;
                                // Bracket quoting keeps generated column names that contain spaces
                                // or reserved words valid in Access SQL.
                                loDataAdapterCmdBuilder.QuotePrefix = "[";
                                loDataAdapterCmdBuilder.QuoteSuffix = "]";

                                // Cloning gives the adapter its own copy of the generated insert
                                // command. That copy outlives the builder, which is detached on
                                // the next line and disposed at the end of its using block.
                                using (OleDbCommand loInsertCommand = (OleDbCommand)((ICloneable)loDataAdapterCmdBuilder.GetInsertCommand()).Clone())
                                {
                                    loDataAdapter.InsertCommand = loInsertCommand;

                                    // Removing the event handlers by setting the DataAdapter to null.
                                    loDataAdapterCmdBuilder.DataAdapter = null;

                                    // Fill data set with schema
                                    using (DataTable ldtResultDestination = new DataTable(this.ResultDestination))
                                    {
                                        // Because the select ends in WHERE 1=2, Fill loads no rows
                                        // and only creates the destination columns. Every row
                                        // added below is therefore new, and Update sends each one
                                        // as an insert.
                                        loDataAdapter.Fill(ldtResultDestination);

                                        // We have to copy the data from the ObjmappedSourceData to the
                                        // final dataset because when we fill the data
                                        // the final DS column names are taken from the source.
                                        if (!pobjQueryResultDetail.IsWithFM)
                                        {
                                            // The converter is chosen by IsWithFM, the same flag
                                            // passed when the index arrays were built, so each
                                            // index is read the way it was produced.
                                            this.GetResultDataForNonWFM(this.objMappedRow, this.intTableOrFieldIndex, pobjQueryResultDetail, ldtResultDestination, ldtTableFieldsDetail);
                                        }
                                        else
                                        {
                                            this.GetResultDataForWFM(this.objMappedRow, this.intTableOrFieldIndex, pobjQueryResultDetail, ldtResultDestination, ldtTableFieldsDetail);
                                        }

                                        //We have to dispose pobjQueryResultDetail if it is not required for run logs so that memory can be saved
                                        pobjQueryResultDetail = null;

                                        // Try to send the updates made to the DataTable to the OleDb data source, using the OleDbDataAdapter.
                                        try
                                        {
                                            log.Info("Updating result destination");
                                            // Update runs the insert once for each added row. If
                                            // any insert or the commit fails, the rollback drops
                                            // every row of this chunk and the exception is
                                            // rethrown to the outer handler.
                                            loDataAdapter.Update(ldtResultDestination);

                                            log.Info("Commiting transaction");
                                            loTransaction.Commit();
                                        }
                                        catch (Exception dliExc)
                                        {
                                            log.Error("Error occured in update/commit: Rolling back the transaction", dliExc);
                                            loTransaction.Rollback();
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error("Exception while writing the data to access database", exc);
                // Every failure is rewrapped with the generic error text, so callers see a single
                // exception type; the original exception is kept only in the log.
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + exc.Message);
            }
            finally
            {
                CloseConnection();
            }
            return true;
        }

        /// <summary>
        /// This method opens the destination file.
        /// </summary>
        /// <param name="blnLaunchFile"></param>
        /// <param name="blnMinimize"></param>
        /// <returns></returns>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
            // The extension and file checks come first so that a bad path gives a named message.
            // The writer's own connection is closed before a process is started for the file name,
            // minimized on request.
            if (!CheckExtension())
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName));
            }
            if (!ResultFileExist())
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName));
            }
            this.CloseConnection();
            ProcessStartInfo lobjProcessStartInfo = new ProcessStartInfo(ResultFileName);
            if (blnMinimize)
            {
                lobjProcessStartInfo.WindowStyle = ProcessWindowStyle.Minimized;
            }
            Process.Start(lobjProcessStartInfo);//opens the file else
        }

        /// <summary>
        /// This method cheks the extneions for the access file.
        /// </summary>
        /// <returns></returns>
        public override bool CheckExtension()
        {
            bool blnyes = false;            
            // The name is trimmed and upper-cased first, so "Result.accdb " and "RESULT.MDB" both
            // pass. The accepted endings are .mdb, .mdw, .mda and .accdb; any other name returns
            // false.
            string lstrFileExt=ResultFileName.Trim().ToUpper();

            if (lstrFileExt.EndsWith(".MDB")||lstrFileExt.EndsWith("\\.MDB")||lstrFileExt.EndsWith(".MDW")||
                lstrFileExt.EndsWith("\\.MDW")||lstrFileExt.EndsWith(".MDA")||lstrFileExt.EndsWith("\\.MDA") )
            {
                blnyes=true;
            }
            else if (lstrFileExt.EndsWith(".ACCDB") || lstrFileExt.EndsWith("\\.ACCDB")) // This is for Access 2007
            {
                blnyes = true;
            }
            return blnyes;
        }

        /// <summary>
        /// This method update the log information in the log column of the destination source.
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">Is save and close selected.</param>
        /// <param name="pRunLogInfoStruct">Log data.</param>
        /// <param name="blnMinimize">Minimize if specified.</param>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {
            // Replaces the placeholder written by WriteReport: the UPDATE targets rows whose log
            // column still holds the stored tick text and writes the run log into it. Nothing
            // happens when no log column is configured.
            if (LogCellOrColumn.Trim().Length > 0)
            {
                string lstrLogColumn = LogCellOrColumn.Replace("]", "]]");
                // GetLogData has already cut the text to 255 characters and doubled its
                // apostrophes, so it fits inside the single-quoted literal.
                string lstrUpdateSQL = "UPDATE [" + ResultDestination + "] SET [" + lstrLogColumn + "] = '" + GetLogData(ref pRunLogInfoStruct) + "' WHERE [" + lstrLogColumn + "] = '" + this.mstrLogCellData + "';";
                try
                {
                    if (this.mobjConnection != null || mobjConnection.State != ConnectionState.Open)
                    {
                        OpenConnection();
                        OleDbCommand objOleDbCommand = new OleDbCommand(lstrUpdateSQL, mobjConnection);
                        objOleDbCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception pdliEx)
                {
                    log.Error("Error occurred in updating log information", pdliEx);
                    throw new ResultWriterException(pdliEx.Message);
                }
                finally
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// Method to get the configurations specified by the user.
        /// </summary>
        /// <returns>Configuration table.</returns>
        public override DataTable GetWriterData()
        {
            // Produces a one-row table holding file path, table and log column as strings.
            // PopulateWriterProperty reads the same column names back, so the two methods must
            // change together.
            DataTable ldtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());
            ldtWriterData.Columns.Add(AccessWriterRunDataColumns.ResultFilePath.ToString(), typeof(string));
            ldtWriterData.Columns.Add(AccessWriterRunDataColumns.ResultSource.ToString(), typeof(string));
            ldtWriterData.Columns.Add(AccessWriterRunDataColumns.LogColumn.ToString(), typeof(string));

            DataRow ldrResultWriterDetails = ldtWriterData.NewRow();
            ldrResultWriterDetails[AccessWriterRunDataColumns.ResultFilePath.ToString()] = ResultFileName;
            ldrResultWriterDetails[AccessWriterRunDataColumns.ResultSource.ToString()] = ResultDestination;
            ldrResultWriterDetails[AccessWriterRunDataColumns.LogColumn.ToString()] = LogCellOrColumn;
            ldtWriterData.Rows.Add(ldrResultWriterDetails);
            return ldtWriterData;
        }

        /// <summary>
        /// This method validates the access result writer configurations.
        /// </summary>
        public override void ValidateResultWriter()
        {
            string lstrErrMsg = string.Empty;
            bool lblnYes=true;

            // A blank file name is thrown before the try block, so it is neither logged nor
            // rewrapped like the other errors.
            if (string.IsNullOrEmpty(ResultFileName))
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ResultFileNameBlank);
            }
            try
            {
                // Problems are gathered into one message, one line per problem, instead of
                // stopping at the first one, so a single exception reports all of them.
                if (ResultFileExist())
                {
                    if (!CheckExtension())
                    {
                        lstrErrMsg +=string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid ,ResultFileName)+ "\n";
                        lblnYes=false;
                    }
                    if (ResultDestination.Length == 0)
                    {
                        lstrErrMsg += AthenaEngineResource.QR_IDM_ACCESS_TableBlank + "\n";
                        lblnYes=false;
                    }
                    if (!ValidateTableName())
                    {
                        lstrErrMsg += string.Format(AthenaEngineResource.QR_IDM_ACCESS_TableInValid, ResultDestination) + "\n";
                        lblnYes=false;
                    }
                    // The table lookup runs only when the extension, the blank check and the name
                    // format have all passed, because TableExists opens a connection to the file.
                    if (lblnYes && (!TableExists(ResultDestination)))
                    {
                        lstrErrMsg += string.Format(AthenaEngineResource.QR_IDM_ACCESS_TableNotFoundInfile, ResultDestination,ResultFileName)+"\n";
                    }
                    // Only explicit deny rules for the current Windows user are examined here; see
                    // CheckFileSystemPermission for how they are matched.
                    if (!CheckFileSystemPermission(ResultFileName,FileSystemRights.Write))
                    {
                        lstrErrMsg += AthenaEngineResource.QR_IDM_ACCESS_WriteDenied+"\n";
                    }
               }
                else
                {
                    lstrErrMsg += string.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName) + "\n";
                }

                // This check also runs when the file is missing. OpenConnection then returns
                // without opening, and ValidateLogColumnTypeAndSize adds nothing.
                if (this.LogCellOrColumn.Trim().Length > 0)
                {
                    string lstrResult = ValidateLogColumnTypeAndSize(this.ResultDestination, this.LogCellOrColumn);
                    if (!string.IsNullOrEmpty(lstrResult))
                    {
                        lstrErrMsg += lstrResult;
                    }
                }

                // Any collected text is thrown here. The catch below rewraps this exception as
                // well, keeping only its message, and the finally block closes the connection.
                if (lstrErrMsg.Length > 0)
                {
                    throw new ResultWriterException(lstrErrMsg);
                }
            }
            catch (Exception exc)
            {
                log.Error("Error occurred in validating access file", exc);
                throw new ResultWriterException(exc.Message);
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// This method checks whether the LogCellOrColumn is specified in the given Mapped table.
        /// </summary>
        /// <param name="pdtMapperData">Mapped fields.</param>
        /// <param name="pstrLogColumn">Log column.</param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {
            // Both names are upper-cased, and dots in the mapped name become underscores, so a
            // mapped "Log.Text" clashes with the log column "LOG_TEXT". A clash throws a plain
            // Exception rather than a ResultWriterException.
            if (pstrLogColumn.Trim().Length > 0)
            {
                foreach (DataRow ldrDataRow in pdtMapperData.Rows)
                {
                    string lstrMappedColumn = ldrDataRow[MapperDataFields.MappedColumn.ToString()].ToString().ToUpper().Replace('.', '_');
                    if (lstrMappedColumn.Trim() == pstrLogColumn.ToUpper().Trim())
                    {
                        throw new Exception(AthenaEngineResource.QR_IDM_LogColContainsData);
                    }
                }
            }
        }

        /// <summary>
        /// Populate the configurations for the writer.
        /// </summary>
        /// <param name="pdtWriterData">Configuration table.</param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            // Only the first row is read. Each setting is applied only when its column exists, so
            // a missing column leaves that property unchanged, and a DBNull value becomes an empty
            // string through ToString.
            if (pdtWriterData != null && pdtWriterData.Rows.Count > 0)
            {
                if (pdtWriterData.Columns.IndexOf(AccessWriterRunDataColumns.ResultFilePath.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultFilePath.ToString()] != null || 
                        pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultFilePath.ToString()] == DBNull.Value)
                    {
                        this.ResultFileName = pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultFilePath.ToString()].ToString();
                    }
                }

                if (pdtWriterData.Columns.IndexOf(AccessWriterRunDataColumns.ResultSource.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultSource.ToString()] != null || 
                        pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultSource.ToString()] == DBNull.Value)
                    {
                        this.ResultDestination = pdtWriterData.Rows[0][AccessWriterRunDataColumns.ResultSource.ToString()].ToString();
                    }
                }

                if (pdtWriterData.Columns.IndexOf(AccessWriterRunDataColumns.LogColumn.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][AccessWriterRunDataColumns.LogColumn.ToString()] != null || 
                        pdtWriterData.Rows[0][AccessWriterRunDataColumns.LogColumn.ToString()] == DBNull.Value)
                    {
                        this.LogCellOrColumn = pdtWriterData.Rows[0][AccessWriterRunDataColumns.LogColumn.ToString()].ToString();
                    }
                }
            }
        }
        #endregion

        #region Supporting Methods

        /// <summary>
        /// This methods opens the connection of the given acces file.
        /// </summary>
        public void OpenConnection()
        {
            #region Opening access file for IO,Path Exception

            // A missing file returns quietly and leaves the connection as it was. Callers such as
            // GetTableFieldsDetail and GetLogFieldList check State afterwards for that reason.
            if (!ResultFileExist())
            {
                return;  
            } 
            FileInfo lobjFileInfoOfAccessFile = new FileInfo(ResultFileName);            

            // A read-only file is refused before connecting, giving a named read-only message
            // instead of a provider error.
            if (lobjFileInfoOfAccessFile.IsReadOnly)
            {
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ResultFileReadOnly, ResultFileName));

            }
            
            // An open connection is closed first, because the connection string can only be
            // replaced while closed; any transaction running on it ends here.
            if (mobjConnection.State == ConnectionState.Open)
            {
                mobjConnection.Close();
            }

            #endregion
            #region Connect to DB,Connection Exception

            mobjConnection.ConnectionString = this.GetConnectionString(ResultFileName);
            try
            {
                if (mobjConnection.State == ConnectionState.Closed || mobjConnection.State == ConnectionState.Broken)
                {
                    mobjConnection.Open();                  
                }
            }
            catch (OleDbException pobjOledbEx)
            {
                log.Error(string.Format("Error occurred in opening connection to access file with error code : {0}", pobjOledbEx.ErrorCode), pobjOledbEx);
                // Two OLE DB error codes become new exceptions: the first carries the bare code as
                // its message, the second carries the read-denied resource text.
                if (pobjOledbEx.ErrorCode == -2147217843)
                {
                    throw new Exception("-2147217843");
                }
                if (pobjOledbEx.ErrorCode == -2147467259)
                {
                    throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ResultFileReadDenied,ResultFileName));
                }
            }
            catch (Exception pobjEx)
            {
                // Non-OleDb failures are rewrapped with the file-opening message plus the original
                // text. One example is the empty connection string that GetConnectionString
                // returns for an unknown extension.
                log.Error("Error occurred in opening connection to access file", pobjEx);
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n \n" + pobjEx.Message);
            }
            #endregion
        }

        /// <summary>
        /// This method closes the connection to the opened access file.
        /// </summary>
        public void CloseConnection()
        {
            // Closing only when the connection is open lets every finally block call this, whether
            // or not an open succeeded.
            if (mobjConnection.State == ConnectionState.Open)
            {
                mobjConnection.Close();
            }
        }
               
        #region Overridden Methods

        /// <summary>
        /// This method clears the result destination.
        /// </summary>
        /// <param name="pdtMapperData">Mapped fields.</param>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            // Runs on whatever connection is currently open, so WriteReport calls it after
            // OpenConnection. The statement removes every row of the destination table at once.
            try
            {
                // String formatting is not localized as field and tablename are same as database
                string lstrDeleteQry = "DELETE * FROM [" + ResultDestination + "];";

                OleDbCommand objOleDbCommand = new OleDbCommand(lstrDeleteQry, mobjConnection);
                objOleDbCommand.ExecuteNonQuery();
            }
            catch (Exception pdliEx)
            {
                log.Error("Error occurred in clearing the access file", pdliEx);
                throw new ResultWriterException("\n" + pdliEx.Message);
            }
        }
        #endregion

        private string GetSelectStatementFromMapperDataByRow(DataRow [] pobjRow,int pintRowCount)
        {
            // Builds the no-row SELECT that gives the adapter its column layout. For mapped names
            // A.B and C and table T it yields "SELECT [A_B], [C] FROM [T] WHERE 1=2". WriteReport
            // passes the array's own length as the count.
            string lstrSelectStatement = "SELECT ";
            string lstrFieldNames=string.Empty;
            for(int lintCounter=0;lintCounter<pintRowCount;lintCounter++)
            {
                // Dots become underscores to match destination column names, the same rule the
                // validators apply.
                string lstrMappedField = ReplaceDotWithUnderScore(pobjRow[lintCounter][MapperDataFields.MappedColumn.ToString()].ToString());
                lstrFieldNames += lstrFieldNames.Length == 0 ? "[" + lstrMappedField + "]" : ", [" + lstrMappedField + "]";
            }                    
            lstrSelectStatement += lstrFieldNames + " FROM [" + ResultDestination + "] WHERE 1=2";

            return lstrSelectStatement;
        }

        /// <summary>
        /// Gets the result for the query execution without the field manager.
        /// </summary>
        /// <param name="padrMapperRow">Mapped fields.</param>
        /// <param name="intTableOrFieldIndex">List of indexes of the query result corresponding to each mapped file row.</param>
        /// <param name="pobjQueryResultDetail">Query result.</param>
        /// <param name="dtDestinationResult">Result destination reference.</param>
        /// <param name="dtResultSourceDetail">Result destination details.</param>
        private void GetResultDataForNonWFM(DataRow[] padrMapperRow, int[] intTableOrFieldIndex, QueryResultDetail pobjQueryResultDetail,DataTable dtDestinationResult,DataTable dtResultSourceDetail)
        {
            // Each result record index becomes one destination row. For each mapper row, the value
            // comes from the result table chosen by intTableOrFieldIndex, at the same record
            // index, in the column named by the mapper's Expression, so each of those tables needs
            // at least IntRecordCount rows.
            CultureInfo culEnUs = DataFormatting.GetENUSCulture();
            int intRowCountInMapper = padrMapperRow.Length;

            for (int lintCounter = 0; lintCounter < pobjQueryResultDetail.IntRecordCount; lintCounter++)
            {
                // One slot per mapper row, in mapper order; a slot that is not assigned stays
                // null.
                object [] lObjData=new object[intRowCountInMapper];

                for (int liCol = 0; liCol < intRowCountInMapper; liCol++)
                {
                    
                        string lstrSourceField = padrMapperRow[liCol][MapperDataFields.MappedColumn.ToString()].ToString().Replace('.', '_');
                        string lstrSourceFldExp = padrMapperRow[liCol][MapperDataFields.Expression.ToString()].ToString();
                        string lstrFieldData = ((DataTable)pobjQueryResultDetail.AlQueryResult[intTableOrFieldIndex[liCol]]).Rows[lintCounter][lstrSourceFldExp].ToString();
                   
                    // The destination type code chooses the conversion. When the mapped column is
                    // missing from the table details, the slot stays null.
                    DataRow[] ldrDestinationRow = dtResultSourceDetail.Select("FieldName='" + lstrSourceField + "'");

                    if (ldrDestinationRow.Length > 0)
                    {
                        // Names and types are logged only while handling the first record, which
                        // keeps the log to one entry per column per chunk.
                        if (lintCounter == 0)
                        {
                            log.Info("Field Name : " + lstrSourceField);
                            log.Info("Field Expression : " + lstrSourceFldExp);
                            log.Info("Access Field Type Number : " + ldrDestinationRow[0]["FieldType"].ToString().ToUpper());
                        }
                        
                        switch(ldrDestinationRow[0]["FieldType"].ToString().ToUpper())
                        {
                            
                            case ("7"): // Date Time
                                {
                                    // changing the decimal type which is getting from mapper saved
                                    string completeDate = padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString();//it coming as string from the query extractor,Changing here
                                    // Only a DATE-typed mapper field with exactly eight characters
                                    // is converted. Any other value in a date column, an empty one
                                    // included, leaves the slot null.
                                    if (completeDate.ToUpper() == "DATE" && lstrFieldData.Length==8)
                                    {
                                        // The text "null" is the marker ConvertToAccessDateFormat
                                        // returns for an out-of-range or unparsable date. It
                                        // becomes DBNull here, and the break leaves the switch
                                        // early.
                                        string pstrDateTime = ConvertToAccessDateFormat(lstrFieldData);
                                        if (pstrDateTime == "null")
                                        {
                                            lObjData[liCol] = System.DBNull.Value;
                                            break;
                                        }

                                        lObjData[liCol] = pstrDateTime;
                                    }
                                    break;
                                }
                            case ("5"): // Double/Currency
                                {
                                     // For mapper type Double, a comma is read as the decimal
                                     // mark: "1234,5" becomes "1234.5" and then 1234.5 under the
                                     // en-US culture. An unparsable value throws out to
                                     // WriteReport before any row of the chunk is inserted.
                                     if (padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Double"))
                                    {
                                        lstrFieldData = lstrFieldData.Replace(",", ".");
                                    }
                                    if (lstrFieldData.Trim().Length > 0)
                                    {
                                        lstrFieldData = DataFormatting.GetMinusInFront(lstrFieldData);
                                        lObjData[liCol] = Convert.ToDouble(lstrFieldData, culEnUs);
                                    }
                                    else
                                    {
                                        lObjData[liCol] = System.DBNull.Value;
                                    }
                                    break;
                                }
                            case ("3"):
                            case ("2"):
                            case ("17"): 
                                {
                                    //the mapper gives double typecast to the datatype specified at the selection time..If the columns are selected together from a sap table..This column or field would have been typecasted to double type .. So in order to save it into the result source and excel, we have to convert this back into a integer format
                                    if (padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Int16") || padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Int32") || padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Byte"))
                                    {

                                        // For Int16, Int32 and Byte mapper types, dots, commas and
                                        // spaces are stripped as grouping marks, so "1.234"
                                        // becomes "1234". The string is stored as it is and left
                                        // to the destination column's type when the row is added.
                                        lstrFieldData = lstrFieldData.Replace(".", string.Empty);
                                        lstrFieldData = lstrFieldData.Replace(",", string.Empty);
                                        lstrFieldData = lstrFieldData.Replace(" ", string.Empty);
                                       
                                        lstrFieldData = DataFormatting.GetMinusInFront(lstrFieldData);
                                    }
                                    if (lstrFieldData.Trim().Length > 0)
                                    {
                                        lObjData[liCol] = lstrFieldData;//the type is already converted in the query extractor according the value specified at the mapping time..no need to convert again..
                                    }
                                    else
                                    {
                                        lObjData[liCol] = System.DBNull.Value;
                                    }
                                    break;
                                }
                            default:
                                {
                                    //the mapper gives double typecast to the datatype specified at the selection time..If the columns are selected together from a sap table..This column or field would have been typecasted to double type .. So in order to save it into the result source and excel, we have to convert this back into a integer format
                                    if (padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Int16") || padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Int32") || padrMapperRow[liCol][MapperDataFields.FieldType.ToString()].ToString().Equals("Byte"))
                                    {

                                        // Same handling as the integer codes, applied to every
                                        // other destination type, text columns included. An
                                        // integer-typed mapper field in a text column therefore
                                        // also loses its dots, commas and spaces.
                                        lstrFieldData = lstrFieldData.Replace(".", string.Empty);
                                        lstrFieldData = lstrFieldData.Replace(",", string.Empty);
                                        lstrFieldData = lstrFieldData.Replace(" ", string.Empty);

                                        lstrFieldData = DataFormatting.GetMinusInFront(lstrFieldData);
                                    }

                                    if (lstrFieldData.Trim().Length > 0)
                                    {
                                        lObjData[liCol] = lstrFieldData;
                                    }
                                    else
                                    {
                                        lObjData[liCol] = System.DBNull.Value;
                                    }
                                    break;
                                }
                        }

                    }


                }
                // The array is added by position, matching the SELECT column order; a null slot
                // takes the column's default value.
                dtDestinationResult.Rows.Add((object[])lObjData);
            }

        }

        /// <summary>
        /// Gets the result for the query execution with the field manager.
        /// </summary>
        /// <param name="padrMapperRow">Mapped fields.</param>
        /// <param name="pintTableOrFieldIndex">List of indexes of the query result corresponding to each mapped file row.</param>
        /// <param name="pobjQueryResultDetail">Query result.</param>
        /// <param name="dtDestinationResult">Result destination reference.</param>
        /// <param name="dtResultSourceDetail">Result destination details.</param>
        private void GetResultDataForWFM(DataRow[] padrMapperRow, int[] pintTableOrFieldIndex, QueryResultDetail pobjQueryResultDetail,DataTable dtDestinationResult,DataTable dtResultSourceDetail)
        {
            // With the field manager, the whole result is a single DifferentDataTableCollection at
            // AlQueryResult[0]. Its rows are text lines of separated fields, and one record may
            // span several lines, so records are rebuilt before mapping.
            CultureInfo culEnUs = DataFormatting.GetENUSCulture();
            DifferentDataTableCollection ldtDTCColl = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
            string[] lstrSplittedArray=null;    
            int intRowCountInMapper = padrMapperRow.Length;
            if (ldtDTCColl.RowCount > 0)
            {
                bool lblnIsReadToCompleteRow=true;
                string lstrConCatString=string.Empty;
                int lintNoOfRowInDataTable=ldtDTCColl.RowCount;
                for (int lintCounter = 0; lintCounter < lintNoOfRowInDataTable; lintCounter++)
                {
                    try
                    {
                        lstrSplittedArray = null;
                        String lstrCompleteRowData = ldtDTCColl.GetRowData(lintCounter);
                        // Embedded null characters become spaces, and the per-field Trim below
                        // then removes them at the ends of a value.
                        lstrCompleteRowData=lstrCompleteRowData.Replace("\0"," ");
                        if (lblnIsReadToCompleteRow)
                        {
                            lstrConCatString = string.Empty;
                            lstrConCatString = lstrCompleteRowData;
                        }
                        else
                        {
                            lstrConCatString += lstrCompleteRowData;
                        }
                        // Only the first character of StrResultSeparator is used to split. A
                        // record is complete once it holds at least as many separators as there
                        // are fields. With 3 fields and '|', "a|b|" has 2 separators, so the next
                        // line "c|" is appended, and "a|b|c|" with 3 separators is processed.
                        lstrSplittedArray = lstrConCatString.Split(new char[] { pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0] });
                        if ((lstrSplittedArray.Length - 1) < pobjQueryResultDetail.AstrFieldList.Length)
                        {
                            lblnIsReadToCompleteRow = false;
                            continue;
                        }
                        lblnIsReadToCompleteRow = true;
                        
                        object[] lObjData = new object[intRowCountInMapper];
                        
                        for (int lintCol = 0; lintCol < intRowCountInMapper; lintCol++)
                        {
                            string lstrSourceField = padrMapperRow[lintCol][MapperDataFields.MappedColumn.ToString()].ToString().Replace('.', '_');
                            
                            string lstrFieldData = string.Empty;
                            int intIndex=pintTableOrFieldIndex[lintCol];

                            // The index from GetRowFieldIndex picks a part of the split record,
                            // and the same index is used for the field and caption lists below.
                            lstrFieldData = lstrSplittedArray[intIndex].Trim();

                            // When a field's name differs from its caption,
                            // StrHRClusterFieldIdentifier is put in front of the trimmed value.
                            if (pobjQueryResultDetail.AstrFieldList[intIndex].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[intIndex]))
                            {
                                lstrFieldData = lstrSplittedArray[intIndex].Trim();
                            }
                            else
                            {
                                lstrFieldData = pobjQueryResultDetail.StrHRClusterFieldIdentifier + lstrSplittedArray[intIndex].Trim();
                            }
                            DataRow[] ldrDestinationRow = dtResultSourceDetail.Select("FieldName='" + lstrSourceField + "'");

                            if (ldrDestinationRow.Length > 0)
                            {
                                switch (ldrDestinationRow[0]["FieldType"].ToString().ToUpper())
                                {

                                    case ("7"): // Date Time
                                        {
                                            // changing the decimal type which is getting from mapper saved
                                            string completeDate = padrMapperRow[lintCol][MapperDataFields.FieldType.ToString()].ToString();//it coming as string from the query extractor,Changing here
                                            if (completeDate.ToUpper() == "DATE" && lstrFieldData.Length == 8)
                                            {
                                                string pstrDateTime = ConvertToAccessDateFormat(lstrFieldData);
                                                if (pstrDateTime == "null")
                                                {
                                                    lObjData[lintCol] = System.DBNull.Value;
                                                    break;
                                                }

                                                lObjData[lintCol] = pstrDateTime;
                                            }
                                            break;
                                        }
                                    case ("5"): // Double/Currency
                                        {
                                            // Unlike the other path, commas are not replaced here,
                                            // so the value must already use a dot as its decimal
                                            // mark for the en-US parse.
                                            if (lstrFieldData.Trim().Length > 0)
                                            {
                                                lstrFieldData = DataFormatting.GetMinusInFront(lstrFieldData);
                                                lObjData[lintCol] = Convert.ToDouble(lstrFieldData, culEnUs);
                                            }
                                            else
                                            {
                                                lObjData[lintCol] = System.DBNull.Value;
                                            }
                                            break;
                                        }
                                    case ("3"):
                                    case ("2"):
                                    case ("17"):
                                        {
                                            // Integer and all other columns take the trimmed text
                                            // unchanged, and an empty text becomes DBNull.
                                            if (lstrFieldData.Trim().Length > 0)
                                            {
                                                lObjData[lintCol] = lstrFieldData;
                                            }
                                            else
                                            {
                                                lObjData[lintCol] = System.DBNull.Value;
                                            }
                                            break;
                                        }
                                    default:
                                        {
                                            if (lstrFieldData.Trim().Length > 0)
                                            {
                                                lObjData[lintCol] = lstrFieldData;
                                            }
                                            else
                                            {
                                                lObjData[lintCol] = System.DBNull.Value;
                                            }
                                            break;
                                        }
                                }

                            }

                        }
                        dtDestinationResult.Rows.Add((object[])lObjData);
                    }
                    catch (ERPException pobjERPEx)
                    {
                        // An ERPException only logs the record number and text; that record is
                        // dropped and the loop continues. Any other exception is logged the same
                        // way and rethrown, which ends the chunk.
                        log.Error("Description : " + lintCounter.ToString() + " " + lstrConCatString);
                        log.Error("Exception message: " + pobjERPEx.ABAPException);
                        log.Error(pobjERPEx.StackTrace);
                    }
                    catch (Exception pobjEx)
                    {
                        log.Error("Description : " + lintCounter.ToString() + " " + lstrConCatString);
                        log.Error("Exception message: " + pobjEx.Message);
                        log.Error(pobjEx.StackTrace);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// This method gets the log data string.
        /// </summary>
        /// <param name="pRunLogInfoStruct">Log data.</param>
        /// <returns>Log data string.</returns>
        private static string GetLogData(ref RunLogInfoStruct pRunLogInfoStruct)
        {
            // The log string is cut to 255 characters, the minimum log column size that
            // ValidateLogColumnTypeAndSize demands, so a 300-character log keeps its first 255.
            // Each apostrophe is then doubled for the SQL literal.
            StringBuilder lsbLogData = ResultWriter.GetLogString(pRunLogInfoStruct);

            if (lsbLogData.ToString().Length > 255)
            {
                lsbLogData = new StringBuilder(lsbLogData.ToString().Substring(0, 255));
            }

            lsbLogData = lsbLogData.Replace("'", "''");
            return lsbLogData.ToString();
        }

        /// <summary>
        /// Verify the security permissions of the file.
        /// </summary>
        /// <param name="pstrFileName">File name.</param>
        /// <param name="fileSystemRight">Right to be checked.</param>
        /// <returns>True is file security permission is fine for the specified right.</returns>
        private static bool CheckFileSystemPermission(string pstrFileName, FileSystemRights fileSystemRight)
        {
            // Reads explicit and inherited rules as account names and examines only deny rules
            // whose identity equals the current Windows user's name, ignoring case. A matching
            // deny rule returns false when all of its rights bits lie within the requested right;
            // otherwise the result is true.
            FileSecurity fileSuity = File.GetAccessControl(pstrFileName);
            AuthorizationRuleCollection authRuleCollection = fileSuity.GetAccessRules(true, true, typeof(NTAccount));
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            foreach (FileSystemAccessRule fileRule in authRuleCollection)
            {
                if (fileRule.IdentityReference.Value.ToUpper() == currentIdentity.Name.ToUpper() &&
                    fileRule.AccessControlType == AccessControlType.Deny)
                {
                    if ((fileRule.FileSystemRights | fileSystemRight) == fileSystemRight)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This returns the various type of connection string depending on the access file extension.
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        private string GetConnectionString(string strFileName)
        {            
            FileInfo objFileInfo = new FileInfo(strFileName);
            string lstrConnQuery = string.Empty;

            // The provider follows the extension: .mdb, .mdw and .mda use Jet 4.0, and .accdb uses
            // ACE 12.0. A set password is passed as the database password; without one, the admin
            // user with an empty password is used. Any other extension returns an empty string.
            switch (objFileInfo.Extension.ToLower())
            {
                case (".mdb"):
                case (".mdw"):
                case (".mda"):
                {
                    if (_password.Length > 0)
                    {
                        lstrConnQuery = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + strFileName + ";Jet OLEDB:Database Password=" + _password + ";Persist Security Info=False;";
                    }
                    else
                    {
                        lstrConnQuery = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + strFileName + ";User Id=admin;Password=;Persist Security Info=False;";
                    }
                    break;
                }
                case (".accdb"):
                {
                    if (_password.Length > 0)
                    {
                        lstrConnQuery = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + strFileName + ";Jet OLEDB:Database Password=" + _password + ";Persist Security Info=False;";
                    }
                    else
                    {
                        lstrConnQuery = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + strFileName + ";User Id=admin;Password=;Persist Security Info=False;";
                    }
                    break;
                }
            }
            return lstrConnQuery;
        }

        /// <summary>
        /// This method validates the table name.
        /// </summary>
        /// <returns>True if table name is valid.</returns>
        private bool ValidateTableName()
        {
            // Rejects an empty name, a name over 65 characters, and a name containing any of . ! '
            // " [ ]. So "Sales Data" passes and "Sales.Data" fails, and no accepted name can end
            // the [..] quoting early.
            if (ResultDestination.Length > 65 || ResultDestination.Length == 0)
            {
                return false;
            }

            string lstrTableNameAppendChar = ".!'\"[]";
            foreach (char lobjChar in lstrTableNameAppendChar.ToCharArray())
            {
                if (ResultDestination.IndexOf(lobjChar) != -1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This method checks whether the given table exists in the specified access file.
        /// </summary>
        /// <param name="pstrTableName">Table name to be checked.</param>
        /// <returns>True if the table name exists.</returns>
        private bool TableExists(string pstrTableName)
        {
            // The restriction keeps only schema rows of type TABLE, so a linked or pass-through
            // table listed by GetResultSourceList is not found here.
            mobjArrRestriction = new object[] { null, null, null, "TABLE" };
            try
            {
                OpenConnection();
                mobjDataTable = mobjConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, mobjArrRestriction); 
            }
            catch (Exception pobjEx)
            {
                // Any open or schema failure is replaced by the generic cannot-open message; the
                // original exception goes to the log.
                log.Error("Error occurred in opening connection/getting schema of access file", pobjEx);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_File_NotOpen_Permissions_Corrupt);
            }
          
            if (mobjDataTable.Rows.Count == 0)
            {
                
                return false;
            }
            else
            {
                foreach (DataRow ldrRow in mobjDataTable.Rows)
                {
                    // The match is exact and case-sensitive. It compares against
                    // ResultDestination, which is the name ValidateResultWriter passes in.
                    if (ldrRow["TABLE_NAME"].Equals(ResultDestination))
                    {
                       
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method gets the table fields detail for the given table. Not all the columns for the specified table are collected, instead only 3 columns will be collected into a destinationTableFieldsDetail table.
        /// </summary>
        /// <param name="pstrTableName">Table name for which the details is required.</param>
        /// <returns>Destination table field detail.</returns>
        private DataTable GetTableFieldsDetail(string pstrTableName)
        {
            // Copies each column's name, its OLE DB type code as text, and its nullability; the
            // validators and converters then filter this table by FieldName. An empty table is
            // returned when the connection is not open.
            DataTable ldtTableFieldDetail = new DataTable("TableFieldDetails");
            ldtTableFieldDetail.Columns.Add(ResultSourceDetailColumns.FieldName.ToString(), typeof(string));
            ldtTableFieldDetail.Columns.Add(ResultSourceDetailColumns.FieldType.ToString(), typeof(string));
            ldtTableFieldDetail.Columns.Add(ResultSourceDetailColumns.IsNullable.ToString(), typeof(Boolean));

            mobjArrRestriction = new object[] { null, null, pstrTableName, null };
            if (this.mobjConnection.State == ConnectionState.Open)
            {
                mobjDataTable = mobjConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, mobjArrRestriction);                
                // The schema table is read before this call because GetAutoNumberColumn reopens
                // the connection. The column equal to the returned text, ignoring case, is left
                // out, so it is not checked as required and a mapper entry for it is reported as
                // not found.
                string lstrAutoNumberColumn = GetAutoNumberColumn(pstrTableName);
                foreach (DataRow ldrRow in mobjDataTable.Rows)
                {
                    if (String.Compare(ldrRow["COLUMN_NAME"].ToString(), lstrAutoNumberColumn, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        short lshDataType = 0;
                        short.TryParse(ldrRow["DATA_TYPE"].ToString(), out lshDataType);
                        DataRow ldrNewRow = ldtTableFieldDetail.NewRow();
                        ldrNewRow[ResultSourceDetailColumns.FieldName.ToString()] = ldrRow["COLUMN_NAME"].ToString();
                        ldrNewRow[ResultSourceDetailColumns.FieldType.ToString()] = ldrRow["DATA_TYPE"].ToString();
                        // IS_NULLABLE is turned into text and parsed back as a Boolean, so the
                        // provider value must read True or False.
                        ldrNewRow[ResultSourceDetailColumns.IsNullable.ToString()] = Convert.ToBoolean(ldrRow["IS_NULLABLE"].ToString());
                        ldtTableFieldDetail.Rows.Add(ldrNewRow);
                    }
                }
            }
            return ldtTableFieldDetail;
        }

        /// <summary>
        /// This method validates the existence of the mapped field and its type in the destination table.
        /// </summary>
        /// <param name="pdtMappedTable">Mapped fields.</param>
        /// <param name="pdtSourceTableDetail">Destination table details.</param>
        private static void ValidateMappedColExistenceAndType(DataTable pdtMappedTable, DataTable pdtSourceTableDetail)
        {
            // Each mapper row with a mapped column must name a destination column whose type code
            // fits the mapper type: INT16 needs 2, INT32 3, BYTE 17, DOUBLE and DECIMAL 5, STRING
            // and TIME 130, DATE 7. Any other mapper type never matches.
            string lstrColumnNotFound = string.Empty;
            string lstrDataTypeMissmatched = string.Empty;
            bool lblnDataTypeMatched = false;
            
            foreach (DataRow ldrRow in pdtMappedTable.Rows)
            {
                lblnDataTypeMatched = false;
                string lstrMappedColumn = ReplaceDotWithUnderScore(ldrRow[MapperDataFields.MappedColumn.ToString()].ToString());
                if (lstrMappedColumn.Length > 0)
                {
                    DataRow[] ldrDestinationFoundRows = pdtSourceTableDetail.Select(ResultSourceDetailColumns.FieldName.ToString() + "='" + lstrMappedColumn + "'");
                    if (ldrDestinationFoundRows.Length == 0)
                    {
                        lstrColumnNotFound += lstrColumnNotFound.Length == 0 ? ldrRow[MapperDataFields.MappedColumn.ToString()].ToString() : ", " + ldrRow[MapperDataFields.MappedColumn.ToString()].ToString();
                    }
                    else
                    {
                        switch (ldrRow[MapperDataFields.FieldType.ToString()].ToString().ToUpper())
                        {
                            case "INT16":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "2", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "INT32":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "3", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "BYTE":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "17", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "DOUBLE":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "5", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "DECIMAL":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "5", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "TIME":
                            case "STRING":
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "130", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                break;
                            case "DATE":
                                #region Datetime
                                if (String.Compare(ldrDestinationFoundRows[0][ResultSourceDetailColumns.FieldType.ToString()].ToString(), "7", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    lblnDataTypeMatched = true;
                                }
                                #endregion
                                break;
                            default:
                                break;
                        }
                    }
                    // The flag also stays false for a missing column, so that column enters the
                    // mismatch list too. The not-found error is thrown first, though, and names
                    // only the missing columns, in the mapper's dotted spelling.
                    if (!lblnDataTypeMatched)
                    {
                        lstrDataTypeMissmatched += lstrDataTypeMissmatched.Length == 0 ? ldrRow[MapperDataFields.MappedColumn.ToString()].ToString() : ", " + ldrRow[MapperDataFields.MappedColumn.ToString()].ToString();
                    }
                }
            }
            if (lstrColumnNotFound.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ValidateMappedColumn, lstrColumnNotFound));
            }
            else if (lstrDataTypeMissmatched.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_DataTypeMissMatch, lstrDataTypeMissmatched));
            }
        }

        /// <summary>
        /// This method verifies that a required mapped field has data to be inserted.
        /// </summary>
        /// <param name="pdtMappedTable">Mapped field detail.</param>
        /// <param name="pdtSourceTableDetail">Destination table details.</param>
        private void VerifyIsRequireField(DataTable pdtMappedTable, DataTable pdtSourceTableDetail)
        {
            // Every non-nullable destination column must be covered by the mapper. All uncovered
            // names are joined with commas into a single exception.
            string lstrErrorDesc = string.Empty;

            foreach (DataRow ldrDataRow in pdtSourceTableDetail.Rows)
            {
                if (!(Boolean)ldrDataRow[ResultSourceDetailColumns.IsNullable.ToString()])
                {
                    string lstrFieldName = ldrDataRow[ResultSourceDetailColumns.FieldName.ToString()].ToString();
                    // Every underscore is replaced, so a column named A_B_C is looked for in the
                    // mapper as A.B.C.
                    lstrFieldName = lstrFieldName.Replace('_', '.');
                   
                    DataRow[] ldrFoundRows = pdtMappedTable.Select(MapperDataFields.FieldName.ToString() + "='" + lstrFieldName + "' OR " + MapperDataFields.FieldName.ToString() + "='" + ldrDataRow[ResultSourceDetailColumns.FieldName.ToString()].ToString() + "'");
                    // A required column passes if some mapper row's FieldName equals the column
                    // name or its dotted form. Type 11 columns are left out, as the existing note says.
                    if (ldrFoundRows.Length == 0 && 
                        ldrDataRow[ResultSourceDetailColumns.FieldType.ToString()].ToString()!="11")//dont check for identity column
                    {
                        lstrErrorDesc += lstrErrorDesc.Length == 0 ? ldrDataRow[ResultSourceDetailColumns.FieldName.ToString()].ToString() : ", " + ldrDataRow[ResultSourceDetailColumns.FieldName.ToString()].ToString();
                    }
                }
            }

            if (lstrErrorDesc.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_FieldRequired, ResultDestination, lstrErrorDesc));
            }
        }

        /// <summary>
        /// Gets the auto number column for the given table name.
        /// </summary>
        /// <param name="pstrTableName">Table name to be checked.</param>
        /// <returns>An empty string if no auto number column exists, otherwise the column names are returned seperated by comma</returns>
        private string GetAutoNumberColumn(string pstrTableName)
        {
            // The schema of an empty SELECT provides the provider's AutoIncrement flags. The names
            // of all such columns are joined with commas, and an empty string means there are
            // none.
            string lstrAutoNumberColumn = string.Empty;

            // Opening here closes any connection opened earlier, so callers must not hold a
            // transaction at this point.
            OpenConnection();
            if (this.mobjConnection.State == ConnectionState.Open)
            {
                OleDbDataAdapter ldaAdapter = new OleDbDataAdapter("SELECT * FROM [" + pstrTableName + "] WHERE 1=0", mobjConnection);
                DataTable ldtTable = ldaAdapter.FillSchema(new DataTable(), SchemaType.Source);

                for (int lintCounter = 0; lintCounter < ldtTable.Columns.Count; lintCounter++)
                {
                    if (ldtTable.Columns[lintCounter].AutoIncrement)
                    {
                        lstrAutoNumberColumn += lstrAutoNumberColumn.Length == 0 ? ldtTable.Columns[lintCounter].Caption : "," + ldtTable.Columns[lintCounter].Caption;
                    }
                }
            }

            return lstrAutoNumberColumn;
        }

        /// <summary>
        /// This method converts the data time in to access datetime fromat and string returns it.
        /// </summary>
        /// <param name="pstrDateTime"></param>
        private string ConvertToAccessDateFormat(string pstrDateTime)
        {
            try
            {
                 // Expects eight digits in year, month, day order: characters 1 to 4 are the year,
                 // 5 to 6 the month, and 7 to 8 the day. An invalid part, such as month 13, throws
                 // inside the try and yields "null".
                 DateTime ldtDateTime= new DateTime(Convert.ToInt32(pstrDateTime.Substring(0,4)), Convert.ToInt32(pstrDateTime.Substring(4, 2)), Convert.ToInt32(pstrDateTime.Substring(6, 2)), 0, 0, 0);
                 if (ldtDateTime < mdtAccessMinDate || ldtDateTime>DateTime.MaxValue)
                 {
                     return "null";
                 }

                // A valid date is wrapped in # marks and written with the current culture's short
                // date pattern.
                return "#" + ldtDateTime.ToShortDateString( )+ "#";
            }
            catch (Exception  pobjEx)
            {
                log.Error("Error occurred in converting the string '" + pstrDateTime + "' to date format",pobjEx);
                return "null";
            }

        }

        /// <summary>
        /// Replaces all the occurance of '.' with '_'
        /// </summary>
        /// <param name="pstrFieldName"></param>
        private static string ReplaceDotWithUnderScore(string pstrFieldName)
        {
            // Turns mapper column names into destination names, so "A.B.C" becomes "A_B_C".
            pstrFieldName = pstrFieldName.Replace('.', '_');
            return pstrFieldName;
        }

        /// <summary>
        /// This method checks whether the mapped field contains any primary key column in the destination table.
        /// </summary>
        /// <param name="pdtMappedTable">Mapped field details.</param>
        private void ValidateMappedColumnPrimaryKey(DataTable pdtMappedTable)
        {
            // Fills at most one row of the mapped columns with key information on the connection
            // that is already open. If the resulting table reports any primary key column, all
            // such columns are named in the error and the write stops.
            string lstrPrimaryKeyColumnMissingMsg = string.Empty;
           
            string lstrSelectStatementFromMapperData = GetSelectStatementFromMapperData(pdtMappedTable);
            DataTable ldtResultDestination = new DataTable(ResultDestination);
            new OleDbDataAdapter(lstrSelectStatementFromMapperData, this.mobjConnection) { MissingSchemaAction = MissingSchemaAction.AddWithKey }.Fill(ldtResultDestination);

            DataColumn[] ldrPrimaryKeys = ldtResultDestination.PrimaryKey;
            if (ldrPrimaryKeys.Length > 0)
            {
                foreach (DataColumn ldrCol in ldrPrimaryKeys)
                {
                    lstrPrimaryKeyColumnMissingMsg += lstrPrimaryKeyColumnMissingMsg.Length == 0 ? ldrCol.ColumnName : ", " + ldrCol.ColumnName;
                }
            }
           
            if (lstrPrimaryKeyColumnMissingMsg.Length > 0)
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ACCESS_MappedFieldPrimaryKeyError, lstrPrimaryKeyColumnMissingMsg, ResultDestination));
                
            }
        }

        /// <summary>
        /// Gets the Select query depending on the provided mapper file data.
        /// </summary>
        /// <param name="pdtbMapperData">Mapper file data.</param>
        /// <returns>Select sql that includes the selected fields in the mapper.</returns>
        private string GetSelectStatementFromMapperData(DataTable pdtbMapperData)
        {
            // Unlike the per-chunk SELECT, this one fetches TOP 1 and skips mapper rows whose
            // mapped column is empty.
            string lstrSelectStatement = "SELECT Top 1 ";
            string lstrFieldNames = string.Empty;
            foreach (DataRow ldrMapperRow in pdtbMapperData.Rows)
            {
                if (ldrMapperRow[MapperDataFields.MappedColumn.ToString()] != null && ldrMapperRow[MapperDataFields.MappedColumn.ToString()].ToString().Length > 0)
                {
                    string lstrMappedField = ReplaceDotWithUnderScore(ldrMapperRow[MapperDataFields.MappedColumn.ToString()].ToString());
                    lstrFieldNames += lstrFieldNames.Length == 0 ? "[" + lstrMappedField + "]" : ", [" + lstrMappedField + "]";
                }
            }
            lstrSelectStatement += lstrFieldNames + " FROM [" + ResultDestination + "]";
            return lstrSelectStatement;
        }

        /// <summary>
        /// This method validates whether the log column is of character type and length is 255.
        /// </summary>
        /// <param name="pstrTableName">The table name where the log cell/col exists.</param>
        /// <param name="pstrLogColName">Log column name.</param>
        /// <returns>Validation errors.</returns>
        private string ValidateLogColumnTypeAndSize(string pstrTableName, string pstrLogColName)
        {
            // Returns an empty string when the connection does not open or the column is not
            // found. Otherwise a size below 255, or an unparsable size read as 0, adds the size
            // message; a type code other than 130 adds the invalid-column message; both can appear
            // together.
            string lstrValidMsg = string.Empty;

            mobjArrRestriction = new object[] { null, null, pstrTableName, null };
            OpenConnection();
            if (mobjConnection.State == ConnectionState.Open)
            {
                mobjDataTable = mobjConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, mobjArrRestriction);
                DataRow[] ldrFoundRow = mobjDataTable.Select("COLUMN_NAME = '" + pstrLogColName + "'");
                if (ldrFoundRow.Length > 0)
                {
                    short lintColumnSize = 0;
                    short.TryParse(ldrFoundRow[0]["CHARACTER_MAXIMUM_LENGTH"].ToString(), out lintColumnSize);
                    if (lintColumnSize < 255)
                    {
                        lstrValidMsg = string.Format(AthenaEngineResource.QR_IDM_Access_LogColumnSize, lintColumnSize);
                    }

                    int lintDatatType = 0;
                    int.TryParse(ldrFoundRow[0]["DATA_TYPE"].ToString(), out lintDatatType);
                    if (lintDatatType != 130)
                    {
                        lstrValidMsg += AthenaEngineResource.QR_IDM_InvalidLogColumn;
                    }
                }
            }
            return lstrValidMsg;
        }

        /// <summary>
        /// Get the list of tables from the access file.
        /// </summary>
        /// <returns></returns>
        public string[] GetResultSourceList()
        {
            // Returns null when the file does not exist. The first pass counts rows whose fourth
            // schema column, TABLE_TYPE, is TABLE, LINK or PASS-THROUGH, to size the array; the
            // second pass copies those names, so rows of any other type are left out.
            mstrArrReturnValue = null;
            try
            {
                if (ResultFileExist())
                {
                mintCounter = 0;
               
                mobjArrRestriction = new object[] { null, null, null, null };
                
                OpenConnection();
                mobjDataTable = mobjConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, mobjArrRestriction);
                short lshCount = 0;
                foreach (DataRow ldrTable in mobjDataTable.Rows)
                {
                    if (ldrTable.ItemArray[3].ToString() == "TABLE" || ldrTable.ItemArray[3].ToString() == "LINK" || ldrTable.ItemArray[3].ToString() == "PASS-THROUGH")
                    {
                        lshCount++;
                    }
                }
               
                mstrArrReturnValue = new string[lshCount];
                foreach (DataRow ldrTable in mobjDataTable.Rows)
                {
                  
                    if (ldrTable.ItemArray[3].ToString() == "TABLE" || ldrTable.ItemArray[3].ToString() == "LINK" || ldrTable.ItemArray[3].ToString() == "PASS-THROUGH")
                    {
                        mstrArrReturnValue[mintCounter] = ldrTable["TABLE_NAME"].ToString();
                        mintCounter++;
                       
                    }
                    
                }

            }
            }
            catch (Exception pobjEx)
            {
                log.Error("Error occurred in getting schema information", pobjEx);
                // The resource text and the original message are joined directly, and the
                // connection is closed in the finally block either way.
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ACCESS_Err_TableList + pobjEx.Message);
            }
            finally
            {
                CloseConnection();
            }

           
            return mstrArrReturnValue;
        }

        /// <summary>
        /// Builds the list of log column choices. Entry 0 is a single space, and mintCounter starts
        /// at 1 to keep that slot; columns of type code 130 follow in schema order.
        /// </summary>
        public string[] GetLogFieldList(string pstrTablename)
        {
            mintCounter = 1;
           
            mobjArrRestriction = new object[] { null, null, pstrTablename, null };

            OpenConnection();
            if (mobjConnection.State == ConnectionState.Open)
            {
                mobjDataTable = mobjConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, mobjArrRestriction);
                // The array is sized for every column plus one, so the entries after the last
                // match stay null. An empty array is returned when the connection does not open.
                mstrArrReturnValue = new string[mobjDataTable.Rows.Count + 1];
                mstrArrReturnValue[0] = " ";
                foreach (DataRow ldrColumn in mobjDataTable.Rows)
                {
                    if ((int)ldrColumn["DATA_TYPE"] == 130)//only 255 or above text is supported.memo and bigger will not work
                    {
                        mstrArrReturnValue[mintCounter] = ldrColumn["COLUMN_NAME"].ToString();
                        mintCounter++;
                    }
                }
            }
            else
            {
                mstrArrReturnValue = new string[0];
            }
            return mstrArrReturnValue;
        }
        #endregion
    }
}
