/*
 * Produces an XML string from a workflow context and an SVDateTime value.
 */
using ZenteVex.SVCore;

namespace ZenteVex.WorkFlow
{
    public interface IXmlSource
    {
        string GetXml(WFContext theContext, SVDateTime svDT);
    }
}
