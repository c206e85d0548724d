/*
 * Produces history markup results for a workflow process within a workflow context.
 */
using ZenteVex.WorkFlow;

namespace ZenteVex.Form
{
    public interface IHistoryMarkupGenerator
    {
        HistoryMarkupGeneratorResults GetMarkup(WFContext theContext, WFProcess theProcess);
    }
}
