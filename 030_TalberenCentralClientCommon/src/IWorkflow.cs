namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents the workflow 
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>
        /// Gets or sets the Workflow start querystring
        /// </summary>
        string WorkFlowStart { get; set; }

        /// <summary>
        /// Gets or sets the Workflow history query string
        /// </summary>
        string WorkFlowHistory { get; set; }
    }
}
