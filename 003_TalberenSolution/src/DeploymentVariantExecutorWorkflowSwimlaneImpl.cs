/*
 * Binds a deployment variant to one attribute, such as Role or User, of a workflow Participant
 * node. The swimlane scanner builds it with a path that selects the participant by name and uses
 * the attribute name as Name. SetValue then writes into the attribute called Name on that node in
 * the temporary or main workflow file. The signature combines source, path and name.
 */
using System.Text;
using System.Xml;
using System.IO;

namespace Talberen.Solution
{
    public class DeploymentVariantExecutorWorkflowSwimlaneImpl : DeploymentVariantExecutor
    {
        private string path;
        private string name;

        public DeploymentVariantExecutorWorkflowSwimlaneImpl()
        {
        }

        public DeploymentVariantExecutorWorkflowSwimlaneImpl(string thePath,
                string theName,
                string theSummary,
                string theDetail,
                string theDefaultValue,
                string AdditionalSourceInfo) :

            base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Swimlane.ToString())
        {
            path = thePath;
            name = theName;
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

        internal override void SetValue(SolutionModel theSolutionModel, string theValue)
        {
            SetValue(theSolutionModel, theValue, true);
        }
        /// <summary>
        /// Loads the workflow XML chosen by isTemp and evaluates path without a namespace manager.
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

            // Writes the file only when the value actually changes. The attribute must exist on
            // the node, because its Value is read as part of this test.
            if (theNode != null && theNode.Attributes[Name].Value != theValue)
            {
                theNode.Attributes[Name].Value = theValue;
                string data = SolutionUtility.GetString(XmlDoc, true);
                File.WriteAllText(licPath, data);
            }
        }

        /// <summary>
        /// Built from the same path and name the scanner derives, so a rescan of an unchanged
        /// participant yields the same key.
        /// </summary>
        public override string GetSignature()
        {
            return SolutionUtility.GetHexSignature(this.GetSource().ToString() + this.path + this.name);
        }
    }
}
