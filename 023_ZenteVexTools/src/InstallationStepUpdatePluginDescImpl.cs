using System.IO;
using System.Xml;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that replaces, in plugindesc.xml, the plugins that the new file also
	/// describes (matched on Class and Assembly). Plugins only in the new file are not added; see
	/// InstallationStepMergePluginDescImpl for that.
	/// </summary>
	public class InstallationStepUpdatePluginDescImpl : IInstallationStep
	{
		public InstallationStepUpdatePluginDescImpl()
		{
		}

		public InstallationStepUpdatePluginDescImpl(string theNewXmlFilename, string theFilename, bool theDryRun)
		{
			this.newXmlFilename = theNewXmlFilename;
			this.filename = theFilename;
			this.dryRun = theDryRun;
		}

		public string NewXmlFilename
		{
			get { return this.newXmlFilename; }
			set { this.newXmlFilename = value; }
		}

		public string Filename
		{
			get { return this.filename; }
			set { this.filename = value; }
		}

		public void Install(TextWriter theLog)
		{
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run update plugindesc.xml.");
				return;
			}
			XmlDocument newXmlDoc = new XmlDocument();
			// Without a resolver, neither file can pull in an external DTD or entity while
			// loading.
			newXmlDoc.XmlResolver = null;
			newXmlDoc.Load(this.newXmlFilename);

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(this.filename);

			foreach (XmlNode plugin in newXmlDoc.SelectNodes("/PluginRegistry/Plugin"))
			{
				// The existing nodes are selected again for each new plugin, so a node replaced
				// earlier is now matched as its imported copy.
				foreach (XmlNode existingPluginNode in xmlDoc.SelectNodes("/PluginRegistry/Plugin"))
				{
					// Every Plugin node in both files must carry Class and Assembly; without one,
					// the Value access throws.
					if (existingPluginNode.Attributes["Class"].Value == plugin.Attributes["Class"].Value &&
						existingPluginNode.Attributes["Assembly"].Value == plugin.Attributes["Assembly"].Value)
					{
						// ImportNode copies the node and its subtree into xmlDoc; a node cannot be
						// moved between documents. The break replaces only the first match.
						existingPluginNode.ParentNode.ReplaceChild(xmlDoc.ImportNode(plugin, true), existingPluginNode);
						break;
					}
				}
			}

			// The file is rewritten even when no plugin matched.
			File.WriteAllText(this.filename, InstallationUtility.GetString(xmlDoc));
			theLog.WriteLine("Wrote plugin changes to the file '" + this.filename + "'.");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}

		#region Private attributes
		private string newXmlFilename;
		private string filename;
		private bool dryRun;
		#endregion
	}
}
