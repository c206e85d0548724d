using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Enterprise.Tests.Programs
{
    /// <summary>
    /// svservice through its own Main, up to its first database call: the job query is built from the
    /// arguments and the connection goes to the server that the configuration file given by -configpath names.
    /// </summary>
    public class SvServiceTests
    {
        static void Main(params string[] args)
        {
            Assembly.Load("svservice").EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ArgumentsPickTheConfigurationAndTheJobsQueried()
        {
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            int port = ((IPEndPoint)database.LocalEndpoint).Port;
            string config = Path.Combine(Path.GetTempPath(), "svservice-" + Path.GetRandomFileName() + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"SqlConnection\" value=\"Data Source=127.0.0.1,"
                + port + ";Initial Catalog=ZenteVex;User ID=sv;Password=sv;Connect Timeout=5\" /></appSettings></configuration>");

            MemoryTarget log = new MemoryTarget { Layout = "${level}|${message}" };
            LoggingConfiguration logging = new LoggingConfiguration();
            logging.AddRuleForAllLevels(log);
            LoggingConfiguration previousLogging = LogManager.Configuration;
            LogManager.Configuration = logging;
            TextWriter previousOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // -help prints the usage and runs nothing.
                Main("-configpath", config, "-help");
                Assert.Contains("svservice.exe [-pollingtime <milliseconds>]", output.ToString());
                Assert.False(database.Pending());

                // The server accepts the connection and hangs up: the first database call fails and Main ends.
                IAsyncResult accepted = database.BeginAcceptTcpClient(a => database.EndAcceptTcpClient(a).Close(), null);
                Main("-configpath", config, "-id", "42", "-type", "sendemail,autoapprove", "-exit");
                Assert.True(accepted.AsyncWaitHandle.WaitOne(5000));
                Assert.Contains(log.Logs, l => l.StartsWith("Debug|Return: ") && l.EndsWith(" and Status = 1 and ID = 42 and (Type = 'sendemail' or Type = 'autoapprove')"));
                Assert.Contains(log.Logs, l => l.StartsWith("Error|Exception thrown: System.Data.SqlClient.SqlException"));
            }
            finally
            {
                Console.SetOut(previousOut);
                LogManager.Configuration = previousLogging;
                database.Stop();
                File.Delete(config);
            }
        }
    }
}
