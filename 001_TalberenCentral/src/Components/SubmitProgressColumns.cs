/*
 * Column headers for submission progress; the FileName value contains a space.
 */
namespace Talberen.Central.Components
{
    public struct SubmitProgressColumns
    {
        public const string FileName = "File Name";
        public const string Status = "Status";
    }
}
