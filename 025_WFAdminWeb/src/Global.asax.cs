/*
 * Configures the MVC application at startup by registering areas and the default
 * controller/action/id route, and sets a flag on each request as it begins.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using WFAdminWeb.Models;

namespace WFAdminWeb
{
    public class MvcApplication : System.Web.HttpApplication
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                "Default",                                              // Route name
                "{controller}/{action}/{id}",                           // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional }  // Parameter defaults
            );

        }

        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Marks the form digest as already validated in HttpContext.Items before any
            // controller runs, so later code in the same request that checks this flag treats the
            // digest as validated.
            HttpContext.Current.Items["FormDigestValidated"] = true;
        }

    }
}
