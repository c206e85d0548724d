using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Xunit;
using ZenteVex.Form;
using ZenteVex.Service;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// Jobs that svservice runs which do their work on SharePoint and the machine before they reach
    /// the workflow database (nothing listens there) to complete the waiting task.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ExecutorJobTests : IDisposable
    {
        /// <summary>
        /// Host plus Web is the site every job here works on. ListId is the Jobs list's id, given
        /// to the farm below and passed to the executors as the list of the item they write.
        /// </summary>
        const string Host = "http://localhost", Web = "/sites/executors", ListId = "5a1e0000-0000-4000-8000-000000000031";
        readonly ZenteVexConfiguration configuration;

        public ExecutorJobTests()
        {
            // With an unreachable workflow database, any job that gets as far as completing its
            // task fails in SqlConnection.Open. AssertReachedTheWorkflowDatabase depends on that.
            configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000030' Url='" + Host + Web + "'><Web Id='5a1e0000-0000-4000-8000-000000000032' Name='' Title='Executors'>"
                + "<User Id='7' LoginName='DEMO\\ann' Name='Ann' Email='ann@localhost' />"
                + "<List Title='Jobs' Url='Lists/Jobs' Template='100' Id='" + ListId + "'><Field Name='Output' Type='Note' /><Field Name='ExitCode' Type='Text' /><Field Name='Due' Type='DateTime' /></List>"
                + "<List Title='Drafts' Url='Drafts' Template='101' Id='5a1e0000-0000-4000-8000-000000000033'><Field Name='Status' Type='Text' /></List>"
                + "<List Title='Archive' Url='Archive' Template='101' Id='5a1e0000-0000-4000-8000-000000000034'><Field Name='Status' Type='Text' /></List>"
                + "<List Title='Contracts' Url='Lists/Contracts' Template='100' Id='5a1e0000-0000-4000-8000-000000000035'><Field Name='Owner' Type='User' /><Field Name='Expires' Type='DateTime' />"
                + "<Item Id='1'><Value Name='Owner'>7;#Ann</Value><Value Name='Expires'>2020-01-31T00:00:00</Value></Item></List>"
                + "</Web></Site>");
            // Adds one item so that id 1 exists in Jobs. Every executor below targets ItemId 1,
            // and Column reads that item.
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Jobs"].Items.Add().Update();
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        static ServiceExecutorReturn Run(IServiceExecutor theExecutor)
        {
            // Each job runs against the site's global configuration, with the site URL as its
            // configuration context.
            return theExecutor.Execute(new ServiceExecutorConfig(1, null, null,
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(), new SVConfigurationContext(Host + Web)));
        }

        /// <summary>
        /// Opens the site anew on each call, so the value read is the one saved to the item.
        /// </summary>
        static object Column(string theName)
        {
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
                return web.Lists["Jobs"].GetItemById(1)[theName];
        }

        /// <summary>
        /// An Error result whose text names SqlConnection.Open shows the job finished its
        /// SharePoint and machine work and failed only on completing the task. The error text is
        /// the assertion message, so a different failure shows in full.
        /// </summary>
        static void AssertReachedTheWorkflowDatabase(ServiceExecutorReturn theResult)
        {
            Assert.Equal(ServiceExecutorReturnResult.Error, theResult.Type);
            Assert.True(theResult.Error.Contains("System.Data.SqlClient.SqlConnection.Open"), theResult.Error);
        }

        [Fact]
        public void CommandLineOutputAndExitCodeGoToTheItem()
        {
            string script = Path.Combine(configuration.Folder, "job.sh");
            // The script echoes "done" and its first argument, then exits with 3. With the
            // argument "well", Output should be "done well" and ExitCode should be "3".
            File.WriteAllText(script, "echo done $1\nexit 3\n");
            // Arguments is a comma-separated list of key=value pairs. The arguments value
            // "<script> well" runs the script with "well" as $1.
            CommandLineExecutor executor = new CommandLineExecutor
            {
                HostName = Host, RelativeUrl = Web, ListName = "Jobs", ListId = ListId, ItemId = 1, ProcessId = 3, Tag = 2,
                Arguments = "command=/bin/sh,arguments=" + script + " well,outputcolumn=Output,exitcodecolumn=ExitCode"
            };

            AssertReachedTheWorkflowDatabase(Run(executor));
            // Trimmed because echo ends the output with a newline.
            Assert.Equal("done well", ((string)Column("Output")).Trim());
            Assert.Equal("3", Column("ExitCode").ToString());
        }

        [Fact]
        public void CommandLineWithoutACommandFailsBeforeRunningAnything()
        {
            // There is no command= key, so the job must fail before it writes any column.
            CommandLineExecutor executor = new CommandLineExecutor
            {
                HostName = Host, RelativeUrl = Web, ListName = "Jobs", ListId = ListId, ItemId = 1, Arguments = "outputcolumn=Output"
            };

            ServiceExecutorReturn result = Run(executor);
            Assert.Equal(ServiceExecutorReturnResult.Error, result.Type);
            Assert.StartsWith("System.Exception: Missing command", result.Error);
            // Output was never written, so it is still null.
            Assert.Null(Column("Output"));
        }

        [Fact]
        public void PowershellFailureFailsTheJobAndLeavesTheItem()
        {
            // No PowerShell engine here: the script cannot run, so the job fails before it writes the item or completes the task.
            PowershellExecutor executor = new PowershellExecutor
            {
                HostName = Host, RelativeUrl = Web, ListName = "Jobs", ListId = ListId, ItemId = 1, ProcessId = 3, Tag = 2,
                Arguments = "command=Get-Date,arguments=-Format yyyy,outputcolumn=Output"
            };

            ServiceExecutorReturn result = Run(executor);
            Assert.Equal(ServiceExecutorReturnResult.Error, result.Type);
            // The error text carries the command and its arguments joined by one space.
            Assert.Contains("Get-Date -Format yyyy", result.Error);
            // No SqlConnection.Open in the text shows the job stopped before it tried to complete
            // the task.
            Assert.DoesNotContain("SqlConnection.Open", result.Error);
            Assert.Null(Column("Output"));
        }

        [Fact]
        public void ReportOfTheQueriedItemsIsQueuedForMailing()
        {
            FormReportExecutor executor = new FormReportExecutor
            {
                SiteId = "5a1e0000-0000-4000-8000-000000000030", WebId = "5a1e0000-0000-4000-8000-000000000032", ListId = ListId, Interval = "7",
                Query = "<Where><Geq><FieldRef Name='Due' /><Value Type='DateTime'>$Date(-7)</Value></Geq></Where>",
                Xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:z='#RowsetSchema'>"
                    + "<xsl:template match='/'><ul><xsl:for-each select='//z:row'><li><xsl:value-of select='@ows_Title' /></li></xsl:for-each></ul></xsl:template></xsl:stylesheet>",
                Subject = "Weekly", Recipient = "ann@localhost"
            };

            // The items are read and the report made; queuing its mail reaches the workflow database.
            Exception failure = Assert.ThrowsAny<Exception>(() => Run(executor));
            // This executor throws instead of returning an Error result, so the test catches the
            // exception rather than checking a result type.
            Assert.Contains("System.Data.SqlClient.SqlConnection.Open", failure.ToString());
        }

        [Fact]
        public void FolderFilesAreClonedWithTheirColumns()
        {
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                // Two files, each with its own Status value, so the copy can be checked for both
                // content and column value.
                foreach (string name in new[] { "a.txt", "b.txt" })
                {
                    SPListItem item = web.Lists["Drafts"].RootFolder.Files.Add(name, Encoding.ASCII.GetBytes("text of " + name)).Item;
                    item["Status"] = "Final " + name;
                    item.Update();
                }
            }
            CloneFilesExecutor executor = new CloneFilesExecutor
            {
                HostName = Host, RelativeUrl = Web, ProcessId = 3, Tag = 2, ListId = ListId,
                SourceFolder = Host + Web + "/Drafts", DestinationFolder = Host + Web + "/Archive"
            };

            AssertReachedTheWorkflowDatabase(Run(executor));
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile copy = web.GetFile(Host + Web + "/Archive/b.txt");
                Assert.Equal("text of b.txt", Encoding.ASCII.GetString(copy.OpenBinary()));
                Assert.Equal("Final b.txt", copy.Item["Status"]);
                // Both files are copied, not only the one checked above.
                Assert.Equal(2, web.Lists["Archive"].RootFolder.Files.Count);
            }
        }

        [Fact]
        public void DocumentsTheFormReferencesAreCopiedIntoTheFolder()
        {
            // One my:Doc per document, holding the Drafts list id and the item's UniqueId. The
            // executor finds these through ListGuidXPath and ItemGuidXPath.
            string references = "";
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                foreach (string name in new[] { "quote.txt", "terms.txt" })
                {
                    SPListItem item = web.Lists["Drafts"].RootFolder.Files.Add(name, Encoding.ASCII.GetBytes("text of " + name)).Item;
                    item["Status"] = "Sent";
                    item.Update();
                    references += "<my:Doc><my:List>5a1e0000-0000-4000-8000-000000000033</my:List><my:Item>" + item.UniqueId + "</my:Item></my:Doc>";
                }
            }
            // ReferenceId is "list id;item id" of the Jobs item. The nested folder "2024/Order 7"
            // does not exist in Archive before the run.
            CopyReferencedDocumentsExecutor executor = new CopyReferencedDocumentsExecutor
            {
                Url = Host + Web, LocalListName = "Jobs", ReferenceId = ListId + ";1", ProcessId = 3, Tag = 2,
                FormXml = "<my:Order xmlns:my='urn:orders'>" + references + "</my:Order>",
                ListGuidXPath = "/my:Order/my:Doc/my:List", ItemGuidXPath = "/my:Order/my:Doc/my:Item", FolderUrl = Host + Web + "/Archive/2024/Order 7"
            };

            AssertReachedTheWorkflowDatabase(Run(executor));
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                SPFolder folder = web.GetFolder(Host + Web + "/Archive/2024/Order 7");
                // Sorted because the test does not rely on the folder's file order.
                Assert.Equal(new[] { "quote.txt", "terms.txt" }, folder.Files.Cast<SPFile>().Select(f => f.Name).OrderBy(n => n).ToArray());
                Assert.Equal("text of terms.txt", Encoding.ASCII.GetString(folder.Files["terms.txt"].OpenBinary()));
                Assert.Equal("Sent", folder.Files["terms.txt"].Item["Status"]);
            }
        }

        [Fact]
        public void ConvertedDocumentIsAwaitedThenFiledWithTheOriginalsColumns()
        {
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                SPListItem original = web.Lists["Drafts"].RootFolder.Files.Add("offer.doc", Encoding.ASCII.GetBytes("offer")).Item;
                original["Status"] = "Signed";
                original.Update();
            }
            // Both files live in the test's configuration folder. The converted file is written
            // later to stand for the converter's result.
            string source = Path.Combine(configuration.Folder, "offer.doc"), converted = Path.Combine(configuration.Folder, "offer.pdf");
            File.WriteAllText(source, "offer");
            // The row the copy-document plug-in queues for the outside converter's result.
            string xml = "<?xml version='1.0' encoding='utf-16'?><ConvertDocExecutor xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
                + "<HostName>" + Host + "</HostName><ListId>5a1e0000-0000-4000-8000-000000000033</ListId><ListName>Drafts</ListName><RelativeUrl>" + Web + "</RelativeUrl>"
                + "<DestSite>" + Host + Web + "</DestSite><DestFolder>Archive</DestFolder><ItemId>1</ItemId><ProcessId>3</ProcessId><ConvertTo>DefaultConv</ConvertTo>"
                + "<SourceFile>" + source + "</SourceFile><DestFile>" + converted + "</DestFile></ConvertDocExecutor>";
            // Built from the serialized row, so the element names of a queued row are covered as
            // well as the job itself.
            IServiceExecutor executor = (IServiceExecutor)new XmlSerializer(typeof(ConvertDocExecutor)).Deserialize(new StringReader(xml));

            // Not converted yet: asked again a minute later.
            ServiceExecutorReturn waiting = Run(executor);
            // DestFile does not exist yet, so the job asks to be run again instead of failing.
            Assert.Equal(ServiceExecutorReturnResult.Reschedule, waiting.Type);

            // Writing the file now stands for the outside converter finishing.
            File.WriteAllText(converted, "converted offer");
            Assert.Equal(ServiceExecutorReturnResult.OK, Run(executor).Type);
            // After filing, both local files are deleted. That is why the third run below finds
            // neither.
            Assert.False(File.Exists(source) || File.Exists(converted));
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile filed = web.GetFile(Host + Web + "/Archive/offer.pdf");
                Assert.Equal("converted offer", Encoding.ASCII.GetString(filed.OpenBinary()));
                // The Status column is copied over from the original Drafts item.
                Assert.Equal("Signed", filed.Item["Status"]);
            }

            // Neither the document nor its conversion: the job fails.
            Assert.Equal(ServiceExecutorReturnResult.Error, Run(executor).Type);
        }

        [Fact]
        public void ConversionThatCannotBeFiledFailsTheJob()
        {
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Drafts"].RootFolder.Files.Add("offer.doc", Encoding.ASCII.GetBytes("offer"));
            // Both files exist, so the conversion counts as ready. DestSite names a site the farm
            // does not have, so the filing step fails.
            string source = Path.Combine(configuration.Folder, "offer.doc"), converted = Path.Combine(configuration.Folder, "offer.pdf");
            File.WriteAllText(source, "offer");
            File.WriteAllText(converted, "converted offer");
            ConvertDocExecutor executor = new ConvertDocExecutor
            {
                HostName = Host, RelativeUrl = Web, ListId = "5a1e0000-0000-4000-8000-000000000033", ListName = "Drafts", ItemId = 1, ProcessId = 3,
                DestSite = Host + "/sites/gone", DestFolder = "Archive", ConvertTo = "DefaultConv", SourceFile = source, DestFile = converted
            };

            Assert.Equal(ServiceExecutorReturnResult.Error, Run(executor).Type);
            // When filing fails, the converted file is left on disk, unlike after a successful
            // run.
            Assert.True(File.Exists(converted));
        }

        [Fact]
        public void ExpiredItemsAreMonitoredAndTheJobComesBackTomorrow()
        {
            // The expired item's process launch reaches the workflow database (nothing listens there); the run still ends rescheduled.
            DocumentMonitorExecutor executor = new DocumentMonitorExecutor(Host + Web, "Contracts", "Renewal", "Owner", "Expires", "Owner");

            // The Contracts item expired on 2020-01-31, which is before today, so it is monitored.
            ServiceExecutorReturn result = Run(executor);
            Assert.Equal(ServiceExecutorReturnResult.Reschedule, result.Type);
            // The next run is at midnight tomorrow (today's date plus one day), whether or not the
            // launch succeeded.
            Assert.Equal(DateTime.Today.AddDays(1), result.RescheduleDateTime);
        }

        [Fact]
        public void NewSiteGetsItsOwnPermissionsForTheNamedUsers()
        {
            // LoginNames and Permissions pair up by index. The empty name at index 1 gets nothing,
            // and the repeated DEMO\ann adds Read to her Contribute. That is why she ends up with
            // exactly {Contribute, Read}.
            CreateSharePointSiteExecutor executor = new CreateSharePointSiteExecutor
            {
                HostName = Host, RelativeUrl = Web, ListId = ListId, ProcessId = 3, Tag = 2,
                SiteCollectionUrl = Host + Web, Path = "bids", Title = "Bids", Description = "Bid team", Template = "STS#0",
                LoginNames = new[] { "DEMO\\ann", "", "DEMO\\ann" }, Permissions = new[] { "Contribute", "Read", "Read" }
            };

            AssertReachedTheWorkflowDatabase(Run(executor));
            // As a later process reads it: the farm loaded anew from (a copy of) its file.
            string farm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
            // Pointing SHAREPOINT_FARM at a copy makes the next SPSite load the farm from the
            // file. The new web and its permissions must therefore have been saved.
            File.Copy(farm, farm + ".later");
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm + ".later");
            using (SPSite site = new SPSite(Host + Web))
            using (SPWeb web = site.OpenWeb("bids"))
            {
                Assert.Equal("Bids", web.Title);
                Assert.True(web.HasUniqueRoleAssignments);
                // Id 7 is the user the farm XML defines as DEMO\ann.
                SPRoleAssignment ann = web.RoleAssignments.Cast<SPRoleAssignment>().Single(a => a.Member.ID == 7);
                Assert.Equal(new[] { "Contribute", "Read" }, ann.RoleDefinitionBindings.Cast<SPRoleDefinition>().Select(r => r.Name).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void FormAttachmentServedWithoutALengthIsReadWhole()
        {
            // The web update job sends a form's attachment as its web service input; the site's web
            // server answers chunked, with no Content-Length.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the system pick a free port. The port is read, and the
            // listener is stopped so HttpListener can take it.
            free.Start();
            string host = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port, site = host + "/sites/attachments";
            free.Stop();
            // A farm file of its own, so that the farm is loaded anew.
            string farm = Path.Combine(configuration.Folder, "attachments.xml");
            // The web application's Url is the local listener, so reading the attachment's content
            // goes through the HttpListener below.
            File.WriteAllText(farm, "<Farm><WebApplication Id='5a1e0000-0000-4000-8000-0000000000c2' Name='SharePoint - Attachments' Url='" + host + "' Path='" + configuration.Folder + "'>"
                + "<Site Id='5a1e0000-0000-4000-8000-000000000035' Url='" + site + "'><Web Id='5a1e0000-0000-4000-8000-000000000036' Name='' Title='Attachments'>"
                + "<List Title='Orders' Url='Lists/Orders' Template='100' Id='5a1e0000-0000-4000-8000-000000000037'><Field Name='AttachmentXml' Type='Note' /></List>"
                + "</Web></Site></WebApplication></Farm>");
            // The farm is loaded from this file for the rest of the test.
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
            using (HttpListener server = new HttpListener())
            using (SPSite spSite = new SPSite(site))
            using (SPWeb web = spSite.OpenWeb())
            {
                server.Prefixes.Add(site + "/");
                server.Start();
                // Answers exactly one request. The listener exceptions are swallowed because the
                // listener may be closed before a request comes.
                new Thread(() =>
                {
                    try
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes("order lines");
                        // A chunked response carries no Content-Length, so the reader has to read
                        // to the end of the stream.
                        context.Response.SendChunked = true;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
                SPListItem item = web.Lists["Orders"].Items.Add();
                item.Attachments.Add("lines.txt", Encoding.ASCII.GetBytes("order lines"));
                // Binds the attachment lines.txt, at index 0, to the form field my:Lines.
                item["AttachmentXml"] = "<Attachments><Attachment Name='lines.txt' Index='0' Binding='my:Lines' /></Attachments>";
                item.Update();
                TalberenWebServiceData service = new TalberenWebServiceData("Orders", "", "", "", "", "", "", false, false, false, "", false, "Send", false, "", "");
                service.InputMappingItems.Add(new TalberenMappingData("byte[]", "Lines", "lines", false, "Attachment"));

                // The whole chunked body must come back, not an empty or cut-off array.
                Assert.Equal("order lines", Encoding.ASCII.GetString(new FileContent(item, service).GetContent("Lines")));
            }
        }
    }
}
