using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using CentralContext = Talberen.Central.Client.CentralContext;
using WindowsAuthentication = Talberen.Central.Client.WindowsAuthentication;
using BrineRio.ClientTools.WcfProxies.MetaServiceReference;
using Talberen.Central.Components;
using ScriptPublish = Talberen.Central.Client.ScriptPublish;
using SapServerConfiguration = Talberen.Central.Client.SapServerConfiguration;
using Default = Talberen.Central.Client.Default;
using Xunit;

namespace Enterprise.Tests.Central
{
    /// <summary>The Central site stand-in on WebHost, over a site held by the SharePoint client object model stand-in,
    /// with the BrineRio server stand-in configured as the site's transaction server.</summary>
    public sealed class CentralSite : IDisposable
    {
        public readonly SiteHost Host;
        public readonly string Url;
        public readonly string BrineRioUrl;
        readonly Process brineRio;

        public CentralSite()
        {
            // A fresh copy of the site folder per fixture, so files the site writes never reach
            // the source folder.
            string root = Path.Combine(Path.GetTempPath(), "central-" + Path.GetRandomFileName());
            CopyFolder(Path.Combine(SiteHost.RootBin, "../stubs/CentralSite/site"), root);
            string farm = Path.Combine(root, "clientfarm.xml");
            // Set before SiteHost is created. The farm file itself is written last, once both
            // server URLs are known.
            Environment.SetEnvironmentVariable("SHAREPOINT_CLIENT_FARM", farm);
            Host = new SiteHost(root, "CentralSite.dll", "Microsoft.SharePoint.Client.dll", "Microsoft.SharePoint.Client.Runtime.dll");
            Url = "http://127.0.0.1:" + Host.Port;
            // Port 0 lets the operating system pick a free port. The listener is stopped at once
            // so the server process can bind it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            brineRio = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(SiteHost.RootBin, "BrineRioServer.exe")}\" --port {port} --store \"{Path.Combine(root, "brinerio")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the server's first line of output before any request is sent to it.
            brineRio.StandardOutput.ReadLine();
            BrineRioUrl = $"http://127.0.0.1:{port}/BrineRio";
            // Both configuration rows, products 1001 and 1003, point at the same server. The other
            // hidden lists start empty.
            File.WriteAllText(farm, $@"<Farm><Web Url=""{Url}"" Title=""Central"">
  <List Title=""Shuttle Files"" Url=""ShuttleFiles"" BaseType=""DocumentLibrary""><ContentType>ShuttleFileDoc</ContentType>
    <Field InternalName=""Title"" Type=""Text""/><Field InternalName=""Reviewer"" Type=""User""/>
    <Field InternalName=""ShuttleFilePath"" Type=""Text""/><Field InternalName=""RunnerRequired"" Type=""Text""/></List>
  <List Title=""Run Logs"" Url=""Lists/RunLogs"" BaseType=""GenericList"" Hidden=""true""/>
  <List Title=""User Defaults"" Url=""Lists/UserDefaults"" BaseType=""GenericList"" Hidden=""true""/>
  <List Title=""SAP Servers"" Url=""Lists/SAPServers"" BaseType=""GenericList"" Hidden=""true""/>
  <List Title=""Server Runner Configuration"" Url=""Lists/ServerRunnerConfiguration"" BaseType=""GenericList"" Hidden=""true"">
    <Item Id=""1""><Value Name=""ProductID"">1001</Value><Value Name=""SERVERRUNNERURL"">{BrineRioUrl}</Value></Item>
    <Item Id=""2""><Value Name=""ProductID"">1003</Value><Value Name=""SERVERRUNNERURL"">{BrineRioUrl}</Value></Item></List></Web></Farm>");
        }

        /// <summary>
        /// File.Copy does not overwrite, so this throws if a target file exists; the random root
        /// means it starts empty.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public void Dispose()
        {
            Host.Dispose();
            // Kill throws InvalidOperationException once the process has exited; that case is
            // ignored so Dispose completes.
            try { brineRio.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// One CentralSite serves every test in this class, so documents, servers and logs saved by one
    /// test stay for the others.
    /// </summary>
    public class CentralTests : IClassFixture<CentralSite>
    {
        readonly CentralSite site;

        public CentralTests(CentralSite site)
        {
            this.site = site;
        }

        [Fact]
        public void SignInIsRefusedWhenTheLicenceServiceGrantsNoSeat()
        {
            License.Instance.SetProductInfo("Workflow", License.EnuCallingApp.Workflow, "10.8");
            Connection.Instance.SiteUrl = site.Url;
            string connection = Connection.Instance.GetEshuttleCredentialString("CENTRAL\\ann", "secret");

            // With no licence seat granted, Open returns false and sets no user name.
            Assert.False(Connection.Instance.Open(connection, true));
            // A refused sign-in may leave UserName null or empty; both count as none.
            Assert.Equal(string.Empty, Connection.Instance.UserName ?? string.Empty);
            // The licence status: connected, no seat checked out.
            Assert.Equal(new object[] { true, false }, SignIn().IsLicenseCheckedOut(1001).ToArray());
        }

        /// <summary>
        /// Signs in for product 1001, whose configuration row names the transaction server started
        /// by the fixture.
        /// </summary>
        CentralContext SignIn()
        {
            var context = new CentralContext();
            context.Login(new WindowsAuthentication
            {
                ApplicationUrl = new Uri(site.Url),
                UserName = "CENTRAL\\ann",
                ClientCredentials = new NetworkCredential("ann", "secret", "CENTRAL")
            }, 1001);
            return context;
        }

        [Fact]
        public void DocumentSavedToALibraryComesBackWithItsMetadata()
        {
            CentralContext context = SignIn();
            // The other lists in the farm file are hidden generic lists, and none of them is
            // returned.
            Assert.Equal(new[] { "Shuttle Files" }, context.GetDocumentLibraries().Select(library => library.Title));

            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".txr");
            File.WriteAllText(local, "MM01 vendor master");
            string documentUrl = site.Url + "/ShuttleFiles/vendor.txr";
            context.SaveDocument(documentUrl, local, new Dictionary<string, object>(), Guid.Empty, "Shuttle Files");
            // "Unknown" has no field in the library, so it is dropped, as checked below.
            context.SetDocumentMetaInfo(documentUrl, new Dictionary<string, object> { { "Title", "Vendor master upload" }, { "Unknown", "x" } });

            Dictionary<string, object> metadata = context.GetDocumentMetaInfo(documentUrl);
            Assert.Equal("Vendor master upload", metadata["Title"]);
            // FileRef is server-relative: the scheme, host and port are left out.
            Assert.Equal("/ShuttleFiles/vendor.txr", metadata["FileRef"]);
            Assert.False(metadata.ContainsKey("Unknown"));

            context.SaveDocument(site.Url + "/ShuttleFiles/customer.txr", local, new Dictionary<string, object>(), Guid.Empty, "Shuttle Files");
            // Items come back in save order, with "ows_" in front of each property name.
            Assert.Equal(new[] { "/ShuttleFiles/vendor.txr", "/ShuttleFiles/customer.txr" },
                context.GetItems("Shuttle Files", new Uri(site.Url + "/ShuttleFiles")).Select(item => item.Properties["ows_FileRef"]));
            string download = local + ".download";
            Assert.False(context.GetDocument(new Uri(documentUrl), download).WorkflowInProgress);
            Assert.Equal("MM01 vendor master", File.ReadAllText(download));
        }
    
        [Fact]
        public void TransactionScriptPublishedToTheSiteServerIsListedThere()
        {
            CentralContext context = SignIn();
            var script = new ScriptPublish
            {
                ProductName = "TRANSACTION", ServiceName = "VendorCreate", ServiceDescription = "Creates vendors",
                SapSystem = "PRD", SapClient = "100", FilePath = "vendor.txr", FileStream = new byte[] { 1, 2, 3 }
            };

            // The configured server URL plus /Services/<ServiceName>.svc?wsdl, so VendorCreate
            // gives .../Services/VendorCreate.svc?wsdl.
            Assert.Equal(site.BrineRioUrl + "/Services/VendorCreate.svc?wsdl", context.PublishWebService(script));
            PublishedServiceData[] published = context.GetMetaServiceObject(ProductEnum.Transaction)
                .GetSpecificServices(new[] { new ServiceSearchInfo { ServiceName = "VendorCreate", ProductId = ProductEnum.Transaction } });
            Assert.Equal("Creates vendors", Assert.Single(published).ServiceDescription);
            // Without overwrite, a second publish of the same name is refused.
            Assert.ThrowsAny<Exception>(() => context.PublishWebService(script));
        }
    
        [Fact]
        public void SapServerSavedOnTheSiteIsListedUntilDeleted()
        {
            CentralContext context = SignIn();
            // An empty SncPartnerName is read back with SncMode false.
            context.SaveSapServer(new SapServerConfiguration { SystemId = "PRD", SystemName = "ERP production", Client = "100", SncPartnerName = "" });

            var server = Assert.Single(context.GetSapServers());
            Assert.Equal(new[] { "PRD", "ERP production", "100" }, new[] { server.SystemId, server.SystemName, server.Client });
            // The entry passed to SaveSapServer carries no id; the one read back has been given
            // one.
            Assert.NotEqual(0, server.SapServerConfigurationId);
            Assert.False(server.SncMode);

            context.DeleteSapServer(server);
            Assert.Empty(context.GetSapServers());
        }
    
        [Fact]
        public void TransactionRunLogIsReadBackForTheUser()
        {
            CentralContext context = SignIn();
            var log = new System.Data.DataSet();
            System.Data.DataTable runs = log.Tables.Add("RunLog");
            runs.Columns.Add("FileName");
            runs.Columns.Add("RecordsPosted");
            runs.Rows.Add("vendor.txr", "12");

            // A single result, true, for the single table saved.
            Assert.Equal(true, Assert.Single(context.SaveTransactionLog(log)));
            // Read back under 1001, the product this context signed in with.
            System.Data.DataTable read = context.ReadLog(1001).Tables["RunLog"];
            Assert.Equal("vendor.txr", read.Rows[0]["FileName"]);
            Assert.Equal("12", read.Rows[0]["RecordsPosted"]);
        }
    
        [Fact]
        public void DefaultPathSavedForTheUserComesBackWithItsLibrary()
        {
            CentralContext context = SignIn();
            string path = site.Url + "/ShuttleFiles/Vendors";
            // The runner's defaults (1002) are the transaction product's (1001).
            context.SaveUserDefaults(new[] { new Default { Type = "ShuttleFile", Url = path } }, 1002);

            var saved = Assert.Single(context.GetUserDefaults(1001));
            // ParentLibTitle is the title of the library that holds the saved URL.
            Assert.Equal(new[] { "ShuttleFile", path, "Shuttle Files" }, new[] { saved.Type, saved.Url, saved.ParentLibTitle });
        }
    }
}
