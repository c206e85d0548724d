using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Talberen.Composer;
using Xunit;

namespace Enterprise.Tests.TalberenTests
{
    public class ComposerPackagerTests
    {
        /// <summary>
        /// One view with a current-user control, two form fields, and a SOAP connection whose type
        /// schema declares both the request and the response element.
        /// </summary>
        const string Solution = @"<SolutionModel>
  <Form_JSON><![CDATA[{""View"":[{""name"":""View1"",""label"":""Request"",""Elements"":[
    {""$type"":""Talberen.Composer.FormControl_CurrentUser, Talberen.ComposerFormPackager"",""binding"":""my:myFields/my:Requester"",""loginname"":""my:Requester"",""autorefresh"":true}]}],
  ""Schema"":[{""Form_Data"":[
    {""binding"":""my:myFields/my:Requester"",""nodeName"":""my:Requester"",""datatype"":""string"",""isLeaf"":true,""SPFieldName"":""Requester""},
    {""binding"":""my:myFields/my:Amount"",""nodeName"":""my:Amount"",""datatype"":""double"",""isLeaf"":true}]}]}]]></Form_JSON>
  <FormSchemaXml><![CDATA[<my:Requester></my:Requester><my:Amount>0</my:Amount>]]></FormSchemaXml>
  <DataConnection><![CDATA[{""name"":""Rates"",""type"":""SOAP"",""server"":""http://127.0.0.1/rates.asmx?WSDL"",""table"":""GetRate"",""columns"":[],
    ""typeSchema"":""<s:schema elementFormDefault='qualified' targetNamespace='urn:rates' xmlns:s='http://www.w3.org/2001/XMLSchema' xmlns:tns='urn:rates'><s:element name='Rates'><s:complexType><s:sequence><s:element name='Currency' type='s:string' minOccurs='0'/></s:sequence></s:complexType></s:element><s:element name='RatesResponse'><s:complexType><s:sequence><s:element name='Rate' type='s:double' maxOccurs='unbounded'/></s:sequence></s:complexType></s:element></s:schema>""}]]></DataConnection>
</SolutionModel>";

        [Fact]
        public void ASiteGivenAsItsServiceUrlKeepsTheServicePathOnce()
        {
            // The site's own service address gives the same lowercase address, with the service
            // path not appended a second time.
            Assert.Equal("http://portal/sites/hr/_vti_bin/wfservices.asmx", WFUtility.ServicesUrl("http://portal/sites/hr/_vti_bin/WFServices.asmx"));
        }

        [Fact]
        public void ComposerFormIsPackagedIntoAnInfoPathForm()
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string formDir = Path.Combine(work, "form"), expanded = Path.Combine(work, "xsn");
            Directory.CreateDirectory(formDir);
            var solution = new XmlDocument();
            solution.LoadXml(Solution);
            var profile = new DeploymentProfile { DeploymentVariants = new Dictionary<string, DeploymentVariant> {
                { "my:myFields/my:Requester>LoginName", new DeploymentVariant { Value = "my:Approver" } } } };

            new BFFormXsnPackagerImpl().ProcessForm(solution, formDir, Path.Combine(work, "form.xsn"), profile);
            // An .xsn is a cabinet file, so cabextract has to be on the PATH; waiting for it to
            // exit makes sure the files are there before they are listed.
            Process.Start(new ProcessStartInfo("cabextract", $"-q -d \"{expanded}\" \"{Path.Combine(work, "form.xsn")}\"") { UseShellExecute = false }).WaitForExit();

            // Ordinal order puts capitals before lower case, so Rates and View1 sort ahead of
            // manifest.
            Assert.Equal(new[] { "Rates.xml", "Rates.xsd", "Rates1.xsd", "View1.xsl", "manifest.xsf", "myschema.xsd", "sampledata.xml", "svcustomform.js", "template.xml" },
                Directory.GetFiles(expanded).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
            // The form's instance is valid against the form's schema.
            var schemas = new XmlSchemaSet();
            schemas.Add(null, Path.Combine(expanded, "myschema.xsd"));
            XDocument template = XDocument.Load(Path.Combine(expanded, "template.xml"));
            // Any validation error throws and fails the test instead of being silently collected.
            template.Validate(schemas, (s, e) => throw e.Exception);
            // The instance elements follow the order of Form_Data.
            Assert.Equal(new[] { "Requester", "Amount" }, template.Root.Elements().Select(e => e.Name.LocalName));

            XNamespace xsf = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
            XElement manifest = XElement.Load(Path.Combine(expanded, "manifest.xsf"));
            XElement views = manifest.Element(xsf + "views");
            Assert.Equal("View1", (string)views.Attribute("default"));
            Assert.Equal("View1.xsl", (string)views.Element(xsf + "view").Element(xsf + "mainpane").Attribute("transform"));
            // The field is named by its SPFieldName and points at its binding.
            Assert.Equal("my:myFields/my:Requester", (string)manifest.Descendants(xsf + "field").Single(f => (string)f.Attribute("name") == "Requester").Attribute("node"));
            Assert.Equal("http://127.0.0.1/rates.asmx?WSDL", (string)manifest.Descendants(xsf + "webServiceAdapter").Single().Attribute("wsdlUrl"));

            // The current user control carries its settings, the profile's variant before the form's own.
            XElement control = XElement.Load(Path.Combine(expanded, "View1.xsl")).Descendants("object").Single();
            Assert.Equal("clsid:7e727713-6520-4870-be28-3efcf87106d9", (string)control.Attribute("classid"));
            var settings = control.Elements("param").ToDictionary(p => (string)p.Attribute("NAME"), p => (string)p.Attribute("VALUE"));
            Assert.Equal("my:Approver", settings["LoginName"]);
            // The control's autorefresh true is written as "-1".
            Assert.Equal("-1", settings["Autorefresh"]);

            // The web service connection's sample has its query and its answer, each repeated element once.
            XNamespace dfs = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution", rates = "urn:rates";
            XElement sample = XElement.Load(Path.Combine(expanded, "Rates.xml"));
            Assert.NotNull(sample.Element(dfs + "queryFields").Element(rates + "Rates").Element(rates + "Currency"));
            // Rate is unbounded in the schema, yet the sample holds it exactly once.
            Assert.Single(sample.Element(dfs + "dataFields").Element(rates + "RatesResponse").Elements(rates + "Rate"));
            // The folder is removed only if every assertion passed.
            Directory.Delete(work, true);
        }
    }
}
