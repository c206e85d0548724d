using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Talberen.Solution
{
	/// <summary>
	/// Executor implementation for Workflow Plugin settings
	/// </summary>
	public class DeploymentVariantExecutorWorkflowPluginImpl : DeploymentVariantExecutor
	{
		/// <summary>
		/// Path, Name and Key together form the signature, so changing any of them changes the
		/// variant's identity.
		/// </summary>
		string path;
		string name;
		string key;

		/// <summary>
		/// Default Ctor
		/// </summary>
		public DeploymentVariantExecutorWorkflowPluginImpl()
		{
		}

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="thePath">XPath for the node to discover the variant</param>
		/// <param name="theName">The name of the node</param>
		/// <param name="theKey">Type of variant, e.g. Site, Folder, etc.</param>
		/// <param name="theSummary">User-facing summary string</param>
		/// <param name="theDetail">User-facing detailed string</param>
		/// <param name="theDefaultValue">Default value string</param>
		/// <param name="AdditionalSourceInfo">Additional information about the deployment source</param>
		public DeploymentVariantExecutorWorkflowPluginImpl(string thePath, string theName, string theKey,
			string theSummary, string theDetail, string theDefaultValue, string AdditionalSourceInfo)
			: base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Workflow.ToString())
		{
			path = thePath;
			name = theName;
			key = theKey; 
		}

		/// <summary>
		/// XPath to the target node in the Workflow
		/// </summary>
		public string Path
		{
			get
			{
				return path;
			}
			set
			{
				path = value;
			}
		}

		/// <summary>
		/// Name of the node or action
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// A key or type, e.g. Site, Folder, etc.
		/// </summary>
		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				key = value;
			}
		}

		/// <summary>
		/// Sets a new value for the variant
		/// </summary>
		/// <param name="theSolutionModel">Solution context</param>
		/// <param name="theValue">New value</param>
		internal override void SetValue(SolutionModel theSolutionModel, string theValue)
		{
			// The two-argument overload always edits the temporary workflow copy.
			SetValue(theSolutionModel, theValue, true);
		}

		/// <summary>
		/// Sets a new value for the variant
		/// </summary>
		/// <param name="theSolutionModel">Solution context</param>
		/// <param name="theValue">New value</param>
		/// <param name="isTemp">True if the variant should be edited in a temporary solution folder</param>
		internal override void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp)
		{
			string filePath = string.Empty;
			if (isTemp)
			{
				filePath = theSolutionModel.GetTempWorkflowPath().FullName;
			}
			else
			{
				filePath = theSolutionModel.GetWorkflowPath().FullName;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(filePath);
			XmlNode node = doc.SelectSingleNode(path);
			if (node != null)
			{
				bool valueUpdated = false;
				// Assumes the node still has PlugInArgs, as it did when scanned.
				string plugArgStr = node.Attributes["PlugInArgs"].Value;
				plugArgStr = plugArgStr.Replace("&quot;", "");

				// Only quoted segments survive the rebuild; any text outside quotes is dropped
				// from the rewritten attribute.
				Regex r = new Regex("\"(.*?)\"", RegexOptions.Singleline);
				MatchCollection mc = r.Matches(plugArgStr);
				plugArgStr = string.Empty;

				foreach (Match m in mc)
				{
					string paramvalue = m.Groups[0].Value;
					paramvalue = paramvalue.Replace("\"", "");
					if (paramvalue.Contains("="))
					{
						// Split on every '='; only parts 0 and 1 are written back, so an old value
						// containing '=' loses its tail, which is harmless only for the matched
						// key.
						string[] plugInParam = paramvalue.Split('=');
						// The legacy scan stores keys with a trailing '=' ("site="), the newer
						// scan without one; both forms match here.
						if (key == plugInParam[0] || key == (plugInParam[0] + "="))
						{
							plugInParam[1] = theValue;
							valueUpdated = true;
							plugArgStr += "\"" + plugInParam[0] + "=" + plugInParam[1] + "\",";

							//updating the activity payload info
							if (!isTemp)
							{
								var updateElement = doc.SelectSingleNode(path + "/Parameter[@Name='" + plugInParam[0] + "']");
								if (updateElement != null)
								{
									updateElement.Attributes["Value"].Value = theValue;
								}
							}
						}
						else
						{
							plugArgStr += "\"" + paramvalue + "\",";
						}
					}
					else
					{
						plugArgStr += "\"" + paramvalue + "\",";
					}
				}

				// File is rewritten only when the key was found, so an unmatched key leaves the
				// workflow untouched.
				if (valueUpdated)
				{
					// Removes the trailing comma added after the last segment.
					while (plugArgStr.EndsWith(","))
					{
						plugArgStr = plugArgStr.Substring(0, plugArgStr.Length - 1);
					}

					node.Attributes["PlugInArgs"].Value = plugArgStr;

					string newManifest = SolutionUtility.GetString(doc, true);
					File.WriteAllText(filePath, newManifest);
				}
			}
		}

		/// <summary>
		/// Gets a a string that represents a unique uniquely identify the executor and source
		/// </summary>
		/// <returns>String to uniquely identify the executor and source</returns>
		public override string GetSignature()
		{
			return SolutionUtility.GetHexSignature(GetSource().ToString() + path + name + key);
		}
	}
}
