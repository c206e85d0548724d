using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using BrineRio.Description;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Xunit;

namespace Enterprise.Tests.Solution
{
    public class ServiceDescriptionTests
    {
        /// <summary>
        /// XML Schema, WSDL and WSDL SOAP binding namespaces, for reading the generated
        /// description.
        /// </summary>
        static readonly XNamespace S = "http://www.w3.org/2001/XMLSchema", Wsdl = "http://schemas.xmlsoap.org/wsdl/", Soap = "http://schemas.xmlsoap.org/wsdl/soap/";

        /// <summary>
        /// Plant has a list of values and so becomes an enumeration. The upload loop becomes
        /// LineItems1, the download loop LineResponses1, and the document uploads become
        /// DocumentUploadList.
        /// </summary>
        const string OrderScript = @"<TxrScript Validation='true' Bapi='true'>
  <Uploads>
    <Field Name='Material' Type='STRING'/>
    <Field Name='Plant' Type='STRING'><ListOfValues><Header/><Value><FVal>1000</FVal></Value><Value><FVal>2000</FVal></Value></ListOfValues></Field>
    <Loop><Field Name='Quantity' Type='TYPED_TABLE_NUM'/><Field Name='DeliveryDate' Type='TYPED_TABLE_DATE'/></Loop>
  </Uploads>
  <Downloads><Field Name='OrderNumber' Type='STRING'/><Loop><Field Name='Item' Type='INT'/></Loop></Downloads>
  <DocumentUploads><Field Name='Attachment' Type='MEMO'/></DocumentUploads>
</TxrScript>";

        /// <summary>
        /// IsGenerateAsyncMethods adds the Async operations; IsIntegratedLogon decides whether the
        /// RunWithSAPCreds operations are published.
        /// </summary>
        static XDocument TransactionWsdl(bool integratedLogon) => XDocument.Load(new ServiceDescription().CreateTransactionWsdl(new WsdlInfo {
            ScriptBlob = Encoding.UTF8.GetBytes(OrderScript), ServiceName = "Create Order", IsGenerateAsyncMethods = true, IsIntegratedLogon = integratedLogon }));

        static XElement ComplexType(XDocument wsdl, string name) =>
            wsdl.Descendants(S + "complexType").Single(e => (string)e.Attribute("name") == name);

        /// <summary>
        /// Each element is rendered as "name:type", e.g. "Material:s:string".
        /// </summary>
        static string[] Fields(XElement complexType) =>
            complexType.Element(S + "sequence").Elements(S + "element").Select(e => (string)e.Attribute("name") + ":" + (string)e.Attribute("type")).ToArray();

        [Fact]
        public void TransactionScriptGetsItsServiceDescription()
        {
            XDocument wsdl = TransactionWsdl(false);

            // Input keeps the script's field order, with the loop as an array; RecordCount and
            // DocumentUploadList follow it.
            Assert.Equal(new[] { "Material:s:string", "Plant:tns:Plant_Enum", "LineItems1:tns:ArrayOfLineItems1", "RecordCount:s:int", "DocumentUploadList:tns:ArrayOfDocumentUpload" },
                Fields(ComplexType(wsdl, "Input")));
            // TYPED_TABLE_NUM maps to s:int and TYPED_TABLE_DATE to s:date.
            Assert.Equal(new[] { "Quantity:s:int", "DeliveryDate:s:date" }, Fields(ComplexType(wsdl, "LineItems1")));
            Assert.Equal(new[] { "OrderNumber:s:string", "LineResponses1:tns:ArrayOfLineResponses1" }, Fields(ComplexType(wsdl, "Output")));
            Assert.Equal(new[] { "1000", "2000" }, wsdl.Descendants(S + "simpleType").Single(e => (string)e.Attribute("name") == "Plant_Enum")
                .Descendants(S + "enumeration").Select(e => (string)e.Attribute("value")));
            Assert.Contains(wsdl.Descendants(S + "element"), e => (string)e.Attribute("name") == "Validate");
            // The space in the service name "Create Order" shows up as "+" inside the soapAction.
            Assert.Equal("http://talberen.com/server/ITransactionService/Process(Create+Order)",
                (string)wsdl.Descendants(Soap + "operation").First().Attribute("soapAction"));
            Assert.Contains("RunWithSAPCredsAsync", wsdl.Root.Element(Wsdl + "portType").Elements(Wsdl + "operation").Select(e => (string)e.Attribute("name")));
        }

