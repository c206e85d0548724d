namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a SharePoint User role.
    /// </summary>
    public interface IRole
    {
        /// <summary>
        /// Gets or sets user role.
        /// </summary>
        string RoleName { get; set; }
    }
}
