/*
 * Exposes the task list as an array of TaskListEntry values.
 */
namespace ZenteVex.View
{
	public interface ITaskListModel
	{
		TaskListEntry[] Entries { get; }
	}
}
