/*
 * Runs SQL Server work from a connection string that is split into a table of settings keyed in
 * lowercase. That table supplies the database name, the server and the authentication mode.
 * CreateDataBase drops and recreates a database through the master connection string, ExecuteSql
 * runs one statement, and ExecuteSqlFile runs a script split into statements over one connection.
 * Each Open is wrapped in GetDatabaseImpersonator, and that wrapper is disposed right after the
 * connection opens.
 */
using System;
using System.IO;
using System.Collections;
using System.Data.SqlClient;

using ZenteVex.Tools;
using System.Security.Principal;

namespace ZenteVex.Tools
{
    /// <summary>
    /// A disposable that does nothing, so callers use one using block whether or not impersonation
    /// applies.
    /// </summary>
    public class DummyImpersonator : IDisposable
    {
        public DummyImpersonator()
        {
        }

        public void Dispose()
        { 
        }
    }

    public class SVSqlClient
    {
        /// <summary>
        /// Connection used to create databases. The first constructor reuses the main string, the
        /// second takes a separate one, and the four-argument constructor, the only one that stores
        /// credentials, leaves it unset.
        /// </summary>
        private string masterConnectionString;

        public SVSqlClient(string connection)
        {
            _conn = connection;
            masterConnectionString = connection;
            CreateParmHash();
        }

        public SVSqlClient(string connection, string theMasterConnectionString)
        {
            _conn = connection;
            masterConnectionString = theMasterConnectionString;
            CreateParmHash();
        }

        public SVSqlClient(string connection, string username, string password, string domain)
        {
            _conn = connection;
            _un = username;
            _pw = password;
            _domain = domain;
            CreateParmHash();
        }

        Hashtable _connParms = new Hashtable();
        string _conn;
        private string _un;
        private string _pw;
        private string _domain;

        /// <summary>
        /// Splits on ';' and then on '='. Keys are trimmed and lowercased, values are trimmed,
        /// segments without '=' are skipped, and a repeated key keeps its last value. Server=S1;
        /// Database=Db1 yields server=S1 and database=Db1.
        /// </summary>
        private void CreateParmHash()
        {
            _connParms.Clear();
            string[] parmArray;
            parmArray = _conn.Split(new char[] { ';' });
            foreach (string theSub in parmArray)
            {
                string[] kv = theSub.Split(new char[] { '=' });
                if (kv.Length < 2)
                    continue;
                _connParms[kv[0].Trim().ToLower()] = kv[1].Trim();
            }
        }
        /// <summary>
        /// Will return the name of the database specified by the connection string
        /// </summary>
        /// <returns></returns>
        public string GetDataBaseName()
        {
            string databaseName = "";

            // Keys were lowercased when parsed, so any casing of Initial Catalog matches. It wins
            // over database, and having neither throws.
            if (_connParms.Contains("initial catalog"))
                databaseName = (string)_connParms["initial catalog"];
            else if (_connParms.Contains("database"))
                databaseName = (string)_connParms["database"];
            else
                throw new Exception("DB name not found : " + _conn);

            return databaseName;

        }

        /// <summary>
        /// Windows authentication means Trusted_Connection of true or yes, or Integrated Security
        /// of sspi, true or yes. The Trusted_Connection key wins when both are present.
        /// </summary>
        private bool isWindowsAuthentication()
        {
            bool theReturn = false;

            if (_connParms.Contains("trusted_connection"))
            {
                if (((string)_connParms["trusted_connection"]).ToLower() == "true" || ((string)_connParms["trusted_connection"]).ToLower() == "yes")
                    theReturn = true;
            }
            else if (_connParms.Contains("integrated security"))
            {
                string integratedSecurity = ((string)_connParms["integrated security"]).ToLower();
                if (integratedSecurity == "sspi" || integratedSecurity == "true" || integratedSecurity == "yes")
                    theReturn = true;
            }
            return theReturn;

        }

        private string GetServer()
        {
            string serverName = "";

            // server is preferred over data source; if neither is present, this throws.
            if (_connParms.Contains("server"))
                serverName = (string)_connParms["server"];
            else if (_connParms.Contains("data source"))
                serverName = (string)_connParms["data source"];
            else
                throw new Exception("Server not found : " + _conn);

            return serverName;

        }

        public void CreateDataBase()
        {
            string databaseName = GetDataBaseName();
            CreateDataBase(databaseName);
        }

