using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Enterprise.Tests.AdminWeb
{
    /// <summary>
    /// The admin site's farm jobs: extending a web application with the workflow (the database configurator creates
    /// the database on the instance given, as far as the SQL Server that is not here) and the farm's workflow keys.
    /// </summary>
    [Collection("SharePoint farm")]
    public class AdminWebJobTests : IClassFixture<AdminSite>
    {
        readonly AdminSite site;
        public AdminWebJobTests(AdminSite site) { this.site = site; }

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
        public void FrontEndRefreshIsScheduledForTheWorkflowAdministrator()
        {
            // The request runs as the account WebHost runs as, the configuration's SharePoint account.
            Assert.Equal(@"[""Schedule timer job message: Talberen Workflow Timer Job- Feature activation-WFE1, SharePoint - 80""]",
                site.Text("/FrontEndConfiguration/ExecuteJob?servers=WFE1", out HttpStatusCode status));
            Assert.Equal(HttpStatusCode.OK, status);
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
    
        [Fact]
        public void FarmKeyIsUpdatedAndShownForItsWebApplication()
        {
            const string WebApp = "7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90";
            HttpStatusCode status;
            Assert.Contains("DatabaseImpersonationDomain", site.Text("/FarmConfiguration/UpdateFarmKey?webapp=" + WebApp + "&key=DatabaseImpersonationDomain&value=DEMO", out status));
            Assert.Equal(HttpStatusCode.OK, status);

            string keys = site.Text("/FarmConfiguration/GetFarmKeyValue?webapp=" + WebApp, out status);
            Assert.Contains(@"{""Name"":""RaltaFenConnectionString"",""Value"":""server=127.0.0.1,1;database=WF;Connect Timeout=2""}", keys);
            Assert.Contains(@"{""Name"":""DatabaseImpersonationDomain"",""Value"":""DEMO""}", keys);
            // The other web application's keys stay unset.
            Assert.Contains(@"{""Name"":""DatabaseImpersonationDomain"",""Value"":""""}", site.Text("/FarmConfiguration/GetFarmKeyValue?webapp=11111111-0a4f-4e7b-8f13-2c5d6e7f8a90", out status));
        }
    }
}
