namespace Talberen.Central.Client.Common
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Represents a Document
    /// </summary>
    public interface IDocument
    {
        /// <summary>
        /// Gets or sets the document properties
        /// </summary>
        Dictionary<string, object> DocumentProps { get; set; }

        /// <summary>
        /// Gets or sets the file stream 
        /// </summary>
        Stream FileStream { get; set; }
    }
}
