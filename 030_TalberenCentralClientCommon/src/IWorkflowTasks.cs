namespace Talberen.Central.Client.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Representss a List of workflow task
    /// </summary>
    public interface IWorkflowTasks
    {
        /// <summary>
        /// Gets or sets IWorkflow
        /// </summary>
        IWorkflow WorkFlow { get; set; }

        /// <summary>
        /// Gets or sets IEnumarable list of ITask
        /// </summary>
        IEnumerable<ITask> TaskCollection { get; set; }
    }
}
