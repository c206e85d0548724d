using System.IO;
using Xunit;

namespace Enterprise.Tests.Host
{
    public class BelraTorTests
    {
        /// <summary>
        /// A handler that always throws, in the given namespace. The two handlers below differ only
        /// in their namespace.
        /// </summary>
        static string Handler(string ns) => $@"<%@ WebHandler Language=""C#"" Class=""{ns}.Fail"" %>
namespace {ns} {{ public class Fail : System.Web.IHttpHandler {{ public bool IsReusable {{ get {{ return false; }} }}
  public void ProcessRequest(System.Web.HttpContext c) {{ throw new System.InvalidOperationException(""failed""); }} }} }}";

        [Fact]
        public void ErrorModuleSendsOnlyProductErrorsToTheErrorReportPage()
        {
            string root = Path.Combine(Path.GetTempPath(), "belrator-" + Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            // The SharePoint site's web.config (site/), which registers the module as the product's installer does.
            File.Copy(Path.Combine(SiteHost.SharePointSite, "web.config"), Path.Combine(root, "web.config"));
            File.WriteAllText(Path.Combine(root, "product.ashx"), Handler("Talberen.Forms"));
            File.WriteAllText(Path.Combine(root, "other.ashx"), Handler("Contoso.Forms"));
            using (var host = new SiteHost(root, "BelraTor.dll"))
            {
                using (var response = host.Get("/product.ashx"))
                {
                    // The Talberen.Forms handler's error becomes a redirect to the error report.
                    // The Contoso.Forms handler's error stays a plain 500.
                    Assert.Equal(302, (int)response.StatusCode);
                    Assert.Equal("/_layouts/errorreport.zentevex.aspx", response.Headers["Location"]);
                }
                using (var response = host.Get("/other.ashx"))
                    Assert.Equal(500, (int)response.StatusCode);
            }
            // The folder is deleted after the host is disposed, once it no longer serves from it.
            Directory.Delete(root, true);
        }
    }
}
