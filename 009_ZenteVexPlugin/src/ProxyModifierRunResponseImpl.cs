using ZenteVex.SVCore;
using System;
using System.Reflection;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Renames RunResponse to MyRunResponse in the generated web-service client.
    /// </summary>
    class ProxyModifierRunResponseImpl : Thinktecture.Tools.Web.Services.DynamicProxy.IProxyModifier
    {
        /// <summary>
        /// One logger is for messages and one for entry and exit traces, so each can be switched on
        /// separately.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public string Modify(string s)
        {
            trace_logger.Entering();
            // Replace changes every occurrence, case-sensitively: "getRunResponse" becomes
            // "getMyRunResponse". Running it twice gives "MyMyRunResponse".
            String response = s.Replace("RunResponse", "MyRunResponse");
            logger.Debug(@"Return: {0}", response);
            trace_logger.Exiting();

            return response;
        }
    }
}
