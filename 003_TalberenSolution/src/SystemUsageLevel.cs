namespace Talberen.Solution
{
    /// <summary>
    /// Indicates the usage level of a system.
    /// </summary>
    public enum SystemUsageLevel
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a defined level.
        /// </summary>
        Low = 1,
        Medium = 2,
        High = 3,
    }
}
