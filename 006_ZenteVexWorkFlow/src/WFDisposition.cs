/*
 * Implements IWFDisposition with four handlers, one per workflow outcome, that each take the same
 * context, process, container and reference arguments and return without acting.
 */
using System.Web;

namespace ZenteVex.WorkFlow
{
    public class WFDisposition : IWFDisposition
    {
        public void approved(WFContext theContext, WFProcess process, string container, string referenceId)
        {
        }

        public void completed(WFContext theContext, WFProcess process, string container, string referenceId)
        {
        }

        public void rejected(WFContext theContext, WFProcess process, string container, string referenceId)
        {
        }

        public void canceled(WFContext theContext, WFProcess process, string container, string referenceId)
        {
        }

    }
}
