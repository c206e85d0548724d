namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a Query systen usage level
    /// </summary>
    public interface ISystemUsageSetting
    {
        /// <summary>
        /// Gets or sets maximum rows for a result set
        /// </summary>
        int MaxResultRows { get; set; }

        /// <summary>
        /// Gets or sets time out settings for time sap query system
        /// </summary>
        int TimeOut { get; set; }
    }
}
