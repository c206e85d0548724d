/*
 * Sorts workflow assignments so that pending ones come first and completed ones follow, newest
 * completion first, with ties broken by newest assigned date. Both arguments must be WFAssignment,
 * or the casts throw InvalidCastException.
 */
using System;
using System.Collections;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	public class AssignmentCompletionDateComparer : IComparer
	{
		public int Compare(object x, object y)
		{
            WFAssignment assignment1 = (WFAssignment)x;
            WFAssignment assignment2 = (WFAssignment)y;
			DateTime completed1 = assignment1.getCompletedDate();
			DateTime completed2 = assignment2.getCompletedDate();
			// A completion date left at MinValue means not completed. It becomes MaxValue so that
			// it sorts ahead of every real date in this descending order.
			if (completed1 == DateTime.MinValue) {
				completed1 = DateTime.MaxValue;
			}
			if (completed2 == DateTime.MinValue) {
				completed2 = DateTime.MaxValue;
			}
			// Comparing the second argument to the first gives descending order. For example, if x
			// completed on day 2 and y on day 5, the result is positive and y sorts first.
			if (!completed2.Equals(completed1)) {
				return completed2.CompareTo(completed1);
			}
			else {
				DateTime d = assignment2.getAssignedDate();
				
				if (!d.Equals(assignment1.getAssignedDate())) {
					return assignment2.getAssignedDate().CompareTo(assignment1.getAssignedDate());
				}
				else {
					// Both completion dates are equal on this path, so this returns zero.
					return completed2.CompareTo(completed1);
				}
			}
		}
	}
}
