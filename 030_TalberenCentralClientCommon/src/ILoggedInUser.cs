using System.Collections.Generic;

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents SharePoint user information
    /// </summary>
    public interface ILoggedInUser
    {
        /// <summary>
        /// Gets logged in user name.
        /// </summary>
        string UserLoginName { get; }

        /// <summary>
        ///  Gets or sets a value indicating whether the user is authenticated.
        /// </summary>
        bool Authenticated { get; set; }

        /// <summary>
        /// Gets or sets the sharepoint version
        /// </summary>
        EnumServerVersion ServerVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether its eShuttle only license.
        /// </summary>
        bool eShuttleLicenseOnly { get; set; }

        /// <summary>
        /// Gets or sets the user role.
        /// </summary>
        IEnumerable<IRole> RoleCollection { get; set; }

        /// <summary>
        /// Gets or sets Error.
        /// </summary>
        string Error { get; set; }

        /// <summary>
        /// Gets or sets Mobj ISP Proxy.
        /// </summary>
        ISPProxy MobjISPProxy { get; set; }

        /// <summary>
        /// Gets or sets the SharePoint version.
        /// </summary>
        EnumSPVersion SPVersion { get; set; }
    }
}
