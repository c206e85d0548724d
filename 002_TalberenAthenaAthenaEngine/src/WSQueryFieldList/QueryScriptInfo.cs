/*
 * Carries one data source and one script, each as a name paired with its raw bytes.
 */
namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
    public class QueryScriptInfo
    {
        public string DataSourceName { get; set; }
        public byte[] DataSourceStream { get; set; }
        public string ScriptName { get; set; }
        public byte[] ScriptStream { get; set; }
    }
}
