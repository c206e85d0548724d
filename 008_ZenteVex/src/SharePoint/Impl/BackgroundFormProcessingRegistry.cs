using System;
using System.Collections;
using System.Data;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// The assignments whose submitted forms are being processed on a background thread
	/// (FillOutFormPage adds one before it queues the work and removes it when the work is done).
	/// Task lists leave those assignments out meanwhile, so that they are not acted on twice.
	/// </summary>
	public class BackgroundFormProcessingRegistry
	{
		private static BackgroundFormProcessingRegistry instance = new BackgroundFormProcessingRegistry();

		private Hashtable assignmentIds = Hashtable.Synchronized(new Hashtable());

		private BackgroundFormProcessingRegistry()
		{
		}

		public static BackgroundFormProcessingRegistry GetInstance()
		{
			return instance;
		}

		public void Add(string theAssignmentId)
		{
			assignmentIds[theAssignmentId] = theAssignmentId;
		}

		public void Remove(string theAssignmentId)
		{
			assignmentIds.Remove(theAssignmentId);
		}

		/// <summary>
		/// Deletes the rows (AssignmentId column) of the assignments being processed.
		/// </summary>
		public void Filter(DataTable theAssignments)
		{
			if (assignmentIds.Count == 0)
			{
				return;
			}
			foreach (DataRow row in theAssignments.Select())
			{
				if (assignmentIds.ContainsKey(row["AssignmentId"].ToString()))
				{
					row.Delete();
				}
			}
			theAssignments.AcceptChanges();
		}
	}
}
