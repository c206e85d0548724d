using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that creates a shortcut; Uninstall deletes it.
	/// </summary>
	public class InstallationStepCreateShortcutImpl : IInstallationStep
	{
		public InstallationStepCreateShortcutImpl()
		{
		}

		public InstallationStepCreateShortcutImpl(string theShortcutPath, string theTargetPath, string theWorkingDirectory,
			string theDescription, string theIconPath, bool isDryRun)
		{
			this.shortcutPath = theShortcutPath;
			this.targetPath = theTargetPath;
			this.workingDirectory = theWorkingDirectory;
			this.description = theDescription;
			this.iconPath = theIconPath;
			this.dryRun = isDryRun;
		}

		public string ShortcutPath
		{
			get { return this.shortcutPath; }
			set { this.shortcutPath = value; }
		}

		public string TargetPath
		{
			get { return this.targetPath; }
			set { this.targetPath = value; }
		}

		public string WorkingDirectory
		{
			get { return this.workingDirectory; }
			set { this.workingDirectory = value; }
		}

		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public string IconPath
		{
			get { return this.iconPath; }
			set { this.iconPath = value; }
		}

		public void Install(TextWriter theLog)
		{
			if (!this.dryRun)
			{
				// The log line comes after creation, so a failure leaves no "Created" entry.
				InstallationUtility.CreateShortcut(this.shortcutPath, this.targetPath, this.workingDirectory, this.description, this.iconPath);
				theLog.WriteLine("Created shortcut '" + this.shortcutPath + "' to '" + this.targetPath + "'.");
			}
			else
				theLog.WriteLine("Dry Run Create Shortcut: '" + this.shortcutPath + "'");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Whatever file is at ShortcutPath is deleted, whether or not this step created it,
			// because no executed flag is kept.
			if (!this.dryRun)
				InstallationUtility.DeleteFileIfExists(this.shortcutPath);
		}

		#region Private attributes
		private string shortcutPath;
		private string targetPath;
		private string workingDirectory;
		private string description;
		private string iconPath;
		private bool dryRun;
		#endregion
	}
}
