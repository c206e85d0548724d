/*
 * Filters rows on a DateTime column against a fixed value, both in memory and as a SQL condition.
 * Equality ('==') compares calendar dates only and ignores the time of day, while '<', '<=', '>'
 * and '>=' compare full tick counts. The SQL forms follow the same split: they truncate the column
 * to a date string for equality and compare against a sortable timestamp otherwise.
 */
using System;

using ZenteVex.Model;
using System.Globalization;


namespace ZenteVex.SharePoint.Impl
{
    public class FilterDateTimeImpl : IWorkflowFilter
    {
        private string name;
        private string operation;
        /// <summary>
        /// Compared through its Day, Month, Year or Ticks only, so the DateTimeKind of either side
        /// plays no part.
        /// </summary>
        private DateTime match;

        public FilterDateTimeImpl(string theName, DateTime theDateTime, string theOperation)
        {
            name = theName;
            match = theDateTime;
            operation = theOperation;
        }

        /// <summary>
        /// Defaults to a same-day comparison.
        /// </summary>
        public FilterDateTimeImpl(string theName, DateTime theDateTime)
        {
            name = theName;
            match = theDateTime;
            operation = "==";
        }

        public bool DoMatch(IKeyedCollection theRow)
        {
            object theRowValue = theRow[name];
            bool theReturn = false;
            // Only values whose runtime type is DateTime can match. Strings and nulls give false,
            // and so does an operation outside the five listed.
            if ((theRowValue != null) && (theRowValue.GetType() == typeof(DateTime)))
            {
                DateTime theDateTimeRowValue = (DateTime) theRowValue;

                switch (operation)
                {
                    case "==":
                        // A row value at 23:59 and a match value at 00:00 on the same day are
                        // equal here, even though their ticks differ.
                        theReturn = (theDateTimeRowValue.Day == match.Day) &&
                                    (theDateTimeRowValue.Month == match.Month) &&
                                    (theDateTimeRowValue.Year == match.Year);
                        break;
                    case "<=":
                        theReturn = (theDateTimeRowValue.Ticks <= match.Ticks);
                        break;
                    case "<":
                        theReturn = (theDateTimeRowValue.Ticks < match.Ticks);
                        break;
                    case ">=":
                        theReturn = (theDateTimeRowValue.Ticks >= match.Ticks);
                        break;
                    case ">":
                        theReturn = (theDateTimeRowValue.Ticks > match.Ticks);
                        break;
                }
            }

            return theReturn;
        }

        // Return SQL expression for the filter
        public string ReturnSqlExpression()
        {

            string theReturn = string.Empty;
            string theComparison = string.Empty;

            switch (operation)
            {
                case "==":
                    theComparison = "=";
                    // Style 120 renders the column as 'yyyy-mm-dd hh:mi:ss', and varchar(10) keeps
                    // only the date part. That part is compared with the match date written in the
                    // same layout.
                    theReturn = "(convert(varchar(10)," + name + ", 120) " + theComparison + " '" + match.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "')";
                    break;
                case "<=":
                    theComparison = "<=";
                    // Range operators compare the column with the match in the invariant 's'
                    // layout, e.g. (Col<= 'yyyy-MM-ddTHH:mm:ss').
                    theReturn = "(" + name + theComparison + " '" + match.ToString("s", CultureInfo.InvariantCulture) + "')";
                    break;
                case "<":
                    theComparison = "<";
                    theReturn = "(" + name + theComparison + " '" + match.ToString("s",CultureInfo.InvariantCulture) + "')";
                    break;
                case ">=":
                    theComparison = ">=";
                    theReturn = "(" + name + theComparison + " '" + match.ToString("s", CultureInfo.InvariantCulture) + "')";
                    break;
                case ">":
                    theComparison = ">";
                    theReturn = "(" + name + theComparison + " '" + match.ToString("s", CultureInfo.InvariantCulture) + "')";
                    break;
            }

            // An unrecognised operation returns an empty string.
            return theReturn;
        }
    }
}
