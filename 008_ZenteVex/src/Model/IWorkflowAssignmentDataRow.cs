/*
 * A typed, read-only view of one workflow assignment row, grouped into context, item location,
 * assignment, actor and activity properties. Because it also extends IDataRowContainer and
 * IKeyedCollection, a caller can reach the same data through the raw DataRow or the object indexer
 * when no typed property exists. Identifiers such as AssignmentId, ProcessId and ActorId are
 * strings here, while IWorkflowDataSource takes process and assignment ids as long, so callers
 * convert between them. ActorName is the only property with a setter.
 */
using System;

namespace ZenteVex.Model
{
    public interface IWorkflowAssignmentDataRow : IDataRowContainer, IKeyedCollection
    {
        // Properties
        #region ctx
        string Context
        {
            // Methods
            get;
        }

        string Context2
        {
            // Methods
            get;
        }

        string ContextPath
        {
            // Methods
            get;
        }

        string ReferenceId
        {
            // Methods
            get;
        }
        #endregion

        #region ItemInfo
        /// <summary>
        /// The item's location is exposed in several separate forms: site URL, full URL, list,
        /// directory, file path, file name, file URL, and long and short item names. Each is read
        /// on its own.
        /// </summary>
        string SiteUrl
        {
            // Methods
            get;
        }

        string FullUrl
        {
            // Methods
            get;
        }

        string ListName
        {
            // Methods
            get;
        }

        string DirectoryName
        {
            // Methods
            get;
        }

        string FilePath
        {
            // Methods
            get;
        }

        string FileName
        {
            // Methods
            get;
        }

        string LongItemName
        {
            // Methods
            get;
        }

        string ShortItemName
        {
            // Methods
            get;
        }

        string FileUrl
        {
            get;
        }
        #endregion

        #region Assignment
        /// <summary>
        /// AssignmentStatus is typed string here, not the AssignmentStatus enum with Active 2 and
        /// Completed 3. AssignmentStatusCode is a string too, so comparing against the enum needs a
        /// conversion.
        /// </summary>
        string AssignmentStatus
        {
            // Methods
            get;
        }

        string AssignmentStatusCode
        {
            // Methods
            get;
        }

        string AssignmentDisposition
        {
            // Methods
            get;
        }

        /// <summary>
        /// AssignmentId and ProcessId are strings, while the data source queries take these ids as
        /// long, so they must be parsed first; for example "42" becomes 42L.
        /// </summary>
        string AssignmentId
        {
            // Methods
            get;
        }

        string ProcessId
        {
            // Methods
            get;
        }

        string ProcessName
        {
            // Methods
            get;
        }

        /// <summary>
        /// The five dates are non-nullable DateTime, so an absent date cannot be null and shows up
        /// as some DateTime value.
        /// </summary>
        DateTime CreationDate
        {
            // Methods
            get;
        }

        DateTime DueDate
        {
            // Methods
            get;
        }

        DateTime AssignedDate
        {
            // Methods
            get;
        }

        DateTime CompletionDate
        {
            // Methods
            get;
        }

        DateTime ReviewDate
        {
            // Methods
            get;
        }
        #endregion

        #region User
        string ActorLoginName
        {
            // Methods
            get;
        }

        /// <summary>
        /// The only settable member, so callers can overwrite the actor name held by the row.
        /// </summary>
        string ActorName
        {
            get;
            set;
        }

        string ActorId
        {
            // Methods
            get;
        }

        string ActorEmail
        {
            // Methods
            get;
        }

        bool ActorFound
        {
            // Methods
            get;
        }
        #endregion

        #region Activity
        string ActivityName
        {
            // Methods
            get;
        }

        string ActivityType
        {
            // Methods
            get;
        }
        #endregion

        string DisplayFormUrl
        {
            // Methods
            get;
        }

        string EditFormUrl
        {
            // Methods
            get;
        }

        string AssignmentNote
        {
            // Methods
            get;
        }

        string Originator
        {
            // Methods
            get;
        }

        string ProcessDefinitionName
        {
            // Methods
            get;
        }

        /// <summary>
        /// EstimatedDuration is a string, not a TimeSpan or a number.
        /// </summary>
        string EstimatedDuration
        {
            // Methods
            get;
        }

        bool IsValidItem
        {
            // Methods
            get;
        }

        string SwimLane
        {
            // Methods
            get;
        }

        bool IsBulkApproval
        {
            // Methods
            get;
        }
    }
}
