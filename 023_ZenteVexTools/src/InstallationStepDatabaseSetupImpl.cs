/*
 * Creates or upgrades a SQL Server database during installation and then grants a login access to
 * it. Install builds one SVSqlClient from the two connection strings and sends every command
 * through it. Script files run unguarded, so an exception from any of them ends Install. Each
 * login, grant and ALTER command has its own try/catch that only logs the exception, so one
 * failure does not stop the commands after it. SqlLiteral and SqlIdentifier escape values before
 * they are spliced into SQL text, and HidePassword masks the password before the connection string
 * is logged.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using ZenteVex.Tools;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that creates a new database or upgrades an existing one,
	/// and grants the configured login access to it.
	/// </summary>
	public class InstallationStepDatabaseSetupImpl : IInstallationStep
	{
		public InstallationStepDatabaseSetupImpl()
		{
		}
		public InstallationStepDatabaseSetupImpl(string theConnectionString, string theMasterConnectionString,
			string theAuthenticationDomain, string theAuthenticationUsername, string theAuthenticationPassword,
			bool theDatabaseWindowsAuthentication, bool theNewDatabase)
		{
			this.connectionString = theConnectionString;
			this.masterConnectionString = theMasterConnectionString;
			this.authenticationDomain = theAuthenticationDomain;
			this.authenticationUsername = theAuthenticationUsername;
			this.authenticationPassword = theAuthenticationPassword;
			this.databaseWindowsAuthentication = theDatabaseWindowsAuthentication;
			// Trusted is true when the lowercased connection string contains "sspi" anywhere. For
			// example, "Integrated Security=SSPI" gives true. A null connection string throws at
			// ToLower.
			this.trusted = (theConnectionString.ToLower().IndexOf("sspi") != -1);
			this.newDatabase = theNewDatabase;
		}

		public string ConnectionString
		{
			get { return this.connectionString; }
			set { this.connectionString = value; }
		}

		public string MasterConnectionString
		{
			get { return this.masterConnectionString; }
			set { this.masterConnectionString = value; }
		}

		public bool Trusted
		{
			get { return this.trusted; }
			set { this.trusted = value; }
		}

		public bool DatabaseWindowsAuthentication
		{
			get { return this.databaseWindowsAuthentication; }
			set { this.databaseWindowsAuthentication = value; }
		}

		public string AuthenticationUsername
		{
			get { return this.authenticationUsername; }
			set { this.authenticationUsername = value; }
		}

		public string AuthenticationPassword
		{
			get { return this.authenticationPassword; }
			set { this.authenticationPassword = value; }
		}

		public string AuthenticationDomain
		{
			get { return this.authenticationDomain; }
			set { this.authenticationDomain = value; }
		}

		public bool NewDatabase
		{
			get { return this.newDatabase; }
			set { this.newDatabase = value; }
		}

		/// <summary>
		/// Performs the installation step.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			theLog.WriteLine("About to setup database.");
			theLog.WriteLine(this.trusted ? "Authentication is trusted." : "Authentication is SQL Server-based.");
			theLog.WriteLine(this.databaseWindowsAuthentication ? "Database authentication will be Windows-based." : "Database authentication will be SQL Server-based.");
			theLog.WriteLine(this.newDatabase ? "This will create a new database." : "This will upgrade an existing database.");

			// The raw connection string is never logged; only the HidePassword form is.
			theLog.WriteLine("Connection String: " + HidePassword(this.connectionString));
			SVSqlClient svSqlClient = new SVSqlClient(this.connectionString, this.masterConnectionString);

			if (this.newDatabase)
			{
				// The database is created first, and the scripts then run in this fixed order. Any
				// exception from these calls is not caught here.
				svSqlClient.CreateDataBase();
				svSqlClient.ExecuteSqlFile("workflow.sql");
				svSqlClient.ExecuteSqlFile("activitytype.sql");
				svSqlClient.ExecuteSqlFile("assignmentstatus.sql");
				svSqlClient.ExecuteSqlFile("processstatus.sql");
				svSqlClient.ExecuteSqlFile("assignmentsummary.sql");
				svSqlClient.ExecuteSqlFile("emailapproval.sql");
				svSqlClient.ExecuteSqlFile("offlineformprocessor.sql");
				svSqlClient.ExecuteSqlFile("misc.sql");

				// Create a user for the connection string.
				string username = this.authenticationUsername;
				string userpwd = this.authenticationPassword;
				string domain = this.authenticationDomain;

				// Which grant commands run depends on databaseWindowsAuthentication, not on
				// trusted; trusted is only written to the log.
				if (this.databaseWindowsAuthentication)
				{
					try
					{
						svSqlClient.ExecuteSql("exec sp_grantlogin '" + SqlLiteral(domain) + @"\" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						svSqlClient.ExecuteSql("exec sp_grantdbaccess '" + SqlLiteral(domain) + @"\" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						svSqlClient.ExecuteSql("exec sp_addrolemember 'db_datawriter', '" + SqlLiteral(domain) + @"\" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						svSqlClient.ExecuteSql("exec sp_addrolemember 'db_datareader', '" + SqlLiteral(domain) + @"\" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						// Inside square brackets, a closing bracket is the character that needs
						// escaping, so SqlIdentifier is used here rather than SqlLiteral.
						svSqlClient.ExecuteSql("grant execute to [" + SqlIdentifier(domain) + @"\" + SqlIdentifier(username) + "]");
						theLog.WriteLine("Granted execute permission to " + domain + @"\" + username);
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
				}
				else
				{
					// The flag stays false if building or running the CREATE LOGIN command throws.
					// In that case the sp_addlogin procedure is tried instead, with the same name,
					// password and default database.
					bool actuallyCreateUser = false;

					try
					{
						string sqlString = "!!!CREATE LOGIN [" + SqlIdentifier(username) + "] WITH";

						sqlString = sqlString + " PASSWORD='" + SqlLiteral(userpwd) + "'";

						sqlString = sqlString + ",DEFAULT_DATABASE=[" + SqlIdentifier(svSqlClient.GetDataBaseName()) + "]";
						sqlString = sqlString + ",CHECK_POLICY=OFF";

						svSqlClient.ExecuteSql(sqlString);

						actuallyCreateUser = true;
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}

					if (!actuallyCreateUser)
					{
						try
						{
							// The third argument sets the login's default database to the one this
							// client reports.
							svSqlClient.ExecuteSql("exec sp_addlogin '" + SqlLiteral(username) + "', '" + SqlLiteral(userpwd) + "', '" + SqlLiteral(svSqlClient.GetDataBaseName()) + "'");
						}
						catch (Exception e)
						{
							theLog.WriteLine(e.ToString());
						}
					}
					// These grants run whether or not either login attempt succeeded; an existing
					// login also lets them succeed.
					try
					{
						svSqlClient.ExecuteSql("exec sp_grantdbaccess '" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						svSqlClient.ExecuteSql("exec sp_addrolemember 'db_datawriter', '" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
					try
					{
						svSqlClient.ExecuteSql("exec sp_addrolemember 'db_datareader', '" + SqlLiteral(username) + "'");
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}

					try
					{
						svSqlClient.ExecuteSql("grant execute to [" + SqlIdentifier(username) + "]");
						theLog.WriteLine("Granted execute permission to " + username);
					}
					catch (Exception e)
					{
						theLog.WriteLine(e.ToString());
					}
				}
			}
			else
			{
				// The upgrade runs upgrade.sql first, then re-runs three scripts that the
				// new-database path also uses, then wss2to3.sql.
				svSqlClient.ExecuteSqlFile("upgrade.sql");

				svSqlClient.ExecuteSqlFile("assignmentsummary.sql");
				svSqlClient.ExecuteSqlFile("emailapproval.sql");

				svSqlClient.ExecuteSqlFile("offlineformprocessor.sql");

				svSqlClient.ExecuteSqlFile("wss2to3.sql");

				// ensure that the proper permissions are assigned
				try
				{
					string usertogrant = string.Empty;
					// The upgrade path only re-grants execute. It expects the login and database
					// user to exist already, named as on the new-database path.
					if (this.databaseWindowsAuthentication)
					{
						usertogrant = this.authenticationDomain + @"\" + this.authenticationUsername;
					}
					else
					{
						usertogrant = this.authenticationUsername;
					}
					svSqlClient.ExecuteSql("grant execute to [" + SqlIdentifier(usertogrant) + "]");
					theLog.WriteLine("Granted execute permission to " + usertogrant);
				}
				catch (Exception e)
				{
					theLog.WriteLine(e.ToString());
				}
			}


			try
			{
				// This runs after both the create and the upgrade paths; a failure is logged and
				// Install still returns normally.
				svSqlClient.ExecuteSql("ALTER DATABASE [" + SqlIdentifier(svSqlClient.GetDataBaseName()) + "] SET READ_COMMITTED_SNAPSHOT ON");
				theLog.WriteLine("SET READ_COMMITTED_SNAPSHOT ON");
			}
			catch (Exception e)
			{
				theLog.WriteLine(e.ToString());
			}

		}

		private static string SqlLiteral(string theValue)
		{
			// Doubles each single quote so the value can sit inside a '...' literal. For example,
			// "a'b" becomes "a''b". Null stays null, which string concatenation turns into an
			// empty string.
			return theValue == null ? null : theValue.Replace("'", "''");
		}

		private static string SqlIdentifier(string theValue)
		{
			// Doubles each closing bracket so the value can sit inside [...]. For example, "x]y"
			// becomes "x]]y".
			return theValue == null ? null : theValue.Replace("]", "]]");
		}

		private static string HidePassword(string theConnectionString)
		{
			try
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(theConnectionString);
				// The Password property is an empty string when the connection string has no
				// password, so a connection string without one is returned unchanged apart from
				// normalisation by the builder.
				if (builder.Password.Length > 0)
					builder.Password = "*****";
				return builder.ConnectionString;
			}
			catch (Exception)
			{
				// A connection string that the builder cannot parse is not logged at all.
				return "(not shown)";
			}
		}

		/// <summary>
		/// Undo the actions performed by the installation step.
		/// </summary>
		public void Uninstall(TextWriter theLog)
		{
			new SVSqlClient(this.connectionString);
		}
		#region Private attributes
		/// <summary>
		/// Set from the connection string in the constructor or through its setter; Install only
		/// reads it to choose a log message.
		/// </summary>
		private bool trusted;
		private bool databaseWindowsAuthentication;
		private bool newDatabase = false;
		private string authenticationUsername;
		private string authenticationPassword;
		private string authenticationDomain;
		private string connectionString;
		private string masterConnectionString;
		#endregion
	}

}
