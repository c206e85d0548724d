/*
 * String constants for production and non-production server types, with values in upper case.
 */
namespace Talberen.Central.Components
{
    public struct SAPServerType
    {
        public const string Production = "PRODUCTION";
        public const string NonProduction = "NONPRODUCTION";
    }
}
