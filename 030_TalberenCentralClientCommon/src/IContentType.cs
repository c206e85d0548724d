namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a SharePoint library content type
    /// </summary>
    public interface IContentType
    {
        /// <summary>
        /// Gets or sets the name of the content type
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the ID of the content type
        /// </summary>
        string Id { get; set; }
    }
}
