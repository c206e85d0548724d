using System.Net;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a Central security
    /// </summary>
    public interface IClaimsAuthentication : IAuthentication
    {
        /// <summary>
        /// Gets or sets the cookie collection 
        /// </summary>
        CookieCollection CookieCollection { get; set; }
    }
}
