using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.Host
{
    /// <summary>The SharePoint-hosted pages and services on the site that site/start.sh runs, over a farm file written here.</summary>
    [Collection("SharePoint farm")]
    public class SharePointSiteTests
    {
        /// <summary>
        /// The same id names the list in the farm file and in the viewer's query string.
        /// </summary>
        const string ListId = "11111111-2222-3333-4444-555555555555";

        // A library whose item 1 holds the archived history of one process with one assignment (as 012 archives it); item 2 has none.
        const string Farm = @"<Farm Id=""0f0e5b1c-8c3a-4c52-9d8e-6a2f4a1b7c01"">
  <WebApplication Id=""7d2b9c1e-0a4f-4e7b-8f13-2c5d6e7f8a90"" Name=""SharePoint - 80"" Url=""http://localhost"" Path=""/tmp/wss/80"">
    <Site Id=""3c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f"" Url=""http://localhost/sites/demo"">
      <Web Name="""" Title=""Demo"">
        <List Id=""" + ListId + @""" Title=""Contracts"" Url=""Contracts"" Template=""101"">
          <Field Name=""TalberenArchivedHistory"" DisplayName=""TalberenArchivedHistory"" Type=""Note"" />
          <Item Id=""1""><Value Name=""TalberenArchivedHistory"">&lt;TalberenHistory&gt;&lt;ProcessDetails ProcessName=""Contract approval""
            ProcessCreationDate=""2026-01-05T10:00:00"" ProcessCompletionDate=""2026-01-07T16:30:00"" ProcessType=""Document"" Note=""approved""&gt;&lt;AssignmentDetails
            Assignee=""DEMO\anna"" TaskName=""Approve contract"" AssignedDate=""2026-01-05T10:00:00"" ReviewDate=""0001-01-01T00:00:00""
            CompletionDate=""2026-01-07T16:30:00"" Status=""Approved"" Comments=""fine"" /&gt;&lt;/ProcessDetails&gt;&lt;/TalberenHistory&gt;</Value></Item>
          <Item Id=""2""><Value Name=""Title"">Draft</Value></Item>
        </List>
      </Web>
    </Site>
  </WebApplication>
</Farm>";

        static string Text(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Reads a hidden field by id so it can be posted back, HTML-decoded. It gives an empty
        /// string when the field is missing.
        /// </summary>
        static string Hidden(string html, string name) => WebUtility.HtmlDecode(Regex.Match(html, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);

        [Fact]
        public void HistoryViewerShowsAnItemsArchivedHistoryAndItsAssignmentsOnClick()
        {
            string dir = Path.Combine(Path.GetTempPath(), "spsite-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string farm = Path.Combine(dir, "farm.xml");
            File.WriteAllText(farm, Farm);
            using (var host = SiteHost.SharePoint(farm))
            {
                string page = "/sites/demo/_layouts/WFHistoryViewer.aspx?ListId=" + ListId + "&ItemId=1";
                // At first only the process row is shown. Its assignment stays collapsed.
                string html = Text(host.Get(page));
                Assert.Contains("<td>Contract approval</td>", html);
                Assert.DoesNotContain("Approve contract", html);

                // The plus button of the process shows its assignments.
                string expanded = Text(host.Post(page, "__VIEWSTATE", Hidden(html, "__VIEWSTATE"), "__EVENTVALIDATION", Hidden(html, "__EVENTVALIDATION"),
                    "ctl00.x", "1", "ctl00.y", "1"));
                // The click is posted as the image button's x/y with the page's view state and
                // event validation. Once expanded, the row shows the assignee and task, and the
                // button turns to the minus image.
                Assert.Contains(@"<td>DEMO\anna</td><td>Approve contract</td>", expanded);
                Assert.Contains("CM_MINUSArchival.GIF", expanded);

                string none = Text(host.Get("/sites/demo/_layouts/WFHistoryViewer.aspx?ListId=" + ListId + "&ItemId=2"));
                // Item 2 has no archived history value, so the page shows the message and no
                // history table.
                Assert.Contains("Talberen History not found for the list item.", none);
                Assert.DoesNotContain("tblItemHistory", none);
            }
            // The folder is deleted after the host is disposed.
            Directory.Delete(dir, true);
        }
    }
}
