/*
 * Counted, indexed list of process rows, also exposed as a plain IList.
 */
using System.Collections;

namespace ZenteVex.Model
{
	public interface IWorkflowProcessDataRowCollection
	{
		int Count { get; }
		IWorkflowProcessDataRow this[int index] { get; }
		IList GetList();
	}
}
