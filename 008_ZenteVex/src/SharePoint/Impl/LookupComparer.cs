/*
 * Orders string arrays by their first element only, using culture-sensitive comparison, so
 * {"b","1"} sorts after {"a","9"}.
 */
using System;
using System.Collections;

namespace ZenteVex.SharePoint.Impl
{
    public class LookupComparer : IComparer
    {

        #region IComparer Members

        public int Compare(object o1, object o2)
        {
            string[] theValue1 = (string[]) o1;
            string[] theValue2 = (string[]) o2;

            return theValue1[0].CompareTo(theValue2[0]);
            
        }

        #endregion
    }
}
