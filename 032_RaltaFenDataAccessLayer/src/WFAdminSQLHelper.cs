using System.Collections.Generic;
using System.Data.SqlClient;
using RaltaFen.SQL;
using System.Data;

namespace RaltaFen.DataAccessLayer
{
    /// <summary>
    /// A helper class provide functionality to extend the default DML/DDL execution through SqlHelper to impersonation support
    /// </summary>
    public class WFAdminSQLHelper
    {
        /// <summary>
        /// Execute the DML or DDL query against web application database with Impersonation support
        /// </summary>
        /// <param name="webappId">Web application Id</param>
        /// <param name="query">DML/DDL query to be executed</param>
        /// <param name="theCommandType">Command type</param>
        /// <param name="param">List of parameters</param>
        /// <returns>returns affected number of rows by query</returns>
        public static int Execute(string webappId, string query, CommandType theCommandType, SqlParameter[] param)
        {
            int retVal = -1;
            // Each web application has its own farm property, keyed as the base key plus an
            // underscore plus the id, for example "RaltaFenConnectionString_" followed by
            // the id.
            string connectionString = DBConnection.GetFarmProperty(ConfigurationConstants.CONNECTIONSTRING + "_" + webappId);

            // Impersonation only matters when the connection authenticates with the thread's
            // Windows identity. SQL logins connect as they are, with no logon.
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                string impersonationUsername = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONUSERNAME + "_" + webappId);
                string impersonationPassword = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONPASSWORD + "_" + webappId);
                string domain = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONDOMAIN + "_" + webappId);

                // If the impersonation settings are empty, Impersonate does nothing and the
                // command runs under the current process identity.
                using (DBImpersonator context = new DBImpersonator(impersonationUsername, impersonationPassword, domain))
                {
                    // The logon must happen before ExecuteNonQuery opens the connection, because
                    // the connection authenticates as whoever the thread is at open time.
                    context.Impersonate();
                    // This runs inside the using block so the identity is reverted even if the
                    // command throws. A failed logon throws before any SQL runs.
                    retVal = SqlHelper.ExecuteNonQuery(connectionString,
                                    theCommandType,
                                    query,
                                    param
                    );
                }
            }
            else
            {
                retVal = SqlHelper.ExecuteNonQuery(connectionString,
                                    theCommandType,
                                    query,
                                    param
                );
            }
            // This stays -1 only if the assignment never happens, which in practice means an
            // exception was thrown instead.
            return retVal;
        }

        /// <summary>
        /// Execute DML query to fill dataset from web application database with Impersonation support
        /// </summary>
        /// <param name="webappId">Web application Id</param>
        /// <param name="query">DML/DDL query which execute to fill dataset</param>
        /// <param name="theCommandType">Command type</param>
        /// <param name="param">List of parameters</param>
        /// <returns>Returns datset which filled while executing the query</returns>
        public static DataSet ExecuteFill(string webappId, string query, CommandType theCommandType, SqlParameter[] param)
        {
            DataSet ds = null;
            // Same per web application key scheme as Execute, with the id appended after an
            // underscore.
            string connectionString = DBConnection.GetFarmProperty(ConfigurationConstants.CONNECTIONSTRING + "_" + webappId);

            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                string impersonationUsername = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONUSERNAME + "_" + webappId);
                string impersonationPassword = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONPASSWORD + "_" + webappId);
                string domain = DBConnection.GetFarmProperty(ConfigurationConstants.DATABASEIMPERSONATIONDOMAIN + "_" + webappId);

                // The dataset is filled entirely while impersonating. Once it is returned it is
                // disconnected, so later use of it needs no Windows identity.
                using (DBImpersonator context = new DBImpersonator(impersonationUsername, impersonationPassword, domain))
                {
                    context.Impersonate();
                    ds = SqlHelper.ExecuteDataset(connectionString,
                                    theCommandType,
                                    query,
                                    param
                    );
                }
            }
            else
            {
                ds = SqlHelper.ExecuteDataset(connectionString,
                                    theCommandType,
                                    query,
                                    param
                );
            }
            return ds;
        }
    }
}
