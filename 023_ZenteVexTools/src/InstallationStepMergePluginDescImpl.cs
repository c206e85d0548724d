using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that merges the old plugindesc.xml with the new one.
	/// </summary>
	public class InstallationStepMergePluginDescImpl : IInstallationStep
	{
		public InstallationStepMergePluginDescImpl()
		{
		}
		public InstallationStepMergePluginDescImpl(string theNewXmlFilename, string theFilename, bool theDryRun)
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

		/// <summary>
		/// Performs the installation step.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			if (!this.dryRun)
			{
				XmlDocument newXmlDoc = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while loading.
				newXmlDoc.XmlResolver = null;
				newXmlDoc.Load(this.newXmlFilename);

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(this.filename);

				// Merge the new plugins into xmlDoc.
				XmlNodeList plugins = newXmlDoc.SelectNodes("/PluginRegistry/Plugin");
				foreach (XmlNode plugin in plugins)
				{
					// Every new plugin must carry Class and Assembly attributes; a missing one
					// throws here.
					string pluginClass = plugin.Attributes["Class"].Value;
					string pluginAssembly = plugin.Attributes["Assembly"].Value;

					// Plugins match on Class and Assembly together; the values are placed inside
					// '...' in the XPath, so they must not contain an apostrophe.
					XmlNode existingPluginNode = xmlDoc.SelectSingleNode("/PluginRegistry/Plugin[@Class='" + pluginClass + "' and @Assembly = '" + pluginAssembly + "']");

					if (existingPluginNode != null)
					{
						// If the new version has parameters, then replace the parameters in the existing version with the
						// ones in the new one.
						XmlNode existingParams = existingPluginNode.SelectSingleNode("./Parameters");
						// Existing parameters are removed even when the new plugin has none,
						// leaving the merged plugin with none.
						if (existingParams != null)
							existingPluginNode.RemoveChild(existingParams);

						XmlNode newParams = plugin.SelectSingleNode("./Parameters");
						if (newParams != null)
						{
							// A node from another document must be imported before it can be
							// appended here.
							XmlNode importedNewParams = xmlDoc.ImportNode(newParams, true);
							if (importedNewParams != null)
								existingPluginNode.AppendChild(importedNewParams);
						}

						// There are a few attributes that need to come from the
						// new plugindesc.xml.  This block updates those attributes.
						foreach (XmlAttribute attribute in plugin.Attributes)
						{
							// Only these four attributes are taken from the new file; all others
							// keep their existing values.
							if (attribute.Name == "ParmNames" ||
								attribute.Name == "ValidatorArguments" ||
								attribute.Name == "Variants" ||
								attribute.Name == "Description")
							{
								XmlAttribute existingAttribute = existingPluginNode.Attributes[attribute.Name];
								if (existingAttribute != null)
									existingPluginNode.Attributes.Remove(existingAttribute);

								// Remove-then-append puts the updated attribute at the end of the
								// attribute list.
								existingAttribute = xmlDoc.CreateAttribute(attribute.Name);
								existingAttribute.Value = attribute.Value;
								existingPluginNode.Attributes.Append(existingAttribute);
							}
						}
					}
					else
					{
						// If the plugin isn't in the existing file, append it to the end.  Then
						// later it'll get sorted to the proper place.
						XmlNode importedPluginNode = xmlDoc.ImportNode(plugin, true);
						xmlDoc.DocumentElement.AppendChild(importedPluginNode);
					}
				}


				// Sort the plugin list.

				// Get a list of all the plugin names.
				ArrayList pluginNames = new ArrayList();
				plugins = xmlDoc.SelectNodes("/PluginRegistry/Plugin");
				foreach (XmlNode plugin in plugins)
				{
					// Every plugin in the merged document must have a Name attribute; a missing
					// one throws here.
					pluginNames.Add(plugin.Attributes["Name"].Value);
				}

				// Sort the names.
				pluginNames.Sort();

				// Through the sorted names and move the xml to the proper location in the xml doc.
				foreach (string pluginName in pluginNames)
				{
					// Moving each node to the end in sorted order leaves the plugins sorted by
					// Name, after any other children of PluginRegistry.
					XmlNode node = xmlDoc.SelectSingleNode("/PluginRegistry/Plugin[@Name='" + pluginName + "']");
					if (node != null)
					{
						node.ParentNode.RemoveChild(node);
						xmlDoc.DocumentElement.AppendChild(node);
					}
				}

				// The file is replaced whole by the merged and sorted document.
				InstallationUtility.DeleteFileIfExists(this.filename);

				StreamWriter writer = File.CreateText(this.filename);
				writer.Write(InstallationUtility.GetString(xmlDoc));
				writer.Close();

				theLog.WriteLine("Wrote plugin changes to the file '" + this.filename + "'.");
			}
			else
				theLog.WriteLine("Dry Run merge plugindesc.xml.");

		}

		/// <summary>
		/// Uninstalls the installation step.
		/// </summary>
		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}


		#region Private attributes
		private string newXmlFilename;
		private string filename;
		private bool dryRun = false;
		#endregion
	}

}
