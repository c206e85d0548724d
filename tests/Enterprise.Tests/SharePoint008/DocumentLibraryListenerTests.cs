using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The document library listener as SharePoint calls it, registered on a library in the farm file:
    /// an uploaded document is looked up for a process to start, which asks the site's settings in the
    /// workflow database (not here) first.
    /// </summary>
    [Collection("SharePoint farm")]
    public class DocumentLibraryListenerTests : IDisposable
    {
        const string Site = "http://localhost/sites/doclistener";
        readonly ZenteVexConfiguration configuration;
        readonly StringWriter trace = new StringWriter();
        readonly TextWriterTraceListener listener;

        public DocumentLibraryListenerTests()
        {
            configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c7",
                "<Site Url='" + Site + "'><Web Name='' Title='Documents'>"
                + "<List Title='Contracts' Url='Contracts' Template='101'>"
                + "<EventReceiver Type='ItemAdded' Assembly='ZenteVex' Class='ZenteVex.SharePoint.Impl.DocumentLibraryListener' /></List>"
                + "</Web></Site>");
            listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            configuration.Dispose();
        }

        [Fact]
        public void AnUploadedDocumentReachesTheWorkflowDatabase()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                web.Lists["Contracts"].RootFolder.Files.Add("offer.txt", Encoding.UTF8.GetBytes("offer"));
            }
            listener.Flush();
            Assert.Contains("DocumentLibraryListener failed on ItemAdded", trace.ToString());
            Assert.Contains("SqlException", trace.ToString());
        }
    }
}
