using System;
using System.IO;
using System.Net;
using Xunit;

namespace Enterprise.Tests.Markup
{
    /// <summary>008's and 012's _layouts pages through their markup on the site that site/start.sh runs, over a farm file written here
    /// (a root site, where the error module sends its redirect, and a site with a form library). start.sh rebuilds the
    /// site's _layouts, so the tests that start it run one at a time.</summary>
    [Collection("SharePoint site")]
    public class SharePointPagesTests
    {
        // The default web application's configuration is kept in the workflow database (none on this machine).
        const string Farm = @"<Farm Id=""0f0e5b1c-8c3a-4c52-9d8e-6a2f4a1b7c01"">
  <Properties>
    <Property Key=""RaltaFenID"" Value=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" />
    <Property Key=""RaltaFenConnectionString_7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Value=""server=127.0.0.1,1;database=WF;Connect Timeout=2"" />
  </Properties>
  <WebApplication Id=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint - 80"" Url=""http://localhost"" Path=""/tmp/wss/80"">
    <Site Id=""1c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost""><Web Name="""" Title=""Root"" /></Site>
    <Site Id=""3c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost/sites/demo"">
      <Web Name="""" Title=""Demo"">
        <List Id=""11111111-2222-3333-4444-555555555555"" Title=""Expenses"" Url=""Expenses"" Template=""115"" />
      </Web>
    </Site>
  </WebApplication>
</Farm>";

        static string Text(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return WebUtility.HtmlDecode(reader.ReadToEnd());
        }

        static void WithSite(Action<SiteHost> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sppages-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string farm = Path.Combine(dir, "farm.xml");
            File.WriteAllText(farm, Farm);
            using (var host = SiteHost.SharePoint(farm))
                test(host);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DatePickerDaysSetTheOpenersFieldInTheFormatAsked()
        {
            WithSite(host =>
            {
                string html = Text(host.Get("/sites/demo/_layouts/datepicker.zentevex.aspx?field=SVIDdue&SVDateFormat=yyyy-MM-dd"));
                // A form's old SVID client id names the field SV.
                Assert.Contains("window.opener.document.getElementById('SVdue').value = '" + DateTime.Today.ToString("yyyy-MM-dd") + "';", html);
                Assert.DoesNotContain("getElementById('SVIDdue')", html);
            });
        }

        [Fact]
        public void PageThatReachesTheDatabaseStopsWithTheErrorReportAtTheRootSite()
        {
            WithSite(host =>
            {
                Assert.Contains("<p>Not available</p>", Text(host.Get("/_layouts/errorreport.zentevex.aspx")));

                // The auto-save page reads the list's configuration, which is kept in the workflow database.
                using (var response = host.Get("/sites/demo/_layouts/zentevex.autosave.aspx?SVLibraryName=Expenses"))
                {
                    Assert.Equal(302, (int)response.StatusCode);
                    Assert.Equal("/_layouts/errorreport.zentevex.aspx", response.Headers["Location"]);
                }
                string report = Text(host.Get("/_layouts/errorreport.zentevex.aspx"));
                Assert.Contains("SqlConnection.Open", report);
                Assert.Contains("ZenteVex.SharePoint.Page.AutoSavePage.Page_Load", report);
            });
        }

        [Fact]
        public void AdminMainPageListsTheSectionsAndModulesOfItsAdminXml()
        {
            using (new Core008.ZenteVexConfiguration(""))
            WithSite(host =>
            {
                string html = Text(host.Get("/_layouts/SVAdmin/main.aspx"));
                Assert.Contains("Projects", html);
                Assert.Contains("<a class=\"sv-linktext\" href=\"./phase_gate_list.aspx\">Phase Gates</a>", html);
            });
        }
    }
}
