using System;
using System.Diagnostics;
using System.IO;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The form library listener as SharePoint calls it: registered on a list, run by the stand-in
    /// when an item is added. On a form library it keeps the SVSPListItem table, so it goes as far
    /// as the workflow database (not here); on any other list it does nothing.
    /// </summary>
    [Collection("SharePoint farm")]
    public class FormLibraryListenerTests : IDisposable
    {
        const string Site = "http://localhost/sites/forms";
        readonly ZenteVexConfiguration configuration;
        readonly StringWriter trace = new StringWriter();
        readonly TextWriterTraceListener listener;

        public FormLibraryListenerTests()
        {
            configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Url='" + Site + "'><Web Name='' Title='Forms'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<List Title='Requests' Url='Requests' Template='32111' Id='5a1e0000-0000-4000-8000-000000000011' />"
                + "<List Title='Notes' Url='Lists/Notes' Template='100' Id='5a1e0000-0000-4000-8000-000000000012' />"
                + "</Web></Site>");
            listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            configuration.Dispose();
        }

        string AddItem(string theList)
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists[theList];
                list.EventReceivers.Add(SPEventReceiverType.ItemAdded, "ZenteVex", "ZenteVex.SharePoint.Impl.FormLibraryListListener");
                SPListItem item = list.Items.Add();
                item["Title"] = "Form 1";
                item.Update();
            }
            listener.Flush();
            return trace.ToString();
        }

        [Fact]
        public void AnAddedFormReachesTheWorkflowDatabaseAndOtherListsAreLeftAlone()
        {
            string formLibrary = AddItem("Requests");
            Assert.Contains("FormLibraryListListener failed on ItemAdded", formLibrary);
            Assert.Contains("SqlException", formLibrary);

            string otherList = AddItem("Notes").Substring(formLibrary.Length);
            Assert.DoesNotContain("FormLibraryListListener failed", otherList);
        }
    }
}
