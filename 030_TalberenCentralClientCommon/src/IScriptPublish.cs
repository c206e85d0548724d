namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a Script Publish
    /// </summary>
    public interface IScriptPublish
    {
        /// <summary>
        /// Gets or sets the product name
        /// </summary>
        string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the SAP System Identifier
        /// </summary>
        string SapSystem { get; set; }

        /// <summary>
        /// Gets or sets the client identifier
        /// </summary>
        string SapClient { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        string SapUser { get; set; }

        /// <summary>
        /// Gets or sets the web service name
        /// </summary>
        string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets a description of the service
        /// </summary>
        string ServiceDescription { get; set; }

        /// <summary>
        /// Gets or sets the proxy file as a byte stream
        /// </summary>
        byte[] FileStream { get; set; }

        /// <summary>
        /// Gets or sets the file path of the service proxy file
        /// </summary>
        string FilePath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the file is to be overwritten
        /// </summary>
        bool OverwriteEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to generate asynchronous methods 
        /// </summary>
        bool GenerateAsyncMethods { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable cache
        /// </summary>
        bool EnableCache { get; set; }

        /// <summary>
        /// Gets or sets cache timeout
        /// </summary>
        int CacheTimeout { get; set; }

        /// <summary>
        /// Gets or sets the query system usage level
        /// </summary>
        string SystemUsageLevel { get; set; }
    }
}
