/*
 * Matches a row when its named value equals a fixed object by that value's own Equals, and adds no
 * SQL condition.
 */
using System;

using ZenteVex.Model;


namespace ZenteVex.SharePoint.Impl
{
    public class FilterObjectImpl : IWorkflowFilter
    {
        // Fields
        private string name;
        private Object match;


        //Methods

        public FilterObjectImpl(string theName, Object theMatch)
        {
            name = theName;
            match = theMatch;
        }


        public bool DoMatch(IKeyedCollection theRow)
        {
            // Equals on boxed values depends on their types, so boxed int 5 does not equal boxed
            // long 5.
            return theRow[name].Equals(match);
        }

        public string ReturnSqlExpression()
        {
            return string.Empty;
        }
    }
}
