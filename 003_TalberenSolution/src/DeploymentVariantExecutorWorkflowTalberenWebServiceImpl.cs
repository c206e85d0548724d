/*
 * Binds a deployment variant to the Wsdl attribute of a WebService node in the workflow XML. The
 * web service scanner stores the script name as its summary, which
 * DeploymentProfile.UpdateScriptVariant uses to find the script and copy its WsdlUrl into the
 * profile entry. SetValue writes the given value into the attribute at path in the temporary or
 * main workflow file and saves it. A node that is not found leaves the file unchanged.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace Talberen.Solution
{
    public class DeploymentVariantExecutorWorkflowTalberenWebServiceImpl : DeploymentVariantExecutor
    {
        private string path;
        private string attribute;

        public DeploymentVariantExecutorWorkflowTalberenWebServiceImpl()
        {
        }

        public DeploymentVariantExecutorWorkflowTalberenWebServiceImpl(string thePath,
                string theAttribute,
                string theSummary,
                string theDetail,
                string theDefaultValue) :

            base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Workflow.ToString())
        {
            path = thePath;
            attribute = theAttribute;
        }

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

        internal override void SetValue(SolutionModel theSolutionModel, string theValue)
        {
            SetValue(theSolutionModel, theValue, true);
        }
        /// <summary>
        /// Unlike the swimlane executor, this writes and saves even when the value is unchanged.
        /// </summary>
        internal override void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp)
        {
            string licPath = string.Empty;
            if (isTemp)
                licPath = theSolutionModel.GetTempWorkflowPath().FullName;
            else
                licPath = theSolutionModel.GetWorkflowPath().FullName;

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.Load(licPath);

            XmlNode theNode = XmlDoc.SelectSingleNode(path);

            if (theNode != null)
            {
                // The attribute must exist on the node, or the indexer returns null and the
                // assignment throws.
                theNode.Attributes[attribute].Value = theValue;
                string data = SolutionUtility.GetString(XmlDoc, true);
                File.WriteAllText(licPath, data);
            }
        }
        /// <summary>
        /// Neither the summary nor the script name is part of the key. Renaming the script keeps
        /// the same stored entry, while moving the node changes it.
        /// </summary>
        public override string GetSignature()
        {
            return SolutionUtility.GetHexSignature(this.GetSource().ToString() + this.path + this.attribute);
        }
    }
}
