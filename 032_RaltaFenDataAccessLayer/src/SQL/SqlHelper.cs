using System;
using System.Data;
using System.Data.SqlClient;

namespace RaltaFen.SQL
{
    /// <summary>
    /// Runs one command on a new connection built from the connection string, closing it when done.
    /// </summary>
    public sealed class SqlHelper
    {
        private SqlHelper()
        {
        }

        /// <summary>
        /// Null entries in the parameter array are skipped. Output and return-value parameters are
        /// added as they are.
        /// </summary>
        private static SqlCommand PrepareCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection, transaction);
            command.CommandType = commandType;
            if (commandParameters != null)
            {
                foreach (SqlParameter p in commandParameters)
                {
                    if (p != null)
                    {
                        // An unset input value is sent as SQL NULL.
                        if ((p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Input) && p.Value == null)
                        {
                            // This changes the caller's SqlParameter object itself.
                            p.Value = DBNull.Value;
                        }
                        command.Parameters.Add(p);
                    }
                }
            }
            return command;
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // Runs without a transaction.
            return ExecuteNonQuery(connectionString, false, commandType, commandText, commandParameters);
        }

        /// <summary>
        /// With inTransaction the command runs in a transaction that is committed only when it
        /// succeeds.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, bool inTransaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The transaction has to be begun before PrepareCommand, so that the command is
                // enlisted in it.
                SqlTransaction transaction = inTransaction ? connection.BeginTransaction() : null;
                using (SqlCommand command = PrepareCommand(connection, transaction, commandType, commandText, commandParameters))
                {
                    int result = command.ExecuteNonQuery();
                    // A SqlParameter can be in only one collection at a time, so clearing lets the
                    // caller reuse the same parameter objects in another call.
                    command.Parameters.Clear();
                    if (transaction != null)
                    {
                        // If ExecuteNonQuery throws, Commit is never reached, and disposing the
                        // connection rolls the transaction back.
                        transaction.Commit();
                    }
                    return result;
                }
            }
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = PrepareCommand(connection, null, commandType, commandText, commandParameters))
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    command.Parameters.Clear();
                    return ds;
                }
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = PrepareCommand(connection, null, commandType, commandText, commandParameters))
                {
                    // Returns null when the query gives no rows, and DBNull when the first column
                    // of the first row is NULL.
                    object result = command.ExecuteScalar();
                    command.Parameters.Clear();
                    return result;
                }
            }
        }
    }
}
