using System;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using Talberen.Central.Client.Common;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Empty type with only a parameterless constructor. IPreference.DataReviewWorkflowMaster is
    /// declared as this type, so it holds no data of its own.
    /// </summary>
    public class IDataReviewWorkflowMaster
    {
        public IDataReviewWorkflowMaster() { }
    }

    /// <summary>
    /// Paging request for a result set. Nothing here checks the values, so zero or negative
    /// PageIndex and PageRecordCount are stored as given and left to the consumer.
    /// </summary>
    public class Pagination
    {
        int pageIndex;
        int pageRecordCount;

        /// <summary>
        /// Page index of the result set
        /// </summary>
        public int PageIndex
        {
            get
            {
                return pageIndex;
            }
            set
            {
                pageIndex = value;
            }
        }

        /// <summary>
        /// Page record count
        /// </summary>
        public int PageRecordCount
        {
            get
            {
                return pageRecordCount;
            }
            set
            {
                pageRecordCount = value;
            }
        }
    }

    /// <summary>
    /// Result of CanRunTransaction. Error carries the message to show when the action is not
    /// allowed, and TransactionPerJob carries the per-job limit from the policy.
    /// </summary>
    public class TxPolicyReturn
    {
        public bool canExecueAction;
        public string Error;
        public bool IsServerExist;
        public int TransactionPerJob;
        public string SapServerType;
    }

    /// <summary>
    /// Result of CanRunQuery, the query counterpart of TxPolicyReturn. It adds MaxResultRows for
    /// the result set limit.
    /// </summary>
    public class QsPolicyReturn
    {
        public bool canExecueAction;
        public string Error;
        public bool IsServerExist;
        public int MaxResultRows;
        public string SapServerType;
        public bool IsFMPesent;
    }

    /// <summary>
    /// Schedule details for a query job handed to AddQueryRunLaterJobToCentral. All members are
    /// plain stored values with no checks.
    /// </summary>
    public class RunLaterServerInfo
    {
        string sapSystemId;
        string cronString;
        DateTime nextRunInUTCTime;
        bool isOneTime;
        string runInfoXML;
        string queryFileUrl;
        TimeSpan uTCOffSet;
        int triggerType;

        /// <summary>
        /// The public name is SapServer, but the backing field is sapSystemId. Callers set a system
        /// identifier through this property.
        /// </summary>
        public string SapServer
        {
            get
            {
                return sapSystemId;
            }
            set
            {
                sapSystemId = value;
            }
        }

        public string CronString
        {
            get
            {
                return cronString;
            }
            set
            {
                cronString = value;
            }
        }

        /// <summary>
        /// Intended to be held in UTC, which the name states. The setter does not convert or check
        /// DateTime.Kind, so a local time passed in is stored unchanged.
        /// </summary>
        public DateTime NextRunTimeInUtc
        {
            get
            {
                return nextRunInUTCTime;
            }
            set
            {
                nextRunInUTCTime = value;
            }
        }

        public bool IsOneTime
        {
            get
            {
                return isOneTime;
            }
            set
            {
                isOneTime = value;
            }
        }

        public string RunInfoXml
        {
            get
            {
                return runInfoXML;
            }
            set
            {
                runInfoXML = value;
            }
        }

        public string QueryFileUrl
        {
            get
            {
                return queryFileUrl;
            }
            set
            {
                queryFileUrl = value;
            }
        }

        /// <summary>
        /// Stored next to the UTC run time, so the caller's local offset can be rebuilt, for
        /// example UTC 10:00 with an offset of +05:30 shows as 15:30 local.
        /// </summary>
        public TimeSpan UTCOffSet
        {
            get
            {
                return uTCOffSet;
            }
            set
            {
                uTCOffSet = value;
            }
        }

        /// <summary>
        /// Plain integer with no range check. Any int value is kept as given.
        /// </summary>
        public int TriggerType
        {
            get
            {
                return triggerType;
            }
            set
            {
                triggerType = value;
            }
        }
    }

    
    #region Utility Enums
    /// <summary>
    /// This enum is used to determine document library/folder/document properties 
    /// </summary>
    public enum DocumentLevel
        {
            /// <summary>
            /// The members have no explicit values, so they take 0 to 3 in declaration order.
            /// Inserting or reordering members changes any persisted number.
            /// </summary>
            DocumentLibrary,
            Folder,
            DocumentCollection,
            Document,
        }

    /// <summary>
    /// Query system usage level.
    /// </summary>
    public enum EnuQuerySystemUsageLevel
    {
        /// <summary>
        /// Not Defined
        /// </summary>
        [System.ComponentModel.Description("Not Defined")]
        NotDefined = 0,
        /// <summary>
        /// The low
        /// </summary>
        [System.ComponentModel.Description("Low")]
        Low = 1,
        /// <summary>
        /// The medium
        /// </summary>
        [System.ComponentModel.Description("Medium")]
        Medium = 2,
        /// <summary>
        /// The high
        /// </summary>
        [System.ComponentModel.Description("High")]
        High = 3,
        // Names of the same levels used by the policy bit mask (1, 2, 4) and as the default.
        Normal = NotDefined,
        Trial = Low,
        Test = Medium,
        Production = High
    }

    /// <summary>
    /// this enum provides information about corresponding sharePoint server version
    /// </summary>
    public enum EnumSPVersion
    {
        [System.ComponentModel.Description("12.0.0.0")]
        V12 = 1,
        [System.ComponentModel.Description("14.0.0.0")]
        V14 = 2,
        [System.ComponentModel.Description("15.0.0.0")]
        V15 = 3,
        SP2013Client = 4,
        SPOnline = 5,
        WSS = 6,
        Generic = 0,
        SharePoint2007 = V12,
        SharePoint2010 = V14,
        SP2010 = V14,
        SharePoint2013 = V15,
        SP2013 = V15
    }

    /// <summary>
    /// This enum specifies server version number based on product version
    /// </summary>
    public enum EnumServerVersion
    {
        /// <summary>
        /// The stored numbers are ordinals, not versions: V1031 is 5 and sits between 10.3 (4) and
        /// 10.4 (6). Comparing members compares their order only. The Description attribute holds
        /// the version text.
        /// </summary>
        [System.ComponentModel.Description("10.0")]
        V100 = 1,
        [System.ComponentModel.Description("10.1")]
        V101 = 2,
        [System.ComponentModel.Description("10.2")]
        V102 = 3,
        [System.ComponentModel.Description("10.3")]
        V103 = 4,
        [System.ComponentModel.Description("10.3.1")]
        V1031 = 5,
        [System.ComponentModel.Description("10.4")]
        V104 = 6,
        [System.ComponentModel.Description("10.5")]
        V105 = 7,
        [System.ComponentModel.Description("10.6")]
        V106 = 8,
        V108 = 9,
        V10_0 = V100,
        V10_1 = V101,
        V10_2 = V102,
        V10_3 = V103,
        V10_3_1 = V1031,
        V1032 = V1031,
        V10_4 = V104,
        V10_5 = V105,
        V10_6 = V106,
        // Servers older than 10.0.
        SV30 = -9,
        V5_0 = -8,
        V5_0_1_6 = -7,
        SERVERV6 = -6,
        V6_x = SERVERV6,
        Version2009 = -5,
        // The first server release of a feature.
        ExecutionAttachments = V103,
        PublishUrl = V104,
        Enterprise = V105,
        MultiTenant = V106,
        Version2014SP1 = 10,
        // SharePoint generations of the Central site.
        SPNONE = -20,
        SHAREPOINTVERSION2007 = -19,
        SHAREPOINT_2019ONLINE = 11,
    }

    /// <summary>
    /// Product identifiers typed as Int16, matching UserProfileXml and ReadLog, which take Int16.
    /// Elsewhere, such as Login and CheckOutLicense, they widen to int implicitly. The values are
    /// not contiguous, for example 1006 follows 1004.
    /// </summary>
    public struct ProductID
    {
        /// <summary>
        /// Gets or sets Transaction Shuttle Id
        /// </summary>
        public const Int16 TransactionSHUTTLE = 1001;

        /// <summary>
        /// Gets or sets Run Shuttle Id
        /// </summary>
        public const Int16 RunSHUTTLE = 1002;

        /// <summary>
        /// Gets or sets Query Shuttle Id
        /// </summary>
        public const Int16 QuerySHUTTLE = 1003;

        /// <summary>
        /// Gets or sets XShuttle Id
        /// </summary>
        public const Int16 XSHUTTLE = 1004;

        /// <summary>
        /// Gets or sets Direct Id
        /// </summary>
        public const Int16 Direct = 1006;

        /// <summary>
        /// Gets eShuttle Id
        /// </summary>
        public const Int16 ESHUTTLE = 5001;

        /// <summary>
        /// Gets or sets Data Approval Workflow
        /// </summary>
        public const Int16 Workflow = 2001;
    }

    /// <summary>
    /// String names of the product kinds, kept as constants so callers compare against the same
    /// literal text.
    /// </summary>
    public struct Product
    {
        public const string TRANSACTION = "TRANSACTION";
        public const string QUERY = "QUERY";
        public const string RUNNER = "RUNNER";
    }

    /// <summary>
    /// Field names for workflow task rows, each with the "ows_" prefix. ows_CreatedDate maps to a
    /// value that contains a space, "ows_Created Date", so it must be used exactly as written.
    /// </summary>
    public struct TaskColumn
    {
        /// <summary>
        /// Gets workflow task status
        /// </summary>
        public const string ows_Status = "ows_Status";

        /// <summary>
        /// Gets workflow task title
        /// </summary>
        public const string ows_Title = "ows_Title";

        /// <summary>
        /// Gets percent complete
        /// </summary>
        public const string ows_PercentComplete = "ows_PercentComplete";

        /// <summary>
        /// Gets created date
        /// </summary>
        public const string ows_CreatedDate = "ows_Created Date";

        /// <summary>
        /// Gets unique id
        /// </summary>
        public const string ows_UniqueId = "ows_UniqueId";

        /// <summary>
        /// Gets workflow task priority
        /// </summary>
        public const string ows_Priority = "ows_Priority";

        /// <summary>
        /// Gets Id
        /// </summary>
        public const string ows_Id = "ows_Id";

        /// <summary>
        /// Gets workflow link
        /// </summary>
        public const string ows_WorkflowLink = "ows_WorkflowLink";
    }


    /// <summary>
    /// Numbering starts at 1, so default(SAPServer), which is 0, is not a named member. Check
    /// against None explicitly rather than relying on the default.
    /// </summary>
    public enum SAPServer
    {
        /// <summary>
        /// Gets None value
        /// </summary>
        None = 1,

        /// <summary>
        /// Gets Production value
        /// </summary>
        Production = 2,

        /// <summary>
        /// Gets non-Production value
        /// </summary>
        NonProduction = 3,
        Offline = 4,
        Non_Production = NonProduction,
        Productive = Production,
        NonProductive = NonProduction
    }

    /// <summary>
    /// Constant values for all feature keys
    /// </summary>
    public struct ServerControlledFeturesKey
    {
        /// <summary>
        /// Gets the value for backup sap data feture
        /// </summary>
        public const string BackupSAPData = "b";

        /// <summary>
        /// Gets the value for run not posted feture
        /// </summary>
        public const string RunNotPosted = "c";

        /// <summary>
        /// Gets the value for auto update feture
        /// </summary>
        public const string AutoUpdate = "d";
        
        /// <summary>
        /// Gets the value for production server warning feture
        /// </summary>
        public const string ProductionServerWarning = "e";

        /// <summary>
        /// Gets the value for default SAP logon language feture
        /// </summary>
        public const string DefaultSAPLogonLangauge = "f";

        /// <summary>
        /// Gets the value for remember last logon password feture
        /// </summary>
        public const string RememberLastLogonPassword = "a";
    }
    #endregion
}
