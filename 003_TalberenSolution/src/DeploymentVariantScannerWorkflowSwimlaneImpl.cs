/*
 * Adds a swimlane variant for the Role attribute and for the User attribute of each workflow
 * Participant node, skipping ones that are missing or empty. Each variant records a path selecting
 * the participant by its Name, the attribute name, and the current attribute value as default.
 * DeploymentVariantExecutorWorkflowSwimlaneImpl can then write a chosen value back through that
 * path.
 */
using System;
using System.Collections;
using System.Xml;

namespace Talberen.Solution
{
    public class DeploymentVariantScannerWorkflowSwimlaneImpl : IDeploymentVariantScanner
    {
        public DeploymentVariantScannerWorkflowSwimlaneImpl()
        {
        }

        public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(theSolutionModel.GetWorkflowPath().FullName);

            string scanQuery = "/HomeNet/Process/Participant";
            XmlNodeList candidates = xmlDoc.SelectNodes(scanQuery);

            string theStoredAttributes = "Role,User";
            foreach (XmlNode candidate in candidates)
            {
                // Each Participant must carry a Name attribute, since its Value is read without a
                // null check.
                string partName = candidate.Attributes["Name"].Value;

                // For the name Approver this gives
                // /HomeNet/Process/Participant[(@Name='Approver')]. Two participants sharing a
                // name get the same path and therefore the same signature.
                string basePath = scanQuery + "[(@Name='" + partName + "')]";

                // Role is checked before User, so they are added in that order per participant.
                foreach (string attrName in theStoredAttributes.Split(new char[] { ',' }))
                {
                    DeploymentVariant theVariant = CheckAttribute(attrName, partName, candidate, basePath);
                    if (theVariant != null)
                        theVariantContainer.Add(theVariant);
                }
            }
        }

        private DeploymentVariantExecutorWorkflowSwimlaneImpl CheckAttribute(string theAttributeName, string theSwimLaneName, XmlNode theNode, string thePath)
        {
            DeploymentVariantExecutorWorkflowSwimlaneImpl theRetVal = null;
            // A missing Role or User attribute, a missing value or an empty string is skipped.
            XmlAttribute theAttribute = theNode.Attributes[theAttributeName];
            string attrValue = theAttribute != null ? theAttribute.Value : null;
            if (!string.IsNullOrEmpty(attrValue))
            {
                theRetVal = new DeploymentVariantExecutorWorkflowSwimlaneImpl(
                    thePath,
                    theAttributeName,
                    string.Format(Talberen.Solution.Properties.Resources.SwimlaneAttributeDetail, theAttributeName, theSwimLaneName),
                    string.Format(Talberen.Solution.Properties.Resources.SwimlaneAttributeSummary, theSwimLaneName),
                    attrValue,
                    " " + theSwimLaneName);
            }
            return theRetVal;
        }
    }
}