        /// <summary>
        /// Will ceate a database named dbName on the server specified
        /// by _conn
        /// </summary>
        public void CreateDataBase(string dbName)
        {
            SqlConnection theConn = null;
            SqlCommand theCommand = null;

            // Brackets quote the name as an identifier and each ']' is doubled, so a]b becomes
            // [a]]b]; a null name becomes [].
            string quotedName = "[" + (dbName ?? "").Replace("]", "]]") + "]";
            // The existence check compares the raw name through @dbName, while DROP and CREATE use
            // the quoted form. An existing database of that name is dropped with its data and then
            // recreated.
            string cmd = "If exists (Select *  from   master..sysdatabases  where  name = @dbName)  drop database " + quotedName + ";";
            cmd = cmd + " create database " + quotedName;

            try
            {
                // Uses the master connection because the target database may not exist yet.
                theConn = new SqlConnection(masterConnectionString);
                // Impersonation covers only Open. It is undone before the command runs on the
                // already opened connection.
                using (GetDatabaseImpersonator())
                {
                    theConn.Open();
                }
                theCommand = new SqlCommand(cmd, theConn);
                theCommand.Parameters.AddWithValue("@dbName", dbName ?? "");
                theCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (theConn != null && theConn.State == System.Data.ConnectionState.Open)
                    theConn.Close();
            }
        }

        public void ExecuteSql(string theQuery)
        {
            SqlConnection theConn = null;
            SqlCommand theCommand = null;

            try
            {
                theConn = new SqlConnection(_conn);

                // Throws when the connection string names no database, so such a query is never
                // sent.
                string dbName = GetDataBaseName();
                // Every query runs with the connection string; a leading "!!!" marker is removed
                // before running.
                if (theQuery.IndexOf("exec") != -1)
                {
                    theConn = new SqlConnection(_conn);
                }
                else
                {
                    // The !!! prefix is removed only when the query contains no case-sensitive
                    // exec, so !!!exec p is sent with its prefix.
                    if (theQuery.StartsWith("!!!"))
                    {
                        theQuery = theQuery.Substring(3);
                        // just excute query on the provided context
                        theConn = new SqlConnection(_conn);
                    }
                }
                using (GetDatabaseImpersonator())
                {
                    theConn.Open();
                }
                theCommand = new SqlCommand(theQuery, theConn);
                theCommand.ExecuteNonQuery();
            }
            finally
            {
                if (theConn != null && theConn.State == System.Data.ConnectionState.Open)
                    theConn.Close();
            }
        }



        public void ExecuteSqlFile(string filePath)
        {
            SqlConnection theConn = null;
            SqlCommand theCommand = null;
            StreamReader sr = null;
            string t = "";
            string text = "";

            try
            {
                sr = File.OpenText(filePath);
                while ((t = sr.ReadLine()) != null)
                {
                    //strip go from blank line
                    String foo = t.Trim();
                    // A line that is only go, in any case, becomes ';'. The joined text is then
                    // split on ';', so GO and semicolons both end a statement: create table t(a
                    // int), GO, insert ... gives two commands.
                    if (foo.ToLower() == "go")
                        foo = ";";

                    text = text + foo + "\n";
                }

                string[] qArray = text.Split(new char[] { ';' });

                theConn = new SqlConnection();
                theConn.ConnectionString = _conn;
                using (GetDatabaseImpersonator())
                {
                    theConn.Open();
                }

                // Sent first on the same connection, so the session setting holds for every later
                // statement, and double-quoted text in the script is read as string literals.
                theCommand = new SqlCommand("SET QUOTED_IDENTIFIER OFF", theConn);
                theCommand.ExecuteNonQuery();

                foreach (string q in qArray)
                {
                    t = q.Trim();
                    // Empty chunks, such as the one after a trailing ';', are skipped.
                    if (t.Length != 0)
                    {
                        theCommand = new SqlCommand(t, theConn);
                        theCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                if (theConn != null && theConn.State == System.Data.ConnectionState.Open)
                    theConn.Close();
            }
        }

        /// <summary>
        /// With Windows authentication, this returns a WindowsImpersonator that logs on only when
        /// user, password and domain are all non-empty, so the first two constructors never switch
        /// identity. Disposing it ends any impersonation.
        /// </summary>
        private IDisposable GetDatabaseImpersonator()
        {
            IDisposable theReturn = null;
            if (isWindowsAuthentication())
            {
                return new WindowsImpersonator(_un, _pw, _domain).Impersonate();
            }
            else
            {
                theReturn = new DummyImpersonator();
            }
            return theReturn;
        }
    }
}
