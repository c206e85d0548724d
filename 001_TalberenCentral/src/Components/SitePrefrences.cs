/*
 * Column names for site preference settings, kept as string constants. Most values match their
 * member names, but several are upper case or worded differently. Code that reads a column must
 * therefore use the constant and not the member name.
 */
using Talberen.Central.Utilities;

namespace Talberen.Central.Components
{
    /// <summary>
    /// Stores SitePrefrence columns.
    /// </summary>
    public struct SitePrefrences
    {
        public const string AllowSelfApproval = "AllowSelfApproval";
        public const string CollaborationMode = "CollaborationMode";
        public const string ShuttleFileApproval = "ShuttleFileApproval";
        public const string DomainGroup = "DomainGroup";
        public const string TrackNoDataReviewProcess = "TrackNoDataReviewProcess";
        public const string ArchiveDataFile = "ArchiveDataFile";
        public const string RunOnErrors = "RunOnErrors";
        public const string RunReasonRequired = "RunReasonRequired";
        public const string ReviewProcessId = "ReviewProcessId";
        public const string CentralizedDataDictionaryAdmin = "CentralizedDataDictionaryAdmin";
        public const string EnableAdaptiveQueryThrottling = "EnableAdaptiveQueryThrottling";
        /// <summary>
        /// The value is upper case, unlike the member name.
        /// </summary>
        public const string QueryFileApproval = "QUERYFILEAPPROVAL";
        /// <summary>
        /// The value ALLOWAUTOPOST is worded differently from the member name AutoPost.
        /// </summary>
        public const string AutoPost = "ALLOWAUTOPOST";



        /// <summary>
        /// The general flag is upper case, while the four per-format variants below use mixed case
        /// with a destination suffix.
        /// </summary>
        public const string AllowDesktopScheduling = "ALLOWDESKTOPSCHEDULING";

        public const string AllowDesktopScheduling_Excel = "AllowDesktopScheduling_Excel";

        /// <summary>
        /// The suffix is Xml, but QueryDestinationType.XML is upper case, so joining that constant
        /// onto the prefix would not give this column name.
        /// </summary>
        public const string AllowDesktopScheduling_Xml = "AllowDesktopScheduling_Xml";

        public const string AllowDesktopScheduling_Access = "AllowDesktopScheduling_Access";

        public const string AllowDesktopScheduling_Text = "AllowDesktopScheduling_Text";
        
        public const string ManageStringPadding = "ManageStringPadding";

        public const string AllowRevisionOfFiles = "AllowRevisionOfFiles";

    }
}
