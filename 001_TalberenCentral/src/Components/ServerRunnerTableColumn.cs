/*
 * Two column name constants, ProductID and the upper-case SERVERRUNNERURL.
 */
namespace Talberen.Central.Components
{
    public  struct ServerRunnerTableColumn
    {
        public const string ProductID = "ProductID";
        public const string SERVERRUNNERURL = "SERVERRUNNERURL";
    }
}
