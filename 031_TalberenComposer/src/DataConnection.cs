/*
 * Holds the settings of one data connection: the target server, database and table, the columns
 * and inputs it uses, how it authenticates, a sort column and whether data is retrieved on load.
 * It has no behavior; every member is an auto-property.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    internal class DataConnection
    {
        public string name { get; set; }
        public string type { get; set; }
        public string server { get; set; }
        public string database { get; set; }
        public string table { get; set; }
        /// <summary>
        /// Both lists start as null; nothing here creates them, so a caller must assign a list
        /// before adding to it.
        /// </summary>
        public List<string> columns { get; set; }
        public List<string> inputs { get; set; }
        public string typeSchema { get; set; }
        public string authType { get; set; }
        public string domain { get; set; }
        public string username { get; set; }
        public string pw { get; set; }
        public string orderColumn { get; set; }
        public bool retrieveOnLoad { get; set; }
        public string connectionString { get; set; }
    }
}
