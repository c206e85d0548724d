using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Enterprise.Tests.Central;
using Enterprise.Tests.Solution;
using Talberen.Composer;
using Talberen.Solution;
using Xunit;

namespace Enterprise.Tests.TalberenTests
{
    /// <summary>The Composer's Central calls (CentralWrapper) on the Central site and BrineRio server stand-ins.</summary>
    public class ComposerCentralTests : IClassFixture<CentralSite>
    {
        readonly CentralSite site;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test publishes from its own randomly
        /// named solution folder.
        /// </summary>
        readonly string solution = Path.Combine(Path.GetTempPath(), "composer-" + Path.GetRandomFileName());

        public ComposerCentralTests(CentralSite site)
        {
            this.site = site;
            // Publishing reads each script's file from the solution's transaction and query
            // folders by the file name the script carries.
            Directory.CreateDirectory(Path.Combine(solution, "transaction"));
            Directory.CreateDirectory(Path.Combine(solution, "query"));
            File.WriteAllText(Path.Combine(solution, "transaction", "vendor.txr"), "<TxrScript/>");
            File.WriteAllBytes(Path.Combine(solution, "query", "companies.qvw"),
                ServiceDescriptionTests.CompanyQuery("XmlWriter", new Talberen.Athena.AthenaEngine.QueryResultWriter.XmlWriter()));
            // The site knows one SAP system, PRD client 100.
            var context = new Talberen.Central.Client.CentralContext();
            context.Login(new Talberen.Central.Client.WindowsAuthentication { ApplicationUrl = new Uri(site.Url), UserName = "CENTRAL\\ann",
                ClientCredentials = new NetworkCredential("ann", "secret", "CENTRAL") }, 1002);
            // The fixture's site is shared by every test in the class, so the server is saved only
            // the first time and not once per test.
            if (!context.GetSapServers().Any())
                context.SaveSapServer(new Talberen.Central.Client.SapServerConfiguration { SystemId = "PRD", SystemName = "ERP production", Client = "100", SncPartnerName = "" });
        }

        CentralWrapper SignIn()
        {
            var central = new CentralWrapper(null);
            central.InitAuth(site.Url, "ann", "secret", "CENTRAL");
            central.Login();
            return central;
        }

        /// <summary>
        /// The leading space in the client still matches the site's client 100: transactions built
        /// here publish without error.
        /// </summary>
        static TransactionScript Transaction(string name, string server = "PRD") =>
            new TransactionScript("vendor.txr", name, "Creates vendors", false) { SapServer = server, SapClient = " 100" };

        static QueryScript Query(string name, string server = "PRD") =>
            new QueryScript("companies.qvw", name, "Lists companies", false, SystemUsageLevel.Low, false, 0) { SapServer = server, SapClient = "100" };

        [Fact]
        public void ScriptsPublishedFromTheComposerAreFoundOnTheServer()
        {
            CentralWrapper central = SignIn();
            TransactionScript transaction = Transaction("VendorMaintain");
            QueryScript query = Query("CompanyList");

            // An empty error list means every script was published.
            Assert.Empty(central.PublishTalberenScripts(new List<TransactionScript> { transaction }, new List<QueryScript> { query }, solution));
            Assert.Equal(site.BrineRioUrl + "/Services/VendorMaintain.svc?wsdl", transaction.WsdlUrl);
            Assert.Equal(site.BrineRioUrl + "/Services/CompanyList.svc?wsdl", query.WsdlUrl);

            // Opened again, the solution's scripts get their addresses from the server.
            TransactionScript reopened = Transaction("VendorMaintain");
            QueryScript reopenedQuery = Query("CompanyList");
            // The returned list names the scripts the server does not have, so empty means all
            // were found.
            Assert.Empty(central.GetAlreadyPublishedTalberenScripts(new List<TransactionScript> { reopened }, new List<QueryScript> { reopenedQuery }));
            Assert.Equal(transaction.WsdlUrl, reopened.WsdlUrl);
            Assert.Equal(query.WsdlUrl, reopenedQuery.WsdlUrl);
            Assert.Equal(new[] { "Non Production:PRD-100" }, central.GetSAPServers());
        }

        [Fact]
        public void NothingIsPublishedWhileANameIsTakenAServerUnknownOrAPostUserMissing()
        {
            CentralWrapper central = SignIn();
            // This first publish takes the name VendorBlock, so the next call finds it in use.
            Assert.Empty(central.PublishTalberenScripts(new List<TransactionScript> { Transaction("VendorBlock") }, new List<QueryScript>(), solution));

            TransactionScript posting = Transaction("VendorPost");
            posting.SystemPostOrDelegate = true;
            posting.SystemPostUserName = "BATCH";
            List<string> errors = central.PublishTalberenScripts(
                new List<TransactionScript> { Transaction("VendorBlock"), posting }, new List<QueryScript> { Query("CompanyQas", "QAS") }, solution);

            // The comparison is ordered: the unknown-server error comes before the post-user error
            // even though the query is passed after the posting script.
            Assert.Equal(new[] {
                "Another Talberen Transaction webservice exists with webservice name: VendorBlock",
                "SAP Server not found on Talberen Central :QAS-100",
                "System post user: BATCH not found for SAP Server: PRD" }, errors);
            // VendorPost and CompanyQas each failed above, so only VendorBlock is found.
            Assert.Equal(new[] { "VendorPost", "CompanyQas" }, central.GetAlreadyPublishedTalberenScripts(
                new List<TransactionScript> { Transaction("VendorBlock"), Transaction("VendorPost") }, new List<QueryScript> { Query("CompanyQas") }));

            // A script that may overwrite its service is published again.
            TransactionScript again = Transaction("VendorBlock");
            // Allowing overwrite lifts the taken-name error for this script.
            again.IsOverwriteAllowed = true;
            Assert.Empty(central.PublishTalberenScripts(new List<TransactionScript> { again }, new List<QueryScript>(), solution));
        }
    }
}
