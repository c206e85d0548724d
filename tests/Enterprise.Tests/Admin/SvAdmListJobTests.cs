using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Enterprise.Tests.Core008;
using Microsoft.SharePoint;
using Xunit;
using static Enterprise.Tests.Admin.SvAdmTests;

namespace Enterprise.Tests.Admin
{
    /// <summary>
    /// svadm operations that work on a site's lists alone, run through its Main as an administrator runs them.
    /// </summary>
    [Collection("SharePoint farm")]
    public class SvAdmListJobTests : IDisposable
    {
        const string Site = "http://localhost/sites/adminlists";
        const string WebApp = "5a1e0000-0000-4000-8000-0000000000b1";
        const string Form = "<my:myFields xmlns:my='http://schemas.example/leave'><my:due>2010-03-04 2:05 PM</my:due>"
            + "<my:start>4 March 2010</my:start><my:note>soon</my:note></my:myFields>";
        readonly ZenteVexConfiguration configuration;
        // Stands where the workflow database would be: it takes a connection and hangs up.
        readonly TcpListener database = new TcpListener(IPAddress.Loopback, 0);

        public SvAdmListJobTests()
        {
            // The listener has to be started before its port is read: port 0 is only replaced by a
            // free port on Start, and the connection string below names that port.
            database.Start();
            configuration = new ZenteVexConfiguration("<add key='LocalUrl' value='http://localhost' />"
                + "<add key='SqlConnection' value='Data Source=127.0.0.1," + ((IPEndPoint)database.LocalEndpoint).Port + ";Initial Catalog=Workflow;User ID=sv;Password=sv;Connect Timeout=5' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm(WebApp,
                "<Site Id='5a1e0000-0000-4000-8000-0000000000b2' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-0000000000b3' Name='' Title='Lists'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<List Title='Leave' Url='Leave' Template='101'><Field Name='FormXml' DisplayName='FormXml' Type='Note' />"
                + "<Item Id='1'><Value Name='FormXml'>" + SecurityElement.Escape(Form) + "</Value></Item>"
                + "<Item Id='2'><Value Name='FormXml'>" + SecurityElement.Escape("<my:myFields xmlns:my='http://schemas.example/leave'><my:note>later</my:note></my:myFields>") + "</Value></Item>"
                + "</List>"
                + "<List Title='Expenses' Url='Lists/Expenses' Template='100' />"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            database.Stop();
            // The operations load the web application's configuration by its id, cached apart from the default.
            ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(WebApp).Invalidate();
            configuration.Dispose();
        }

        [Fact]
        public void UpdateDateFormatRewritesTheFormsDatesAsIso()
        {
            // Printing nothing means success. my:missing is not in either form and causes no
            // error.
            Assert.Equal("", SvAdm("-o", "updatedateformat", "-c", Site, "-url", Site, "-list", "Leave", "-fields", "my:due,my:start,my:note,my:missing"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Leave"];
                string form = (string)list.GetItemById(1)["FormXml"];
                // A time of day is kept, a date alone stays a date; what is no date stays as it was.
                Assert.Contains("<my:due>2010-03-04 14:05:00</my:due>", form);
                Assert.Contains("<my:start>2010-03-04</my:start>", form);
                Assert.Contains("<my:note>soon</my:note>", form);
                // Item 2 has neither date field, so its form text stays exactly as it was stored.
                Assert.Equal("<my:myFields xmlns:my='http://schemas.example/leave'><my:note>later</my:note></my:myFields>", list.GetItemById(2)["FormXml"]);
            }
        }

        [Fact]
        public void DeleteListRemovesTheListByItsTitle()
        {
            Assert.Equal("", SvAdm("-o", "deletelist", "-c", Site, "-url", Site, "-name", "Expenses"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                Assert.Null(web.Lists.TryGetList("Expenses"));
                Assert.NotNull(web.Lists.TryGetList("Leave"));
            }
        }
    
        [Fact]
        public void SetConfigFindsTheListBeforeStoringTheValueInTheDatabase()
        {
            // A list the site does not hold stops the operation before the database.
            Assert.Contains("List 'Missing' does not exist", SvAdm("-o", "setconfig", "-c", Site, "-url", Site, "-list", "Missing", "-name", "AutoCheckout", "-value", "true"));
            // Nothing accepts on the listener here, so any connection attempt would sit in its
            // backlog and Pending would be true.
            Assert.False(database.Pending());

            // Each accepted connection is closed at once, so the client fails fast with a
            // SqlException instead of waiting out the 5-second Connect Timeout.
            IAsyncResult accepted = database.BeginAcceptTcpClient(a => database.EndAcceptTcpClient(a).Close(), null);
            Assert.Contains("SqlException", SvAdm("-o", "setconfig", "-c", Site, "-url", Site, "-list", "Leave", "-name", "AutoCheckout", "-value", "true"));
            // A signal within 5 seconds proves the operation got as far as connecting to the
            // database.
            Assert.True(accepted.AsyncWaitHandle.WaitOne(5000));
        }
    }
}
