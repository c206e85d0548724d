namespace Talberen.Central.Client.Common
{
    using System.Net;

    /// <summary>
    /// Represents IFormsAuthentication
    /// </summary>
    public interface IFormsAuthentication:IAuthentication
    {

        /// <summary>
        /// Gets or sets the cookie collection 
        /// </summary>
        CookieCollection CookieCollection { get; set; }
    }
}
