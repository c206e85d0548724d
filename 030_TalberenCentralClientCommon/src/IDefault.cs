namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a user default
    /// </summary>
    public interface IDefault
    {
        /// <summary>
        /// Gets or sets the default type
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Gets or sets URL
        /// </summary>
        string Url { get; set; }

        /// <summary>
        /// Gets or sets the parent library ID
        /// </summary>
        string ParentLibId { get; set; }

        /// <summary>
        /// Gets or sets the parent library title
        /// </summary>
        string ParentLibTitle { get; set; }
    }
}
