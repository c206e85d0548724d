namespace Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Web.Application.StronglyTypedResourceProxyBuilder", "10.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resources.Resource", global::System.Reflection.Assembly.Load("App_GlobalResources"));
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Common_Cancel {
            get {
                return ResourceManager.GetString("Common.Cancel", resourceCulture);
            }
        }
        
        internal static string Common_Download {
            get {
                return ResourceManager.GetString("Common.Download", resourceCulture);
            }
        }
        
        internal static string Common_DownloadError {
            get {
                return ResourceManager.GetString("Common.DownloadError", resourceCulture);
            }
        }
        
        internal static string Common_GoBack {
            get {
                return ResourceManager.GetString("Common.GoBack", resourceCulture);
            }
        }
        
        internal static string Common_Query {
            get {
                return ResourceManager.GetString("Common.Query", resourceCulture);
            }
        }
        
        internal static string Common_Retrieve {
            get {
                return ResourceManager.GetString("Common.Retrieve", resourceCulture);
            }
        }
        
        internal static string Common_SaveChanges {
            get {
                return ResourceManager.GetString("Common.SaveChanges", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Master_CentralAdministration {
            get {
                return ResourceManager.GetString("SVAdminWeb.Master.CentralAdministration", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Master_CurrentUser {
            get {
                return ResourceManager.GetString("SVAdminWeb.Master.CurrentUser", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Master_WebApplication {
            get {
                return ResourceManager.GetString("SVAdminWeb.Master.WebApplication", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_15Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.15Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_180Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.180Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_30Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.30Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_365Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.365Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_60Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.60Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_7Days {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.7Days", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ChartTitle {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ChartTitle", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ChartTitleDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ChartTitleDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ChartType {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ChartType", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ChartTypeDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ChartTypeDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Generate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Generate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Height {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Height", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_HeightDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.HeightDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Process {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Process", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ProcessDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ProcessDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ReportPeriod {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ReportPeriod", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ReportPeriodDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ReportPeriodDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ReportType {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ReportType", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_ReportTypeDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.ReportTypeDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Site {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Site", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_SiteDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.SiteDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Title {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Title", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_Width {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.Width", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Charts_WidthDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Charts.WidthDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_CompletionDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.CompletionDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_CreationDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.CreationDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_DueDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.DueDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EmailBody {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EmailBody", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EmailSubject {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EmailSubject", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EnterDocumentLibrary {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EnterDocumentLibrary", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EnterEmailAddress {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EnterEmailAddress", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EnterFileExtension {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EnterFileExtension", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EnterSharePointSite {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EnterSharePointSite", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_EstimatedDuration {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.EstimatedDuration", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_Forced {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.Forced", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_ItemName {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.ItemName", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_Note {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.Note", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_NoteDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.NoteDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_OriginatorEmail {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.OriginatorEmail", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_ProcessDefinitionName {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.ProcessDefinitionName", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_ProcessId {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.ProcessId", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_ProcessStatus {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.ProcessStatus", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_Site {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.Site", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_Dump_StartDump {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.Dump.StartDump", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_0Lines {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.0Lines", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_100Lines {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.100Lines", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_10Lines {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.10Lines", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_25Lines {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.25Lines", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_50Lines {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.50Lines", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Context {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Context", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Core {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Core", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Debug {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Debug", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Error {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Error", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Filter {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Filter", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Info {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Info", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_None {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.None", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Process {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Process", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_ProcessAll {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.ProcessAll", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_ProcessLast1MB {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.ProcessLast1MB", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_ProcessLast500KB {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.ProcessLast500KB", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Select {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Select", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_SelectLog {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.SelectLog", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_SVService {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.SVService", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Timer {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Timer", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_LogViewer_Warn {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.LogViewer.Warn", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_All {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.All", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_ClassName {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.ClassName", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Complete {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Complete", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_CompletionDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.CompletionDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_EndDateLabel {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.EndDateLabel", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Error {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Error", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_ID {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.ID", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Owner {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Owner", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Pending {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Pending", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Processing {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Processing", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_ReferenceKey {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.ReferenceKey", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_StartDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.StartDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_StartDateLabel {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.StartDateLabel", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Status {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Status", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_StatusLabel {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.StatusLabel", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ManageSVService_Type {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ManageSVService.Type", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_EmailBody {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.EmailBody", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_EmailSubject {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.EmailSubject", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_EnterEmailAddress {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.EnterEmailAddress", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_Mark {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.Mark", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_Note {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.Note", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_NoteDescription {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.NoteDescription", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_MarkInactiveProcesses_Title {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.MarkInactiveProcesses.Title", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ServerConfig_FormControl {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ServerConfig.FormControl", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ServerConfig_Plugin {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ServerConfig.Plugin", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_ServerConfig_PR {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.ServerConfig.PR", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVConfigurator_OnlineHelpLink {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVConfigurator.OnlineHelpLink", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_AssemblyName {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.AssemblyName", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_ClassName {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.ClassName", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_CompletionDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.CompletionDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_Error {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.Error", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_GoBack {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.GoBack", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_ID {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.ID", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_Operation {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.Operation", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_ResetStatus {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.ResetStatus", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_StartDate {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.StartDate", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_Status {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.Status", resourceCulture);
            }
        }
        
        internal static string SVAdminWeb_Page_SVServiceDetail_Type {
            get {
                return ResourceManager.GetString("SVAdminWeb.Page.SVServiceDetail.Type", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Models_ExtensionManager_WorkflowAlreadyInstalled {
            get {
                return ResourceManager.GetString("WFAdminWeb.Models.ExtensionManager.WorkflowAlreadyInstalled", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Models_ExtensionManager_WorkflowSuccessfullyInstalled {
            get {
                return ResourceManager.GetString("WFAdminWeb.Models.ExtensionManager.WorkflowSuccessfullyInstalled", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Models_KeyConfigurationManager_KeysUpdatedSuccessfully {
            get {
                return ResourceManager.GetString("WFAdminWeb.Models.KeyConfigurationManager.KeysUpdatedSuccessfully", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Models_SharepointClient_WebAppNotFound {
            get {
                return ResourceManager.GetString("WFAdminWeb.Models.SharepointClient.WebAppNotFound", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ExtendPage_DatabaseInitialization {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ExtendPage.DatabaseInitialization", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ExtendPage_DatabaseSettings {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ExtendPage.DatabaseSettings", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ExtendPage_DBNameCharacters {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ExtendPage.DBNameCharacters", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ExtendPage_UserNameCharacters {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ExtendPage.UserNameCharacters", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FarmConfiguration_NoWebAppProvided {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FarmConfiguration.NoWebAppProvided", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FarmConfiguration_SuccessfullyUpdated {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FarmConfiguration.SuccessfullyUpdated", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FarmConfiguration_UnAuthorizedMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FarmConfiguration.UnAuthorizedMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FrontEndConfiguration_AdminOnlyMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FrontEndConfiguration.AdminOnlyMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FrontEndConfiguration_NoFrontEndSelected {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FrontEndConfiguration.NoFrontEndSelected", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FrontEndConfiguration_ScheduleTimerJobMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FrontEndConfiguration.ScheduleTimerJobMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_FrontEndConfiguration_SelectFrontEnd {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.FrontEndConfiguration.SelectFrontEnd", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_KeyEditPage_PageDirty {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.KeyEditPage.PageDirty", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_KeyPage_KeyNameBlank {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.KeyPage.KeyNameBlank", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_KeyPage_KeyNameCharacters {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.KeyPage.KeyNameCharacters", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_LicensePage_ErrorMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.LicensePage.ErrorMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_LicensePage_LicenseAdded {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.LicensePage.LicenseAdded", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_LicensePage_LicenseDeleted {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.LicensePage.LicenseDeleted", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_License_EmptyLicenseKeyMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.License.EmptyLicenseKeyMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_License_FailedToDeleteMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.License.FailedToDeleteMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_License_InvalidLicenseKey {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.License.InvalidLicenseKey", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_License_SuccessfullyDeletedMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.License.SuccessfullyDeletedMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_AppendToCurrentLogsTitle {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.AppendToCurrentLogsTitle", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_AsynchronousLogging {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.AsynchronousLogging", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_CALoggingDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.CALoggingDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_CoreLoggingDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.CoreLoggingDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_DeleteCurrentLogsTitle {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.DeleteCurrentLogsTitle", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_IncludeOnlySpecificClasses {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.IncludeOnlySpecificClasses", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_IncludeOnlySpecificClassesDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.IncludeOnlySpecificClassesDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_IncludeStackTraceDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.IncludeStackTraceDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_IncludeStackTraceNote {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.IncludeStackTraceNote", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_IncludeStackTraceTitle {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.IncludeStackTraceTitle", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_LoggingLevelDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.LoggingLevelDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_LoggingLevelNote {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.LoggingLevelNote", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_LoggingLevelTitle {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.LoggingLevelTitle", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_LoggingRetentionTitle {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.LoggingRetentionTitle", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_LogInSeparateThreadDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.LogInSeparateThreadDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_SaveMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.SaveMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_SVAdmLoggingDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.SVAdmLoggingDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_SVServiceLoggingDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.SVServiceLoggingDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_TimerLoggingDescription {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.TimerLoggingDescription", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Logging_Title {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Logging.Title", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_LogViewer_EmptyLogComponent {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.LogViewer.EmptyLogComponent", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_LogViewer_NoLogsFound {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.LogViewer.NoLogsFound", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_NoResultFound {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.NoResultFound", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Plugin_DisplayMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Plugin.DisplayMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Plugin_NoRecordFound {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Plugin.NoRecordFound", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Plugin_PluginCreated {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Plugin.PluginCreated", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_Plugin_PluginUpdated {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.Plugin.PluginUpdated", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ProcessControl_DisplayMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ProcessControl.DisplayMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ProcessControl_NoProcessSendMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ProcessControl.NoProcessSendMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ProcessControl_NoRecordFoundMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ProcessControl.NoRecordFoundMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ProcessControl_SuccessOperationMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ProcessControl.SuccessOperationMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ServerConfig_FormControlAddedSuccessfully {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ServerConfig.FormControlAddedSuccessfully", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ServerConfig_FormControlUpdatedSuccessfully {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ServerConfig.FormControlUpdatedSuccessfully", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ServerConfig_KeyAddedOrUpdatedSuccessfully {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ServerConfig.KeyAddedOrUpdatedSuccessfully", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_ServerConfig_PRUpdatedSuccessfully {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.ServerConfig.PRUpdatedSuccessfully", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_SVService_EmptyIdMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.SVService.EmptyIdMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_SVService_StatusSetToPending {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.SVService.StatusSetToPending", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_UnknownError {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.UnknownError", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_WorkflowDump_EmailNotificationMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.WorkflowDump.EmailNotificationMessage", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_WorkflowDump_ExcelDumpStarted {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.WorkflowDump.ExcelDumpStarted", resourceCulture);
            }
        }
        
        internal static string WFAdminWeb_Page_WorkflowDump_MandatoryFieldMessage {
            get {
                return ResourceManager.GetString("WFAdminWeb.Page.WorkflowDump.MandatoryFieldMessage", resourceCulture);
            }
        }
    }
}
