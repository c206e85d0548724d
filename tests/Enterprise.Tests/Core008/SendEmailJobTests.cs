/*
 * Runs sendemail rows through their executors against a small SMTP server on this machine. The
 * constructor declares a farm site with a Contracts library and a Requests form list, then starts
 * Serve on loopback port 25 on a background thread that stores each mail's text in mails. RunRow
 * builds a row's XML with a fixed server, To and From, then loads, deserializes and executes the
 * named executor type; Mail parses a stored text with MimeKit. Dispose stops the listener, which
 * ends Serve, then waits up to five seconds for its thread. One test starts a second Serve on a
 * free port with a login list, to see the configured port and account.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using MimeKit;
using Xunit;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The "sendemail" jobs that the engine queues, read from the row's XML and run as svservice runs
    /// them, against a mail server on this machine's SMTP port. Rows carry no task to complete, so
    /// no workflow database is reached.
    /// </summary>
    [Collection("SharePoint farm")]
    public class SendEmailJobTests : IDisposable
    {
        const string Site = "http://localhost/sites/mailing", LibraryId = "5a1e0000-0000-4000-8000-000000000041", FormListId = "5a1e0000-0000-4000-8000-000000000043";
        readonly ZenteVexConfiguration configuration;
        readonly TcpListener server = new TcpListener(IPAddress.Loopback, 25);
        readonly List<string> mails = new List<string>();
        /// <summary>
        /// A background thread, so a Serve still blocked in accept cannot keep the test process
        /// alive.
        /// </summary>
        readonly Thread serving;

        public SendEmailJobTests()
        {
            configuration = new ZenteVexConfiguration("<add key='LocalUrl' value='" + Site + "' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000040' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-000000000042' Name='' Title='Mailing'>"
                + "<List Title='Contracts' Url='Contracts' Template='101' Id='" + LibraryId + "' />"
                + "<List Title='Requests' Url='Requests' Template='32111' Id='" + FormListId + "' />"
                + "</Web></Site>");
            server.Start();
            serving = new Thread(() => Serve(server, mails, null)) { IsBackground = true };
            serving.Start();
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, and Serve catches
            // that to end.
            server.Stop();
            serving.Join(5000);
            configuration.Dispose();
        }

        /// <summary>A mail server that takes every mail and keeps its text; with a list of logins, it offers AUTH LOGIN and keeps each user:password.</summary>
        static void Serve(TcpListener theServer, List<string> theMails, List<string> theLogins)
        {
            // One client is served at a time; the next connection is accepted only after QUIT or a
            // closed stream.
            try
            {
                while (true)
                {
                    using (TcpClient client = theServer.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 localhost");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Only the first word matters. A verb not handled below, such as MAIL
                            // or RCPT, gets a plain 250.
                            string verb = line.Split(' ')[0].ToUpperInvariant();
                            if (theLogins != null && verb == "EHLO")
                                writer.Write("250-localhost\r\n250 AUTH LOGIN\r\n");
                            else if (theLogins != null && verb == "AUTH")
                            {
                                writer.WriteLine("334 VXNlcm5hbWU6");
                                // For AUTH LOGIN, the username and then the password each arrive
                                // as a Base64 line after a prompt, and they are kept as
                                // user:password.
                                string user = Encoding.ASCII.GetString(Convert.FromBase64String(reader.ReadLine()));
                                writer.WriteLine("334 UGFzc3dvcmQ6");
                                lock (theLogins) theLogins.Add(user + ":" + Encoding.ASCII.GetString(Convert.FromBase64String(reader.ReadLine())));
                                writer.WriteLine("235 welcome");
                            }
                            else if (verb == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                StringBuilder mail = new StringBuilder();
                                // The mail ends at a line holding a single dot. The lines before
                                // it, headers and body, are kept with line endings.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    mail.AppendLine(line);
                                lock (theMails) theMails.Add(mail.ToString());
                                writer.WriteLine("250 kept");
                            }
                            else if (verb == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                // Leaves this client's loop; the using blocks close the connection
                                // before the next accept.
                                break;
                            }
                            else
                                writer.WriteLine("250 ok");
                        }
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        static MimeMessage Mail(string theText)
        {
            // The kept text starts with the headers, so MimeKit reads it as a whole message.
            return MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(theText)));
        }

        static ServiceExecutorReturn RunRow(string theClassName, string theElements)
        {
            // Every row goes to localhost with the same sender and recipient. theElements supplies
            // the rest, such as Subject, Body and Attachment.
            string xml = "<?xml version='1.0' encoding='utf-16'?><" + theClassName + " xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
                + "<Server>localhost</Server><To>ann@localhost</To><From>workflow@localhost</From>" + theElements + "</" + theClassName + ">";
            // The executor class is loaded by name from the service assembly, so the same helper
            // can run the SharePoint implementation.
            Type type = Assembly.Load(SVCoreUtility.ZenteVexAssemblyName).GetType("ZenteVex.Service." + theClassName);
            IServiceExecutor executor = (IServiceExecutor)new XmlSerializer(type).Deserialize(new StringReader(xml));
            return executor.Execute(new ServiceExecutorConfig(1, xml, new Hashtable(),
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(), new SVConfigurationContext(Site)));
        }

        [Fact]
        public void TheMailGoesOutWithTheLibraryDocumentAttached()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Contracts"].RootFolder.Files.Add("Offer.txt", Encoding.ASCII.GetBytes("offer of the week"));

            // The attachment reference is the site id, the web id, the list id and item 1, the
            // same ids declared in the constructor's farm.
            ServiceExecutorReturn result = RunRow("SendEmailExecutor", "<Subject>Task assigned</Subject><Body>Please review the offer.</Body>"
                + "<Attachment>5a1e0000-0000-4000-8000-000000000040;5a1e0000-0000-4000-8000-000000000042;" + LibraryId + ";1</Attachment>");

            Assert.Equal(ServiceExecutorReturnResult.OK, result.Type);
            MimeMessage mail = Mail(Assert.Single(mails));
            Assert.Equal("Task assigned", mail.Subject);
            Assert.Equal("ann@localhost", mail.To.ToString());
            Assert.Equal("Please review the offer.", mail.TextBody.Trim());
            // There must be exactly one attachment, with the uploaded library file's name and
            // content.
            MimePart attached = (MimePart)Assert.Single(mail.Attachments);
            Assert.Equal("Offer.txt", attached.FileName);
            using (StreamReader content = new StreamReader(attached.Content.Open()))
                Assert.Equal("offer of the week", content.ReadToEnd());
        }

        [Fact]
        public void AnAlternativeBodyIsSentAsTextAndHtmlParts()
        {
            // Through the product's own SMTP client (with the row's Reply-To), and through SharePoint's mail, which sends the HTML part alone.
            Assert.Equal(ServiceExecutorReturnResult.OK, RunRow("SendEmailExecutor",
                "<ReplyTo>boss@localhost</ReplyTo><Subject>Overdue</Subject><Body>Plain reminder&gt;&gt;&gt;&gt;&gt;Alternative Seperator&lt;&lt;&lt;&lt;&lt;&lt;b&gt;Rich reminder&lt;/b&gt;</Body>").Type);
            Assert.Equal(ServiceExecutorReturnResult.OK, RunRow("SendEmailExecutorSharePointImpl",
                "<Subject>Overdue</Subject><Body>Plain reminder&gt;&gt;&gt;&gt;&gt;Alternative Seperator&lt;&lt;&lt;&lt;&lt;&lt;b&gt;Rich reminder&lt;/b&gt;</Body>").Type);

            // mails[0] is the first row's mail, because each RunRow finishes before the next
            // starts and the server takes one client at a time.
            Assert.Equal(2, mails.Count);
            MimeMessage own = Mail(mails[0]), sharePoint = Mail(mails[1]);
            Assert.Equal("Plain reminder", own.TextBody.Trim());
            Assert.Equal("<b>Rich reminder</b>", own.HtmlBody.Trim());
            Assert.Equal("boss@localhost", own.ReplyTo.ToString());
            // The SharePoint path sends no text part at all.
            Assert.Null(sharePoint.TextBody);
            Assert.Equal("<b>Rich reminder</b>", sharePoint.HtmlBody.Trim());
        }

        [Fact]
        public void TheConfiguredPortAndAccountReachTheMailServer()
        {
            // The row's port and account, through System.Web.Mail (under Mono it logs in only for a method other than basic: the port is what shows) and through the product's own SMTP client.
            TcpListener other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            List<string> received = new List<string>(), logins = new List<string>();
            new Thread(() => Serve(other, received, logins)) { IsBackground = true }.Start();
            try
            {
                string account = "<SmtpUsername>ann</SmtpUsername><SmtpPassword>secret</SmtpPassword><SmtpPort>" + ((IPEndPoint)other.LocalEndpoint).Port + "</SmtpPort>";
                Assert.Equal(ServiceExecutorReturnResult.OK, RunRow("SendEmailExecutor", account + "<Subject>Plain</Subject><Body>Plain text.</Body>").Type);
                Assert.Equal(ServiceExecutorReturnResult.OK, RunRow("SendEmailExecutor", account
                    + "<Subject>Both</Subject><Body>Plain&gt;&gt;&gt;&gt;&gt;Alternative Seperator&lt;&lt;&lt;&lt;&lt;&lt;b&gt;Rich&lt;/b&gt;</Body>").Type);
            }
            finally
            {
                // Stopping this listener ends that Serve thread.
                other.Stop();
            }

            // Nothing reached port 25, so both mails went to the configured port.
            Assert.Empty(mails);
            Assert.Equal(new[] { "Plain", "Both" }, received.Select(m => Mail(m).Subject).ToArray());
            // Last() is used, so only the later login has to carry the row's account.
            Assert.Equal("ann:secret", logins.Last());
        }

        [Fact]
        public void AFormItemIsRenderedHeadlessWithTheAccountsPasswordAsOneArgument()
        {
            // The "hdl" format renders the form item by the installation's phantomjs.exe: here a script that keeps its arguments.
            string bin = Path.Combine(configuration.Folder, "install", "bin");
            // Shell scripts under the programs' names: each writes its arguments, one per line, to
            // its own path plus .args, and chmod makes it executable.
            Directory.CreateDirectory(bin);
            foreach (string program in new[] { "phantomjs.exe", "convert.exe" })
            {
                File.WriteAllText(Path.Combine(bin, program), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, program) + "\"").WaitForExit();
            }
            // Registers the folder that holds bin as InstallDirectory under the version key.
            using (Microsoft.Win32.RegistryKey version = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex\" + ZenteVexConfiguration.Version))
                version.SetValue("InstallDirectory", Path.Combine(configuration.Folder, "install"));
            // Rewrites the configuration with an impersonation password that contains a space,
            // which is the case this test checks.
            File.WriteAllText(Path.Combine(configuration.Folder, "zentevex.config"), "<configuration><appSettings><add key='LocalUrl' value='" + Site + "' />"
                + "<add key='TempDirectory' value='" + configuration.Folder + "' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='two words' /></appSettings></configuration>");
            // Invalidate drops the cached values so the next read sees the rewritten file.
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Requests"].Items.Add().Update();

            // The row's result is not checked; only the recorded arguments are.
            RunRow("SendEmailExecutor", "<Subject>Request</Subject><Body>The request.</Body><Format>hdl</Format>"
                + "<Attachment>5a1e0000-0000-4000-8000-000000000040;5a1e0000-0000-4000-8000-000000000042;" + FormListId + ";1</Attachment>");

            string[] arguments = File.ReadAllLines(Path.Combine(bin, "phantomjs.exe.args"));
            Assert.Equal("rasterize.js", arguments[0]);
            // From the fifth argument on: the password arrives as a single line, so its space did
            // not split it, and two numbers follow. Arguments 1 to 3 are not checked.
            Assert.Equal(new[] { "two words", "1000", "10000" }, arguments.Skip(4).ToArray());
        }
    }
}
