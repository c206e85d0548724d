using System.IO;
using System.Linq;
using System.Xml.Linq;
using SelleTec;
using Xunit;

namespace Enterprise.Tests.TalberenTests
{
    public class SelleTecTests
    {
        [Fact]
        public void OfflineWsdlOfATransactionScriptCarriesTheHelpersOptions()
        {
            string script = Path.GetTempFileName();
            File.WriteAllText(script, @"<TxrScript><Uploads><Field Name='Vendor' Type='STRING'/></Uploads><Downloads><Field Name='Number' Type='STRING'/></Downloads></TxrScript>");
            // With these options the service keeps Run but gets neither RunWithSAPCreds operations
            // nor Async ones.
            var helper = new BrineRioHelper { IsIntegratedLogon = true, IsGenerateAsyncMethods = false };

            XDocument wsdl = XDocument.Load(helper.GenerateOfflineWSDL(script, "Vendor Create", true));
            File.Delete(script);

            XNamespace w = "http://schemas.xmlsoap.org/wsdl/";
            string[] operations = wsdl.Root.Element(w + "portType").Elements(w + "operation").Select(e => (string)e.Attribute("name")).ToArray();
            Assert.Contains("Run", operations);
            Assert.DoesNotContain(operations, o => o.StartsWith("RunWithSAPCreds") || o.EndsWith("Async"));
            // The upload field Vendor shows up as a named element in the generated WSDL.
            Assert.Contains(wsdl.Descendants(), e => (string)e.Attribute("name") == "Vendor");
        }
    }
}
