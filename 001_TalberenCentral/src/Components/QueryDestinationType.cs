/*
 * String constants naming five query output destinations: Excel, Access, XML, Text and SQL.
 */
namespace Talberen.Central.Components
{
    public struct QueryDestinationType
    {
        public const string Excel = "Excel";
        public const string Access = "Access";
        public const string XML = "XML";
        public const string Text = "Text";
        public const string SQL = "SQL";
    }
}
