/*
 * Sorts the keys of a Hashtable by one column of the object arrays they map to. The constructor
 * fixes the table, the column index and the direction. Each Compare call looks up both keys, logs
 * the column values and compares them, with null values ordered before non-null ones.
 */
namespace ZenteVex.SharePoint.WebPart
{
    using System;
    using System.Collections;
    using System.Reflection;

    using ZenteVex.SVCore;

    public class FormObjectComparer : IComparer
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Every key passed to Compare must be present here, mapped to an object array long enough
        /// to hold the column index.
        /// </summary>
        private Hashtable hashtable;
        private int column;
        private bool ascending;
        public FormObjectComparer(Hashtable theHashtable, int theColumn, bool theAscending)
        {
            this.hashtable = theHashtable;
            this.column = theColumn;
            this.ascending = theAscending;
        }

        public int Compare(object x, object y)
        {
            logger.Entering();
            object[] oa1 = (object[])this.hashtable[x];
            object[] oa2 = (object[])this.hashtable[y];
            logger.Info("oa1 " + oa1.Length);
            logger.Info("oa2 " + oa2.Length);
            logger.Info("column " + this.column);
            // Column values must implement IComparable or be null.
            IComparable c1 = (IComparable)oa1[this.column];
            IComparable c2 = (IComparable)oa2[this.column];
            logger.Info("Column 1 :  " + oa1[this.column] + ", 2: " + oa2[this.column]);
            int result = 0;
            if (c1 != null && c2 != null)
            {
                // Descending order swaps the operands rather than negating the result.
                result = this.ascending ? c1.CompareTo(c2) : c2.CompareTo(c1);
            }
            else
            {
                // If c1 is null and c2 is "a", the result is -1, so null sorts first in ascending
                // order and becomes 1 in descending order. Two nulls stay equal at 0.
                if (c1 != null || c2 != null)
                {
                    if (c1 == null)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = 1;
                    }
                }

                result = this.ascending ? result : result * -1;
            }

            logger.Info("Return Value: " + result);
            logger.Exiting();
            return result;
        }
    }
}
