using System;
using System.Xml.Serialization;
using System.IO;

namespace Talberen.Solution
{
    /// <summary>
    /// helper class to hold Workflow Model obj.
    /// </summary>
    public class WorkflowModel
    {
        private String workflowDefinitionFilePath;
        private String workflowXml;

        /// <summary>
        /// Creates an instance of WorkflowModel.
        /// </summary>
        /// <param name="theWorkflowDefinitionFilePath">Directory path of WorkflowDefinition file.</param>
        public WorkflowModel(String theWorkflowDefinitionFilePath)
        {
            this.workflowDefinitionFilePath = theWorkflowDefinitionFilePath;
            // The file is read at construction, so later changes to the file or to
            // WorkflowDefinitionFilePath do not update WorkflowXml.
            this.workflowXml = SolutionUtility.ReadFile(this.workflowDefinitionFilePath);
        }

        /// <summary>
        /// Creates an instance of WorkflowModel.
        /// </summary>
        public WorkflowModel()
        {
        }
        /// <summary>
        /// Gets the workflow definition file path.
        /// </summary>
        public String WorkflowDefinitionFilePath
        {
            get { return this.workflowDefinitionFilePath; }
            set { this.workflowDefinitionFilePath = value; }
        }

        /// <summary>
        /// Gets the workflow definition xml.
        /// </summary>
        public String WorkflowXml
        {
            get { return this.workflowXml; }
            set { this.workflowXml = value; }
        }
    }
}
