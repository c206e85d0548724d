/*
 * Presents a non-generic IList of workflow assignment rows through
 * IWorkflowAssignmentDataRowCollection, casting each element as it is read.
 */
using System.Collections;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Summary description for WorkflowAssignmentDataRowCollectionWFImpl.
	/// </summary>
	public class WorkflowAssignmentDataRowCollectionWFImpl : IWorkflowAssignmentDataRowCollection
	{
		// =================================================================
		private IList list;

		// =================================================================
		public WorkflowAssignmentDataRowCollectionWFImpl(
			IList theList
			)
		{
			// ----------
			list = theList;
		}

		#region IWorkflowAssignmentDataRowCollection Members

		public int Count
		{
			get
			{
				return list.Count;
			}
		}

		public IWorkflowAssignmentDataRow this[int index]
		{
			get
			{
				// Elements are cast only when read, so a non-row element fails here rather than at
				// construction.
				return (IWorkflowAssignmentDataRow)list[index];
			}
		}

		public IList GetList()
		{
			// Returns a shallow copy, so callers can add or remove entries without changing this
			// collection.
			return new ArrayList(list);
		}

		#endregion
	}
}
