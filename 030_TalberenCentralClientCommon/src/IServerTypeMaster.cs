namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represent a server type master.
    /// </summary>
    public interface IServerTypeMaster
    {
        /// <summary>
        /// Gets or sets server type master Id.
        /// </summary>
        int ServerTypeMasterId { get; set; }

        /// <summary>
        /// Gets or sets server type Description.
        /// </summary>
        string Description { get; set; }
    }
}
