namespace Talberen.Central.Client.Common
{
    using System;

    /// <summary>
    /// Represents a Server Configuration
    /// </summary>
    public interface IServerConfiguration
    {
        /// <summary>
        /// Gets or Sets server configuration intiger identifier
        /// </summary>
        int ServerConfigurationId { get; set; }

        /// <summary>
        /// Gets or Sets server configuration Url
        /// </summary>
        string ConfigurationUrl { get; set; }

        /// <summary>
        /// Gets or Sets server configuration site Identifier
        /// </summary>
        Guid SiteIdentifier { get; set; }

        /// <summary>
        /// Gets or Sets server configuration created by
        /// </summary>
        string CreatedBy { get; set; }

        /// <summary>
        /// Gets or Sets server configuration modified by
        /// </summary>
        string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or Sets server configuration created on date-time
        /// </summary>
        DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or Sets server configuration modified on date-time
        /// </summary>
        DateTime ModifiedOn { get; set; }
    }
}
