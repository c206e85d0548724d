/*
 * Orders assignment wrappers for a sorted listing by one chosen column, and reverses the order for
 * any direction other than ascending. Built-in columns compare the wrapper's own getters. A column
 * number of 100 or more picks a field name from the given array and compares the list item values
 * stored under that name, with missing values sorting first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Web;
using System.Web.Security;

using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.WebPart
{
    public class AssignmentComparer : IComparer
    {
        private int sortColumn;
        private SortDirectionType sortDirection;
        /// <summary>
        /// Field names for custom columns. Only the three-argument constructor sets this, so column
        /// numbers of 100 or more need that constructor.
        /// </summary>
        private string[] columnIndexes;

        public AssignmentComparer(int theSortColumn, SortDirectionType theSortDirection)
        {
            sortColumn = theSortColumn;
            sortDirection = theSortDirection;
        }

        public AssignmentComparer(int theSortColumn, SortDirectionType theSortDirection, string[] theColumnIndexes)
        {
            sortColumn = theSortColumn;
            sortDirection = theSortDirection;
            columnIndexes = theColumnIndexes;
        }

        /// <summary>
        /// Both arguments must be IAssignmentWrapper, or the cast throws.
        /// </summary>
        public int Compare(Object o1, Object o2)
        {
            IAssignmentWrapper a1 = (IAssignmentWrapper)o1;
            IAssignmentWrapper a2 = (IAssignmentWrapper)o2;

            int compare = 0;

            switch (sortColumn) {
                case (int)SortColumnType.Site: {
                        compare = a1.getSite().CompareTo(a2.getSite());
                        break;
                    }

                case (int)SortColumnType.TaskName: {
                        compare = a1.getTaskName().CompareTo(a2.getTaskName());
                        break;
                    }

                case (int)SortColumnType.DueDate: {
                        compare = a1.getDueDate().CompareTo(a2.getDueDate());
                        break;
                    }

                case (int)SortColumnType.ProcessTime: {
                        // One shared instant is used for both spans, so the result matches reverse
                        // creation-date order. An older process has the larger span and sorts
                        // later when ascending.
                        DateTime timenow = DateTime.Now;
                        TimeSpan e1 = timenow.Subtract(a1.getProcessCreationDate());
                        TimeSpan e2 = timenow.Subtract(a2.getProcessCreationDate());
                        compare = e1.CompareTo(e2);
                        break;
                    }

                case (int)SortColumnType.Title: {
                        compare = a1.getTitle().CompareTo(a2.getTitle());
                        break;
                    }

                default: {
                        // For example, column 102 reads columnIndexes[2]. Any other number below
                        // 100 leaves compare at 0, so every item ties.
                        if (sortColumn >= 100) {
                            String columnIndex = columnIndexes[sortColumn - 100];
                            object value1 = null;
                            object value2 = null;

                            // A failed lookup leaves the value null, so it sorts like an empty
                            // field instead of aborting the whole sort.
                            try {
                                value1 = a1.getListItem(null)[columnIndex];
                            } catch (Exception) {}
                            try {
                                value2 = a2.getListItem(null)[columnIndex];
                            } catch (Exception) {}
                            if (value1 == null && value2 == null) {
                                compare = 0;
                            } else if (value1 == null && value2 != null) {
                                compare = -1;
                            } else if (value1 != null && value2 == null) {
                                compare = 1;
                            } else {
                                // Requires the first value to implement IComparable and accept the
                                // second value's type.
                                compare = ((IComparable)value1).CompareTo(value2);
                            }
                        }
                        break;
                    }
            }

            // Descending negates the result, so a 1 becomes -1.
            return compare * (SortDirectionType.Ascending == sortDirection ? 1 : -1);
        }
    }
}
