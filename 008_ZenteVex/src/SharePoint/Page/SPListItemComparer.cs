/*
 * Sorts SharePoint list items by the value of one named field, for non-generic sorts that take an
 * IComparer, in a direction fixed when the comparer is built.
 */
using Microsoft.SharePoint;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ZenteVex.SharePoint.Page
{
    public class SPListItemComparer : IComparer
    {
        private String title;
        private bool ascending = false;

        public SPListItemComparer(String theTitle, bool theAscending)
        {
            title = theTitle;
            ascending = theAscending;
        }
        public int Compare(Object x, Object y)
        {
            // Both arguments must be SPListItem, or the cast throws InvalidCastException.
            SPListItem item1 = (SPListItem)x;
            SPListItem item2 = (SPListItem)y;
            // Descending order negates the ascending result, so a result of 1 becomes -1.
            if (ascending)
                return Comparer.Default.Compare(item1[title], item2[title]);
            else
                return -Comparer.Default.Compare(item1[title], item2[title]);
        }
    }
}
