using System.Data.SqlClient;
using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that runs one SQL command on install and, when given, another on uninstall.
	/// </summary>
	public class InstallationStepDatabaseCommandImpl : IInstallationStep
	{
		public InstallationStepDatabaseCommandImpl()
		{
		}

		public InstallationStepDatabaseCommandImpl(string theConnectionString, string theInstallCommand, string theUninstallCommand, bool isDryRun)
		{
			this.connectionString = theConnectionString;
			this.installCommand = theInstallCommand;
			this.uninstallCommand = theUninstallCommand;
			this.dryRun = isDryRun;
		}

		public string ConnectionString
		{
			get { return this.connectionString; }
			set { this.connectionString = value; }
		}

		public string InstallCommand
		{
			get { return this.installCommand; }
			set { this.installCommand = value; }
		}

		public string UninstallCommand
		{
			get { return this.uninstallCommand; }
			set { this.uninstallCommand = value; }
		}

		public void Install(TextWriter theLog)
		{
			Execute(theLog, this.installCommand);
		}

		public void Uninstall(TextWriter theLog)
		{
			// Only null means there is nothing to undo. An empty command is still sent to the
			// server.
			if (this.uninstallCommand != null)
				Execute(theLog, this.uninstallCommand);
		}

		private void Execute(TextWriter theLog, string theCommand)
		{
			// Dry runs log the command text instead of running it, on install and uninstall alike.
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Database Command: '" + theCommand + "'");
				return;
			}
			// The connection closes on leaving the block, also when the command throws.
			using (SqlConnection connection = new SqlConnection(this.connectionString))
			{
				connection.Open();
				SqlCommand command = new SqlCommand(theCommand, connection);
				// ExecuteNonQuery counts affected rows for INSERT, UPDATE and DELETE, and gives -1
				// for other statements.
				int rows = command.ExecuteNonQuery();
				theLog.WriteLine("Executed database command '" + theCommand + "' (" + rows + " rows).");
			}
		}

		#region Private attributes
		private string connectionString;
		private string installCommand;
		private string uninstallCommand;
		private bool dryRun;
		#endregion
	}
}
