using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that replaces a string in a text file; Uninstall puts the old string back.
	/// </summary>
	public class InstallationStepReplaceStringImpl : IInstallationStep
	{
		public InstallationStepReplaceStringImpl()
		{
		}

		public InstallationStepReplaceStringImpl(string theFilename, string theOldString, string theNewString, bool isDryRun)
		{
			this.filename = theFilename;
			this.oldString = theOldString;
			this.newString = theNewString;
			this.dryRun = isDryRun;
		}

		public string Filename
		{
			get { return this.filename; }
			set { this.filename = value; }
		}

		public string OldString
		{
			get { return this.oldString; }
			set { this.oldString = value; }
		}

		public string NewString
		{
			get { return this.newString; }
			set { this.newString = value; }
		}

		public void Install(TextWriter theLog)
		{
			// Install and Uninstall share one body with the strings swapped.
			Replace(theLog, this.oldString, this.newString);
		}

		public void Uninstall(TextWriter theLog)
		{
			// Every occurrence of newString is turned back into oldString, so the file is restored
			// exactly only if newString did not occur in it before Install.
			Replace(theLog, this.newString, this.oldString);
		}

		private void Replace(TextWriter theLog, string theFrom, string theTo)
		{
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Replace String in '" + this.filename + "': '" + theFrom + "' with '" + theTo + "'");
				return;
			}
			// string.Replace changes every occurrence and throws on a null or empty theFrom. The
			// whole file is read and rewritten, and File.WriteAllText writes UTF-8.
			File.WriteAllText(this.filename, File.ReadAllText(this.filename).Replace(theFrom, theTo));
			theLog.WriteLine("Replaced '" + theFrom + "' with '" + theTo + "' in '" + this.filename + "'.");
		}

		#region Private attributes
		private string filename;
		private string oldString;
		private string newString;
		private bool dryRun;
		#endregion
	}
}
