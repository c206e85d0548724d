/*
 * Credential kinds; Default has the implicit value 0 and Network has 1.
 */
using System.Net;
using System.Security.Principal;

namespace Talberen.Central.WebProxy
{
    public enum EnuCredentialsType
    {
        Default,
        Network
    }
}
