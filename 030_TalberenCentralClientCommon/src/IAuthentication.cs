using System;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a Central security
    /// </summary>
    public interface IAuthentication
    {
        /// <summary>
        /// Gets or sets the SharePoint Application URL
        /// </summary>
        Uri ApplicationUrl { get; set; }

        /// <summary>
        /// Gets or sets User Name
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user is authenticated.
        /// </summary>
        bool IsAuthenticated { get; set; }
    }
}
