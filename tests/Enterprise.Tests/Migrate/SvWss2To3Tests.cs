using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.Migrate
{
    /// <summary>
    /// svwss2to3 through its own Main: an unknown argument stops the run; otherwise each configuration file that the
    /// registry names is processed, up to the workflow database of its LocalUrl (SQL Server is not here).
    /// </summary>
    [Collection("SharePoint farm")]
    public class SvWss2To3Tests
    {
        static void Main(params string[] args)
        {
            Assembly.Load("svwss2to3").EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ArgumentsAndTheRegistrysConfigurationLeadToTheDatabaseOfItsLocalUrl()
        {
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            int port = ((IPEndPoint)database.LocalEndpoint).Port;
            // The installer's SharePoint account: the program opens each site as that account.
            ZenteVexConfiguration configuration = new ZenteVexConfiguration("<add key=\"LocalUrl\" value=\"http://localhost/sites/wss\" />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />"
                + "<add key=\"SqlConnection\" value=\"Data Source=127.0.0.1," + port + ";Initial Catalog=ZenteVex;User ID=sv;Password=sv;Connect Timeout=5\" />");
            string config = Path.Combine(configuration.Folder, "zentevex.config");
            configuration.Farm("<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost' Path='{folder}'>"
                + "<Site Url='http://localhost/sites/wss'><Web Name='' Title='Wss' /></Site></WebApplication></Farm>");
            using (RegistryKey version = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex\" + ZenteVexConfiguration.Version))
                version.SetValue("ConfigFile", config);
            TextWriter previousOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Main("-sharepointonly", "-all");
                Assert.Contains("The argument '-all' is invalid.  The only valid argument is '-sharepointonly'.", output.ToString());
                Assert.DoesNotContain("Processing configuration file", output.ToString());

                // The server accepts the connection and hangs up: opening the site's workflow context fails.
                IAsyncResult accepted = database.BeginAcceptTcpClient(a => database.EndAcceptTcpClient(a).Close(), null);
                Exception e = Assert.Throws<TargetInvocationException>(() => Main("-sharepointonly"));
                Assert.Contains("INFO: Processing configuration file at '" + config + "'...", output.ToString());
                Assert.True(accepted.AsyncWaitHandle.WaitOne(5000));
                // The hang-up reaches the program as a SqlException (over the socket's own error, when that comes first).
                Exception failure = e;
                while (failure != null && !(failure is System.Data.SqlClient.SqlException)) failure = failure.InnerException;
                Assert.NotNull(failure);
            }
            finally
            {
                Console.SetOut(previousOut);
                configuration.Dispose();
                database.Stop();
            }
        }
    }
}
