namespace Talberen.Central.Client.Common
{
    using System;

    /// <summary>
    /// Represents a SAP Server
    /// </summary>
    public interface ISapServerConfiguration
    {
        /// <summary>
        /// Gets or sets the SAP Server identifier
        /// </summary>
        int SapServerConfigurationId { get; set; }

        /// <summary>
        /// Corresponds to ServerTypeMasterId in IServerTypeMaster, the list returned by
        /// GetIServerTypeMaster.
        /// </summary>
        int ServerTypeId { get; set; }

        /// <summary>
        /// Gets or sets the SAP System identification.
        /// </summary>
        string SystemId { get; set; }

        /// <summary>
        /// Gets or sets the SAP System Name.
        /// </summary>
        string SystemName { get; set; }

        /// <summary>
        /// Gets or sets the SAP system number.
        /// </summary>
        string SystemNumber { get; set; }

        /// <summary>
        /// Gets or sets the client identifier.
        /// </summary>
        string Client { get; set; }

        /// <summary>
        /// Gets or sets a description.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the application server address.
        /// </summary>
        string AppServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        Guid SiteIdentifier { get; set; }
        
        /// <summary>
        /// Gets or sets the message server group.
        /// </summary>
        string MsgServerGroup { get; set; }

        /// <summary>
        /// Gets or sets the message server address.
        /// </summary>
        string MsgServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the SNC partner name.
        /// </summary>
        string SncPartnerName { get; set; }

        /// <summary>
        /// Gets or sets the EP url.
        /// </summary>
        string EpUrl { get; set; }

        /// <summary>
        /// Gets or sets the SNC mode.
        /// </summary>
        bool SncMode { get; set; }

        /// <summary>
        /// Gets or sets router string.
        /// </summary>
        string RouterString { get; set; }

        /// <summary>
        /// Gets or sets the logon type.
        /// </summary>
        string LogonType { get; set; }

        /// <summary>
        /// Gets or sets the SNC library.
        /// </summary>
        string SncLib { get; set; }

        /// <summary>
        /// Gets or sets the SNC my name.
        /// </summary>
        string SncMyName { get; set; }

        /// <summary>
        /// Gets or sets the SNC Qop.
        /// </summary>
        string SncQop { get; set; }

        /// <summary>
        /// Gets or sets the EP logon using.
        /// </summary>
        string EpLogonUsing { get; set; }

        /// <summary>
        /// Gets or sets the person created the page record.
        /// </summary>
        string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the created date-time.
        /// </summary>
        DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the person who modified the page record
        /// </summary>
        string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the modified date-time
        /// </summary>
        DateTime ModifiedOn { get; set; }
    }    
}
