/*
 * Records the site URLs held as attributes of the workflow's /HomeNet/Process element as
 * DeploymentVariantExecutorWorkflowUrlImpl variants. Each variant pairs that XPath with an
 * attribute name, so the executor can later overwrite the value in place. The Process element must
 * exist, because its attributes are read directly.
 */
using System.Collections;
using System.IO;
using System.Xml;
using Talberen.Solution.Properties;

namespace Talberen.Solution
{
	/// <summary>
	/// Scanner implementation for Workflow site URLs
	/// </summary>
	public class DeploymentVariantScannerWorkflowUrlImpl : IDeploymentVariantScanner
	{
		/// <summary>
		/// Scans a workflow for site URLs
		/// </summary>
		/// <param name="theSolutionModel">Solution to scan</param>
		/// <param name="theVariantContainer">Collection to store discovered variants</param>
		public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
		{
			string workflowXml = File.ReadAllText(theSolutionModel.GetWorkflowPath().FullName);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(workflowXml);
			string processPath = "/HomeNet/Process";
			string attributeName = "SPSite";
			XmlNode processNode = doc.SelectSingleNode(processPath);

			// SPSite is recorded whenever the attribute is present, even if it is empty, while the
			// three attributes below need a non-empty value.
			string attributeValue = processNode.Attributes[attributeName] != null ? processNode.Attributes[attributeName].Value : null;
			if (attributeValue != null)
			{
				DeploymentVariant variant = new DeploymentVariantExecutorWorkflowUrlImpl(processPath, attributeName,
					Resources.SPSiteSummary, Resources.SPSiteDetail, attributeValue);
				theVariantContainer.Add(variant);
			}

			// The path and attributeName variables are reused for each attribute, and each variant
			// keeps the values current at its construction.
			attributeName = "SharePointTaskListSite";
			attributeValue = processNode.Attributes[attributeName] != null ? processNode.Attributes[attributeName].Value : null;
			if (attributeValue != null && attributeValue.Length > 0)
			{
				DeploymentVariant variant = new DeploymentVariantExecutorWorkflowUrlImpl(processPath, attributeName,
					Resources.SharePointTaskListSiteSummary, Resources.SharePointTaskListSiteDetail, attributeValue);
				theVariantContainer.Add(variant);
			}

			attributeName = "ZenteVexStatusListSite";
			attributeValue = processNode.Attributes[attributeName] != null ? processNode.Attributes[attributeName].Value : null;
			if (attributeValue != null && attributeValue.Length > 0)
			{
				DeploymentVariant variant = new DeploymentVariantExecutorWorkflowUrlImpl(processPath, attributeName,
					Resources.ZenteVexStatusListSiteSummary, Resources.ZenteVexStatusListSiteDetail, attributeValue);
				theVariantContainer.Add(variant);
			}

			attributeName = "AutoAttachedDocumentSite";
			attributeValue = processNode.Attributes[attributeName] != null ? processNode.Attributes[attributeName].Value : null;
			if (attributeValue != null && attributeValue.Length > 0)
			{
				DeploymentVariant variant = new DeploymentVariantExecutorWorkflowUrlImpl(processPath, attributeName,
					Resources.AutoAttachedDocumentSiteSummary, Resources.AutoAttachedDocumentSiteDetail, attributeValue);
				theVariantContainer.Add(variant);
			}
		}
	}
}
