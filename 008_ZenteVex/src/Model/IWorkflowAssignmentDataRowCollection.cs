/*
 * An indexed, counted collection of assignment rows that can also be returned whole as an IList.
 */
using System.Collections;

namespace ZenteVex.Model
{
	public interface IWorkflowAssignmentDataRowCollection
	{
		// Properties
		int Count
		{
			// Methods
			get;
		}
		

		IWorkflowAssignmentDataRow this[ int index ]
		{
			// Methods
			get;
		}
		

		// Methods
			IList GetList();
	}
}
