namespace Talberen.Central.Client.Common
{
    using System;

    /// <summary>
    /// Represents a user policy schedule
    /// </summary>
    public interface IPolicySchedule
    {
        /// <summary>
        /// Gets or sets the access type (Allow/Disallow)
        /// </summary>
        int AccessType { get; set; }

        /// <summary>
        /// Gets or sets the month access value
        /// </summary>
        int Month { get; set; }

        /// <summary>
        /// Gets or sets the day access value
        /// </summary>
        long Day { get; set; }

        /// <summary>
        /// Gets or sets the access time from
        /// </summary>
        DateTime TimeFrom { get; set; }

        /// <summary>
        /// Gets or sets the access time to
        /// </summary>
        DateTime TimeTo { get; set; }
    }
}
