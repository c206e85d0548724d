namespace Talberen.Central.Client {
    using System;

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class eShuttleResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal eShuttleResources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Talberen.Central.Client.eShuttleResources", typeof(eShuttleResources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string IDC_Error {
            get { return ResourceManager.GetString("IDC_Error", resourceCulture); }
        }

        internal static string IDC_eShuttle {
            get { return ResourceManager.GetString("IDC_eShuttle", resourceCulture); }
        }

        internal static string IDM_AccessDeveloperRoleRoleRequired {
            get { return ResourceManager.GetString("IDM_AccessDeveloperRoleRoleRequired", resourceCulture); }
        }

        internal static string IDM_ConfirmProductionSchedule {
            get { return ResourceManager.GetString("IDM_ConfirmProductionSchedule", resourceCulture); }
        }

        internal static string IDM_Error {
            get { return ResourceManager.GetString("IDM_Error", resourceCulture); }
        }

        internal static string IDM_ErrorUnauthorised {
            get { return ResourceManager.GetString("IDM_ErrorUnauthorised", resourceCulture); }
        }

        internal static string IDM_EshuttleLicenseLoginFailed {
            get { return ResourceManager.GetString("IDM_EshuttleLicenseLoginFailed", resourceCulture); }
        }

        internal static string IDM_FileNotDownloaded {
            get { return ResourceManager.GetString("IDM_FileNotDownloaded", resourceCulture); }
        }

        internal static string IDM_MetadataProperty {
            get { return ResourceManager.GetString("IDM_MetadataProperty", resourceCulture); }
        }

        internal static string IDM_NoSiteName {
            get { return ResourceManager.GetString("IDM_NoSiteName", resourceCulture); }
        }

        internal static string IDM_RunLater {
            get { return ResourceManager.GetString("IDM_RunLater", resourceCulture); }
        }

        internal static string IDM_RunnerRoleRequired {
            get { return ResourceManager.GetString("IDM_RunnerRoleRequired", resourceCulture); }
        }

        internal static string IDM_SaveDatafileLocally {
            get { return ResourceManager.GetString("IDM_SaveDatafileLocally", resourceCulture); }
        }

        internal static string IDM_SaveLocallyNonProductionRun {
            get { return ResourceManager.GetString("IDM_SaveLocallyNonProductionRun", resourceCulture); }
        }

        internal static string IDM_ScheduleAccessDevRole {
            get { return ResourceManager.GetString("IDM_ScheduleAccessDevRole", resourceCulture); }
        }

        internal static string IDM_ScheduleTxRunnerRole {
            get { return ResourceManager.GetString("IDM_ScheduleTxRunnerRole", resourceCulture); }
        }

        internal static string IDM_ServerIsProduction {
            get { return ResourceManager.GetString("IDM_ServerIsProduction", resourceCulture); }
        }

        internal static string IDM_ServerNotDefined {
            get { return ResourceManager.GetString("IDM_ServerNotDefined", resourceCulture); }
        }

        internal static string IDM_SiteNameWithHTTP {
            get { return ResourceManager.GetString("IDM_SiteNameWithHTTP", resourceCulture); }
        }

        internal static string IDM_SiteNotReachable {
            get { return ResourceManager.GetString("IDM_SiteNotReachable", resourceCulture); }
        }

        internal static string IDM_SuppDocAlreadyAdded {
            get { return ResourceManager.GetString("IDM_SuppDocAlreadyAdded", resourceCulture); }
        }

        internal static string IDS_AllowedSAPObjects {
            get { return ResourceManager.GetString("IDS_AllowedSAPObjects", resourceCulture); }
        }

        internal static string IDS_AllowedSAPTables {
            get { return ResourceManager.GetString("IDS_AllowedSAPTables", resourceCulture); }
        }

        internal static string IDS_AllowedSystemUsageLevels {
            get { return ResourceManager.GetString("IDS_AllowedSystemUsageLevels", resourceCulture); }
        }

        internal static string IDS_CentralWebSiteAddress {
            get { return ResourceManager.GetString("IDS_CentralWebSiteAddress", resourceCulture); }
        }

        internal static string IDS_CopyRight {
            get { return ResourceManager.GetString("IDS_CopyRight", resourceCulture); }
        }

        internal static string IDS_DateOfReport {
            get { return ResourceManager.GetString("IDS_DateOfReport", resourceCulture); }
        }

        internal static string IDS_Days {
            get { return ResourceManager.GetString("IDS_Days", resourceCulture); }
        }

        internal static string IDS_Description {
            get { return ResourceManager.GetString("IDS_Description", resourceCulture); }
        }

        internal static string IDS_DisAllowedSAPTables {
            get { return ResourceManager.GetString("IDS_DisAllowedSAPTables", resourceCulture); }
        }

        internal static string IDS_DisallowedSAPObjects {
            get { return ResourceManager.GetString("IDS_DisallowedSAPObjects", resourceCulture); }
        }

        internal static string IDS_ExecutionsPerJob {
            get { return ResourceManager.GetString("IDS_ExecutionsPerJob", resourceCulture); }
        }

        internal static string IDS_MaxRecordsExtractedPerRun {
            get { return ResourceManager.GetString("IDS_MaxRecordsExtractedPerRun", resourceCulture); }
        }

        internal static string IDS_MonthlyAccess {
            get { return ResourceManager.GetString("IDS_MonthlyAccess", resourceCulture); }
        }

        internal static string IDS_PoliciesAsssigned {
            get { return ResourceManager.GetString("IDS_PoliciesAsssigned", resourceCulture); }
        }

        internal static string IDS_PolicyName {
            get { return ResourceManager.GetString("IDS_PolicyName", resourceCulture); }
        }

        internal static string IDS_Role {
            get { return ResourceManager.GetString("IDS_Role", resourceCulture); }
        }

        internal static string IDS_RolesHeader {
            get { return ResourceManager.GetString("IDS_RolesHeader", resourceCulture); }
        }

        internal static string IDS_SAPServers {
            get { return ResourceManager.GetString("IDS_SAPServers", resourceCulture); }
        }

        internal static string IDS_StandardAccess {
            get { return ResourceManager.GetString("IDS_StandardAccess", resourceCulture); }
        }

        internal static string IDS_TimeFrom {
            get { return ResourceManager.GetString("IDS_TimeFrom", resourceCulture); }
        }

        internal static string IDS_TimeTo {
            get { return ResourceManager.GetString("IDS_TimeTo", resourceCulture); }
        }

        internal static string IDS_TimeZone {
            get { return ResourceManager.GetString("IDS_TimeZone", resourceCulture); }
        }

        internal static string IDS_UserProfile {
            get { return ResourceManager.GetString("IDS_UserProfile", resourceCulture); }
        }

        internal static string IDS_WeeklyAccessDays {
            get { return ResourceManager.GetString("IDS_WeeklyAccessDays", resourceCulture); }
        }
    }
}
