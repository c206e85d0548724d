/*
 * Finds workflow action activities whose plugin arguments hold values that can change between
 * deployments, and records each one as a DeploymentVariantExecutorWorkflowPluginImpl keyed by the
 * activity's XPath and the argument name. Both scans load the workflow file and query Action
 * activities that sit directly under /HomeNet/Node or under /HomeNet/Block/Node, then parse their
 * PlugInArgs attribute. Scan takes plugin and argument names from the definition text given to the
 * constructor. When that text is null or empty, Scan falls back to LegacyScan, which uses a fixed
 * plugin list and fixed site keys.
 */
using System;
using System.Collections;
using System.Xml;
using Talberen.Solution.Properties;

namespace Talberen.Solution
{
	/// <summary>
	/// Scanner implementation for Workflow Plugin settings
	/// </summary>
	public class DeploymentVariantScannerWorkflowPluginImpl : IDeploymentVariantScanner
	{
		/// <summary>
		/// Newline-separated plugin definitions; a null or empty value selects LegacyScan.
		/// </summary>
		string _pluginVariants;

		public DeploymentVariantScannerWorkflowPluginImpl(string thePluginVariants)
		{
			_pluginVariants = thePluginVariants;
		}

		/// <summary>
		/// Legacy method to scan a workflow for plugin site settings
		/// </summary>
		/// <param name="theSolutionModel">Solution to scan</param>
		/// <param name="theVariantContainer">Collection to store discovered variants</param>
		public void LegacyScan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(theSolutionModel.GetWorkflowPath().FullName);
			// The keys keep their '=' so the match is on an assignment; the first key in this
			// order found in the arguments wins, so at most one value per activity is recorded.
			string[] siteKeys = new string[] { "site=", "sitecollectionurl=", "centralsiteurl=" };
			string pluginFilter = "@PlugInName='Copy Document' or @PlugInName='Copy Attachments' or @PlugInName='Copy Attachment Url' or @PlugInName='Copy Form' or @PlugInName='Create SharePoint Site' or @PlugInName='Deferred Copy Document' or @PlugInName='Delete Item' or @PlugInName='Export Repeating Group' or @PlugInName='Form Process Launch' or @PlugInName='Remove Item Permissions' or @PlugInName='Set Column' or @PlugInName='Set Item Permissions' or @PlugInName='Set Item Permissions Inheritance' or @PlugInName='Set SharePoint Column' or @PlugInName='Start Process' or @PlugInName='Update SharePoint List' or @PlugInName='Update SharePoint List Via Web Service' or @PlugInName='Upload Document' or @PlugInName='Talberen Autopost'";
			string query = "/HomeNet/Node/Activity[(@Type='Action') and (" + pluginFilter + ")] | /HomeNet/Block/Node/Activity[(@Type='Action')  and (" + pluginFilter + ")]";
			XmlNodeList activityNodes = doc.SelectNodes(query);
			foreach (XmlNode activityNode in activityNodes)
			{
				string plugArgStr = activityNode.Attributes["PlugInArgs"].Value;
				int keyIndex = -1;
				string foundKey = string.Empty;
				foreach (string siteKey in siteKeys)
				{
					keyIndex = plugArgStr.IndexOf(siteKey);
					if (keyIndex != -1)
					{
						foundKey = siteKey;
						break;
					}
				}
				if (keyIndex != -1)
				{
					int endIndex = plugArgStr.IndexOf("\"", keyIndex);
					if (endIndex != -1)
					{
						string siteValue = plugArgStr.Substring(keyIndex + foundKey.Length, endIndex - keyIndex - foundKey.Length);
						string activityXPath = SolutionUtility.GetXPath(activityNode, true);
						string activityName = activityNode.Attributes["Name"].Value;
						// The executor receives foundKey with its '=', which its SetValue matches
						// against the argument name plus '='; the summary shows the name without
						// it.
						string keyName = foundKey.Remove(foundKey.IndexOf("="));
						DeploymentVariant variant = new DeploymentVariantExecutorWorkflowPluginImpl(activityXPath, activityName, foundKey,
							string.Format(Resources.PluginSiteSummary, keyName, activityName, ""),
							string.Format(Resources.PluginSiteDetail, activityName),
							siteValue, "");
						theVariantContainer.Add(variant);
					}
				}
			}
		}

		/// <summary>
		/// Scans a workflow for plugin settings
		/// </summary>
		/// <param name="theSolutionModel">Solution to scan</param>
		/// <param name="theVariantContainer">Collection to store discovered variants</param>
		public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
		{
			if (string.IsNullOrEmpty(_pluginVariants))
			{
				LegacyScan(theSolutionModel, theVariantContainer);
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(theSolutionModel.GetWorkflowPath().FullName);

			// each line: plugin name|...|comma separated argument names
			string variantDefinitions = _pluginVariants.TrimEnd();
			foreach (string variantLine in variantDefinitions.Split('\n'))
			{
				// The first '|' part is the plugin name and the last holds comma-separated
				// argument names; parts in between are not read, and a line without '|' uses its
				// whole text for both.
				string[] variantParts = variantLine.TrimEnd('\r').Split('|');
				string pluginName = variantParts[0];
				string[] argNames = variantParts[variantParts.Length - 1].Split(',');
				string pluginFilter = "@PlugInName='" + pluginName + "'";
				string query = "/HomeNet/Node/Activity[(@Type='Action') and (" + pluginFilter + ")] | /HomeNet/Block/Node/Activity[(@Type='Action')  and (" + pluginFilter + ")]";
				XmlNodeList activityNodes = doc.SelectNodes(query);
				foreach (XmlNode activityNode in activityNodes)
				{
					string plugArgStr = activityNode.Attributes["PlugInArgs"].Value;
					// Quotes are removed so the arguments can be split on commas; a value that
					// contains a comma is split along with it.
					plugArgStr = plugArgStr.Replace("&quot;", "");
					plugArgStr = plugArgStr.Replace("\"", "");
					string[] plugArgs = plugArgStr.Split(',');
					foreach (string plugArg in plugArgs)
					{
						string[] plugInParam = plugArg.Split('=');
						string argName = plugInParam[0];
						foreach (string variantArgName in argNames)
						{
							if (variantArgName == argName)
							{
								// The value is everything after the first '=', so "url=a?b=c"
								// yields "a?b=c"; an argument without '=' yields its whole text.
								string argValue = plugArg.Substring(plugArg.IndexOf("=") + 1);
								string activityXPath = SolutionUtility.GetXPath(activityNode, true);
								string activityName = activityNode.Attributes["Name"].Value;
								// Unlike LegacyScan, the key passed here has no trailing '='.
								DeploymentVariant variant = new DeploymentVariantExecutorWorkflowPluginImpl(activityXPath, activityName, argName,
									string.Format(Resources.PluginSiteSummary, argName, pluginName, activityName),
									string.Format(Resources.PluginSiteDetail, pluginName),
									argValue, " " + activityName);
								theVariantContainer.Add(variant);
							}
						}
					}
				}
			}
		}
	}
}
