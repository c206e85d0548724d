using System;
using System.Collections;
using System.Xml;
using Talberen.Solution.Properties;
namespace Talberen.Solution
{
    /// <summary>
    /// Scanner implementation for solution data connections
    /// </summary>
    class DeploymentVariantScannerFormDataConnectionImpl : IDeploymentVariantScanner
    {
        /// <summary>
        /// Method to scan a solution for form data connection URLs
        /// </summary>
        /// <param name="theSolutionModel">Solution to scan</param>
        /// <param name="theVariantContainer">Collection to store discovered variants</param>
        public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
        {
            // An IOException while reading the manifest is reported as the form being open in
            // another program.
            try
            {
                String manifestPath = theSolutionModel.GetManifestPath().FullName;
                XmlDocument Doc = new XmlDocument();
                Doc = SolutionUtility.LoadXmlDocumentFromFile(manifestPath);
                // Set up namespace manager
                XmlNamespaceManager nm = SolutionUtility.LoadXmlNamespace(Doc);
                ProcessDataConnection(Doc, nm, "xsf:adoAdapter", "connectionString", Resources.AdoDataConnectionSummary, Resources.AdoDataConnectionDetail, theVariantContainer);
                ProcessDataConnection(Doc, nm, "xsf:webServiceAdapter", "wsdlUrl", Resources.WebServiceDataConnectionSummary, Resources.WebServiceDataConnectionDetail, theVariantContainer);
                ProcessDataConnection(Doc, nm, "xsf:webServiceAdapter/xsf:operation", "serviceUrl", Resources.WebServiceDataConnectionSummary, Resources.WebServiceDataConnectionDetail, theVariantContainer);
                ProcessDataConnection(Doc, nm, "xsf:webServiceAdapter/xsf:operation", "soapAction", Resources.WebServiceDataConnectionSummary, Resources.WebServiceDataConnectionDetail, theVariantContainer);
                ProcessDataConnection(Doc, nm, "xsf:sharepointListAdapter", "siteUrl", Resources.SharePointDataConnectionSummary, Resources.SharePointDataConnectionDetail, theVariantContainer);
                // Only the text before the first space is used as the attribute name
                // ("sharepointGuid"); the full string appears in messages and is passed to the
                // executor.
                ProcessDataConnection(Doc, nm, "xsf:sharepointListAdapter", "sharepointGuid (or ListName)", Resources.SharePointDataConnectionSummary, Resources.SharePointDataConnectionDetail, theVariantContainer);
                ProcessDataConnection(Doc, nm, "xsf:xmlFileAdapter", "fileUrl", Resources.XmlDataConnectionSummary, Resources.XmlDataConnectionDetail, theVariantContainer);
            }
            catch (System.IO.IOException)
            {
                throw new Exception("Infopath form is already opened. Close it to make changes in solution.\n");
            }
        }


        /// <summary>
        /// Helper method to process form data connetions
        /// </summary>
        /// <param name="theXmlDocument">Xml document to scan</param>
        /// <param name="nm">Namespace manager for the data connetions</param>
        /// <param name="theElement">Element type to check for (e.g. xsf:adoAdapter)</param>
        /// <param name="theAttribute">Attribute type to check for in element (e.g. connectionString)</param>
        /// <param name="theSummaryMessage">Message for the variant summary</param>
        /// <param name="theDetailMessage">Message for the variant detail</param>
        /// <param name="theVariantContainer">Collection to save detected variants</param>
        private void ProcessDataConnection(XmlDocument theXmlDocument, XmlNamespaceManager nm,
            string theElement, string theAttribute, string theSummaryMessage, string theDetailMessage,
            ArrayList theVariantContainer)
        {
            // Only queries of data objects are scanned; submit and other adapters elsewhere are
            // not.
            XmlNodeList dataNodeList = theXmlDocument.SelectNodes("/xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/" + theElement, nm);
            foreach (XmlNode curDataNode in dataNodeList)
            {
                string attributeName = theAttribute.Split(' ')[0];
                // Every matched element must carry the attribute, otherwise a
                // NullReferenceException escapes the IOException handler.
                String curValue = curDataNode.Attributes[attributeName].Value;

                if (!string.IsNullOrEmpty(curValue))
                {
                    String curConnectionName =curDataNode.Attributes["name"].Value;

                    // Operations are named after their adapter, e.g. "GetItems.op1", so same-named
                    // operations remain distinguishable.
                    if (curDataNode.Name == "xsf:operation")
                    {
                        curConnectionName = curDataNode.ParentNode.Attributes["name"].Value + "." + curConnectionName;
                    }
                    // A positional XPath, so it goes stale if elements are reordered before the
                    // value is applied.
                    string curXpath = SolutionUtility.GetXPath(curDataNode, true);

                    // create a new deployment variant
                    DeploymentVariant curVariant = new DeploymentVariantExecutorFormDataConnectionImpl(
                        curXpath, theAttribute, curConnectionName,
                        string.Format(theSummaryMessage, theAttribute, curConnectionName),
                        string.Format(theDetailMessage, theAttribute, curConnectionName),
                        curValue, " "+ curConnectionName);
                    theVariantContainer.Add(curVariant);
                }
            }
        }
    }
}
