using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.Win32;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Admin
{
    /// <summary>
    /// svadm as an administrator runs it: Main parses the switches, the operation factory builds
    /// the operation from the arguments and runs it on the SharePoint farm named by -c.
    /// </summary>
    [Collection("SharePoint farm")]
    public class SvAdmTests : IDisposable
    {
        const string Site = "http://localhost/sites/admin";
        const string WebApp = "5a1e0000-0000-4000-8000-0000000000ad";
        readonly ZenteVexConfiguration configuration;
        readonly string folder;
        // Stands where the workflow database would be: it takes a connection and hangs up.
        readonly TcpListener database = new TcpListener(IPAddress.Loopback, 0);

        public SvAdmTests()
        {
            // The listener has to be started before LocalEndpoint gives the port that the
            // connection string uses; until Start it is 0.
            database.Start();
            // The web application's configuration file, in its folder and named in the registry, as installed.
            configuration = new ZenteVexConfiguration("<add key='LocalUrl' value='http://localhost' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />"
                + "<add key='SqlConnection' value='Data Source=127.0.0.1," + ((IPEndPoint)database.LocalEndpoint).Port + ";Initial Catalog=Workflow;User ID=sv;Password=sv;Connect Timeout=5' />");
            folder = configuration.Folder;
            configuration.Farm(WebApp,
                "<Site Id='5a1e0000-0000-4000-8000-0000000000ae' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-0000000000af' Name='' Title='Admin'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<List Title='Shared Documents' Url='Shared Documents' Template='101'><Folder Url='2024' /></List>"
                + "<List Title='Process Documents' Url='Process Documents' Template='32109'><Item Id='1'><Value Name='Title'>Plan</Value></Item></List>"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            database.Stop();
            // The operations load the web application's configuration by its id, cached apart from the default.
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(WebApp).Invalidate();
            configuration.Dispose();
        }

        /// <summary>svadm.exe with these arguments; what it writes to the console.</summary>
        internal static string SvAdm(params string[] args)
        {
            // Console.Out is process-wide. The shared collection keeps these tests from running in
            // parallel, so one run's output is never mixed into another's.
            TextWriter previous = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is static and non-public, so it is reached by reflection. args is wrapped
                // in an object[] because a bare string[] would be taken as one argument per
                // string. An exception from Main comes out wrapped in a TargetInvocationException.
                Assembly.Load("svadm").GetType("svadm.SVAdmMain")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally, so a Main that throws does not leave later tests writing
                // into this StringWriter.
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void UnknownOperationShowsTheUsageAndMissingArgumentsAreNamed()
        {
            Assert.Contains("svadm.exe -o <operation>", SvAdm("-o", "nosuchoperation", "-c", Site));
            // -description and -template are left out on purpose, so the known operation rejects
            // its arguments instead of printing the usage.
            string output = SvAdm("-o", "addlist", "-c", Site, "-url", Site, "-name", "Expenses");
            Assert.Contains("Argument addlist not valid", output);
            Assert.DoesNotContain("Usage:", output);
        }

        [Fact]
        public void ListColumnAndItemAreCreatedOnTheSite()
        {
            Assert.Equal("", SvAdm("-o", "addlist", "-c", Site, "-url", Site, "-name", "Expenses", "-description", "Travel", "-template", "100"));
            Assert.Equal("", SvAdm("-o", "createcolumn", "-c", Site, "-url", Site, "-list", "Expenses", "-name", "Amount", "-type", "single-text", "-values", "0"));
            Assert.Equal("", SvAdm("-o", "createlistitem", "-c", Site, "-url", Site, "-list", "Expenses", "-fielddata", "Title=Lunch,Amount=12"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Expenses"];
                Assert.Equal("Travel", list.Description);
                // The -values given to createcolumn become the column's default value.
                Assert.Equal("0", list.Fields["Amount"].DefaultValue);
                // The list is new and createlistitem ran once, so its only item is at index 0.
                SPListItem item = list.Items[0];
                Assert.Equal("Lunch", item["Title"]);
                Assert.Equal("12", item["Amount"]);
            }
        }

        [Fact]
        public void DocumentIsUploadedIntoTheLibraryFolder()
        {
            string file = Path.Combine(folder, "report.txt");
            File.WriteAllText(file, "quarterly");
            // -folder names a folder that already exists in the library and -name renames the
            // file, so it is expected at Shared Documents/2024/q1.txt.
            Assert.Equal("", SvAdm("-o", "uploaddocument", "-c", Site, "-url", Site, "-list", "Shared Documents", "-file", file, "-folder", "2024", "-name", "q1.txt"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile uploaded = web.GetFile("Shared Documents/2024/q1.txt");
                Assert.True(uploaded.Exists);
                Assert.Equal("quarterly", System.Text.Encoding.UTF8.GetString(uploaded.OpenBinary()));
            }
        }

        [Fact]
        public void CopySiteGroupSaysItIsNotAvailableOnThisSharePoint()
        {
            Assert.Contains("This operation is not implemented for WSS3 or SharePoint 2010.",
                SvAdm("-o", "copysitegroup", "-c", Site, "-url", Site, "-source", "Contributor", "-destination", "Manager", "-description", "Level 1"));
        }

        [Fact]
        public void SetApprovedVersionsLooksUpTheProcessLibrarysItemsInTheDatabase()
        {
            // The output is not checked; the test only needs the operation to reach the database,
            // shown by the accepted connection.
            IAsyncResult accepted = database.BeginAcceptTcpClient(a => database.EndAcceptTcpClient(a).Close(), null);
            SvAdm("-o", "setapprovedversions", "-c", Site, "-url", Site, "-recurse");
            Assert.True(accepted.AsyncWaitHandle.WaitOne(5000));
        }

        [Fact]
        public void EncryptValueRefusesAnEncryptedValueAndStoresAPlainOneInTheDatabase()
        {
            // The web application's workflow database, as the installer keeps it in the farm: nothing listens there.
            RaltaFen.SQL.DBConnection.SetConnectionString("Data Source=127.0.0.1,1;Initial Catalog=Workflow;User ID=sv;Password=sv;Connect Timeout=2", WebApp);
            Assert.Contains("Argument encryptvalue not valid", SvAdm("-o", "encryptvalue", "-c", Site, "-key", "SharePointImpersonationPassword", "-password", "!~@/abc"));
            // SQL Server is not here: the encrypted value goes as far as the connection to the workflow database.
            Assert.Contains("SqlException", SvAdm("-o", "encryptvalue", "-c", Site, "-key", "SharePointImpersonationPassword", "-password", "zentevex"));
        }

        [Fact]
        public void XsltTransformsTheXmlFileIntoTheOutputFile()
        {
            string xml = Path.Combine(folder, "in.xml"), xsl = Path.Combine(folder, "t.xsl"), output = Path.Combine(folder, "out.txt");
            File.WriteAllText(xml, "<orders><order id='1'/><order id='2'/></orders>");
            File.WriteAllText(xsl, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
                + "<xsl:template match='/'><count><xsl:value-of select='count(orders/order)'/></count></xsl:template></xsl:stylesheet>");
            Assert.Equal("", SvAdm("-o", "xslt", "-c", Site, "-xsl", xsl, "-xml", xml, "-out", output));
            // The output file loads back as XML: its declaration names the encoding it is written in.
            System.Xml.XmlDocument written = new System.Xml.XmlDocument();
            written.Load(output);
            Assert.Equal("2", written.DocumentElement.InnerText);
        }

        [Fact]
        public void IndentLogIndentsOneThreadsCallsByDepth()
        {
            // Thread 7's lines are indented by call depth and thread 8's line is left out.
            // Entering sets depth 1 (4 spaces), the line inside gets depth 2 (8 spaces), and
            // Exiting returns to 4.
            string log = Path.Combine(folder, "svadm.log");
            File.WriteAllLines(log, new[] {
                "2024-01-01 10:00:00.0001|7|Orders.Run|Entering",
                "2024-01-01 10:00:00.0002|8|Other.Work|Entering",
                "2024-01-01 10:00:00.0003|7|Orders.Run|Reading",
                "2024-01-01 10:00:00.0004|7|Orders.Run|Exiting",
            });
            // The trailing empty string makes the expected text end with a newline, since every
            // line is written with one.
            Assert.Equal(string.Join(Environment.NewLine,
                "    2024-01-01 10:00:00.0001|7|Orders.Run|Entering",
                "        2024-01-01 10:00:00.0003|7|Orders.Run|Reading",
                "    2024-01-01 10:00:00.0004|7|Orders.Run|Exiting", ""),
                SvAdm("-o", "indentlog", "-c", Site, "-path", log));
        }

        [Fact]
        public void AddLoggingWritesTheLogConfigurationOfEachProcess()
        {
            // The folders of the product, IIS and SharePoint, as their installers name them in the registry.
            string install = Path.Combine(folder, "install"), iis = Path.Combine(folder, "inetsrv"), hive = Path.Combine(folder, "15");
            foreach (string d in new[] { Path.Combine(install, "admin"), iis, Path.Combine(folder, "bin"), Path.Combine(hive, "BIN"), Path.Combine(hive, "TEMPLATE", "LAYOUTS"), Path.Combine(hive, "ISAPI") })
                Directory.CreateDirectory(d);
            string[] keys = { @"Software\WFServer", @"SOFTWARE\Microsoft\InetStp", @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0" };
            // These keys are created under HKLM, which needs rights to write the local machine
            // hive.
            Registry.LocalMachine.CreateSubKey(keys[0]).SetValue("InstallDirectory", install);
            Registry.LocalMachine.CreateSubKey(keys[1]).SetValue("InstallPath", iis);
            Registry.LocalMachine.CreateSubKey(keys[2]).SetValue("Location", hive);
            try
            {
                Assert.Equal("", SvAdm("-o", "addlogging", "-c", Site));
                Assert.Contains(install + "\\logs\\zentevex.log", File.ReadAllText(Path.Combine(folder, "web.nlog")));
                Assert.True(File.Exists(Path.Combine(hive, "BIN", "OWSTIMER.exe.nlog")));
                Assert.True(File.Exists(Path.Combine(iis, "w3wp.exe.nlog")));
            }
            finally
            {
                // throwOnMissingSubKey false lets the cleanup run even if creating a key failed
                // part-way.
                foreach (string key in keys)
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void PublishFormAppliesTheReplacementsAndSendsTheFormToTheSite()
        {
            // An InfoPath form (a cabinet) whose view names the old server, and the replacement file.
            File.WriteAllText(Path.Combine(folder, "view1.xsl"), "<a href='http://oldserver/sites/admin' />");
            // WaitForExit makes sure Expense.xsn is complete before svadm reads it.
            Process.Start(new ProcessStartInfo("gcab", "-c Expense.xsn view1.xsl") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            string replacements = Path.Combine(folder, "replacements.xml");
            File.WriteAllText(replacements, "<Replacements><Replacement><Find>oldserver</Find><Replace>newserver</Replace></Replacement></Replacements>");

            // The site's WFServices, here an endpoint on this machine that takes the call.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/sites/admin";
            free.Stop();
            var services = new HttpListener();
            // HttpListener requires a prefix to end with "/".
            services.Prefixes.Add(url + "/_vti_bin/");
            services.Start();
            try
            {
                Task<HttpListenerContext> calling = services.GetContextAsync();
                // svadm runs on its own task because it blocks until the reply written below is
                // sent.
                Task<string> run = Task.Run(() => SvAdm("-o", "publishform", "-c", Site, "-url", url, "-form", Path.Combine(folder, "Expense.xsn"), "-replacementfile", replacements));
                // svadm ends first only when it sends nothing; its output says why.
                Assert.True(Task.WaitAny(calling, run) == 0, run.IsCompleted ? run.Result : "");
                HttpListenerContext call = calling.Result;
                var request = new XmlDocument();
                // The request body is read before the response is closed.
                request.Load(call.Request.InputStream);
                byte[] answer = System.Text.Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>"
                    + "<publishFormResponse xmlns='http:/homeserver/WFServices/'><publishFormResult>1</publishFormResult></publishFormResponse></soap:Body></soap:Envelope>");
                call.Response.ContentType = "text/xml; charset=utf-8";
                call.Response.OutputStream.Write(answer, 0, answer.Length);
                call.Response.Close();
                // run.Result is awaited only after the response is closed; before that svadm would
                // still be waiting for its answer.
                Assert.Equal("", run.Result);

                Assert.Equal("Expense.xsn", request.GetElementsByTagName("formName")[0].InnerText);
                string sent = Path.Combine(folder, "sent.xsn");
                File.WriteAllBytes(sent, Convert.FromBase64String(request.GetElementsByTagName("xsnFile")[0].InnerText));
                // -p writes the extracted files to stdout. The cabinet holds only view1.xsl, so
                // the output is that file alone, with oldserver replaced.
                using (Process unpack = Process.Start(new ProcessStartInfo("cabextract", "-q -p \"" + sent + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                    Assert.Equal("<a href='http://newserver/sites/admin' />", unpack.StandardOutput.ReadToEnd());
            }
            finally
            {
                services.Stop();
            }
        }
    }
}
