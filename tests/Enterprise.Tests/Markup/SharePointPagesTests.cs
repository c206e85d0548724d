using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.Markup
{
    /// <summary>008's and 012's _layouts pages through their markup on the site that site/start.sh runs, over a farm file
    /// written here (a root site, where the error module sends its redirect, and a site with a form library). start.sh
    /// rebuilds the site's _layouts and the admin page reads the machine's registry, so these run with the farm tests.</summary>
    [Collection("SharePoint farm")]
    public class SharePointPagesTests
    {
        const string WebApplication = "7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90";

        static string Farm(string path, string properties, string lists = "") => @"<Farm Id=""0f0e5b1c-8c3a-4c52-9d8e-6a2f4a1b7c01"">
  <Properties>" + properties + @"</Properties>
  <WebApplication Id=""" + WebApplication + @""" Name=""SharePoint - 80"" Url=""http://localhost"" Path=""" + path + @""">
    <Site Id=""1c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost""><Web Name="""" Title=""Root"" /></Site>
    <Site Id=""3c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost/sites/demo"">
      <Web Id=""4c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Name="""" Title=""Demo"">
        <List Id=""11111111-2222-3333-4444-555555555555"" Title=""Expenses"" Url=""Expenses"" Template=""115"" />" + lists + @"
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

        /// <summary>Runs the site over a farm whose web application's folder is a new directory, handed to the test.</summary>
        static void WithSite(string properties, Action<SiteHost, string> test, string lists = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "sppages-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string farm = Path.Combine(dir, "farm.xml");
            File.WriteAllText(farm, Farm(dir, properties, lists));
            using (var host = SiteHost.SharePoint(farm))
                test(host, dir);
            Directory.Delete(dir, true);
        }

        /// <summary>Runs the site with the product's configuration file named in the registry, in the web application's folder (the
        /// workflow database where nothing listens, the report templates of 008's config), the account the site runs as a site
        /// administrator and a library with a space in its name holding hello.txt.</summary>
        static void WithConfiguredSite(Action<SiteHost> test)
        {
            string templates = Path.Combine(Path.GetDirectoryName(SiteHost.RootBin), "008_ZenteVex", "config", "ReportTemplates.xml");
            string account = (string.IsNullOrEmpty(Environment.UserDomainName) ? "" : Environment.UserDomainName + "\\") + Environment.UserName;
            using (var configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase + "<add key='ReportXml' value='" + templates + "' />"))
            using (var host = SiteHost.SharePoint(configuration.Farm(Farm("{folder}", "", "<User Id=\"9\" LoginName=\"" + System.Security.SecurityElement.Escape(account)
                + "\" IsSiteAdmin=\"true\" /><List Title=\"Shared Documents\" Url=\"Shared Documents\" Template=\"101\"><Item Id=\"1\"><File Name=\"hello.txt\">SGVsbG8=</File></Item></List>"))))
                test(host);
        }

        /// <summary>The error report that the page's redirect leads to.</summary>
        static string ErrorReport(SiteHost host, string page)
        {
            using (var response = host.Get(page))
                Assert.Equal("/_layouts/errorreport.zentevex.aspx", response.Headers["Location"]);
            return Text(host.Get("/_layouts/errorreport.zentevex.aspx"));
        }

        [Fact]
        public void DatePickerDaysSetTheOpenersFieldInTheFormatAsked()
        {
            WithSite("", (host, dir) =>
            {
                string html = Text(host.Get("/sites/demo/_layouts/datepicker.zentevex.aspx?field=SVIDdue&SVDateFormat=yyyy-MM-dd"));
                // A form's old SVID client id names the field SV.
                Assert.Contains("window.opener.document.getElementById('SVdue').value = '" + DateTime.Today.ToString("yyyy-MM-dd") + "';", html);
                Assert.DoesNotContain("getElementById('SVIDdue')", html);
            });
        }

        [Fact]
        public void ProjectSummaryWebPartOnAWebPartPageShowsTheFirstProjectItem()
        {
            // The list with every field the web part's default columns and summary name; a person field holds "id;#name".
            string fields = "";
            foreach (string name in "Description,Owner,Program Manager,Marketing Manager,Current Phase,TO Date,MP Date,RD Cost,Project Cost,Total Sales,Average ASP,Average GM,Net Present Value".Split(','))
                fields += "<Field Name=\"" + name.Replace(" ", "") + "\" DisplayName=\"" + name + "\" Type=\"" + (name == "Program Manager" ? "User" : "Text") + "\" />";
            string list = "<List Title=\"Project Summary\" Url=\"Lists/Project Summary\" Template=\"100\">" + fields
                + "<Item Id=\"1\"><Value Name=\"Title\">Apollo</Value><Value Name=\"Owner\">Anna</Value><Value Name=\"ProjectCost\">1200</Value><Value Name=\"ProgramManager\">7;#Doe, Jane</Value></Item>"
                + "<Item Id=\"2\"><Value Name=\"Title\">Gemini</Value></Item></List>";
            WithSite("", (host, dir) =>
            {
                string html = Text(host.Get("/sites/demo/SitePages/ProjectSummary.aspx"));
                Assert.Contains("<td class='ms-formlabel'>Title</td><td class='ms-formbody'>Apollo</td>", html);
                Assert.Contains("<td class='ms-formlabel'>Owner</td><td class='ms-formbody'>Anna</td>", html);
                Assert.Contains("<td class='ms-formlabel'>Program Manager</td><td class='ms-formbody'>Doe, Jane</td>", html);
                Assert.Contains("<td class='ms-formbody'  width=100 nowrap >1200</td>", html);
                Assert.DoesNotContain("Gemini", html);
                Assert.DoesNotContain("Error:", html);
            }, list);
        }

        [Fact]
        public void PageThatReachesTheDatabaseStopsWithTheErrorReportAtTheRootSite()
        {
            // No database server listens on the port that the connection string names.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // The farm properties the installer writes: the default web application and its database.
            string properties = @"<Property Key=""RaltaFenID"" Value=""" + WebApplication + @""" />
    <Property Key=""RaltaFenConnectionString_" + WebApplication + @""" Value=""Data Source=127.0.0.1," + port
                + @";Initial Catalog=ZenteVex;User ID=sv;Password=sv;Connect Timeout=5"" />";
            WithSite(properties, (host, dir) =>
            {
                Assert.Contains("<p>Not available</p>", Text(host.Get("/_layouts/errorreport.zentevex.aspx")));

                // The auto-save page reads the web application's configuration, which is kept in the database.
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
        public void AdminMainPageListsTheSectionsAndModulesOfItsAdminXmlAndThePhaseGatesReachTheDatabase()
        {
            WithSite("", (host, dir) =>
            {
                // The installer's registry entry names the product's zentevex.config.
                using (new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase))
                {
                    string html = Text(host.Get("/_layouts/SVAdmin/main.aspx"));
                    Assert.Contains("Projects", html);
                    Assert.Contains("<a class=\"sv-linktext\" href=\"./phase_gate_list.aspx\">Phase Gates</a>", html);

                    // The phase gate list opens the workflow context of the default configuration.
                    using (var response = host.Get("/_layouts/SVAdmin/phase_gate_list.aspx")) Assert.Equal(302, (int)response.StatusCode);
                    Assert.Contains("SqlConnection.Open", Text(host.Get("/_layouts/errorreport.zentevex.aspx")));
                }
            });
        }

        [Fact]
        public void PhaseGateSupportItemsKeepTheirFormMapsWhenMovedOrRemoved()
        {
            WithSite("", (host, dir) =>
            {
                string[] phase = { "PhaseCount", "1", "SupportCount_0", "2", "PhaseIndex", "0", "Index", "0",
                    "Support_Process_0_0", "a", "Support_Process_Filename_0_0", "a.xml", "Support_Form_Map_Key_0_0_0", "KeyA",
                    "Support_Process_0_1", "b", "Support_Process_Filename_0_1", "b.xml", "Support_Form_Map_Key_0_1_0", "KeyB" };
                string moved = Text(host.Post("/_layouts/SVAdmin/phase_gate.aspx", phase.Concat(new[] { "Operation", "movesupport", "Location", "down" }).ToArray()));
                Assert.Matches(new Regex("b\\.xml.*KeyB.*a\\.xml.*KeyA", RegexOptions.Singleline), moved);
                string removed = Text(host.Post("/_layouts/SVAdmin/phase_gate.aspx", phase.Concat(new[] { "Operation", "removesupport" }).ToArray()));
                Assert.Matches(new Regex("b\\.xml.*KeyB", RegexOptions.Singleline), removed);
                Assert.DoesNotContain("KeyA", removed);
            });
        }

        [Fact]
        public void LibraryViewShowsTheToolbarOfTheLibraryOfItsPath()
        {
            // The request is on 127.0.0.1 and WebHost's port, the farm's web on http://localhost.
            WithConfiguredSite(host => Assert.Contains("new_folder.zentevex.aspx?RootFolder=/sites/demo/Shared Documents",
                Text(host.Get("/sites/demo/Shared%20Documents/Forms/AllItems.aspx"))));
        }

        [Fact]
        public void ViewAttachmentAnswersTheFileAlone()
        {
            WithConfiguredSite(host => Assert.Equal("Hello",
                Text(host.Get("/sites/demo/_layouts/view_attachment.zentevex.aspx?Path=/sites/demo/Shared%20Documents/hello.txt&Name=hello.txt"))));
        }

        [Fact]
        public void ReportsPageOpensTheReportsOfTheCurrentWebInTheDatabase()
        {
            WithConfiguredSite(host => Assert.Contains("SqlConnection.Open", ErrorReport(host, "/sites/demo/_layouts/reports.zentevex.aspx")));
        }

        [Fact]
        public void ComposerPrintFormOpensTheFormPageOnPrintFormsArguments()
        {
            WithConfiguredSite(host =>
            {
                // The arguments print_form.zentevex.aspx redirects a composer form with.
                string report = ErrorReport(host, "/sites/demo/_layouts/composer_print_form.zentevex.aspx?SVFormReference=urn:form&SVLibraryName=Expenses"
                    + "&ReferenceId=1&ListName=Expenses&FormMargin=false&FormSharePointHeader=false&SVReadOnly=1");
                Assert.Contains("SqlConnection.Open", report);
                Assert.Contains("ZenteVex.SharePoint.Page.FillOutFormPage.Page_PreInit", report);
            });
        }
    }
}
