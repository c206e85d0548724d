using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Enterprise.Tests.AdminWeb
{
    /// <summary>
    /// Extending a web application with the workflow, from the admin site: the database configurator creates the
    /// database on the instance given, as far as the SQL Server that is not here.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ExtendWorkflowTests : IClassFixture<AdminSite>
    {
        readonly AdminSite site;
        public ExtendWorkflowTests(AdminSite site) { this.site = site; }

        static string Query(string url, string instance)
        {
            return "/ExtendWorkflow/ExtendWorkflow?url=" + url + "&isTrustedInstallation=false&dbcUser=sa&dbcPwd=pw&dbcDomain="
                + "&isTrustedLogin=true&dbUser=svc&dbPwd=pw&dbDomain=DEMO&dbInstance=" + instance + "&dbName=WF";
        }

        [Fact]
        public void ExtendingGoesToTheMasterDatabaseOfTheInstance()
        {
            // Stands where the SQL Server instance would be: it takes a connection and hangs up.
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            try
            {
                IAsyncResult accepted = database.BeginAcceptTcpClient(a => database.EndAcceptTcpClient(a).Close(), null);
                site.Text(Query("http://localhost:81", "127.0.0.1," + ((IPEndPoint)database.LocalEndpoint).Port), out HttpStatusCode status);
                Assert.True(accepted.AsyncWaitHandle.WaitOne(5000));
                Assert.Equal(HttpStatusCode.BadRequest, status);
            }
            finally
            {
                database.Stop();
            }
        }

        [Fact]
        public void AnUnknownOrAlreadyExtendedWebApplicationIsRefused()
        {
            HttpStatusCode status;
            Assert.Contains("Web app not found: http://localhost:82", site.Text(Query("http://localhost:82", "127.0.0.1,1"), out status));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("Workflow already installed", site.Text(Query("http://localhost", "127.0.0.1,1"), out status));
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }
    }
}
