/*
 * Takes a context, process, assignment and an existing object array, and returns an object array.
 */
using System;

namespace ZenteVex.WorkFlow
{
	public interface IPerformerFilter
	{
        Object[] Filter(WFContext context, WFProcess process,
            WFAssignment assignment, Object[] existing);
    }
}
