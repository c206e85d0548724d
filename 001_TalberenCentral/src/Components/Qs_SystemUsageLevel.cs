/*
 * String constants for four system usage levels: Not Defined (written with a space), Low, Medium
 * and High.
 */
using System.Data.SqlClient;
using System.Security.Principal;

namespace Talberen.Central.Components
{
    public struct Qs_SystemUsageLevel
    {
        public const string NotDefined = "Not Defined";
        public const string Low = "Low";
        public const string Medium = "Medium";
        public const string High = "High";
    }
}
