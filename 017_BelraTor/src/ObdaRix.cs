/*
 * An HTTP module that hooks the application's Error event in Init. On each error it takes the last
 * entry of the request's AllErrors and checks the stack trace of that exception and of every inner
 * one, ignoring case. On a match it stores the innermost exception in application state, clears
 * the error and redirects.
 */
using System;
using System.Web;
using System.Collections.Generic;

namespace BelraTor
{
    /// <summary>
    /// Routes unhandled request errors whose stack traces mention "zentevex" or "talberen" to the
    /// error report page; all other errors pass through untouched.
    /// </summary>
    public class ObdaRix : System.Web.IHttpModule
    {
        public void Dispose()
        {
        }
        public void Init(System.Web.HttpApplication Context)
        {
            Context.Error += new EventHandler(Application_Error);
        }
        public void Application_Error(object sender, EventArgs e)
        {
            bool internalOnly = false;
            HttpContext _CurrentContext = HttpContext.Current;
            Exception exc = null;
            Exception[] AllErrors = _CurrentContext.AllErrors;
            if (AllErrors != null && (AllErrors.Length > 0))
                exc = AllErrors[AllErrors.Length - 1];
            // The loop stops at the innermost exception, so exc ends there and its own trace is
            // checked after the loop.
            while ((exc != null) && (exc.InnerException != null))
            {
                string strzentevexOrTalberen1 = exc.StackTrace.ToLower();

                internalOnly = (internalOnly || strzentevexOrTalberen1.Contains("zentevex") || strzentevexOrTalberen1.Contains("talberen"));

                exc = exc.InnerException;
            }

            if (exc != null)
            {
                string strzentevexOrTalberen2 = exc.StackTrace.ToLower();

                internalOnly = (internalOnly || strzentevexOrTalberen2.Contains("zentevex") || strzentevexOrTalberen2.Contains("talberen"));
            }

            if (internalOnly)
            {
                // Application state is shared by all requests, so LastException keeps only the
                // most recent match.
                System.Web.HttpContext.Current.Application.Remove("LastException");
                System.Web.HttpContext.Current.Application.Add("LastException", exc);

                string RedirectTo = "/_layouts/errorreport.zentevex.aspx";
                // Evicts cached output of the report page so it renders again with the new
                // exception.
                System.Web.HttpResponse.RemoveOutputCacheItem(RedirectTo);
                HttpApplication app = (HttpApplication)sender;
                // Clearing the error stops the default error page, and passing true to Redirect
                // ends the response at once.
                app.Server.ClearError();
                app.Response.Redirect(RedirectTo, true);
            }
        }
    }
}
