namespace Talberen.Central.Client.Common
{
    using System.Net;

    /// <summary>
    /// Represents a Central security
    /// </summary>
    public interface IWindowsAuthentication : IAuthentication
    {
        /// <summary>
        /// Gets or sets the Client credentials
        /// </summary>
        NetworkCredential ClientCredentials { get; set; }
    }
}
