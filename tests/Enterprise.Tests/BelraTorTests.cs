using System.IO;
using Xunit;

namespace Enterprise.Tests
{
    public class BelraTorTests
    {
        // Mono's System.Web registers no output cache provider by itself; the module evicts the report page from it.
        const string WebConfig = @"<configuration><system.web><customErrors mode=""Off""/>
  <caching><outputCache defaultProvider=""AspNetInternalProvider""><providers><add name=""AspNetInternalProvider""
    type=""System.Web.Caching.InMemoryOutputCacheProvider, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a""/></providers></outputCache></caching>
  <httpModules>
  <add name=""BelraTor"" type=""BelraTor.ObdaRix, BelraTor""/></httpModules></system.web></configuration>";

        static string Handler(string ns) => $@"<%@ WebHandler Language=""C#"" Class=""{ns}.Fail"" %>
namespace {ns} {{ public class Fail : System.Web.IHttpHandler {{ public bool IsReusable {{ get {{ return false; }} }}
  public void ProcessRequest(System.Web.HttpContext c) {{ throw new System.InvalidOperationException(""failed""); }} }} }}";

        [Fact]
        public void ErrorModuleSendsOnlyProductErrorsToTheErrorReportPage()
        {
            string root = Path.Combine(Path.GetTempPath(), "belrator-" + Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "web.config"), WebConfig);
            File.WriteAllText(Path.Combine(root, "product.ashx"), Handler("Talberen.Forms"));
            File.WriteAllText(Path.Combine(root, "other.ashx"), Handler("Contoso.Forms"));
            using (var host = new SiteHost(root, "BelraTor.dll"))
            {
                using (var response = host.Get("/product.ashx"))
                {
                    Assert.Equal(302, (int)response.StatusCode);
                    Assert.Equal("/_layouts/errorreport.zentevex.aspx", response.Headers["Location"]);
                }
                using (var response = host.Get("/other.ashx"))
                    Assert.Equal(500, (int)response.StatusCode);
            }
            Directory.Delete(root, true);
        }
    }
}
