using System;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a Central preference
    /// </summary>
    public interface IPreference
    {
        /// <summary>
        /// Gets or sets the transaction preference id
        /// </summary>
        int TransactionPreferenceId { get; set; }

        /// <summary>
        /// Gets or sets the data review workflow master
        /// </summary>
        IDataReviewWorkflowMaster DataReviewWorkflowMaster { get; set; }

        /// <summary>
        /// Gets or sets the Review Process
        /// </summary>
        int ReviewProcess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to allow self approval
        /// </summary>
        bool AllowSelfApproval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable Shuttle File approval
        /// </summary>
        bool ShuttleFileApproval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to Track No Data Review Process
        /// </summary>
        bool TrackNoDataReviewProcess { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether to continue running on errors
        /// </summary>
        bool RunOnErrors { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether to enable item level permission
        /// </summary>
        bool EnableItemLevelPermission { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether a run reason is required
        /// </summary>
        bool RunReasonRequired { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether to allow Desktop Scheduling
        /// </summary>
        bool AllowDesktopScheduling { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether to move on validation failed
        /// </summary>
        bool MoveOnValidationFailed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to move on error while posting
        /// </summary>
        bool MoveOnErrorWhilePosting { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to move on error occurred
        /// </summary>
        bool MoveOnErrorOccured { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to move on job cancelled
        /// </summary>
        bool MoveOnJobCancelled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to move on server error
        /// </summary>
        bool MoveOnServerError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a reject reason is required
        /// </summary>
        bool TxrRejectReasonRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Data reject reason is required
        /// </summary>
        bool DataRejectReasonRequired { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the file  can be moved on ompleted
        /// </summary>
        bool MoveOnCompleted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether revision of files can be allowed 
        /// </summary>
        bool AllowRevisionOfFiles { get; set; }

        /// <summary>
        /// Gets or sets MoveToRunCompleted document library identifier 
        /// </summary>
        Guid MoveToRunCompletedDocLib { get; set; }

        /// <summary>
        /// Gets the site identifier
        /// </summary>
        Guid SiteIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the person who created the preference record
        /// </summary>
        string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the created on date-time 
        /// </summary>
        DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the person who modified the preference record
        /// </summary>
        string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the date-time when the preference record was modified
        /// </summary>
        DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the Query Shuttle Perference Identifier
        /// </summary>
        int QueryPreferenceId { get; set; }
		
		/// <summary>
		/// Gets or sets the Centralized DataDictionary administration
		/// </summary>
		bool CentralizedDataDictionaryAdmin { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the query file approval is enabled
        /// </summary>
        bool QueryFileApproval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether adaptive query throttling is enabled
        /// </summary>
        bool EnableAdaptiveQueryThrottling { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether desktop scheduling is allowed for excel
        /// </summary>
        bool AllowDesktopScheduling_Excel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether desktop scheduling is allowed for xml
        /// </summary>
        bool AllowDesktopScheduling_Xml { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether desktop scheduling is allowed for access
        /// </summary>
        bool AllowDesktopScheduling_Access { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether desktop scheduling is allowed for text
        /// </summary>
        bool AllowDesktopScheduling_Text { get; set; }

        /// <summary>
        /// Reject-reason flag for query files, the counterpart of TxrRejectReasonRequired and
        /// DataRejectReasonRequired.
        /// </summary>
        bool QueryRejectReasonRequired { get; set; }

        /// <summary>
        /// Preference flag with no further meaning shown in this interface.
        /// </summary>
        bool ManageStringPadding { get; set; }
    }
}
