/*
 * Adds one web service variant for each WebService node under /HomeNet/Process/TalberenWebServices
 * that has a Wsdl attribute, with the current Wsdl value as its default.
 */
using System.Collections;
using System.Xml;
using System.IO;

namespace Talberen.Solution
{
  public class DeploymentVariantScannerWorkflowTalberenWebServiceImpl : IDeploymentVariantScanner
  {
    public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
    {
      string wfData = File.ReadAllText(theSolutionModel.GetWorkflowPath().FullName);

      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.LoadXml(wfData);


      string scanQuery = "/HomeNet/Process/TalberenWebServices/WebService";
      string theAttribute = "Wsdl";
      XmlNodeList candidates = xmlDoc.SelectNodes(scanQuery);

      foreach (XmlNode candidate in candidates)
      {
        string theWsdl = (candidate.Attributes[theAttribute] != null ?
                     candidate.Attributes[theAttribute].Value : null);
        // Nodes without a Wsdl attribute are skipped, though an empty Wsdl value is still taken.
        if (theWsdl != null)
        {
          string xPath = SolutionUtility.GetXPath(candidate, true);

          // The Name only feeds the detail text.
          string webServiceName = "";
          if (candidate.Attributes["Name"] != null)
            webServiceName = candidate.Attributes["Name"].Value;

          // A missing ScriptName leaves the summary empty, which UpdateScriptVariant matches
          // against neither script list.
          string scriptName = "";
          if (candidate.Attributes["ScriptName"] != null)
            scriptName = candidate.Attributes["ScriptName"].Value;

          DeploymentVariant theVariant = new DeploymentVariantExecutorWorkflowTalberenWebServiceImpl(
                  xPath,
                  theAttribute,
                  scriptName,
                string.Format(Talberen.Solution.Properties.Resources.TalberenWebServiceDetail, webServiceName),
                  theWsdl);

          theVariantContainer.Add(theVariant);
        }
      }
    }
  }
}
