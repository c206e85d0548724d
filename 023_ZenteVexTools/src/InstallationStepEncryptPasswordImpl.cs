using System.IO;
using System.Xml;
using ZenteVex.SVCore;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that encrypts (see Protect) the value of an appSettings key in a
	/// configuration file, unless it is already encrypted.
	/// </summary>
	public class InstallationStepEncryptPasswordImpl : IInstallationStep
	{
		/// <summary>
		/// Properties and this parameterless constructor let the step be filled in by a serializer;
		/// the dry-run flag has no property and is settable only through the other constructor.
		/// </summary>
		public InstallationStepEncryptPasswordImpl()
		{
		}

		public InstallationStepEncryptPasswordImpl(string theFilename, string theKey, bool isDryRun)
		{
			this.filename = theFilename;
			this.key = theKey;
			this.dryRun = isDryRun;
		}

		public string Filename
		{
			get { return this.filename; }
			set { this.filename = value; }
		}

		public string Key
		{
			get { return this.key; }
			set { this.key = value; }
		}

		public void Install(TextWriter theLog)
		{
			// A dry run only logs and never opens the file, so a missing file or key shows up only
			// on a real run.
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Encrypt Password: '" + this.key + "' in '" + this.filename + "'");
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(this.filename);
			XmlNode node = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + this.key + "']");
			// A value already starting with Protect.MagicPrefix counts as encrypted, so running
			// the step twice never encrypts twice; a missing key or value is logged, not thrown.
			if (node == null || node.Attributes["value"] == null || node.Attributes["value"].Value.StartsWith(Protect.MagicPrefix))
			{
				theLog.WriteLine("Nothing to encrypt for '" + this.key + "' in '" + this.filename + "'.");
				return;
			}
			node.Attributes["value"].Value = Protect.EncryptSring(Protect.ToSecureString(node.Attributes["value"].Value));
			// Save rewrites the whole file, not just the changed attribute.
			doc.Save(this.filename);
			theLog.WriteLine("Encrypted '" + this.key + "' in '" + this.filename + "'.");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}

		#region Private attributes
		private string filename;
		private string key;
		private bool dryRun;
		#endregion
	}
}
