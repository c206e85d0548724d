/*
 * Sorts WFAssignment objects newest-completed first, putting assignments without a completion date
 * ahead of all completed ones.
 */
namespace ZenteVex.WorkFlow
{
	using System;
	using System.Collections;

	public class WFAssignmentCompletionDateComparer : IComparer{

		public int Compare(Object x, Object y) {

			WFAssignment a = (WFAssignment) x;
			WFAssignment b = (WFAssignment) y;
			DateTime aa = a.getCompletedDate();
			DateTime bb = b.getCompletedDate();
			// MinValue marks no completion date; mapping it to MaxValue makes it the latest under
			// the descending order.
			if (aa == DateTime.MinValue) aa = DateTime.MaxValue;
			if (bb == DateTime.MinValue) bb = DateTime.MaxValue;

			if (!aa.Equals(bb)) {
				return bb.CompareTo(aa);
			}
			else {
				DateTime aaa = b.getAssignedDate();
				if (!aaa.Equals(a.getAssignedDate())) {
					return b.getAssignedDate().CompareTo(a.getAssignedDate());
				}
				else {
					return bb.CompareTo(aa);
				}
			}
		}
	}
}
