/*
 * Matches rows whose named column holds a string exactly equal to a fixed string, and logs each
 * comparison at debug level. It renders the same test as a quoted SQL equality.
 */
using System;

using ZenteVex.Model;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    public class FilterStringImpl : IWorkflowFilter
    {
        private string name;
        private string match;

        public FilterStringImpl(string theName, string theMatch)
        {
            name = theName;
            match = theMatch;
        }

        #region IWorkflowFilter Members

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public bool DoMatch(IKeyedCollection theRow)
        {
            trace_logger.Entering();
            object theRowValue = theRow[name];
            if (logger.IsDebugEnabled)
            {
                logger.Debug("About to DoMatch for filter with name '{0}' and value '{1}'.", name, match);
                logger.Debug("Object value: {0}", theRowValue);
            }
            // This is case-sensitive ordinal equality. Non-string values never match, so an int
            // column gives false even if its text equals the match.
            bool theReturn = theRowValue != null && theRowValue.GetType() == typeof (string) && ((string) theRowValue).Equals(match);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Match return value: {0}", theReturn);
            }

            trace_logger.Exiting();
            return theReturn;
        }

        internal string Name
        {
            get
            {
                return name;
            }
        }

        internal string Match
        {
            get
            {
                return match;
            }
        }

        #endregion

        #region IWorkflowFilter Members


        public string ReturnSqlExpression()
        {
            // Single quotes in the match are doubled, so O'Neil yields (Name = 'O''Neil'). A null
            // match concatenates as nothing, giving (Name = '').
            return "(" + name + " = '" + (match == null ? null : match.Replace("'", "''")) + "')";
        }
        #endregion

}

}
