/*
 * Records scheduled service jobs in the SVSERVICE table, with one static helper for each
 * operation. Each database method builds a configuration context from the web URL and reads the
 * "SqlConnection" value from the global configuration. It then opens a connection inside a
 * database impersonation scope and runs its statements in one transaction. That transaction is
 * committed on success, or rolled back and the exception rethrown on failure. The insert methods
 * read the new identity back on the same connection and transaction, and return -1 when no
 * SVSERVICE row was inserted. The sanity variant first asks
 * PluginHelper.PluginUtil.DuplicateEntryExists whether the process ID and internal tag already
 * have an entry, and only inserts, together with a matching SVSERVICESANITY row, when they do not.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Xml;
using Microsoft.SharePoint;
using System.Data.SqlClient;

namespace ZenteVex.Plugin
{
    //DoNot rename ..Used in many place with qualifiers
    // ReSharper disable once InconsistentNaming
    public class WFPluginUtil
    {
        // ReSharper disable once InconsistentNaming
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        // ReSharper disable once InconsistentNaming
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        // ReSharper disable once InconsistentNaming
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Supplies the localized message for the exception thrown when no identity value can be
        /// read back after an insert.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
        public WFPluginUtil()
        {
        }
        /// <summary>
        /// Removes every '[' and ']' anywhere in the token, not only at the ends: "[Due Date]"
        /// becomes "Due Date" and "a[b]c" becomes "abc".
        /// </summary>
        public static string removeBracket(string token)
        {
            string removeFirstBracket = token.Replace("[", "");
            return removeFirstBracket.Replace("]", "");
        }
        /// <summary>
        /// Moves the start date of one service row. The WHERE clause also requires Status = 1, so a
        /// row with any other status, or an unknown ID, is left unchanged. No error is raised in
        /// that case, because the affected row count is not checked.
        /// </summary>
        public static void UpdateServiceEntry(long theId, DateTime theStartDateTime, string theWebUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ID: {0}", theId);
                logger.Debug("Start Date: {0}", theStartDateTime);
                logger.Debug("Web URL: {0}", theWebUrl);
            }
            var d = new ZenteVex.SVCore.SVConfigurationContext(theWebUrl);
            var globalConfig = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(d);
            string sqlConnectionString = globalConfig.GetValue("SqlConnection");

            // Status 1 is the value both insert methods write, so only rows still carrying that
            // initial status can be rescheduled here.
            string sqlQuery = "UPDATE SVSERVICE SET StartDate = @StartDate WHERE ID = @ID and Status = 1";

            // The connection is created, opened and used while the impersonation scope is active,
            // and the scope is disposed only after the connection has been.
            using (var ctx = ZenteVex.SVCore.SVCoreUtility.GetDatabaseImpersonator(globalConfig))
            {
                using (SqlConnection sqlConnection = new SqlConnection(sqlConnectionString))
                {
                    sqlConnection.Open();

                    SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();

                    try
                    {
                        var cmd = new SqlCommand(sqlQuery, sqlConnection)
                        {
                            Transaction = sqlTransaction,
                            Parameters =
                                    {
                                        { "@ID", theId },
                                        { "@StartDate", theStartDateTime }
                                    }
                        };
                        cmd.ExecuteNonQuery();
                        // Committing only after the command succeeds means a failing update leaves
                        // the row as it was.
                        sqlTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The exception is rethrown after the rollback, so callers still see the
                        // failure. The finally block closes the connection on both paths.
                        if (sqlTransaction != null)
                            sqlTransaction.Rollback();
                        throw ex;
                    }
                    finally
                    {
                        sqlConnection.Close();
                    }
                }
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Inserts a service row with Status 1 and returns its identity. It returns -1 if the
        /// insert reports no affected rows; in that case the transaction is still committed.
        /// </summary>
        public static long InsertServiceEntry(DateTime theStartDateTime, string theType, string theXml, string theAssemblyName, string theClassName, string theWebUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Start Date: {0}", theStartDateTime);
                logger.Debug("Type: {0}", theType);
                logger.Debug("XML: {0}", theXml);
                logger.Debug("Assembly Name: {0}", theAssemblyName);
                logger.Debug("Class Name: {0}", theClassName);
                logger.Debug("Web URL: {0}", theWebUrl);
            }
            var d = new ZenteVex.SVCore.SVConfigurationContext(theWebUrl);
            var globalConfig = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(d);
            // ReSharper disable once InconsistentNaming
            long serviceId = -1;
            string sqlConnectionString = globalConfig.GetValue("SqlConnection");

            string sqlQuery =
                    "INSERT INTO SVSERVICE (StartDate, Type, Status, Xml, AssemblyName, ClassName) VALUES(@StartDate, @Type, @Status, @Xml, @AssemblyName, @ClassName)";

            using (var ctx = ZenteVex.SVCore.SVCoreUtility.GetDatabaseImpersonator(globalConfig))
            {
                using (SqlConnection sqlConnection = new SqlConnection(sqlConnectionString))
                {
                    sqlConnection.Open();

                    SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();

                    try
                    {
                        var cmd = new SqlCommand(sqlQuery, sqlConnection)
                        {
                            Transaction = sqlTransaction
                        };
                        cmd.Parameters.Add("@StartDate", theStartDateTime);
                        cmd.Parameters.Add("@Type", theType);
                        cmd.Parameters.Add("@Status", 1);
                        cmd.Parameters.Add("@Xml", theXml);
                        cmd.Parameters.Add("@AssemblyName", theAssemblyName);
                        cmd.Parameters.Add("@ClassName", theClassName);

                        // These values were already logged on entry; this block logs them again
                        // after the parameters are bound.
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Start Date: {0}", theStartDateTime);
                            logger.Debug("Type: {0}", theType);
                            logger.Debug("Xml: {0}", theXml);
                            logger.Debug("Assembly Name: {0}", theAssemblyName);
                            logger.Debug("Class Name: {0}", theClassName);
                        }

                        int rowsAffected = cmd.ExecuteNonQuery();
                        if (rowsAffected > 0)
                        {
                            // The identity query reuses the same command, so it runs on the same
                            // connection and inside the same transaction as the insert. If
                            // SCOPE_IDENTITY() yields NULL, @@IDENTITY is tried, which is the last
                            // identity generated on this connection. If both are NULL the thrown
                            // exception reaches the catch block and the insert is rolled back.
                            cmd.CommandText = "select scope_identity() as id";
                            object result = cmd.ExecuteScalar();
                            if (result == DBNull.Value)
                            {
                                cmd.CommandText = "select @@IDENTITY";
                                result = cmd.ExecuteScalar();
                                if (result == DBNull.Value)
                                {
                                    throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                                }
                            }
                            // The identity comes back as a SQL numeric, which arrives as a decimal
                            // and must be unboxed as decimal before converting to long; for
                            // example, 42m becomes 42.
                            serviceId = (long)((decimal)result);
                        }

                        // Reached even when no row was inserted, leaving serviceId at -1.
                        sqlTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Undoes the insert, including when only the identity lookup failed.
                        sqlTransaction.Rollback();
                        throw ex;
                    }
                    finally
                    {
                        sqlConnection.Close();
                    }
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", serviceId);
            }
            trace_logger.Exiting();
            return serviceId;
        }

        /// <summary>
        /// Same insert as InsertServiceEntry, but skipped when the process ID and internal tag pair
        /// already has an entry. On success it also records that pair with the new service ID in
        /// SVSERVICESANITY. It returns -1 both for a detected duplicate and when no row was
        /// inserted, so callers cannot tell these apart by the result.
        /// </summary>
        public static long InsertServiceEntryEnsuringSanity(DateTime pobjStartDateTime, string pstrType, string pstrXml, string pstrAssemblyName, string pstrClassName, string pstrWebUrl,
                                                        Int64 plongProcessId, Int32 pintInternalTag)
        {
            trace_logger.Entering();


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Start Date: {0}", pobjStartDateTime);
                logger.Debug("Type: {0}", pstrType);
                logger.Debug("XML: {0}", pstrXml);
                logger.Debug("Assembly Name: {0}", pstrAssemblyName);
                logger.Debug("Class Name: {0}", pstrClassName);
                logger.Debug("Web URL: {0}", pstrWebUrl);
                logger.Info("Process ID:" + plongProcessId);
                logger.Info("Internal Tag:" + pintInternalTag);
            }

            long serviceId = -1;
            
            SVCore.SVConfigurationContext objConfigurationContext = new SVCore.SVConfigurationContext(pstrWebUrl);
            // The duplicate check runs before, and outside, the insert transaction below.
            bool blnRecordExists = PluginHelper.PluginUtil.DuplicateEntryExists(objConfigurationContext,plongProcessId,pintInternalTag);

            if (blnRecordExists == false)
            {
                logger.Info("No duplicate entry found.");
                var globalConfig = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(objConfigurationContext);
                string sqlConnectionString = globalConfig.GetValue("SqlConnection");

                string sqlQuery =
                        "insert into SVSERVICE (StartDate, Type, Status, Xml, AssemblyName, ClassName) values(@StartDate, @Type, @Status, @Xml, @AssemblyName, @ClassName)";

                using (var ctx = ZenteVex.SVCore.SVCoreUtility.GetDatabaseImpersonator(globalConfig))
                {
                    using (SqlConnection sqlConnection = new SqlConnection(sqlConnectionString))
                    {
                        sqlConnection.Open();

                        SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();

                        try
                        {
                            var cmd = new SqlCommand(sqlQuery, sqlConnection)
                            {
                                Transaction = sqlTransaction
                            };
                            cmd.Parameters.Add("@StartDate", pobjStartDateTime);
                            cmd.Parameters.Add("@Type", pstrType);
                            cmd.Parameters.Add("@Status", 1);
                            cmd.Parameters.Add("@Xml", pstrXml);
                            cmd.Parameters.Add("@AssemblyName", pstrAssemblyName);
                            cmd.Parameters.Add("@ClassName", pstrClassName);

                            logger.Info("Going to execute insert query.");
                            int rowsAffected = cmd.ExecuteNonQuery();

                            if (rowsAffected > 0)
                            {

                                cmd.CommandText = "select scope_identity() as id";
                                object result = cmd.ExecuteScalar();

                                if (result == DBNull.Value)
                                {
                                    cmd.CommandText = "select @@IDENTITY";
                                    result = cmd.ExecuteScalar();
                                    if (result == DBNull.Value)
                                    {
                                        throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                                    }
                                }
                                logger.Info("Executed insert into svservice.Going to insert into svservicesanity.");
                                serviceId = (long)((decimal)result);

                                // The statement names no columns, so the three values fill
                                // SVSERVICESANITY's columns in their declared order: process ID,
                                // internal tag, service ID.
                                sqlQuery = "insert into SVSERVICESANITY values(@ProcessID,@InternalTag,@SVServiceID)";
                                // The new command must be bound to the open transaction, since
                                // SqlClient rejects commands on a connection with a pending local
                                // transaction unless they are enlisted in it.
                                cmd = new SqlCommand(sqlQuery, sqlConnection)
                                {
                                    Transaction = sqlTransaction
                                };
                                cmd.Parameters.Add("@ProcessID", plongProcessId);
                                cmd.Parameters.Add("@InternalTag", pintInternalTag);
                                cmd.Parameters.Add("@SVServiceID", serviceId);
                                cmd.ExecuteNonQuery();
                                logger.Info("Executed insert.");
                            }

                            sqlTransaction.Commit();
                            logger.Info("Executed commit.");
                        }
                        catch (Exception ex)
                        {
                            // Rolls back both inserts together, so an SVSERVICE row is never left
                            // without its sanity row.
                            sqlTransaction.Rollback();
                            logger.Error("Exception Thrown:" + ex.StackTrace);
                            throw ex;
                        }
                        finally
                        {
                            sqlConnection.Close();
                        }
                    }

                }
            }
            else
            {
                // Nothing is written, and serviceId stays -1.
                logger.Info("Duplicate entry found. So not doing anything.");
            }
            if (logger.IsDebugEnabled)
            {
                logger.Info("Returning:" + serviceId);
            }
            trace_logger.Exiting();
            return serviceId;
        }
    }
	
}
