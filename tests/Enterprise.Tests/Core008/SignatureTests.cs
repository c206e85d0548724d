using System;
using System.Text;
using Microsoft.SharePoint;
using Xunit;
using ZenteVex.Core;
using ZenteVex.Crypto;
using ZenteVex.SharePoint.Impl;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The tamper signature of a list item, through the calculator factory that StructureMap.config
    /// names: it follows the item's values and the salt.
    /// </summary>
    [Collection("SharePoint farm")]
    public class SignatureTests : IDisposable
    {
        const string Web = "http://localhost/sites/sign";
        const string ListId = "5a1e0000-0000-4000-8000-000000000021";
        readonly ZenteVexConfiguration configuration;

        public SignatureTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Url='" + Web + "'><Web Name='' Title='Sign'>"
                + "<List Title='Orders' Url='Lists/Orders' Template='100' Id='" + ListId + "'><Field Name='Amount' Type='Text' /></List>"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        void SetAmount(int theId, string theAmount)
        {
            using (SPSite site = new SPSite(Web))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Orders"];
                // Id 0 adds a new item and any other id updates that item; the first item added to
                // the empty list gets id 1.
                SPListItem item = theId == 0 ? list.Items.Add() : list.GetItemById(theId);
                item["Amount"] = theAmount;
                item.Update();
            }
        }

        [Fact]
        public void TheSignatureFollowsTheItemsValuesAndTheSalt()
        {
            SetAmount(0, "10");
            ISignatureCalculatorFactory factory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
            ISignatureCalculator calculator = factory.GetSignatureCalculator(100);
            // Item 1 is the one SetAmount(0, ...) has just added.
            ReferenceId id = new ReferenceId(ListId, "1");
            byte[] salt = Encoding.UTF8.GetBytes("salt");

            string signature = calculator.GetSignature(Web, id, salt);
            // The same item, values and salt give the same signature every time, and another salt
            // gives another signature.
            Assert.Equal(signature, calculator.GetSignature(Web, id, salt));
            Assert.NotEqual(signature, calculator.GetSignature(Web, id, Encoding.UTF8.GetBytes("other")));

            // Only Amount changes here; the id and the salt stay as they were.
            SetAmount(1, "11");
            Assert.NotEqual(signature, calculator.GetSignature(Web, id, salt));
        }
    }
}
