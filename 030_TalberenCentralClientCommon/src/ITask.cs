namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Reprsent a Workflow task
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// Gets or sets task created date.
        /// </summary>
        string CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets task Id.
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Gets or sets complete percentage.
        /// </summary>
        string PercentComplete { get; set; }

        /// <summary>
        /// Gets or sets task priority.
        /// </summary>
        string Priority { get; set; }

        /// <summary>
        /// Gets or sets task status.
        /// </summary>
        string Status { get; set; }

        /// <summary>
        /// Gets or sets task UniqueId.
        /// </summary>
        string UniqueId { get; set; }

        /// <summary>
        /// Gets or sets task workflow link.
        /// </summary>
        string WorkflowLink { get; set; }

        /// <summary>
        /// Gets or sets task title.
        /// </summary>
        string Title { get; set; }
    }
}
