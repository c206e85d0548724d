using System;
using System.IO;
using System.Xml;

namespace Talberen.Solution
{
	/// <summary>
	/// Executor implementation for Workflow sites URLs
	/// </summary>
	public class DeploymentVariantExecutorWorkflowUrlImpl : DeploymentVariantExecutor
	{
		string path;
		string attribute;

		/// <summary>
		/// Default Ctor
		/// </summary>
		public DeploymentVariantExecutorWorkflowUrlImpl()
		{
		}

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="thePath">XPath for the node to discover the variant</param>
		/// <param name="theAttribute">The attribute name</param>
		/// <param name="theSummary">User-facing summary string</param>
		/// <param name="theDetail">User-facing detailed string</param>
		/// <param name="theDefaultValue">Default value string</param>
		public DeploymentVariantExecutorWorkflowUrlImpl(string thePath, string theAttribute,
			string theSummary, string theDetail, string theDefaultValue)
			: base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Workflow.ToString())
		{
			path = thePath;
			attribute = theAttribute;
		}

		/// <summary>
		/// XPath to the target node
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
		/// The name of the target attribute
		/// </summary>
		public string Attribute
		{
			get
			{
				return attribute;
			}
			set
			{
				attribute = value;
			}
		}

		/// <summary>
		/// Sets a new value for the variant
		/// </summary>
		/// <param name="theSolutionModel">Solution context</param>
		/// <param name="theValue">New value</param>
		internal override void SetValue(SolutionModel theSolutionModel, string theValue)
		{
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
				// Throws if the attribute is missing; the scanner only creates these executors for
				// attributes it found.
				node.Attributes[attribute].Value = theValue;
				string newManifest = SolutionUtility.GetString(doc, true);
				File.WriteAllText(filePath, newManifest);
			}
		}

		/// <summary>
		/// Gets a a string that represents a unique uniquely identify the executor and source
		/// </summary>
		/// <returns>String to uniquely identify the executor and source</returns>
		public override string GetSignature()
		{
			// Path plus attribute name identifies the variant, e.g. "/HomeNet/Process" + "SPSite".
			return SolutionUtility.GetHexSignature(GetSource().ToString() + path + attribute);
		}
	}
}
