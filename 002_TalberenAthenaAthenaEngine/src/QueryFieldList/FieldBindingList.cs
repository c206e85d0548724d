/*
 * Supplies a bindable, sortable list of FieldDetail items and the comparer that orders them. A
 * sort stores the chosen property and direction, sorts the underlying item list in place, marks
 * the list sorted, sets AthenaQuery.FieldListChanged and raises a Reset notification so bound
 * controls reload. Removal by table name also edits the underlying list directly and then raises
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Reflection;

namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
    public class FieldBindingList : BindingList<FieldDetail>
    {

        /// <summary>
        /// These back IsSortedCore, SortDirectionCore and SortPropertyCore, and stay unsorted,
        /// Ascending and null until ApplySortCore runs.
        /// </summary>
        private bool mblnIsSorted;
        private ListSortDirection mSortDirection;
        private PropertyDescriptor mSortProperty;
        protected override bool SupportsSortingCore
        {
            get
            {
                return true;
            }
        }
        protected override ListSortDirection SortDirectionCore
        {
            get
            {
                return mSortDirection;
            }
        }

        protected override bool IsSortedCore
        {
            get
            {
                return mblnIsSorted;
            }
        }

        protected override PropertyDescriptor SortPropertyCore
        {
            get
            {
                return mSortProperty;
            }
        }

        protected override bool SupportsChangeNotificationCore
        {
            get
            {
                return base.SupportsChangeNotificationCore;
            }
        }


        /// <summary>
        /// A null source gives null, not an empty list; otherwise items are added in enumeration
        /// order, each raising its own ListChanged.
        /// </summary>
        public static FieldBindingList ToBindingList(IEnumerable<FieldDetail> pobjFieldDetails)
        {
            FieldBindingList objBindingList = null;
            if (pobjFieldDetails!=null)
            {
                objBindingList = new FieldBindingList();
                foreach (var objFieldDetail in pobjFieldDetails)
                {
                    objBindingList.Add(objFieldDetail);
                }
            }
            return objBindingList;
        }

        public void RemoveByTableName(string pstrTableName)
        {
            // The cast relies on Items being the List created by the parameterless constructor;
            // RemoveAll raises no per-item events, so the Reset below is what tells bound views.
            // Matching is exact, case-sensitive equality.
            List<FieldDetail> objItemsList = (List<FieldDetail>)Items;
            objItemsList.RemoveAll(x => x.TableDisplayName == pstrTableName);
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            mSortProperty = prop;
            mSortDirection = direction;
            List<FieldDetail> objItemsList = (List<FieldDetail>)Items;

            if (objItemsList != null)
            {
                // Apply and set the sort, if items to sort
                objItemsList.Sort(new FieldDetailComparer(prop, direction));
            }
            mblnIsSorted = true;
            // Sets shared static state on AthenaQuery, so other code can see that the field order
            // changed.
            AthenaQuery.FieldListChanged = true;
            //fire an event that the list has been changed.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

    }


    /// <summary>
    /// Holds the property and direction handed over by ApplySortCore.
    /// </summary>
    internal class FieldDetailComparer : IComparer<FieldDetail>
    {
        private PropertyDescriptor propDescr;
        private ListSortDirection sortDirection;
        public FieldDetailComparer(PropertyDescriptor prop, ListSortDirection direction)
        {
            propDescr = prop;
            sortDirection = direction;
        }

        public int Compare(FieldDetail x, FieldDetail y)
        {
            int retVal = -1;
            // Both values are read by property name through reflection on x's runtime type.
            object xFieldValue = x.GetType().GetProperty(propDescr.Name).GetValue(x, null);
            object yFieldValue = x.GetType().GetProperty(propDescr.Name).GetValue(y, null);
            // Ascending puts nulls first; for descending the null result is negated, so nulls go
            // last. For example, x null and y "A" gives -1 ascending and 1 descending.
            if (xFieldValue != null && yFieldValue == null)
                retVal = 1;

            if (xFieldValue == null && yFieldValue != null)
                retVal = -1;

            if (xFieldValue == null && yFieldValue == null)
                retVal = 0;

            if (xFieldValue != null && yFieldValue != null)
            {
                // Non-null values must implement IComparable; descending swaps the operands
                // instead of negating.
                if (sortDirection == ListSortDirection.Ascending)
                    retVal = ((IComparable)xFieldValue).CompareTo(yFieldValue);
                else
                    retVal = ((IComparable)yFieldValue).CompareTo(xFieldValue);
            }
            else if (sortDirection == ListSortDirection.Descending)
                retVal = -retVal;

            return retVal;
        }
    }


}
