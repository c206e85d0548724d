/*
 * Wraps ADO.NET SqlClient access for setting up and configuring a workflow database. It parses a
 * connection string into a key/value table, creates a database, runs single statements and
 * GO-separated script files, and calls stored procedures that load XML configuration, read and
 * write global keys, and record or check license keys. Two connection strings are kept: _conn
 * serves most calls, while masterConnectionString serves database creation, the existence check
 * and the two configuration-table reads. Each method that talks to the server opens its own
 * connection inside a using block on GetDatabaseImpersonator, so only Open runs under the
 * impersonated identity, and closes that connection in a finally block if it is open. Constructors
 * fill _connParms through CreateParmHash before anything else, because GetDataBaseName and
 * isWindowsAuthentication read only that table.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Xml;
using ZenteVex.SVCore;
using System.Data;
using System.Reflection;

namespace ZenteVex.WFDatabaseConfigurator
{
    public enum WFServerConfigurationTypes
    {
        Plugin = 1,
        GlobalConfiguration = 2,
        ParticipantResolver = 3,
        InfoPathControl = 4
    }

    /// <summary>
    /// Holds one target connection string, one server-level connection string and optional Windows
    /// credentials; instances keep no open connection between calls.
    /// </summary>
    public class SQLInteractions
    {
        /// <summary>
        /// Connection string for the target database, parsed into _connParms at construction and
        /// used by most commands.
        /// </summary>
        private string _conn;
        /// <summary>
        /// _un, _pw and _domain stay null unless a constructor's credential conditions hold, and
        /// are only read when blnShouldImpersonate is true.
        /// </summary>
        private string _un;
        private string _pw;
        private string _domain;
        /// <summary>
        /// When true, GetDatabaseImpersonator builds a WindowsImpersonator from the stored
        /// credentials instead of the no-op one.
        /// </summary>
        private bool blnShouldImpersonate = false;
        /// <summary>
        /// Server-level connection string used by CreateDataBase, DoesDatabaseExists,
        /// GetServerConfiguration and GetAllGlobalConfiguration; the one-string and four-string
        /// constructors set it equal to _conn.
        /// </summary>
        private string masterConnectionString = null;

        /// <summary>
        /// Static, so both loggers are created once for the type; the name comes from the declaring
        /// type via reflection rather than a literal.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same name with a "Trace." prefix; in this class it is only used for the Entering and
        /// Exiting calls that bracket methods.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Maps each lower-cased, trimmed connection-string key to its trimmed value; a key that
        /// appears twice keeps the later value.
        /// </summary>
        private Hashtable _connParms = new Hashtable();

        /// <summary>
        /// Uses the same string for target and server-level work and never impersonates.
        /// </summary>
        public SQLInteractions(string connection)
        {
            _conn = connection;
            masterConnectionString = connection;
            CreateParmHash();
        }

        /// <summary>
        /// blnShouldImpersonate is stored as passed even when a credential is blank, in which case
        /// the credential fields stay null; when it is true, all three credential strings must be
        /// non-null because Trim and Length are called on them.
        /// </summary>
        public SQLInteractions(string connection, string theMasterConnectionString, bool pblnShouldImpersonate, string pstrUsername, string pstrPassword, string pstrDomain)
        {
            _conn = connection;
            masterConnectionString = theMasterConnectionString;
            CreateParmHash();
            blnShouldImpersonate = pblnShouldImpersonate;
            // Short-circuit evaluation means the credentials are not inspected at all when
            // impersonation is not requested.
            if (pblnShouldImpersonate &&
                (pstrUsername.Trim().Length > 0 && pstrPassword.Length > 0 && pstrDomain.Trim().Length > 0)
                )
            {
                _un = pstrUsername;
                _pw = pstrPassword;
                _domain = pstrDomain;
            }
        }

        /// <summary>
        /// Impersonation is switched on only when the connection string itself asks for Windows
        /// authentication, so credentials given with a SQL login string are ignored.
        /// </summary>
        public SQLInteractions(string connection, string username, string password, string domain)
        {
            _conn = connection;
            masterConnectionString = connection;
            CreateParmHash();
            // Relies on CreateParmHash having run on the line above, since isWindowsAuthentication
            // reads _connParms.
            if (isWindowsAuthentication())
            {
                _un = username;
                _pw = password;
                _domain = domain;
                blnShouldImpersonate = true;
            }
        }

        /// <summary>
        /// Splits on ';' and then on '=', so "Server=db1; Database=WF; Integrated Security=SSPI"
        /// gives keys "server", "database" and "integrated security" with values "db1", "WF" and
        /// "SSPI".
        /// </summary>
        private void CreateParmHash()
        {
            // set up a hash of the parameters supplied
            // Data Source (or Server) 
            // Databasename
            // Username, Password (or Integrated Security)            
            trace_logger.Entering();
            // Clearing first makes the table reflect only the current _conn if this runs again.
            _connParms.Clear();
            logger.Info("Connection string is:" + SVLogUtility.HidePasswordSQLConnection(_conn));

            // Splitting is purely textual, so a trailing ';' yields an empty segment, which the
            // length check below drops.
            string[] parms = _conn.Split(new char[] { ';' });

            foreach (string p in parms)
            {
                string[] q = p.Split(new char[] { '=' });
                // A segment with no '=' has fewer than two parts and is skipped rather than stored
                // with an empty value.
                if (q.Length < 2)
                {
                    continue;
                }
                // Only the text between the first and second '=' is kept, so a value that itself
                // contains '=' is cut at that sign.
                _connParms[q[0].Trim().ToLower()] = q[1].Trim();
            }
            trace_logger.Exiting();

        }

        /// <summary>
        /// Reads the database name from the parsed table rather than from a live connection, so it
        /// works without any server round trip.
        /// </summary>
        public string GetDataBaseName()
        {
            trace_logger.Entering();
            string dbname = "";
            logger.Info("Connection string is:" + SVLogUtility.HidePasswordSQLConnection(_conn));
            // "Initial Catalog" takes precedence; "Database" is only consulted when it is absent.
            if (_connParms.Contains("initial catalog"))
            {
                dbname = (string)_connParms["initial catalog"];

            }
            else if (_connParms.Contains("database"))
            {

                dbname = (string)_connParms["database"];

            }
            else
            {
                // With neither key present a plain Exception is thrown, which callers such as
                // CreateDataBase and ExecuteSql pass on.
                logger.Error("DBName not found in connection string.");
                throw new Exception("DB name not found : " + _conn);
            }
            logger.Info("Returning:" + dbname);
            trace_logger.Exiting();
            return dbname;
        }

        /// <summary>
        /// When "trusted_connection" is present, "integrated security" is not looked at. Only
        /// "true" and "yes" count for the first, and "true", "yes" or "sspi" for the second, in any
        /// case. For example, "Integrated Security=True" returns true.
        /// </summary>
        public bool isWindowsAuthentication()
        {
            trace_logger.Entering();
            bool windowsAuth = false;
            if (_connParms.Contains("trusted_connection"))
            {
                //trusted_connection = true
                if (((string)_connParms["trusted_connection"]).ToLower() == "true"
                    || ((string)_connParms["trusted_connection"]).ToLower() == "yes"
                    )
                {
                    windowsAuth = true;
                }

            }
            else if (_connParms.Contains("integrated security"))
            {
                string integratedSecurity = ((string)_connParms["integrated security"]).ToLower();
                if (integratedSecurity == "sspi" || integratedSecurity == "true" || integratedSecurity == "yes")
                {
                    windowsAuth = true;
                }
            }

            logger.Info("Returning:" + windowsAuth.ToString());
            trace_logger.Exiting();
            return windowsAuth;

        }

        /// <summary>
        /// "Server" takes precedence over "Data Source"; with neither present a plain Exception is
        /// thrown.
        /// </summary>
        private string GetServer()
        {
            trace_logger.Entering();
            string server = "";

            if (_connParms.Contains("server"))
            {
                server = (string)_connParms["server"];

            }
            else if (_connParms.Contains("data source"))
            {
                //data source = servername
                server = (string)_connParms["data source"];

            }
            else
            {
                //exception
                throw new Exception("Server not found : " + _conn);
            }



            logger.Info("Returning:" + server);

            trace_logger.Exiting();
            return server;
        }

        /// <summary>
        /// The database name comes from _conn, but the statement runs over masterConnectionString,
        /// since the target database cannot be connected to before it exists.
        /// </summary>
        public void CreateDataBase()
        {
            trace_logger.Entering();
            SqlConnection conn = null;
            SqlCommand cmd = null;

            string dbname = GetDataBaseName();

            // Closing brackets in the name are doubled inside the bracketed identifier, so a name
            // a]b becomes create database [a]]b].
            logger.Info("Database name is :" + dbname);

            //create a new DB command
            string cmdtext = "create database [" + dbname.Replace("]", "]]") + "]";
            try
            {
                conn = new SqlConnection(masterConnectionString);
                // Only Open runs inside the using block; the impersonator is disposed before the
                // command executes on the already-open connection.
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Connection opened.");

                cmd = new SqlCommand(cmdtext, conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs one non-query statement against _conn with no catch block, so exceptions reach the
        /// caller unlogged; GetDataBaseName must succeed even though its value is only logged.
        /// </summary>
        public void ExecuteSql(string theQuery)
        {
            trace_logger.Entering();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(_conn);
                string dbname = GetDataBaseName();

                logger.Info("Database name is:" + dbname);
                if (theQuery.IndexOf("exec") != -1)
                {
                    conn = new SqlConnection(_conn);
                }
                else
                {
                    // A leading "!!!" is stripped before execution, so "!!!delete from t" runs as
                    // "delete from t".
                    if (theQuery.StartsWith("!!!"))
                    {
                        theQuery = theQuery.Substring(3);
                        conn = new SqlConnection(_conn);
                    }
                }

                // Opening under the impersonator means Windows authentication uses the
                // impersonated identity for this connection's login.
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Connection opened.");
                cmd = new SqlCommand(theQuery, conn);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Reads a script file, substitutes placeholders line by line, splits the text into batches
        /// at GO lines and runs each batch in order on one connection.
        /// </summary>
        public void ExecuteSqlFile(string pstrFilePath, Hashtable pobjPlaceHoldersLookup)
        {
            trace_logger.Entering();
            logger.Info("Input file path:" + pstrFilePath);
            // Stands in for each GO line so the joined text can be split into batches with one
            // string split.
            string special_delimiter = "wfqueryseparator";

            SqlConnection conn = null;
            SqlCommand cmd = null;

            System.IO.StreamReader input_file_reader = null;

            string line = "";
            string file_text = "";
            try
            {
                //Open the SQL file
                input_file_reader = System.IO.File.OpenText(pstrFilePath);

                //Read and process each line.
                while ((line = input_file_reader.ReadLine()) != null)
                {
                    //Replace the commands with our delimiters
                    string input = line.Trim();
                    // A line counts as a separator only when its whole trimmed text is "go" in any
                    // case, so "GO" and "go" both split while "go -- end" does not.
                    if (input.ToLower() == "go")
                    {
                        input = special_delimiter;
                    }
                    else
                    {
                        //Replace the placeholders
                        if (pobjPlaceHoldersLookup != null)
                        {
                            // Every key is tried against every non-GO line, so a placeholder such
                            // as {DB} mapped to WF turns "use {DB}" into "use WF"; replacement
                            // order follows the Hashtable's enumeration.
                            foreach (string placeholder in pobjPlaceHoldersLookup.Keys)
                            {
                                logger.Info("Got a placeholder. Going to replace " + placeholder + " with " + pobjPlaceHoldersLookup[placeholder].ToString());
                                if (input.Contains(placeholder))
                                {
                                    input = input.Replace(placeholder, pobjPlaceHoldersLookup[placeholder].ToString());
                                    logger.Info("Replace succeeded");
                                }
                            }
                        }
                    }
                    // Lines are joined with a single space, so line breaks are lost; "create table
                    // t(a int)", "GO", "insert into t values(1)" becomes " create table t(a int)
                    // wfqueryseparator insert into t values(1)", which splits into two batches.
                    file_text += " " + input;
                }
                // None is used, so empty pieces stay in the array; the loop below skips any batch
                // that is blank after trimming.
                string[] commands = file_text.Split(new string[] { special_delimiter }, System.StringSplitOptions.None);
                conn = new SqlConnection();
                conn.ConnectionString = _conn;
                // Only Open runs under the impersonator; the batches then run on the already-open
                // connection.
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");

                //make sure we are allowed to use keywords like "primary" as
                //a column name
                cmd = new SqlCommand("SET QUOTED_IDENTIFIER OFF", conn);
                // The setting applies to the session, so it stays in force for every batch run
                // afterwards on the same connection.
                cmd.ExecuteNonQuery();
                logger.Info("Turned off quoted identifiers.");

                //Each batch should be executed individually instead of trying to
                //run them all
                foreach (string data in commands)
                {
                    // The outer line variable is reused here to hold the trimmed batch text.
                    line = data.Trim();
                    if (line.Length > 0)
                    {
                        logger.Info("Query to executed;" + line);
                        cmd = new SqlCommand(line, conn);
                        // Batches run without a transaction, so if one fails the loop stops and
                        // the batches already run stay applied.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its exception before being rethrown to the caller.
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                //File close
                if (input_file_reader != null)
                {
                    // The reader is closed here as well as on success, so the file handle is
                    // released even when a batch fails.
                    input_file_reader.Close();
                }
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Sends XML text with a web application ID to ws_FillWfGlobalConfigFromXml after rewriting
        /// line breaks and removing apostrophes.
        /// </summary>
        public void SendZentevexConfig(string pstrData, string pstrWebApplicationID)
        {
            trace_logger.Entering();
            logger.Info("Web application ID is " + pstrWebApplicationID);
            //replace \n with &#xd;&#xa;
            //it seems that SP back and forth conversions has converted \r\n to \n
            //due to this, content control data loss occurs
            pstrData = pstrData.Replace("\r", "&#xD;");
            pstrData = pstrData.Replace("\n", "&#xA;");

            //apostrope is causing issues while we are encoding it
            pstrData = pstrData.Replace("'", "");



            // @Guid is limited to 40 characters, and @XmlQuery is typed Xml, so the server parses
            // the text as XML and a malformed document fails at execution.
            SqlParameter[] cmd_params = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@XmlQuery", SqlDbType.Xml)
			};

            // Values are assigned before the connection is opened; the other Send methods assign
            // them after Open, which has the same effect since nothing runs in between.
            cmd_params[0].Value = pstrWebApplicationID;
            cmd_params[1].Value = pstrData;

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                // The command text is a procedure name, which is why CommandType is set to
                // StoredProcedure below.
                SqlCommand cmd = new SqlCommand("ws_FillWfGlobalConfigFromXml", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // Runs on the open connection before the procedure, so the procedure executes with
                // QUOTED_IDENTIFIER off for this session.
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.AddRange(cmd_params);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Same flow as SendZentevexConfig, but here CR and LF are deleted outright and apostrophes
        /// removed, so line breaks in the data are not kept.
        /// </summary>
        public void SendFormControlsXml(string pstrData, string pstrWebApplicationID)
        {
            trace_logger.Entering();
            logger.Info("Web application ID is " + pstrWebApplicationID);
            //it seems that SP back and forth conversions has converted \r\n to \n
            //due to this, content control data loss occurs
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");

            //apostrope is causing issues while we are encoding it
            pstrData = pstrData.Replace("'", "");


            SqlParameter[] cmd_params = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@XmlQuery", SqlDbType.Xml)
			};

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened the connection.");

                // Parameter values are set after Open but before the command runs.
                cmd_params[0].Value = pstrWebApplicationID;
                cmd_params[1].Value = pstrData;

                SqlCommand cmd = new SqlCommand("ws_FillFormControlsFromXml", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.AddRange(cmd_params);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Same steps as SendFormControlsXml, including deleting CR, LF and apostrophes, but the
        /// target procedure is ws_FillWfPluginFromXML.
        /// </summary>
        public void SendPluginXml(string pstrData, string pstrWebApplicationID)
        {
            trace_logger.Entering();
            logger.Info("Web application ID is " + pstrWebApplicationID);
            //it seems that SP back and forth conversions has converted \r\n to \n
            //due to this, content control data loss occurs
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");

            //apostrope is causing issues while we are encoding it
            pstrData = pstrData.Replace("'", "");
            SqlParameter[] cmd_params = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@XmlQuery", SqlDbType.Xml)
			};

            SqlConnection conn = null;

            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");

                cmd_params[0].Value = pstrWebApplicationID;
                cmd_params[1].Value = pstrData;

                // The procedure receives the same two parameters, @Guid and @XmlQuery, as the
                // other XML loaders.
                SqlCommand cmd = new SqlCommand("ws_FillWfPluginFromXML", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);

                cmd.Parameters.AddRange(cmd_params);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Same steps as SendPluginXml, but the data goes to ws_FillWfParticipantResolverFromXml.
        /// </summary>
        public void SendPRXml(string pstrData, string pstrWebApplicationID)
        {
            trace_logger.Entering();
            logger.Info("Web application ID is " + pstrWebApplicationID);
            //it seems that SP back and forth conversions has converted \r\n to \n
            //due to this, content control data loss occurs
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");

            //apostrope is causing issues while we are encoding it
            pstrData = pstrData.Replace("'", "");
            SqlParameter[] cmdParams = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@XmlQuery", SqlDbType.Xml)
			};

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");

                cmdParams[0].Value = pstrWebApplicationID;
                cmdParams[1].Value = pstrData;

                // Quoted identifiers are turned off on the session before this procedure executes,
                // as in the other loaders.
                SqlCommand cmd = new SqlCommand("ws_FillWfParticipantResolverFromXml", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.AddRange(cmdParams);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Counts matching rows in master..sysdatabases over masterConnectionString, so the check
        /// runs against the server rather than the target database.
        /// </summary>
        public bool DoesDatabaseExists(string pstrDatabaseName)
        {
            trace_logger.Entering();
            logger.Info("Received database name is " + pstrDatabaseName);
            bool blnExists = false;
            SqlConnection conn = null;

            try
            {
                conn = new SqlConnection();
                conn.ConnectionString = masterConnectionString;
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }

                // The stored name is lowered before the comparison, while the argument is sent as
                // given through a parameter.
                string query = "select count(*) from master..sysdatabases where lower(name) = @name";
                SqlCommand cmdChkForDB = new SqlCommand(query, conn);
                // A null argument is sent as an empty string instead of a database NULL.
                cmdChkForDB.Parameters.AddWithValue("@name", (object)pstrDatabaseName ?? string.Empty);
                object objResult = cmdChkForDB.ExecuteScalar();
                // The scalar count goes through ToString and Convert.ToInt32, so a count of 0
                // gives false and any count above 0 gives true.
                blnExists = Convert.ToInt32(objResult.ToString()) > 0;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            logger.Info("Returning:" + blnExists.ToString());
            trace_logger.Exiting();
            return blnExists;
        }

        /// <summary>
        /// Writes one key/value pair for a web application through ws_InsertUpdateGlobalConfig on
        /// the _conn database.
        /// </summary>
        public void InsertUpdateGlobalConfiguration(string pstrWebApplicationID, string strKeyName, string strKeyValue)
        {
            trace_logger.Entering();
            logger.Info("Web application ID is:" + pstrWebApplicationID);
            logger.Info("Key Name is:" + strKeyName);
            logger.Info("Key Value is:" + strKeyValue);

            // With sizes set explicitly on NVarChar parameters, SqlClient truncates longer input
            // values, so names beyond 128 characters and values beyond 2560 characters are cut.
            SqlParameter[] cmdParams = new SqlParameter[]
			{	
				new SqlParameter("@Id", SqlDbType.Int, 32), 
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@Name", SqlDbType.NVarChar, 128), 
				new SqlParameter("@Value", SqlDbType.NVarChar, 2560)
			};

            // @Id is always sent as 0; the key is identified by the application ID and key name.
            cmdParams[0].Value = 0;
            cmdParams[1].Value = pstrWebApplicationID;
            cmdParams[2].Value = strKeyName;
            cmdParams[3].Value = strKeyValue;

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                SqlCommand cmd = new SqlCommand("ws_InsertUpdateGlobalConfig", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.AddRange(cmdParams);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception is rethrown without being logged, unlike the other catch blocks in
                // this class.
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
        }

        public DataTable GetAllPlugins(string strGuid)
        {
            return this.GetServerConfiguration(strGuid, WFServerConfigurationTypes.Plugin);
        }

        /// <summary>
        /// Public entry point for the private reader below, which calls
        /// ws_GetAllGlobalConfiguration over masterConnectionString.
        /// </summary>
        public DataTable GetAllGlobalConfigurations(string strGuid)
        {
            return this.GetAllGlobalConfiguration(strGuid);
        }

        /// <summary>
        /// Sets QUOTED_IDENTIFIER OFF for the session of the connection passed in, which must
        /// already be open, since ExecuteNonQuery needs an open connection.
        /// </summary>
        private void TurnOffQuotedIdentifiers(SqlConnection pobjSQLConnection)
        {
            trace_logger.Entering();
            SqlCommand cmd = new SqlCommand("SET QUOTED_IDENTIFIER OFF", pobjSQLConnection);
            cmd.ExecuteNonQuery();
            trace_logger.Exiting();
        }

        /// <summary>
        /// Always returns something disposable, so callers can wrap Open in a using block whether
        /// or not impersonation is enabled.
        /// </summary>
        private IDisposable GetDatabaseImpersonator()
        {
            trace_logger.Entering();
            IDisposable wIDisposable = null;
            // When impersonating, the result of Impersonate is returned at once, so the Exiting
            // trace below is logged only on the non-impersonating path.
            if (blnShouldImpersonate)
            {
                return new WindowsImpersonator(_un, _pw, _domain).Impersonate();
            }
            else
            {
                // The no-op impersonator lets the using block run with the current identity.
                wIDisposable = new DummyImpersonator();
            }
            trace_logger.Exiting();
            return wIDisposable;
        }

        /// <summary>
        /// Fills a DataTable from sp_GetAllServerConfiguration over masterConnectionString,
        /// filtered by application ID, configuration type and status.
        /// </summary>
        private DataTable GetServerConfiguration(string strGuid, WFServerConfigurationTypes type)
        {
            trace_logger.Entering();
            DataTable objDataTable = new DataTable();
            string strQuery = "sp_GetAllServerConfiguration";

            logger.Info("About to initialize SQL parameters.");

            // @Type and @Status are declared NVarChar although integers are assigned, so the
            // values are sent as text, for example "1".
            SqlParameter[] cmdParams = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
				new SqlParameter("@Type", SqlDbType.NVarChar, 128), 
				new SqlParameter("@Status", SqlDbType.NVarChar, 2560)
			};

            cmdParams[0].Value = strGuid;
            // The enum is cast to its number, so Plugin is sent as 1.
            cmdParams[1].Value = (int)type;
            // Status is fixed at 1 for every call.
            cmdParams[2].Value = 1;

            SqlConnection conn = null;

            try
            {
                // Uses masterConnectionString rather than _conn, so the procedure must be
                // reachable from that connection's database.
                conn = new SqlConnection(masterConnectionString);
                logger.Info("About to open the connection.");
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                SqlCommand cmd = new SqlCommand(strQuery, conn);
                // The adapter holds the command object itself, so setting CommandType and
                // parameters after this line still applies when Fill runs.
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.AddRange(cmdParams);
                logger.Info("About to get the data from SQL data adapter.");
                adapter.Fill(objDataTable);
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred " + ex.Message);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
            return objDataTable;
        }

        /// <summary>
        /// Reads global configuration rows for an application ID over masterConnectionString, with
        /// no trace logging.
        /// </summary>
        private DataTable GetAllGlobalConfiguration(string strGuid)
        {
            DataTable objDataTable = new DataTable();
            string strQuery = "ws_GetAllGlobalConfiguration";

            SqlParameter theParam = new SqlParameter("@Guid", SqlDbType.NVarChar, 40);
            theParam.Value = strGuid;


            // The connection is opened before the try block, so an error during Open is not logged
            // here and goes straight to the caller.
            SqlConnection conn = new SqlConnection(masterConnectionString);
            logger.Info("About to open the connection.");
            using (GetDatabaseImpersonator())
            {
                conn.Open();
            }
            logger.Info("Opened connection.");

            // Fill finds the connection already open and leaves it open, so the finally block
            // below closes it.
            try
            {
                SqlCommand cmd = new SqlCommand(strQuery, conn);
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                cmd.Parameters.Add(theParam);
                logger.Info("About to get the data from SQL data adapter.");
                adapter.Fill(objDataTable);
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred " + ex.Message);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return objDataTable;
        }

        /// <summary>
        /// Returns one global key's value as a string through ws_GetGlobalKey, or an empty string
        /// when the procedure returns no row.
        /// </summary>
        public string GetGlobalConfigurationByName(string pstrWebApplicationID, string pstrKeyName)
        {
            trace_logger.Entering();
            string result_value_str = string.Empty;
            logger.Info("Web application ID is:" + pstrWebApplicationID);
            logger.Info("Key Name is:" + pstrKeyName);


            SqlParameter[] cmdParamsObj = new SqlParameter[]
			{				
				new SqlParameter("@Guid", SqlDbType.NVarChar, 40), 
				new SqlParameter("@Name", SqlDbType.NVarChar, 128)
			};

            cmdParamsObj[0].Value = pstrWebApplicationID;
            cmdParamsObj[1].Value = pstrKeyName;

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                SqlCommand objCmd = new SqlCommand("ws_GetGlobalKey", conn);
                objCmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                objCmd.Parameters.AddRange(cmdParamsObj);
                // ExecuteScalar yields the first column of the first row, null when there are no
                // rows, and DBNull when the value is NULL, which ToString turns into an empty
                // string.
                object strResultValue = objCmd.ExecuteScalar();

                // When no row is found, the empty string set at the start is returned unchanged.
                if (strResultValue != null)
                {
                    result_value_str = strResultValue.ToString();
                    logger.Info("Returning:" + result_value_str);
                    // The comparison is ordinal and case-sensitive; only this exact key name has
                    // its value passed through Decrypt on an object built with an empty string
                    // before it is returned.
                    if (pstrKeyName.Equals("SharePointImpersonationPassword"))
                    {
                        logger.Info("Going to decrypt it too before returning.");
                        SharepointFarmInteractions sf = new SharepointFarmInteractions(string.Empty);
                        result_value_str = sf.Decrypt(result_value_str);
                        logger.Info("Decrypted Password.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred " + ex.Message);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
            return result_value_str;
        }

        /// <summary>
        /// Adds a license key for a host name to the WF Database.
        /// </summary>
        /// <param name="strName">Host Name</param>
        /// <param name="strKey">License Key</param>
        /// <returns>Returns success or failure by the number of rows affected by the SQL execution</returns>
        public Int32 AddLicenseKey(string strName, string strKey)
        {
            trace_logger.Entering();
            logger.Info("Host name:" + strName);
            logger.Info("License Key received.");

            // Longer host names or keys are truncated to the declared sizes of 512 and 2048
            // characters.
            SqlParameter[] cmdParams = new SqlParameter[]
			{				
				new SqlParameter("@hostname", SqlDbType.NVarChar, 512), 
				new SqlParameter("@key", SqlDbType.NVarChar, 2048)
			};

            cmdParams[0].Value = strName;
            cmdParams[1].Value = strKey;

            SqlConnection conn = null;
            Int32 intRowsAffected;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                SqlCommand objCmd = new SqlCommand("ws_InsertLicense", conn);
                objCmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                objCmd.Parameters.AddRange(cmdParams);
                // The value returned is whatever ExecuteNonQuery reports for the procedure, which
                // is -1 if the procedure suppresses row counts.
                intRowsAffected = objCmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                logger.Error("Error occurred " + ex.Message);
                throw ex;
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            trace_logger.Exiting();
            return intRowsAffected;
        }

        /// <summary>
        /// This function checks if the License key exist or not.
        /// </summary>
        /// <param name="strHostName">Host Name for querying in Licensing Table </param>
        /// <returns>
        /// Returns true if the key exists in WorkFlow Database
        /// Returns false if the key doesn's exists in WorkFlow Database
        /// </returns>
        public bool CheckLicenseKey(string strHostName)
        {
            trace_logger.Entering();
            bool boolKeyExist = false;
            SqlDataReader objReader = null;

            logger.Info("Host name:" + strHostName);

            SqlParameter[] cmdParams = new SqlParameter[]
			{				
				new SqlParameter("@hostname", SqlDbType.NVarChar, 512)
			};

            cmdParams[0].Value = strHostName;

            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(_conn);
                using (GetDatabaseImpersonator())
                {
                    conn.Open();
                }
                logger.Info("Opened connection.");
                SqlCommand objCmd = new SqlCommand("ws_GetLicenseOnHostName", conn);
                objCmd.CommandType = System.Data.CommandType.StoredProcedure;
                this.TurnOffQuotedIdentifiers(conn);
                objCmd.Parameters.AddRange(cmdParams);
                // Existence is judged only by whether the reader has any row; no column values are
                // read.
                objReader = objCmd.ExecuteReader();
                // HasRows is true when at least one row comes back, so a procedure that returns an
                // empty result set gives false.
                if (objReader.HasRows)
                {
                    logger.Info("License exist");
                    boolKeyExist = true;
                }
                else
                {
                    logger.Info("License doesn't exist");
                    boolKeyExist = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred " + ex.Message);
                throw ex;
            }
            finally
            {
                // The connection is closed before the reader; the reader is then closed if it is
                // still open.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
                if (objReader != null && !objReader.IsClosed)
                {
                    objReader.Close();
                }
            }
            trace_logger.Exiting();
            return boolKeyExist;
        }
    }
}