        // A table query on T001 asking for the company (twice "=" and once "between") at run time, as the
        // designer saves it; the result goes to the writer named.
        internal static byte[] CompanyQuery(string writerType, ResultWriter writer)
        {
            var query = new AthenaQuery(AppEdition.querySHUTTLE);
            query.InitalizeRunInfo(QueryDatasourceType.Table);
            // The writer object and the writer type name are both set; ModifyQueryScript refuses a
            // script whose destination is not XML.
            query.MobjResultWriter = writer;
            query.MobjRunInfo.ResultWriterType = writerType;
            var company = new FieldDetail { TableDisplayName = "T001", TableActualName = "T001", FieldName = "BUKRS", FieldDescription = "Company",
                FieldType = QSDataTypes.String, FieldSize = 4, Criteria = true, Required = true, FieldSelectionType = SelectionType.RunTime,
                FieldLookUpType = LookupType.List, Output = true, TypeOfRow = RowType.DatabaseRow };
            // Each call adds one more condition: two "=" and one "BETWEEN", three conditions in
            // all.
            company.AddNewCondition().Operator = "=";
            company.AddNewCondition().Operator = "=";
            company.AddNewCondition().Operator = "BETWEEN";
            var name = new FieldDetail { TableDisplayName = "T001", TableActualName = "T001", FieldName = "BUTXT", FieldDescription = "Name",
                FieldType = QSDataTypes.String, FieldSize = 25, Output = true, TypeOfRow = RowType.DatabaseRow };
            query.MobjFieldList.ListOfFields = FieldBindingList.ToBindingList(new List<FieldDetail> { company, name });
            // Save writes only to a file, so it goes through a temporary file that is read back
            // and then deleted.
            string file = Path.GetTempFileName();
            query.Save(file);
            byte[] script = File.ReadAllBytes(file);
            File.Delete(file);
            return script;
        }

        [Fact]
        public void QueryScriptGetsItsServiceDescription()
        {
            var description = new ServiceDescription();
            // The script has to pass through ModifyQueryScript before a query description is made
            // from it.
            byte[] script = description.ModifyQueryScript(CompanyQuery("XmlWriter", new Talberen.Athena.AthenaEngine.QueryResultWriter.XmlWriter()));
            XDocument wsdl = XDocument.Load(description.CreateQueryWsdl(new WsdlInfo { ScriptBlob = script, ServiceName = "Companies", IsOfflineMode = true }));

            // The input struct is named from the table and the field description: "T001" and
            // "Company" give T001_Company.
            Assert.Equal(new[] { "T001_Company:tns:T001_Company_Struct" }, Fields(ComplexType(wsdl, "Input")));
            // One element per condition, named by its operator; the second "=" is numbered: I_EQ,
            // I_EQ2, I_BT.
            Assert.Equal(new[] { "I_EQ:s:string", "I_EQ2:s:string", "I_BT:s:string" }, Fields(ComplexType(wsdl, "T001_Company_Struct")));
            XElement between = ComplexType(wsdl, "T001_Company_Struct").Descendants(S + "element").Last();
            // A BETWEEN condition takes exactly two values, so minOccurs and maxOccurs are both 2.
            Assert.Equal(new[] { "2", "2" }, new[] { (string)between.Attribute("minOccurs"), (string)between.Attribute("maxOccurs") });
            // Output fields use the same table and description names: T001_Company and T001_Name.
            Assert.Equal(new[] { "T001_Company", "T001_Name" },
                ComplexType(wsdl, "OutputData_Struct").Element(S + "all").Elements().Select(e => (string)e.Attribute("name")));
            Assert.Equal("http://talberen.com/server/IQueryService/Process(Companies)",
                (string)wsdl.Descendants(Soap + "operation").First().Attribute("soapAction"));
        }

        [Fact]
        public void QueryScriptNotWritingXmlIsNotPublished()
        {
            var error = Assert.Throws<AthenaQueryException>(() => new ServiceDescription().ModifyQueryScript(
                CompanyQuery("TextWriter", new Talberen.Athena.AthenaEngine.QueryResultWriter.TextWriter())));
            Assert.Equal("QUERY script is not mapped to XML Destination.", error.Message);
        }

        [Fact]
        public void IntegratedLogonPublishesNoSapCredentialOperations()
        {
            XDocument wsdl = TransactionWsdl(true);
            string[] operations = wsdl.Root.Element(Wsdl + "portType").Elements(Wsdl + "operation").Select(e => (string)e.Attribute("name")).ToArray();
            Assert.Contains("Run", operations);
            // With integrated logon no RunWithSAPCreds operation is published, the Async variant
            // included, while Run remains.
            Assert.DoesNotContain(operations, o => o.StartsWith("RunWithSAPCreds"));
        }
    }
}
