/*
 * Feature keys controlled by the server. Each value is a single letter unrelated to its member
 * name, so stored data contains only those letters.
 */
namespace Talberen.Central.Components
{
    public struct ServerControlledFeturesKey
    {
        public const string BackupSAPData = "b";
        public const string RunNotPosted = "c";
        public const string AutoUpdate = "d";
        public const string ProductionServerWarning = "e";
        public const string DefaultSAPLogonLangauge = "f";
        public const string RememberLastLogonPassword = "a";
    }
}
