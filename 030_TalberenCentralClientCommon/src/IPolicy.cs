using System.Collections.Generic;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a user policy that defines a users allowed or denied access to SAP T-codes/RFC
    /// </summary>
    public interface IPolicy
    {
        /// <summary>
        /// Gets or sets the policy name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets a description
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the transactions/RFC per job limit
        /// </summary>
        int TransactionPerJob { get; set; }

        /// <summary>
        /// Gets or sets the allowed Tcodes
        /// </summary>
        string AllowedTransaction{ get;set; }

        /// <summary>
        /// Gets or sets the disallowed Tcodes
        /// </summary>
        string DisAllowedTransaction { get;set; }

        /// <summary>
        /// Gets or sets the time zone information
        /// </summary>
        string TimeZoneId{get;set;}

        /// <summary>
        /// Gets or sets the access schedule for the policy
        /// </summary>
        IEnumerable<IPolicySchedule> PolicySchedules { get; set; }

        /// <summary>
        /// Gets or sets a the system usage security level
        /// </summary>
        int AllowedSystemUsageLevels { get; set; }

        /// <summary>
        /// Gets or sets the maximum records per run result set
        /// </summary>
        int RecordsPerRun { get; set; }

        /// <summary>
        /// Gets or sets the allowed tables
        /// </summary>
        string AllowedTable { get; set; }

        /// <summary>
        /// Gets or sets the disallowed tables
        /// </summary>
        string DisAllowedTable { get; set; }
    }
}
