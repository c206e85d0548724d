/*
 * Matches rows whose named column equals a fixed integer, optionally negated, and renders the
 * equality as SQL. Boxed int values are compared directly, and strings are converted with
 * Convert.ToInt32. Every other type, and null, counts as no match before negation is applied.
 */
using System;

using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
    public class FilterIntImpl : IWorkflowFilter
    {
        private string name;
        private int match;
        /// <summary>
        /// When true, DoMatch inverts its final result, so a null or non-int, non-string row value
        /// then matches.
        /// </summary>
        private bool negate;

        public FilterIntImpl(string theName, int theMatch)
        {
            name = theName;
            match = theMatch;
            negate = false;
        }

        public FilterIntImpl(string theName, int theMatch, bool theNegate)
        {
            name = theName;
            match = theMatch;
            negate = theNegate;
        }

        public bool DoMatch(IKeyedCollection theRow)
        {
            object theRowValue = theRow[name];
            bool theReturn;
            if (theRowValue != null)
            {
                if ((theRowValue.GetType() == typeof(int)) &&
                    ((int)theRowValue).Equals(match))
                {
                    theReturn = true;
                }
                else if (theRowValue.GetType() == typeof(string))
                {
                    // A string that is not an integer makes Convert.ToInt32 throw FormatException,
                    // which propagates to the caller. For example, '42' matches 42, while '42.0'
                    // throws.
                    if (Convert.ToInt32((string) theRowValue) == match)
                    {
                        theReturn = true;
                    }
                    else
                    {
                        theReturn = false;
                    }
                }
                else
                {
                    theReturn = false;
                }
            }
            else
            {
                theReturn = false;
            }

            if (negate)
            {
                return !theReturn;
            }

            return theReturn;
        }

        internal string Name
        {
            get
            {
                return name;
            }
        }

        internal int Match
        {
            get
            {
                return match;
            }
        }

        internal bool Negate
        {
            get
            {
                return negate;
            }
        }


        #region IWorkflowFilter Members


        /// <summary>
        /// Produces, for example, '(Priority = 3)', with the number unquoted.
        /// </summary>
        public string ReturnSqlExpression()
        {
            return "(" + name + " = " + match + ")";
        }
        #endregion
    }
}
