using System;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using Xunit;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// A form's SharePoint list data connection: the data object is made from the form manifest by
    /// the factory that StructureMap.config names, as the form processor does, and fills the
    /// form's copy of the connection with the list's rows, as opening the form does.
    /// </summary>
    [Collection("SharePoint farm")]
    public class FormDataObjectTests : IDisposable
    {
        /// <summary>
        /// ListId is given to the farm below and written in braces into both data objects of the
        /// manifest.
        /// </summary>
        const string Site = "http://localhost/sites/dataobjects", ListId = "5a1e0000-0000-4000-8000-000000000061";
        readonly ZenteVexConfiguration configuration;

        public FormDataObjectTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000060' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-000000000062' Name='' Title='Data'>"
                + "<List Title='Customers' Url='Lists/Customers' Template='100' Id='" + ListId + "'><Field Name='City' Type='Text' /></List>"
                + "</Web></Site>");
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Customers"];
                // The two rows are added in this order, and the assertions expect them in the same
                // order.
                foreach (string[] customer in new[] { new[] { "Acme", "Oslo" }, new[] { "Globex", "Lima" } })
                {
                    SPListItem item = list.Items.Add();
                    item["Title"] = customer[0];
                    item["City"] = customer[1];
                    item.Update();
                }
            }
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void TheListsRowsFillTheFormsDataConnections()
        {
            // Both adapter formats: the current one (a d: element a column) and the older one (an attribute a column, under the form's names).
            XmlDocument manifest = new XmlDocument();
            // Both data objects read the same list. The read-write adapter uses siteURL,
            // sharePointListID and internalName. The older adapter uses siteUrl, sharepointGuid
            // and sharepointName, maps each column to its infopathName, and names the row element
            // with infopathGroup.
            manifest.LoadXml("<xsf:xDocumentClass xmlns:xsf='http://schemas.microsoft.com/office/infopath/2003/solutionDefinition'><xsf:dataObjects>"
                + "<xsf:dataObject name='Customers' schema='Customers.xsd' initOnLoad='yes'><xsf:query>"
                + "<xsf:sharepointListAdapterRW siteURL='" + Site + "' sharePointListID='{" + ListId + "}' queryAllowed='yes' submitAllowed='no'>"
                + "<xsf:field internalName='Title' required='no' /><xsf:field internalName='City' required='no' />"
                + "</xsf:sharepointListAdapterRW></xsf:query></xsf:dataObject>"
                + "<xsf:dataObject name='Towns' schema='Towns.xsd' initOnLoad='yes'><xsf:query>"
                + "<xsf:sharepointListAdapter siteUrl='" + Site + "' sharepointGuid='{" + ListId + "}' infopathGroup='Customer'>"
                + "<xsf:field sharepointName='Title' infopathName='Name' /><xsf:field sharepointName='City' infopathName='Town' />"
                + "</xsf:sharepointListAdapter></xsf:query></xsf:dataObject>"
                + "</xsf:dataObjects></xsf:xDocumentClass>");
            XmlNamespaceManager manifestNamespaces = FormUtility.LoadXmlNamespace(manifest);
            IFormDataObjectFactory factory = (IFormDataObjectFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormDataObjectFactory));

            XmlDocument form = new XmlDocument();
            // Each connection holds a single empty template row. The assertions expect exactly two
            // filled rows, so the template row is not left as an extra empty one.
            form.LoadXml("<my:myFields xmlns:my='urn:orders' xmlns:xd='http://schemas.microsoft.com/office/infopath/2003'><my:Customer />"
                + "<xd:DataConnection Name='Customers'><dfs:myFields xmlns:dfs='http://schemas.microsoft.com/office/infopath/2003/dataFormSolution'><dfs:dataFields>"
                + "<d:SharePointListItem_RW xmlns:d='http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields'><d:Title /><d:City /></d:SharePointListItem_RW>"
                + "</dfs:dataFields></dfs:myFields></xd:DataConnection>"
                + "<xd:DataConnection Name='Towns'><dfs:myFields xmlns:dfs='http://schemas.microsoft.com/office/infopath/2003/dataFormSolution'><dfs:dataFields>"
                + "<Customer Name='' Town='' /></dfs:dataFields></dfs:myFields></xd:DataConnection></my:myFields>");
            XmlNamespaceManager formNamespaces = FormUtility.LoadXmlNamespace(form);
            // The XPaths below use these prefixes, so they are added here whatever
            // LoadXmlNamespace picked up from the document.
            formNamespaces.AddNamespace("xd", "http://schemas.microsoft.com/office/infopath/2003");
            formNamespaces.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            formNamespaces.AddNamespace("d", "http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields");
            // This local shadows the configuration field, so the folder at the next call is taken
            // through this.configuration.
            IConfiguration configuration = ((IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory))).GetConfiguration(new SVConfigurationContext(Site));
            foreach (XmlNode dataObjectNode in manifest.SelectNodes("//xsf:dataObject", manifestNamespaces))
            {
                IFormDataObject dataObject = factory.Create(dataObjectNode, manifestNamespaces, this.configuration.Folder + "/");
                // Each data object fills the DataConnection whose Name equals its own.
                dataObject.Retrieve(form, form.SelectSingleNode("//xd:DataConnection[@Name='" + dataObject.Name + "']", formNamespaces), formNamespaces, configuration);
            }

            Assert.Equal(new[] { "Acme|Oslo", "Globex|Lima" }, form.SelectNodes("//xd:DataConnection[@Name='Customers']//d:SharePointListItem_RW", formNamespaces).Cast<XmlNode>()
                .Select(r => r.SelectSingleNode("d:Title", formNamespaces).InnerText + "|" + r.SelectSingleNode("d:City", formNamespaces).InnerText).ToArray());
            // In the older format, the columns become attributes named by infopathName: Title
            // becomes Name and City becomes Town.
            Assert.Equal(new[] { "Acme|Oslo", "Globex|Lima" }, form.SelectNodes("//xd:DataConnection[@Name='Towns']//Customer", formNamespaces).Cast<XmlElement>()
                .Select(r => r.GetAttribute("Name") + "|" + r.GetAttribute("Town")).ToArray());
        }

        [Fact]
        public void AQueryOverRepeatingSectionsOfDifferentLengthsIsRefused()
        {
            // A form's database query (run on a field change) names the fields of two repeating
            // sections: two order lines, three shipments.
            XmlDocument form = new XmlDocument();
            form.LoadXml("<my:myFields xmlns:my='urn:orders'><my:Line>A</my:Line><my:Line>B</my:Line><my:Ship>1</my:Ship><my:Ship>2</my:Ship><my:Ship>3</my:Ship></my:myFields>");
            string query = "insert into Orders (Line, Ship) values ('[/my:myFields/my:Line]', '[/my:myFields/my:Ship]')";

            // Pairing the sections row by row would match two lines against three shipments, so
            // the replacement throws. Its message includes the query.
            Exception failure = Assert.ThrowsAny<Exception>(() => FormUtility.ReplaceVariablesUsingRepeatingSections(query, new FormVariablesImpl(null, form), true));
            Assert.Contains(query, failure.Message);
        }
    }
}
