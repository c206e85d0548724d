using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Enterprise.Tests.Core008;
using Xunit;

namespace Enterprise.Tests.Services
{
    /// <summary>
    /// The site's web services, SVProcess (021) and WFServices (029), called as their clients call them: SOAP 1.1 over
    /// HTTP to the site that site/start.sh runs, on a farm whose web application folder holds the global configuration.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ServicesTests : IDisposable
    {
        // The account WebHost runs as is the request's user (no sign-in here); it administers the site.
        static readonly string Account = (string.IsNullOrEmpty(Environment.UserDomainName) ? "" : Environment.UserDomainName + "\\") + Environment.UserName;

        /// <summary>
        /// The placeholders are filled in by the test fixtures: {account} in the constructor,
        /// {folder} by the configuration. The 32111 template is the form list type that publishForm
        /// must use. Anna is the user getAllUsers must exclude. The Status values Open and Done are
        /// what the search tells apart.
        /// </summary>
        const string Farm = @"<Farm Id=""0f0e5b1c-8c3a-4c52-9d8e-6a2f4a1b7c01"">
  <ListTemplate Name=""ZenteVex Process Controlled Form List"" Type=""32111"" />
  <WebApplication Id=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint - 80"" Url=""http://localhost"" Path=""{folder}"">
    <Site Id=""3c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost/sites/demo"">
      <Web Name="""" Title=""Demo"">
        <User Id=""1"" LoginName=""{account}"" Name=""Admin"" Email=""admin@localhost"" IsSiteAdmin=""true"" />
        <User Id=""2"" LoginName=""DEMO\anna"" Name=""Anna"" Email=""anna@localhost"" />
        <List Title=""Forms"" Url=""Forms"" Template=""101"" />
        <List Title=""Tasks"" Url=""Lists/Tasks"" Template=""107"">
          <Field Name=""Status"" DisplayName=""Status"" Type=""Text"" />
          <Item Id=""1""><Value Name=""Modified"">2026-01-05T10:00:00</Value><Value Name=""Title"">Review the offer</Value><Value Name=""Status"">Open</Value></Item>
          <Item Id=""2""><Value Name=""Modified"">2026-01-06T10:00:00</Value><Value Name=""Title"">Sign the contract</Value><Value Name=""Status"">Done</Value></Item>
        </List>
      </Web>
    </Site>
  </WebApplication>
</Farm>";

        readonly ZenteVexConfiguration configuration;
        readonly SiteHost host;

        public ServicesTests()
        {
            // The workflow database is named but not here: a closed loopback port; the services open the workflow context as the SharePoint account.
            configuration = new ZenteVexConfiguration("<add key='SqlConnection' value='Data Source=127.0.0.1,1;Initial Catalog=WF;User ID=wf;Password=wf;Connect Timeout=2' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' /><add key='TempDirectory' value='{folder}' />");
            // The account is escaped because it goes into an XML attribute, where a character such
            // as & or < would break the farm file.
            host = SiteHost.SharePoint(configuration.Farm(Farm.Replace("{account}", SecurityElement.Escape(Account))));
        }

        public void Dispose()
        {
            host.Dispose();
            configuration.Dispose();
        }

        /// <summary>Posts a SOAP 1.1 call of the method to the service under the demo web; the response text.</summary>
        string Soap(string service, string ns, string method, string parameters)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{host.Port}/sites/demo/_vti_bin/{service}");
            request.Method = "POST";
            request.Timeout = 60000;
            request.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 carries the action as a quoted string made of the namespace followed by the
            // method name.
            request.Headers["SOAPAction"] = "\"" + ns + method + "\"";
            byte[] body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + method
                + " xmlns=\"" + ns + "\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>");
            using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            HttpWebResponse response;
            // A SOAP fault comes back with an error status, which GetResponse throws as a
            // WebException. Its Response still holds the fault body, so the tests can read it.
            // Without a response, for instance when the connection fails, the exception
            // propagates.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// These namespaces must match the services' declared namespaces character for character,
        /// since they form both the SOAPAction and the body's element namespace.
        /// </summary>
        const string SVProcess = "http:/workflow-host.example/SVProcess/";
        const string WFServices = "http:/homeserver/WFServices/";

        [Fact]
        public void SVProcessFindsTheItemsOfAListByAFieldsValue()
        {
            string xml = Soap("SVProcess.asmx", SVProcess, "getSharePointItem",
                "<xmlDoc><SVProcess xmlns=\"\"><SearchInfo ListName=\"Tasks\" FieldName=\"Status\" Key=\"Done\" ReturnType=\"Task\" /></SVProcess></xmlDoc>");
            Assert.Contains("<Tasks", xml);
            Assert.Contains("<ItemId>2</ItemId>", xml);
            Assert.Contains("<Status>Done</Status>", xml);
            // Only the item whose Status matches is returned.
            Assert.DoesNotContain("<ItemId>1</ItemId>", xml);

            string missing = Soap("SVProcess.asmx", SVProcess, "getSharePointItem",
                "<xmlDoc><SVProcess xmlns=\"\"><SearchInfo ListName=\"Expenses\" FieldName=\"Title\" Key=\"x\" ReturnType=\"Item\" /></SVProcess></xmlDoc>");
            Assert.Contains("soap:Fault", missing);
            // The fault text is XML-escaped in the response, so "->" appears as "-&gt;".
            Assert.Contains("getSharePointItem -&gt; ListName/fieldName/searchKey not found", missing);
        }

        [Fact]
        public void SVProcessProcessDataStopsAtTheWorkflowDatabase()
        {
            string xml = Soap("SVProcess.asmx", SVProcess, "getProcessData", "<listName>Tasks</listName><itemId>1</itemId>");
            Assert.Contains("soap:Fault", xml);
            Assert.Contains("SNI_ERROR_40", xml);
        }

        [Fact]
        public void WFServicesListsTheWebsUsersButTheExcluded()
        {
            // The exclusion ignores case: DEMO\Anna must also drop the login DEMO\anna, and
            // neither the login nor the name may appear.
            string xml = Soap("WFServices.asmx", WFServices, "getAllUsers", "<theExclude>DEMO\\Anna</theExclude>");
            Assert.Contains("<LoginName>" + SecurityElement.Escape(Account) + "</LoginName>", xml);
            Assert.DoesNotContain("anna", xml, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void WFServicesKeepsAComposerSolutionInItsLibrary()
        {
            // The file content is sent as base64, and retrieving it must return the same text.
            Assert.Contains("<submitComposerSolutionResult>1<", Soap("WFServices.asmx", WFServices, "submitComposerSolution",
                "<libraryName>Composer Solutions</libraryName><solutionName>offer.xml</solutionName><solutionFile>PG9mZmVyIC8+</solutionFile>"));
            Assert.Contains(">PG9mZmVyIC8+<", Soap("WFServices.asmx", WFServices, "retrieveComposerSolution",
                "<libraryName>Composer Solutions</libraryName><solutionName>offer.xml</solutionName>"));
        }

        [Fact]
        public void WFServicesPublishesANewFormIntoAListOfItsTemplate()
        {
            // Not a form template (no cabinet): the form's list is made, then expanding the form fails.
            string xml = Soap("WFServices.asmx", WFServices, "publishForm", "<context></context><formName>Expense.xsn</formName><xsnFile>AAAA</xsnFile>"
                + "<readOnly>false</readOnly><asyncPreProcess>false</asyncPreProcess>");
            Assert.Contains("cabextract failed", xml);
            // The new list is named after the form without its .xsn extension and gets the form
            // list template declared in the farm.
            Assert.Equal("32111", (string)XDocument.Load(Path.Combine(configuration.Folder, "farm.xml")).Descendants("List")
                .Single(l => (string)l.Attribute("Title") == "Expense").Attribute("Template"));
        }

        [Fact]
        public void WFServicesReadsAFormLibrarysTemplateIntoAnEmptyFormCache()
        {
            // The library's template Forms/<library>.xsn, a cabinet of the manifest and the form's data, added before the site's first request.
            string dir = configuration.Folder, farm = Path.Combine(dir, "farm.xml");
            File.WriteAllText(Path.Combine(dir, "manifest.xsf"), "<xsf:xDocumentClass xmlns:xsf=\"http://schemas.microsoft.com/office/infopath/2003/solutionDefinition\"><xsf:views><xsf:view name=\"Entry\" /></xsf:views></xsf:xDocumentClass>");
            File.WriteAllText(Path.Combine(dir, "template.xml"), "<my:expense xmlns:my=\"urn:expense\"><my:amount>0</my:amount></my:expense>");
            // gcab must be on the PATH. Waiting for it to exit makes sure form.xsn exists before
            // it is read below.
            Process.Start(new ProcessStartInfo("gcab", "-c form.xsn manifest.xsf template.xml") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            // The form library's template is expected as "<list title>.xsn" in the Forms list. The
            // Replace must match the farm file's text exactly, or the farm stays unchanged and
            // only the assertions below fail.
            File.WriteAllText(farm, File.ReadAllText(farm).Replace("<List Title=\"Forms\" Url=\"Forms\" Template=\"101\" />", "<List Title=\"Expense Forms\" Url=\"Expense Forms\" Template=\"32111\" /><List Title=\"Forms\" Url=\"Forms\" Template=\"101\">"
                + "<Item Id=\"1\"><File Name=\"Expense Forms.xsn\">" + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "form.xsn"))) + "</File></Item></List>"));

            string xml = Soap("WFServices.asmx", WFServices, "getDocLibMetaData", "<docTitle>Expense Forms</docTitle>");
            Assert.Contains("<View>Entry</View>", xml);
            // The data field is given as its prefixed element path from the document root.
            Assert.Contains("<Data>my:expense/my:amount</Data>", xml);
        }

        [Fact]
        public void WFServicesNameTemplatesStopAtTheWorkflowDatabase()
        {
            string xml = Soap("WFServices.asmx", WFServices, "retrieveNameTemplates", "");
            Assert.Contains("soap:Fault", xml);
            Assert.Contains("SNI_ERROR_40", xml);
        }
    }
}
