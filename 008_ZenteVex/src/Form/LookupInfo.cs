/*
 * Bundles one lookup result: a row list, a display-row list, and arrays of column, field and
 * database-column names, all stored by reference exactly as the constructor receives them.
 */
using System.Collections;

namespace ZenteVex.Form
{
    public class LookupInfo
    {

        public ArrayList rows;

        public ArrayList displayRows;

        public string[] columns;

        public string[] fields;

        public string[] databaseColumns;

        public LookupInfo(ArrayList theRows, ArrayList theDisplayRows, string[] theColumns,
                      string[] theFields, string[] theDatabaseColumns)
        {
            rows = theRows;
            displayRows = theDisplayRows;
            columns = theColumns;
            fields = theFields;
            databaseColumns = theDatabaseColumns;
        }
    }
}
