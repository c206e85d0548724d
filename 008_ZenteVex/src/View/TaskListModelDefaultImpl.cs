/*
 * TaskListEntry is a read-only record of four strings: title, description, assignee and process.
 * TaskListModelDefaultImpl implements ITaskListModel by wrapping an array of these entries.
 */
namespace ZenteVex.View
{
	public class TaskListEntry
	{
		public TaskListEntry(string theTitle, string theDescription,
													string theAssignedTo, string theProcess)
		{
			title = theTitle;
			description = theDescription;
			assignedTo = theAssignedTo;
			process = theProcess;
		}

		public virtual string Title
		{
			get { return title; }
		}

		public virtual string Description
		{
			get { return description; }
		}

		public virtual string AssignedTo
		{
			get { return assignedTo; }
		}

		public virtual string Process
		{
			get { return process; }
		}

		private string title;
		private string description;
		private string assignedTo;
		private string process;
	} //TaskListEntry

	/// <summary>
	/// Base class for the ITaskListModel interface.
	/// </summary>
	public class TaskListModelDefaultImpl : ITaskListModel
	{
		/// <summary>
		/// Keeps the caller's array itself, so changes to its elements are seen through Entries.
		/// </summary>
		public TaskListModelDefaultImpl(TaskListEntry[] theEntries)
		{
			entries = theEntries;
		}

		/// <summary>
		/// Returns the same array given to the constructor, which may be null.
		/// </summary>
		public virtual TaskListEntry[] Entries
		{
			get
			{
				return entries;
			}
		}

		private TaskListEntry[] entries;
	}
}
