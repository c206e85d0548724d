/*
 * Two independent flags for a user's roles on a file; both are false by default.
 */
namespace Talberen.Central.Components
{
    public struct UserRolesOnFile
    {
        public bool CreatorOfFile;
        public bool ReviewerOfFile;
    }
}
