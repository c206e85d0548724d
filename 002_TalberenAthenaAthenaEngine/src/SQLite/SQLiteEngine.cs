/*
 * Stages query data in a SQLite database file owned by one engine instance, and reads that data
 * back. The constructor picks a folder, names the file after the given GUID and deletes any old
 * file with that name. The fill methods create a table of text columns with an index on the given
 * join fields and insert rows. They insert either through positional parameters from a DataSet or
 * through a data adapter from a DataTable. The read methods run SQL supplied by the caller for a
 * count, a full result or a LIMIT-based chunk, and DeleteRecords runs any other statement. Each
 * call opens the one connection under the shared static lock and closes it before returning.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;
using log4net;

namespace Talberen.Athena.AthenaEngine.SQLite
{
    public class SQLiteEngine
    {
        /// <summary>
        /// The one connection to this engine's file. The constructor creates it closed, and each
        /// public method opens it and closes it in its finally block, so it is closed between
        /// calls.
        /// </summary>
        private SQLiteConnection mobjSQLiteConn;
        /// <summary>
        /// Reassigned on every call that runs DDL to a fresh command from the connection. No state
        /// is carried in it from one call to the next.
        /// </summary>
        private SQLiteCommand mobjSQLiteCommand;
        private int mintNoOfRecords;
        // A global lock pattern for ensuring that regardless of which SQLiteEngine
        // object on which a method is invoked, all database accesses are serialized
        private static readonly object padlock = new object();
        /// <summary>
        /// When true, these methods return without touching the database:
        /// FillDataBaseWithoutTableCreation (both forms), the DataTable form of
        /// FillDataBaseWithTableCreation, GetQueryResult, DeleteRecords and the two methods that
        /// call it. Their finally blocks still run.
        /// </summary>
        public bool ErrorOccured { get; set; }
        public string ErrorMessage { get; set; }
        private static readonly ILog log = LogManager.GetLogger(typeof(SQLiteEngine));

        /// <summary>
        /// Holds only the folder until the constructor appends the file name. From then on it is
        /// the full file path, which DisposeConnection deletes.
        /// </summary>
        private string mstrDBFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
            @"\TalbeRen\Query\Temp";

        #region Open and Close SQLite Connection

        /// <summary>
        /// Builds the file path from the folder and the GUID. For example, folder "C:\q" and GUID
        /// "abc" give "C:\q\abc.db". An empty or null folder argument keeps the AppData default.
        /// </summary>
        public SQLiteEngine(string pstrDBFilePath, string pstrGUID, int pintNoOfRecords)
        {
            if (!string.IsNullOrEmpty(pstrDBFilePath))
            {
                mstrDBFilePath = pstrDBFilePath;
            }

            // CreateDirectory also creates any missing parent folders, so a nested default path
            // works on first use.
            if (!Directory.Exists(mstrDBFilePath))
            {
                Directory.CreateDirectory(mstrDBFilePath);
            }
            mstrDBFilePath = mstrDBFilePath + @"\" + pstrGUID + ".db";
            // An existing file with the same GUID is removed, so each engine starts with an empty
            // database and the CREATE table statements do not meet tables left from earlier.
            if (File.Exists(mstrDBFilePath))
            {
                File.Delete(mstrDBFilePath);
            }
            // Only the connection object is made here. SQLite creates the file on the first Open
            // in a later method call.
            mobjSQLiteConn = new SQLiteConnection(string.Concat("Data Source=", mstrDBFilePath));
            mintNoOfRecords = pintNoOfRecords;
        }

        /// <summary>
        /// Builds one table whose columns are the columns of every DataTable in the set, placed
        /// side by side in table order. It inserts pintNoOfRecords rows, and row r is made from row
        /// r of each DataTable. Every source table must therefore have at least pintNoOfRecords
        /// rows, or Rows[row] throws.
        /// </summary>
        public void FillDataBaseWithTableCreation(DataSet pdsQueryDataSet, StringCollection pdictTableJoinedFields,
            string pstrTableName, int pintNoOfRecords, int pintNoOfOutputFields)
        {
            lock (padlock)
            {
                try
                {
                    mobjSQLiteConn.Open();
                    mobjSQLiteCommand = mobjSQLiteConn.CreateCommand();
                    string queryCreateTable = "CREATE table [" + pstrTableName + "] (";
                    string queryInsertTable = "INSERT INTO [" + pstrTableName + "] VALUES(";
                    // The index name is "index_" plus the table name with every '/' removed; for
                    // example, "a/b" gives index_ab. GetJoinsFieldList supplies the bracketed
                    // column list.
                    string queryCreateIndex = string.Concat("CREATE INDEX index_", pstrTableName.Replace("/", string.Empty), " ON [",
                        pstrTableName,
                        "] (", GetJoinsFieldList(pdictTableJoinedFields), ")");
                    SQLiteCommand cmdExecutableQueryParams = mobjSQLiteConn.CreateCommand();
                    // One reusable parameter per output column. pintNoOfOutputFields must equal
                    // the total column count across all tables, because the loop below fills
                    // exactly that many slots by position.
                    var parameters = new SQLiteParameter[pintNoOfOutputFields];
                    int index = 0;
                    foreach (DataTable table11 in pdsQueryDataSet.Tables)
                    {
                        foreach (DataColumn column11 in table11.Columns)
                        {
                            // Each column becomes nvarchar of the column's MaxLength, written
                            // as-is. For tables with columns A, B and C the loop builds "CREATE
                            // table [T] ([A] [nvarchar](n) NULL, [B] ..., [C] ...)" and "INSERT
                            // INTO [T] VALUES(?,?,?)".
                            queryCreateTable += string.Concat("[", column11.ColumnName, "] [nvarchar](", column11.MaxLength,
                                ") NULL, ");
                            queryInsertTable += "?,";
                            parameters[index] = cmdExecutableQueryParams.CreateParameter();
                            index++;
                        }
                    }
                    // The loop leaves a trailing ", " after the last column definition and a
                    // trailing "," after the last placeholder. These two checks cut them off
                    // before the closing parentheses are added.
                    if (queryCreateTable.EndsWith(", "))
                        queryCreateTable = queryCreateTable.Substring(0, queryCreateTable.Length - 2);
                    if (queryInsertTable.EndsWith(","))
                        queryInsertTable = queryInsertTable.Substring(0, queryInsertTable.Length - 1);
                    queryCreateTable += ")";
                    queryInsertTable += ")";
                    if (!string.IsNullOrEmpty(queryCreateTable))
                    {
                        mobjSQLiteCommand.CommandText = queryCreateTable;
                        mobjSQLiteCommand.ExecuteNonQuery();
                    }

                    // The index is created on the empty table before any rows are inserted.
                    mobjSQLiteCommand.CommandText = queryCreateIndex;
                    mobjSQLiteCommand.ExecuteNonQuery();
                    // All inserts share one transaction and are committed together at the end. An
                    // exception leaves the transaction uncommitted when it is disposed, so no
                    // partial rows stay.
                    using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                    {
                        cmdExecutableQueryParams.CommandText = queryInsertTable;
                        cmdExecutableQueryParams.Parameters.AddRange(parameters);
                        for (int row = 0; row < pintNoOfRecords; row++)
                        {
                            int index1 = 0;
                            foreach (DataTable table2 in pdsQueryDataSet.Tables)
                            {
                                foreach (DataColumn column2 in table2.Columns)
                                {
                                    // Only the parameter values change from row to row. The
                                    // command text and parameter objects are set once, and the
                                    // values are matched to the "?" placeholders by position.
                                    parameters[index1].Value = table2.Rows[row][column2];
                                    index1++;
                                }
                            }
                            cmdExecutableQueryParams.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Every public method logs the exception and throws it again to the caller.
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    // The caller's DataSet is emptied and disposed on success and on failure
                    // alike, so it cannot be reused after this call.
                    pdsQueryDataSet.Tables.Clear();
                    pdsQueryDataSet.Dispose();
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Creates only the join-field index for an existing table, using the same index name as
        /// the fill methods. SQLite rejects CREATE INDEX when that name already exists, for example
        /// after FillDataBaseWithTableCreation has run for the same table.
        /// </summary>
        public void CreateIndexes(StringCollection pdictTableJoinedFields, string pstrTableName)
        {
            lock (padlock)
            {
                try
                {
                    mobjSQLiteConn.Open();
                    mobjSQLiteCommand = mobjSQLiteConn.CreateCommand();
                    string queryCreateIndex = string.Concat("CREATE INDEX index_", pstrTableName.Replace("/", string.Empty), " ON [",
                        pstrTableName,
                        "] (", GetJoinsFieldList(pdictTableJoinedFields), ")");
                    mobjSQLiteCommand.CommandText = queryCreateIndex;
                    mobjSQLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Appends rows to a table made by an earlier call. The VALUES list carries no column
        /// names, so the set's total column count and order must match the table's columns.
        /// </summary>
        public void FillDataBaseWithoutTableCreation(DataSet pdsQueryDataSet,
            string pstrTableName, int pintNoOfRecords, int pintNoOfOutputFields)
        {
            lock (padlock)
            {
                try
                {
                    if (!ErrorOccured)
                    {
                        mobjSQLiteConn.Open();
                        mobjSQLiteCommand = mobjSQLiteConn.CreateCommand();
                        string queryInsertTable = "INSERT INTO [" + pstrTableName + "] VALUES(";
                        SQLiteCommand cmdExecutableQueryParams = mobjSQLiteConn.CreateCommand();
                        var parameters = new SQLiteParameter[pintNoOfOutputFields];
                        int index = 0;
                        foreach (DataTable table1 in pdsQueryDataSet.Tables)
                        {
                            foreach (DataColumn _ in table1.Columns)
                            {
                                queryInsertTable += "?,";
                                parameters[index] = cmdExecutableQueryParams.CreateParameter();
                                index++;
                            }
                        }
                        if (queryInsertTable.EndsWith(","))
                            queryInsertTable = queryInsertTable.Substring(0, queryInsertTable.Length - 1);
                        queryInsertTable += ")";
                        using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                        {
                            cmdExecutableQueryParams.CommandText = queryInsertTable;
                            cmdExecutableQueryParams.Parameters.AddRange(parameters);
                            for (int row = 0; row < pintNoOfRecords; row++)
                            {
                                int index1 = 0;
                                foreach (DataTable table2 in pdsQueryDataSet.Tables)
                                {
                                    foreach (DataColumn column2 in table2.Columns)
                                    {
                                        parameters[index1].Value = table2.Rows[row][column2];
                                        index1++;
                                    }
                                }
                                cmdExecutableQueryParams.ExecuteNonQuery();
                            }
                            trans.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;

                }
                finally
                {
                    pdsQueryDataSet.Tables.Clear();
                    pdsQueryDataSet.Dispose();
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Creates the table from the DataTable's own name and columns, then inserts its rows
        /// through a data adapter whose INSERT is generated by a command builder, instead of
        /// through hand-built parameters.
        /// </summary>
        public void FillDataBaseWithTableCreation(DataTable pdtQueryDataTable, StringCollection pdictTableJoinedFields)
        {
            lock (padlock)
            {
                try
                {
                    if (!ErrorOccured)
                    {
                        mobjSQLiteConn.Open();
                        mobjSQLiteCommand = mobjSQLiteConn.CreateCommand();
                        string queryCreateTable = "CREATE table [" + pdtQueryDataTable.TableName + "] (";
                        // This SELECT lists every column and is not used to read data. It gives
                        // the command builder the schema it needs to generate the INSERT
                        // statement.
                        string queryInsertTable = "SELECT ";
                        string queryCreateIndex = string.Concat("CREATE INDEX index_", pdtQueryDataTable.TableName.Replace("/", string.Empty),
                            " ON [", pdtQueryDataTable.TableName,
                            "] (", GetJoinsFieldList(pdictTableJoinedFields), ")");
                        foreach (DataColumn column in pdtQueryDataTable.Columns)
                        {
                            queryCreateTable += string.Concat("[", column.ColumnName, "] [nvarchar](", column.MaxLength,
                                ") NULL, ");
                            queryInsertTable = queryInsertTable + "[" + column.ColumnName + "], ";
                        }
                        if (queryCreateTable.EndsWith(", "))
                            queryCreateTable = queryCreateTable.Substring(0, queryCreateTable.Length - 2);
                        if (queryInsertTable.EndsWith(", "))
                            queryInsertTable = queryInsertTable.Substring(0, queryInsertTable.Length - 2);
                        queryCreateTable += ")";
                        // "WHERE 1=2" is never true, so the query returns the column layout with
                        // zero rows. For columns X and Y of table T it reads "SELECT [X], [Y] FROM
                        // [T] WHERE 1=2".
                        queryInsertTable = queryInsertTable + " FROM [" + pdtQueryDataTable.TableName + "] WHERE 1=2";

                        if (!string.IsNullOrEmpty(queryCreateTable))
                        {
                            mobjSQLiteCommand.CommandText = queryCreateTable;
                            mobjSQLiteCommand.ExecuteNonQuery();
                        }
                        mobjSQLiteCommand.CommandText = queryCreateIndex;
                        mobjSQLiteCommand.ExecuteNonQuery();
                        using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                        {
                            using (var dataAdapter = (SQLiteDataAdapter)SQLiteFactory.Instance.CreateDataAdapter())
                            {
                                using (var selectCommand = mobjSQLiteConn.CreateCommand())
                                {
                                    selectCommand.Transaction = trans;
                                    selectCommand.CommandText = queryInsertTable;
                                    dataAdapter.SelectCommand = selectCommand;
                                    using (var commandBuilder = (SQLiteCommandBuilder)SQLiteFactory.Instance.CreateCommandBuilder())
                                    {
                                        commandBuilder.DataAdapter = dataAdapter;
                                        commandBuilder.QuotePrefix = "[";
                                        commandBuilder.QuoteSuffix = "]";
                                        // The generated INSERT uses the same bracket quoting as
                                        // the rest of the class. It is cloned and kept by the
                                        // adapter, so it stays valid after the builder is
                                        // disposed.
                                        using (var insert = (SQLiteCommand)commandBuilder.GetInsertCommand().Clone())
                                        {
                                            // Setting the InsertCommand is all that is required
                                            dataAdapter.InsertCommand = insert;
                                            // Reclaim the resources of the data adapter
                                            commandBuilder.DataAdapter = null;
                                            var dbDataTable = new DataTable(pdtQueryDataTable.TableName);
                                            // Fill runs the zero-row SELECT, so dbDataTable
                                            // receives columns but no rows.
                                            dataAdapter.Fill(dbDataTable);

                                            // Push all rows from table to database
                                            var dataTable = pdtQueryDataTable.Copy();
                                            // Update inserts only rows whose RowState is Added.
                                            // Rows already accepted in the caller's table are not
                                            // written. Update works on a copy, so row states
                                            // change only in the copy.
                                            dataAdapter.Update(dataTable);
                                            trans.Commit();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    // The caller's DataTable is cleared and disposed whatever the outcome.
                    pdtQueryDataTable.Clear();
                    pdtQueryDataTable.Dispose();
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Appends the DataTable's rows to an existing table of the same name, using the same
        /// zero-row SELECT and generated INSERT as the creating overload. The DataTable's column
        /// names must exist in that table.
        /// </summary>
        public void FillDataBaseWithoutTableCreation(DataTable pdtQueryDataTable)
        {
            lock (padlock)
            {
                try
                {
                    if (!ErrorOccured)
                    {
                        mobjSQLiteConn.Open();
                        mobjSQLiteCommand = mobjSQLiteConn.CreateCommand();
                        string queryInsertTable = "SELECT ";
                        foreach (DataColumn column in pdtQueryDataTable.Columns)
                        {
                            queryInsertTable = queryInsertTable + "[" + column.ColumnName + "], ";
                        }
                        if (queryInsertTable.EndsWith(", "))
                            queryInsertTable = queryInsertTable.Substring(0, queryInsertTable.Length - 2);
                        queryInsertTable = queryInsertTable + " FROM [" + pdtQueryDataTable.TableName + "] WHERE 1=2";
                        using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                        {
                            using (var dataAdapter = (SQLiteDataAdapter)SQLiteFactory.Instance.CreateDataAdapter())
                            {
                                using (var selectCommand = mobjSQLiteConn.CreateCommand())
                                {
                                    selectCommand.Transaction = trans;
                                    selectCommand.CommandText = queryInsertTable;
                                    dataAdapter.SelectCommand = selectCommand;
                                    using (var commandBuilder = (SQLiteCommandBuilder)SQLiteFactory.Instance.CreateCommandBuilder())
                                    {
                                        commandBuilder.DataAdapter = dataAdapter;
                                        commandBuilder.QuotePrefix = "[";
                                        commandBuilder.QuoteSuffix = "]";
                                        using (var insert = (SQLiteCommand)commandBuilder.GetInsertCommand().Clone())
                                        {
                                            // Setting the InsertCommand is all that is required
                                            dataAdapter.InsertCommand = insert;
                                            // Reclaim the resources of the data adapter
                                            commandBuilder.DataAdapter = null;
                                            var dbDataTable = new DataTable(pdtQueryDataTable.TableName);
                                            dataAdapter.Fill(dbDataTable);

                                            // Push all rows from table to database
                                            var dataTable = pdtQueryDataTable.Copy();
                                            dataAdapter.Update(dataTable);
                                            trans.Commit();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    pdtQueryDataTable.Clear();
                    pdtQueryDataTable.Dispose();
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Runs a scalar query such as a COUNT and returns its value as an int. It returns 0 when
        /// the result does not parse as a number.
        /// </summary>
        public int GetQueryResultNoOfRecords(string pstrQueryString)
        {
            long noOfRec = -1;
            int returnValue = 0;
            lock (padlock)
            {
                try
                {
                    mobjSQLiteConn.Open();
                    using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                    {
                        using (var command = mobjSQLiteConn.CreateCommand())
                        {
                            command.Transaction = trans;
                            command.CommandText = pstrQueryString;
                            // ExecuteScalar's result is turned into text and parsed. When parsing
                            // fails, TryParse sets noOfRec to 0, and that value is what gets
                            // returned.
                            long.TryParse(command.ExecuteScalar().ToString(), out noOfRec);
                            // Counts above int.MaxValue are clamped: 3000000000 returns
                            // 2147483647. Smaller values pass through int.TryParse unchanged.
                            if (noOfRec > int.MaxValue)
                                returnValue = int.MaxValue;
                            else
                            {
                                int.TryParse(noOfRec.ToString(), out returnValue);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    mobjSQLiteConn.Close();
                }
            }
            // Closes the connection after counting; the next read opens it again.
            CloseSQLLiteConnection();
            return returnValue;
        }

        /// <summary>
        /// Runs a caller-supplied SELECT and loads every returned row into a new table named
        /// "Table0". It returns null when ErrorOccured is true.
        /// </summary>
        public DataTable GetQueryResult(string pstrQueryString)
        {
            DataTable dtQueryResults = null;
            lock (padlock)
            {
                try
                {
                    if (!ErrorOccured)
                    {
                        mobjSQLiteConn.Open();
                        using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                        {
                            using (var dataAdapter = (SQLiteDataAdapter)SQLiteFactory.Instance.CreateDataAdapter())
                            {
                                using (var selectCommand = mobjSQLiteConn.CreateCommand())
                                {
                                    selectCommand.Transaction = trans;
                                    selectCommand.CommandText = pstrQueryString;
                                    dataAdapter.SelectCommand = selectCommand;
                                    using (var commandBuilder = (SQLiteCommandBuilder)SQLiteFactory.Instance.CreateCommandBuilder())
                                    {
                                        commandBuilder.DataAdapter = dataAdapter;
                                        commandBuilder.QuotePrefix = "[";
                                        commandBuilder.QuoteSuffix = "]";
                                        dtQueryResults = new DataTable("Table0");
                                        dataAdapter.Fill(dtQueryResults);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    mobjSQLiteConn.Close();
                }
            }
            return dtQueryResults;
        }

        /// <summary>
        /// Adds SQLite's "LIMIT offset,count" to the query. pintSkipIndex is the number of rows to
        /// skip and pintChunkIndex is the number of rows returned. For example, 100 and 50 give
        /// "LIMIT 100,50", which covers rows 101 to 150. The query must not already end in a LIMIT
        /// clause or a semicolon.
        /// </summary>
        public DataTable GetChunkFromDB(string pstrQueryString, int pintSkipIndex, int pintChunkIndex)
        {
            int skipIndex = pintSkipIndex;
            int limitIndex = pintChunkIndex;
            string query = pstrQueryString + " LIMIT " + skipIndex.ToString() + "," + limitIndex.ToString();
            return GetQueryResult(query);
        }

        /// <summary>
        /// Runs any non-query statement in its own transaction and commits it. Other methods here
        /// use it for DROP and copy statements as well as deletes.
        /// </summary>
        public void DeleteRecords(string pstrTableRecordsDeleteQuery)
        {

            lock (padlock)
            {
                try
                {
                    if (!ErrorOccured)
                    {
                        mobjSQLiteConn.Open();
                        using (SQLiteTransaction trans = mobjSQLiteConn.BeginTransaction())
                        {
                            using (var command = mobjSQLiteConn.CreateCommand())
                            {
                                command.Transaction = trans;
                                command.CommandText = pstrTableRecordsDeleteQuery;
                                command.ExecuteNonQuery();
                                trans.Commit();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw ex;
                }
                finally
                {
                    mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Runs the given copy statement through DeleteRecords. The lock is already held here, and
        /// C# locks are reentrant on the same thread, so the inner lock in DeleteRecords does not
        /// block.
        /// </summary>
        public void CopyQueryResultInDB(string pstrCopyQueryResultQuery)
        {
            lock (padlock)
            {
                if (!ErrorOccured)
                {
                    DeleteRecords(pstrCopyQueryResultQuery);
                }
            }
        }

        /// <summary>
        /// The table name is added to the statement without brackets, so it must already be valid
        /// unquoted SQL. This call also goes through DeleteRecords, so it does nothing when
        /// ErrorOccured is true.
        /// </summary>
        public void DropTableQuery(string pstrTableName)
        {
            lock (padlock)
            {
                DeleteRecords("DROP TABLE " + pstrTableName);
            }
        }

        /// <summary>
        /// Closes the connection and keeps the database file on disk; later reads open it again.
        /// </summary>
        public void CloseSQLLiteConnection()
        {
            lock (padlock)
            {
                if (mobjSQLiteConn != null)
                {
                    if (mobjSQLiteConn.State == ConnectionState.Open)
                        mobjSQLiteConn.Close();
                }
            }
        }

        /// <summary>
        /// Closes and disposes the connection, then deletes the database file. The connection is
        /// closed first because an open SQLite connection keeps the file in use and the delete
        /// could fail.
        /// </summary>
        public void DisposeConnection()
        {
            lock (padlock)
            {
                if (mobjSQLiteConn != null)
                {
                    if (mobjSQLiteConn.State == ConnectionState.Open)
                        mobjSQLiteConn.Close();
                    mobjSQLiteConn.Dispose();
                }
                if (File.Exists(mstrDBFilePath))
                    File.Delete(mstrDBFilePath);
            }
        }

        #endregion Opened and Closed SQLite Connection

        #region PrivateHelperMethods

        /// <summary>
        /// Joins the field names into a bracketed, comma-separated list for CREATE INDEX. For
        /// example, "A" and "B" give "[A],[B]". An empty collection gives "", which leaves the
        /// index with no columns.
        /// </summary>
        private string GetJoinsFieldList(StringCollection pobjstrcolJoinsFieldsList)
        {
            var joinsFieldList = string.Empty;
            foreach (string field in pobjstrcolJoinsFieldsList)
            {
                joinsFieldList = joinsFieldList + "[" + field + "],";
            }
            if (!string.IsNullOrEmpty(joinsFieldList) && joinsFieldList.EndsWith(","))
                joinsFieldList = joinsFieldList.Substring(0, joinsFieldList.Length - 1);
            return joinsFieldList;
        }

        #endregion PrivateHelperMethods
    }
}
