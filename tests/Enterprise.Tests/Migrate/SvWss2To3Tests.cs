using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using ZenteVex.SVCore;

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

        const string Version = "svwss2to3-tests";

        [Fact]
        public void ArgumentsAndTheRegistrysConfigurationLeadToTheDatabaseOfItsLocalUrl()
        {
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            int port = ((IPEndPoint)database.LocalEndpoint).Port;
            string folder = Path.Combine(Path.GetTempPath(), "svwss2to3-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string farm = Path.Combine(folder, "farm.xml");
            File.WriteAllText(farm, "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost' Path='" + folder + "'>"
                + "<Site Url='http://localhost/sites/wss'><Web Name='' Title='Wss' /></Site></WebApplication></Farm>");
            string config = Path.Combine(folder, "zentevex.config");
            // The installer's SharePoint account: the program opens each site as that account.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"LocalUrl\" value=\"http://localhost/sites/wss\" />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />"
                + "<add key=\"SqlConnection\" value=\"Data Source=127.0.0.1," + port + ";Initial Catalog=ZenteVex;User ID=sv;Password=sv;Connect Timeout=5\" />"
                + "</appSettings></configuration>");
            string previousFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
            object previousVersion;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
            {
                previousVersion = key.GetValue("CurrentVersion");
                key.SetValue("CurrentVersion", Version);
                using (RegistryKey version = key.CreateSubKey(Version))
                {
                    version.SetValue("ConfigFile", config);
                    version.SetValue("ConfigFile0", config);
                }
            }
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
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
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
                {
                    key.DeleteSubKeyTree(Version, false);
                    if (previousVersion != null)
                        key.SetValue("CurrentVersion", previousVersion);
                    else
                        key.DeleteValue("CurrentVersion", false);
                }
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", previousFarm);
                database.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
