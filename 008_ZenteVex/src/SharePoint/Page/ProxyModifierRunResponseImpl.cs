/*
 * Acts as a modifier hook for the dynamic proxy library: it takes a string and returns it with
 * every "RunResponse" renamed to "MyRunResponse".
 */
using ZenteVex.SVCore;
using System;
using System.Reflection;
using System.Web;

namespace ZenteVex.SharePoint.Page
{
    class ProxyModifierRunResponseImpl : Thinktecture.Tools.Web.Services.DynamicProxy.IProxyModifier
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Replace is case-sensitive and changes every match, so text that already contains
        /// "MyRunResponse" becomes "MyMyRunResponse".
        /// </summary>
        public string Modify(string s)
        {
            trace_logger.Entering();
            // it works because the only difference is just modifying a name
            String response = s.Replace("RunResponse", "MyRunResponse");
            logger.Debug(@"Return: {0}", response);
            trace_logger.Exiting();

            return response;
        }

    }

}
