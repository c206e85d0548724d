namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a SharePoint document library
    /// </summary>
    public interface IDocumentLibrary
    {
        /// <summary>
        /// Gets or sets the document library title
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets the Document Library identifier
        /// </summary>
        string Id { get; set; }
        
        /// <summary>
        /// Gets or sets the server relative url
        /// </summary>
        string ServerRelativeUrl { get; set; }

        /// <summary>
        /// Gets or sets document library content types.
        /// </summary>
        string ContentTypes { get; set; }
    }
}
