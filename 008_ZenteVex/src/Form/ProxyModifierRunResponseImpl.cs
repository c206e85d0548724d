/*
 * Rewrites text by replacing each "RunResponse" with "MyRunResponse" in Modify, and logs the
 * result.
 */
using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.Form;
using Thinktecture.Tools.Web.Services.DynamicProxy;

namespace ZenteVex.Form
{
    class ProxyModifierRunResponseImpl : IProxyModifier
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public string Modify(string s)
        {
            trace_logger.Entering();

            // Matches inside longer names and repeats on reruns, e.g. "MyRunResponse" becomes
            // "MyMyRunResponse"; a null s throws.
            string result = s.Replace("RunResponse", "MyRunResponse");

            logger.Debug("Return: {0}", result);

            trace_logger.Exiting();

            return result;
        }
    }
}
