// Stand-in for the Central site's hosting: Mono's System.Web takes the first path segment with a dot as the
// file (so "/_vti_bin/Talberen.eShuttle" + path info "/WSLicense.asmx"); this module hands such requests to
// the service file itself, as SharePoint's host does.
using System;
using System.Web;

namespace CentralSite
{
    public class ServicePathModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                string path = context.Request.Path;
                if (path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase) && context.Request.FilePath != path)
                    context.RewritePath(path, string.Empty, context.Request.QueryString.ToString());
            };
        }

        public void Dispose()
        {
        }
    }
}
