/*
 * Rewrites every non-null review date in the wfassignment table as UTC. Install reads each row's
 * id and date over one connection and builds an update statement per row, each followed by a "go"
 * separator. Only after that connection is closed does it write the script to a temp file and run
 * it through SVSqlClient. A dry run does nothing and logs nothing.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Globalization;

namespace ZenteVex.Tools {
	public class InstallationStepUpdateReviewDateImpl : IInstallationStep {

		private string connectionString;
		private bool dryRun;

		public InstallationStepUpdateReviewDateImpl() {
		}

		public InstallationStepUpdateReviewDateImpl( string theConnectionString, bool theDryRun ) {
			connectionString = theConnectionString;
			dryRun = theDryRun;
		}

		public void Install(TextWriter theLog) {
			if ( ! dryRun ) {
				SqlConnection conn = null;
				StringWriter sw = new StringWriter();

				try {
					conn = new SqlConnection();
					conn.ConnectionString = connectionString;
					conn.Open();

					string sql = "select id, reviewdate from wfassignment where reviewdate is not null";
					SqlCommand sqlCommand = new SqlCommand( sql, conn );
					SqlDataReader reader = sqlCommand.ExecuteReader();
					while ( reader.Read() ) {
						int columnOrdinal = reader.GetOrdinal( "id" );
						long id = reader.GetInt64( columnOrdinal );
						
						columnOrdinal = reader.GetOrdinal( "reviewdate" );
						// GetDateTime returns a value of unspecified kind, which ToUniversalTime
						// treats as local time; 10:00 on a host one hour ahead of UTC is written
						// as 09:00.
						DateTime reviewDate = reader.GetDateTime( columnOrdinal );

						// For id 7 the script gets "update wfassignment set reviewdate = '<utc
						// value>' where id = 7" and then "go".
						string newSql = "update wfassignment set reviewdate = '";
						// The date is embedded in ISO 8601 form, so the resulting literal does
						// not depend on the installer's locale or the server language.
						newSql += reviewDate.ToUniversalTime().ToString( "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture );
						newSql += "' where id = ";
						newSql += id;

						sw.WriteLine( newSql );
						sw.WriteLine( "go" );
					}
				}
				finally {
					if ( conn != null && conn.State == System.Data.ConnectionState.Open )
						conn.Close();
				}

				sw.Close();
				string commands = sw.ToString();
				// With no matching rows the script is empty, so no temp file is created and
				// nothing runs.
				if ( commands != null && commands.Length > 0 ) {
					theLog.WriteLine( "Review Date Update SQL:" );
					theLog.WriteLine( commands );
					string fileName = Path.GetTempFileName();
					using ( StreamWriter innerFile = new StreamWriter( fileName ) ) {
						innerFile.Write( commands );
					}
					SVSqlClient sqlClient = new SVSqlClient( connectionString );
					sqlClient.ExecuteSqlFile( fileName );
					File.Delete(fileName);
				}
				
			}
		}

		/// <summary>
		/// Nothing is reverted: converted dates stay in UTC.
		/// </summary>
		public void Uninstall(TextWriter theLog) {

		}
	}
	
}
