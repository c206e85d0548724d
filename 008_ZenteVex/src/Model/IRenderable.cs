/*
 * Renders to MarkupInfo in three ways: from configuration alone, from a workflow context with an
 * SVDateTime, or with excluded columns and a route flag.
 */
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using ZenteVex.SVCore;
using System.Collections;

namespace ZenteVex.Model
{
    public interface IRenderable
    {
        MarkupInfo GetMarkup(SVConfigurationContext theConfigurationContext);
        MarkupInfo GetMarkup(WFContext theContext, SVDateTime svDT);
        MarkupInfo GetMarkup(IList theExclusionColumns, bool isRoute, SVConfigurationContext theConfigurationContext);
    }
}
