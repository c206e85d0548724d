namespace Talberen.Central.Client.Common
{
    using System;

    /// <summary>
    /// Represents a SAP Credential
    /// </summary>
    public interface ISapCredential
    {
        /// <summary>
        /// Gets or sets the SAP Credential identifier
        /// </summary>
        int SapCredentialId { get; set; }

        /// <summary>
        /// Gets or sets the logon language
        /// </summary>
        string Language { get; set; }

        /// <summary>
        /// Gets or sets the password
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Gets or sets the URL
        /// </summary>
        string SiteUrl { get; set; }

        /// <summary>
        /// Gets or sets SAP user name
        /// </summary>
        string SapUserName { get; set; }

        /// <summary>
        /// Gets or sets user name
        /// </summary>
        string UserLoginName { get; set; }

        /// <summary>
        /// Gets or sets the site identifier
        /// </summary>
        Guid SiteIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the person who created the credential
        /// </summary>
        string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the credential's created date
        /// </summary>
        DateTime? CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the person who modified the credential
        /// </summary>
        string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the credential's modified date
        /// </summary>
        DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the SAP server type
        /// </summary>
        string ServerType { get; set; }

        /// <summary>
        /// Gets or sets SAP server
        /// </summary>
        string SapServer { get; set; }

        /// <summary>
        /// Gets or sets the SAP system identification
        /// </summary>
        string SystemId { get; set; }

        /// <summary>
        /// Gets or sets the client identifier
        /// </summary>
        string Client { get; set; }

        /// <summary>
        /// Gets or sets the SAP connection string
        /// </summary>
        string ConnectionString { get; set; }
    }
}
