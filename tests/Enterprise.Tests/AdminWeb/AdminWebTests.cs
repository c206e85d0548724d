/*
 * Starts the admin web application against a farm described in an XML file, then checks its HTML
 * pages and JSON endpoints over HTTP. AdminSite is an xUnit class fixture, so every test in
 * AdminWebTests shares one started host. It writes the configuration and farm file, then starts
 * the host, and disposes the two in the reverse order. The tests send GET requests through Text
 * and one POST through Host.Post. Their expectations follow from the farm's contents: the feature
 * and database connection on "SharePoint - 80", and nothing on "SharePoint - 81".
 */
using System;
using System.IO;
using System.Net;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.AdminWeb
{
    /// <summary>
    /// The admin site (025) on WebHost, run by its start script in the farm's Central Administration (the root site of the
    /// administration web application, so SPContext is found). The workflow is installed on web application "SharePoint - 80"
    /// (its database connection in the farm properties, a SQL Server that is not there); "SharePoint - 81" has none.
    /// </summary>
    public sealed class AdminSite : IDisposable
    {
        // The product's configuration file, named in the registry as the installer does; its SharePoint account is the one WebHost runs as.
        readonly ZenteVexConfiguration configuration = new ZenteVexConfiguration("<add key='UseSharePointToken' value='false' />"
            + "<add key='SharePointImpersonationDomain' value='" + Environment.UserDomainName + "' /><add key='SharePointImpersonationUsername' value='"
            + Environment.UserName + "' /><add key='SharePointImpersonationPassword' value='pw' />");
        /// <summary>
        /// Set once in the constructor; tests call Get and Post on it directly when they need the
        /// raw response.
        /// </summary>
        public readonly SiteHost Host;

        public AdminSite()
        {
            // The farm file goes into the configuration's folder and must exist before AdminWeb is
            // given its path.
            string farm = Path.Combine(configuration.Folder, "farm.xml");
            // The RaltaFenID property equals the Id of "SharePoint - 80", and the connection
            // string key ends with that Id. The Central Administration entry is marked
            // IsAdministrationWebApplication. "SharePoint - 81" carries no feature and no
            // properties, which is what splits the two web-application lists tested below.
            File.WriteAllText(farm, @"<Farm>
  <Properties>
    <Property Key=""RaltaFenID"" Value=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" />
    <Property Key=""RaltaFenConnectionString_7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Value=""server=127.0.0.1,1;database=WF;Connect Timeout=2"" />
  </Properties>
  <WebApplication Id=""22222222-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint Central Administration v4"" Url=""http://localhost:2222"" Path=""/tmp/wss/2222"">
    <Properties><Property Key=""IsAdministrationWebApplication"" Value=""true"" /></Properties>
    <Site Url=""http://localhost:2222""><Web Name="""" Title=""Central Administration"" /></Site>
  </WebApplication>
  <WebApplication Id=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint - 80"" Url=""http://localhost"" Path=""/tmp/wss/80"">
    <Feature Id=""b4fe549e-2a36-41fe-9de3-173e7d8edd0e"" />
    <Site Url=""http://localhost/sites/demo"">
      <Web Name="""" Title=""Demo"">
        <List Title=""Tasks"" Url=""Lists/Tasks"" Template=""107"" />
        <List Title=""Shared Documents"" Url=""Shared Documents"" Template=""101"" />
        <Web Name=""team"" Title=""Team"" />
      </Web>
    </Site>
  </WebApplication>
  <WebApplication Id=""11111111-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint - 81"" Url=""http://localhost:81"" Path=""/tmp/wss/81"" />
</Farm>");
            Host = SiteHost.AdminWeb(farm);
        }

        /// <summary>
        /// Returns the body and the status for any answer: the tests read 400 and 404 responses
        /// through it as well as 200.
        /// </summary>
        public string Text(string path, out HttpStatusCode status)
        {
            using (HttpWebResponse response = Host.Get(path))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The status is copied out before the body is read, and both happen while the
                // response is still open.
                status = response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // The host is stopped before the configuration it was started with is disposed.
            Host.Dispose();
            configuration.Dispose();
        }
    }

    /// <summary>
    /// Test classes in the same xUnit collection do not run in parallel, so they never overlap on
    /// the farm.
    /// </summary>
    [Collection("SharePoint farm")]
    public class AdminWebTests : IClassFixture<AdminSite>
    {
        readonly AdminSite site;
        public AdminWebTests(AdminSite site) { this.site = site; }

        [Fact]
        public void HomePageRendersThroughItsView()
        {
            string html = site.Text("/", out HttpStatusCode status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<h2>Workflow administration</h2>", html);
        }

        [Fact]
        public void LogViewerIsFoundThoughItsActionIsWrittenInLowerCase()
        {
            // The action is "index", the view Index.aspx: as IIS, the host finds it whatever the case.
            string html = site.Text("/LogViewer/index", out HttpStatusCode status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<h2>Log Viewer</h2>", html);
        }

        [Fact]
        public void FarmBrowsingListsTheFarmsWebApplicationsSitesAndLists()
        {
            HttpStatusCode status;
            // Only the web application with the feature is listed, and its Url gains a trailing
            // slash. Central Administration appears in neither list.
            Assert.Equal(@"[{""Text"":""SharePoint - 80"",""Value"":""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"",""Url"":""http://localhost/""}]",
                site.Text("/Admin/GetAllWebApp", out status));
            // The web application without the feature is the only one counted as non-workflow.
            Assert.Equal(@"[{""Text"":""SharePoint - 81"",""Value"":""11111111-0a4f-4e7b-8f13-2c5d6e7f8a90"",""Url"":""http://localhost:81/""}]",
                site.Text("/Admin/GetNonWFWebApps", out status));

            // The server parameter selects the web application by its Url.
            string sites = site.Text("/Admin/GetAllSites?server=http://localhost", out status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(@"""Value"":""http://localhost/sites/demo""", sites);
            // The subweb "team" is listed as a site of its own, with its Url built under its
            // parent.
            Assert.Contains(@"""Value"":""http://localhost/sites/demo/team""", sites);

            string lists = site.Text("/Admin/GetAllLists?site=http://localhost/sites/demo", out status);
            Assert.Contains(@"""Text"":""Tasks""", lists);
            Assert.Contains(@"""Text"":""Shared Documents""", lists);
            // Libraries alone.
            string libraries = site.Text("/Admin/GetAllDocLib?site=http://localhost/sites/demo", out status);
            Assert.Contains(@"""Text"":""Shared Documents""", libraries);
            // Only the list with Template 101 is returned; the Template 107 Tasks list is left
            // out.
            Assert.DoesNotContain("Tasks", libraries);
        }

        [Fact]
        public void CommandCatalogueListsTheSvadmOperations()
        {
            HttpStatusCode status;
            string all = site.Text("/Command/GetAll", out status);
            Assert.Equal(HttpStatusCode.OK, status);
            // The full catalogue is formatted with a space after each colon, unlike the
            // single-operation answer checked below.
            Assert.Contains(@"""operationID"": ""publishprocess""", all);
            Assert.Contains(@"""operationID"": ""setconfig""", all);
            // One operation by its key, whatever its case, as an array of one.
            string one = site.Text("/Command/Get?commandKey=SetConfig", out status);
            // StartsWith pins the wrapping object and shows that "SetConfig" matched the
            // lower-case id "setconfig".
            Assert.StartsWith(@"{""availableOperations"":[{""operationID"":""setconfig""", one);
            // The operation comes back with its parameters, "listtype" among them.
            Assert.Contains(@"""name"":""listtype""", one);
            Assert.DoesNotContain("publishprocess", one);
        }

        [Fact]
        public void LicenceListNeedsTheDatabaseAndGivesItsConnectionError()
        {
            string text = site.Text("/License/GetAll", out HttpStatusCode status);
            // The connection string points at an address where no server answers, so the
            // connection error comes back as a 400 rather than an empty list.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("SNI_ERROR_40", text);
        }

        [Fact]
        public void NoLicenceKeyIsAccepted()
        {
            HttpStatusCode status;
            // A well-formed but unknown key is refused with a plain-text message.
            Assert.Equal("Error message: Invalid license key", site.Text("/License/Add?key=0123-4567-89AB", out status));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            // An empty key gets a different message; its status is not checked.
            Assert.Equal("Error message: Empty license key message", site.Text("/License/Add?key=", out status));
        }

        [Fact]
        public void PluginIsDeletedByAPostOnly()
        {
            HttpStatusCode status;
            // A GET to the delete action gets 404, so the action answers POST requests only.
            site.Text("/ServerConfig/DeletePlugin?url=http://localhost&id=1", out status);
            Assert.Equal(HttpStatusCode.NotFound, status);
            // A post reaches the delete, which needs the database: it answers false.
            using (HttpWebResponse response = site.Host.Post("/ServerConfig/DeletePlugin", "url", "http://localhost", "id", "1"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The body is the literal "false", because the delete fails without a database.
                Assert.Equal("false", reader.ReadToEnd());
            }
        }
    }
}
