using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that deletes specified file.
	/// </summary>
	public class InstallationStepDeleteFileImpl : IInstallationStep
	{
		public InstallationStepDeleteFileImpl()
		{
		}
		public InstallationStepDeleteFileImpl(string theFilename, bool isDryRun)
		{
			this.filename = theFilename;
			this.dryRun = isDryRun;
		}

		public string Filename
		{
			get { return this.filename; }
			set { this.filename = value; }
		}

		/// <summary>
		/// Performs the installation step.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			// A real run writes nothing to the log; only the dry run does.
			if (!this.dryRun)
				InstallationUtility.DeleteFileIfExists(this.filename);
			else
				theLog.WriteLine("Dry Run Delete File: '" + this.filename + "'");

		}

		/// <summary>
		/// Uninstalls the installation step.
		/// </summary>
		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}

		#region Private attributes
		private string filename;
		private bool dryRun;
		#endregion
	}

}
