using System.Collections.Generic;

namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
    public class QueryAutoPost
    {
        public QueryAutoPost()
        {
            InputFiles = new List<KeyValuePair<string, byte[]>>();
        }
        public QueryScriptInfo[] ScriptInfo { get; set; }
        /// <summary>
        /// Keyvalue pair collection for file name and file bytes
        /// </summary>
        public List<KeyValuePair<string, byte[]>> InputFiles { get; set; }
    }
}
