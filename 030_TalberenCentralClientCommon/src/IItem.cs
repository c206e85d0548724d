namespace Talberen.Central.Client.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a SharePoint item
    /// </summary>
    public interface IItem
    {
        /// <summary>
        /// Gets or sets item properties
        /// </summary>
        Dictionary<string, object> Properties { get;set;}

        /// <summary>
        /// Gets a value indicating whether the item has a workflow associated
        /// </summary>
        bool WorkflowInProgress { get; set; }
    }
}
