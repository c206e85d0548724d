using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that deletes specified directory.
	/// </summary>
	public class InstallationStepDeleteDirectoryImpl : IInstallationStep
	{
		public InstallationStepDeleteDirectoryImpl()
		{
		}
		public InstallationStepDeleteDirectoryImpl(string theDirectory, bool isDryRun)
		{
			this.directory = theDirectory;
			this.dryRun = isDryRun;
		}

		public string TargetDirectory
		{
			get { return this.directory; }
			set { this.directory = value; }
		}

		/// <summary>
		/// Performs the installation step.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			if (!this.dryRun)
			{
				theLog.WriteLine("Checking for delete of directory: '" + this.directory + "'");
				// A missing directory is not an error; the step just does nothing.
				if (Directory.Exists(this.directory))
				{
					theLog.WriteLine("Deleting directory: '" + this.directory + "'");
					// Recursive; a locked or read-only file makes this throw, and nothing here
					// catches it.
					Directory.Delete(this.directory, true);
				}
			}
			else
				theLog.WriteLine("Dry Run Delete Directory: '" + this.directory + "'");
		}

		/// <summary>
		/// Uninstalls the installation step.
		/// </summary>
		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}

		#region Private attributes
		private string directory;
		private bool dryRun = false;
		#endregion
	}

}
