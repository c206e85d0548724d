/*
 * Column name constants for SAP server configuration records. Each value is spelled exactly like
 * its member name. Code that looks up a column by string must match these values exactly.
 */
namespace Talberen.Central.Components
{
    public struct SAPServersConfigurationColumns
    {
        public const string SAPServerConfigId = "SAPServerConfigId";
        /// <summary>
        /// ID is a separate column from SAPServerConfigId, so the two constants cannot be swapped
        /// for each other.
        /// </summary>
        public const string ID = "ID";
        public const string SiteConfigId = "SiteConfigId";
        public const string ServerTypeId = "ServerTypeId";
        public const string SAPServerConfigurationDetailsID = "SAPServerConfigurationDetailsID";
        public const string Description = "Description";
        public const string SystemId = "SystemId";
        public const string Client = "Client";
        public const string SystemName = "SystemName";
        public const string LogonType = "LogonType";
        public const string AppServerAddress = "AppServerAddress";
        public const string SystemNumber = "SystemNumber";
        public const string MsgServerGroup = "MsgServerGroup";
        public const string MsgServerAddress = "MsgServerAddress";
        public const string RouterString = "RouterString";
        public const string EPUrl = "EPUrl";
        public const string EPLogonUsing = "EPLogonUsing";
        /// <summary>
        /// The SNC-prefixed columns sit together, so related columns can be kept beside them.
        /// </summary>
        public const string SNCMode = "SNCMode";
        public const string SNCPartnerName = "SNCPartnerName";
        public const string SNCLib = "SNCLib";
        public const string SNCMyName = "SNCMyName";
        public const string SNCQop = "SNCQop";
        /// <summary>
        /// These constants only name the credential columns and hold no credential values.
        /// </summary>
        public const string UserName = "UserName";
        public const string Password = "Password";
        public const string Language = "Language";
    }
}
