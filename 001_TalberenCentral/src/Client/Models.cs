namespace Talberen.Central.Client
{
    using System;
    using System.Collections.Generic;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// One SAP server configured on the site.
    /// </summary>
    public class SapServerConfiguration : ISapServerConfiguration
    {
        public int SapServerConfigurationId { get; set; }
        public int ServerTypeId { get; set; }
        public string SystemId { get; set; }
        public string SystemName { get; set; }
        public string SystemNumber { get; set; }
        public string Client { get; set; }
        public string Description { get; set; }
        public string AppServerAddress { get; set; }
        /// <summary>
        /// Left unset this is Guid.Empty, which matches no real site.
        /// </summary>
        public Guid SiteIdentifier { get; set; }
        public string MsgServerGroup { get; set; }
        public string MsgServerAddress { get; set; }
        public string SncPartnerName { get; set; }
        public string EpUrl { get; set; }
        /// <summary>
        /// Unlike the other Snc fields this is a bool, so unset means off rather than null.
        /// </summary>
        public bool SncMode { get; set; }
        public string RouterString { get; set; }
        public string LogonType { get; set; }
        public string SncLib { get; set; }
        public string SncMyName { get; set; }
        public string SncQop { get; set; }
        public string EpLogonUsing { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, so an unset date reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// A user's SAP logon for one server.
    /// </summary>
    public class SapCredential : ISapCredential
    {
        public int SapCredentialId { get; set; }
        public string Language { get; set; }
        public string Password { get; set; }
        public string SiteUrl { get; set; }
        public string SapUserName { get; set; }
        public string UserLoginName { get; set; }
        public Guid SiteIdentifier { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Nullable here, unlike the server configuration, so an unset date stays null instead of
        /// reading as DateTime.MinValue.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ServerType { get; set; }
        public string SapServer { get; set; }
        public string SystemId { get; set; }
        public string Client { get; set; }
        /// <summary>
        /// A separate field from SystemId, Client and SapServer; setting those does not fill this
        /// in.
        /// </summary>
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// A user listed by the site.
    /// </summary>
    public class User : IUser
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The site's transaction and query preferences.
    /// </summary>
    public class Preference : IPreference
    {
        public int TransactionPreferenceId { get; set; }
        /// <summary>
        /// No default is given, so this is null until assigned; check it before reading through it.
        /// </summary>
        public IDataReviewWorkflowMaster DataReviewWorkflowMaster { get; set; }
        public int ReviewProcess { get; set; }
        public bool AllowSelfApproval { get; set; }
        public bool ShuttleFileApproval { get; set; }
        public bool TrackNoDataReviewProcess { get; set; }
        public bool RunOnErrors { get; set; }
        public bool EnableItemLevelPermission { get; set; }
        public bool RunReasonRequired { get; set; }
        public bool AllowDesktopScheduling { get; set; }
        public bool MoveOnValidationFailed { get; set; }
        public bool MoveOnErrorWhilePosting { get; set; }
        public bool MoveOnErrorOccured { get; set; }
        public bool MoveOnJobCancelled { get; set; }
        public bool MoveOnServerError { get; set; }
        public bool TxrRejectReasonRequired { get; set; }
        public bool DataRejectReasonRequired { get; set; }
        public bool MoveOnCompleted { get; set; }
        public bool AllowRevisionOfFiles { get; set; }
        /// <summary>
        /// Guid.Empty when no target library is chosen.
        /// </summary>
        public Guid MoveToRunCompletedDocLib { get; set; }
        public Guid SiteIdentifier { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// The fields from here on hold query preferences; the ones above are transaction
        /// preferences.
        /// </summary>
        public int QueryPreferenceId { get; set; }
        public bool CentralizedDataDictionaryAdmin { get; set; }
        public bool QueryFileApproval { get; set; }
        public bool EnableAdaptiveQueryThrottling { get; set; }
        public bool AllowDesktopScheduling_Excel { get; set; }
        public bool AllowDesktopScheduling_Xml { get; set; }
        public bool AllowDesktopScheduling_Access { get; set; }
        public bool AllowDesktopScheduling_Text { get; set; }
        public bool QueryRejectReasonRequired { get; set; }
        public bool ManageStringPadding { get; set; }
    }

    /// <summary>
    /// Limits of a query system usage level.
    /// </summary>
    public class SystemUsageSetting : ISystemUsageSetting
    {
        public int MaxResultRows { get; set; }
        /// <summary>
        /// A zero means the setting was not filled in; the type gives no other meaning to it.
        /// </summary>
        public int TimeOut { get; set; }
    }

    /// <summary>
    /// A BrineRio server configured on the site for a product.
    /// </summary>
    public class ServerConfiguration : IServerConfiguration
    {
        public int ServerConfigurationId { get; set; }
        public string ConfigurationUrl { get; set; }
        public Guid SiteIdentifier { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// Links of an item's workflow.
    /// </summary>
    public class Workflow : IWorkflow
    {
        public string WorkFlowStart { get; set; }
        public string WorkFlowHistory { get; set; }
    }

    /// <summary>
    /// A list item with its field values.
    /// </summary>
    public class Item : IItem
    {
        /// <summary>
        /// Not initialised, so this is null until set; check it before reading keys.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }
        public bool WorkflowInProgress { get; set; }
    }

    /// <summary>
    /// A document's properties and whether a workflow runs on it.
    /// </summary>
    public class File : IFile
    {
        /// <summary>
        /// Also null until assigned, unlike WorkflowTasks, which gives defaults.
        /// </summary>
        public Dictionary<string, object> DocumentProps { get; set; }
        public bool WorkflowInProgress { get; set; }
    }

    /// <summary>
    /// An item's workflow and its tasks; both start empty.
    /// </summary>
    public class WorkflowTasks : IWorkflowTasks
    {
        /// <summary>
        /// Callers can read WorkFlow and enumerate TaskCollection without null checks unless a
        /// setter assigns null.
        /// </summary>
        public IWorkflow WorkFlow { get; set; } = new Workflow();
        public IEnumerable<ITask> TaskCollection { get; set; } = new List<ITask>();
    }
}
