/*
 * Orders WFAssignment objects by assigned date, newest first, because y's date is compared against
 * x's; any other argument type throws on the cast.
 */
using System;
using System.Collections;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	public class AssignmentCreationDateComparer : IComparer
	{
		public int Compare(object x, object y)
		{
            WFAssignment assignment1 = (WFAssignment)x;
            WFAssignment assignment2 = (WFAssignment)y;
			return assignment2.getAssignedDate().CompareTo(assignment1.getAssignedDate());
		}
	}
}
