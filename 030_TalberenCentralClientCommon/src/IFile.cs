using System.Collections.Generic;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a SharePoint file
    /// </summary>
    public interface IFile
    {
        /// <summary>
        /// Gets document properties
        /// </summary>
        Dictionary<string, object> DocumentProps { get; set; }

        /// <summary>
        /// Gets a value indicating whether the file has a workflow associated
        /// </summary>
        bool WorkflowInProgress { get; set; }
    }
}
