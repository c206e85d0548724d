using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// Mail to a list, handed to the e-mail receiver registered on it as SharePoint's incoming mail
    /// service does: from a member of the web, a list with Subject and Body columns gets an item
    /// holding the mail and its attachments; any other list (a library) gets the attachments as files.
    /// </summary>
    [Collection("SharePoint farm")]
    public class EmailHandlerTests : IDisposable
    {
        const string Site = "http://localhost/sites/mailin";
        readonly ZenteVexConfiguration configuration;
        readonly string farm;

        public EmailHandlerTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            const string Receiver = "<EventReceiver Type='EmailReceived' Assembly='ZenteVex' Class='ZenteVex.SharePoint.Impl.EmailHandler' />";
            farm = configuration.Farm("5a1e0000-0000-4000-8000-0000000000b1",
                "<Site Url='" + Site + "'><Web Name='' Title='Mail'>"
                + "<User Id='7' LoginName='DEMO\\anna' Name='Anna' Email='anna@localhost' IsSiteAdmin='true' />"
                + "<List Title='Requests' Url='Lists/Requests' Template='100'><Field Name='Subject' DisplayName='Subject' Type='Text' />"
                + "<Field Name='Body' DisplayName='Body' Type='Note' />" + Receiver + "</List>"
                + "<List Title='Inbox' Url='Inbox' Template='101'>" + Receiver + "</List>"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        static void Deliver(SPList list, string subject, string body, string attachment)
        {
            SPEmailMessage message = new SPEmailMessage { Sender = "anna@localhost", HtmlBody = body };
            message.Headers.Add(new SPEmailHeader { Name = "Subject", Value = subject });
            message.Attachments.Add(new SPEmailAttachment { FileName = attachment, ContentStream = new MemoryStream(Encoding.UTF8.GetBytes("attached")) });
            SPEventReceiverDefinition receiver = list.EventReceivers.Cast<SPEventReceiverDefinition>().Single(d => d.Type == SPEventReceiverType.EmailReceived);
            SPEmailEventReceiver handler = (SPEmailEventReceiver)Activator.CreateInstance(Assembly.Load(receiver.Assembly).GetType(receiver.Class));
            handler.EmailReceived(list, message, receiver.Data);
        }

        [Fact]
        public void MailFromAMemberBecomesAnItemOrTheLibrarysFiles()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                Deliver(web.Lists["Inbox"], "Scan", "<p>scan</p>", "scan.txt");
                // The item last: no later save of the farm writes what it holds only in memory.
                Deliver(web.Lists["Requests"], "Leave", "<p>Two days</p>", "form.txt");
            }

            // The farm as saved: loaded again from a copy of its file.
            string saved = Path.Combine(configuration.Folder, "saved.xml");
            File.Copy(farm, saved);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", saved);
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPListItem item = web.Lists["Requests"].Items.Cast<SPListItem>().Single();
                Assert.Equal("Leave", item["Subject"]);
                Assert.Equal("<p>Two days</p>", item["Body"]);
                Assert.Equal(new[] { "form.txt" }, item.Attachments.Cast<string>().ToArray());
                SPList inbox = web.Lists["Inbox"];
                Assert.Equal("attached", Encoding.UTF8.GetString(inbox.RootFolder.Files["scan.txt"].OpenBinary()));
                Assert.Single(inbox.Items.Cast<SPListItem>());
            }
        }
    }
}
