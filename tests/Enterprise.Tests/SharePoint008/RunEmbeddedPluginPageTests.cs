using System;
using System.IO;
using System.Net;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// A form's plug-in button as the site runs it: the run-embedded-plugin page finds the plug-in by
    /// name in plugindesc.xml of the configured plug-in directory (DalsaLin's, in bin/), hands it the
    /// form's other posted fields as its arguments, runs it and goes back to the form's source.
    /// </summary>
    [Collection("SharePoint farm")]
    public class RunEmbeddedPluginPageTests : IDisposable
    {
        const string Site = "http://localhost/sites/embedded";
        readonly ZenteVexConfiguration configuration;
        readonly string farm;

        public RunEmbeddedPluginPageTests()
        {
            // The plug-in directory is the shared bin/ folder, where the page looks for
            // plugindesc.xml. The SharePoint token is switched off and an impersonation name and
            // password are set beside it.
            configuration = new ZenteVexConfiguration("<add key='PluginDirectory' value='" + SiteHost.RootBin + "' />"
                + "<add key='UseSharePointToken' value='false' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // Farm returns the farm file's path. Item 1 is Open and item 2 is Closed, so the
            // posted query matches only item 1.
            farm = configuration.Farm("5a1e0000-0000-4000-8000-0000000000e1",
                "<Site Url='" + Site + "'><Web Name='' Title='Embedded'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<List Title='Orders' Url='Lists/Orders' Template='100'>"
                + "<Field Name='Status' DisplayName='Status' Type='Text' /><Field Name='Approved' DisplayName='Approved' Type='Text' />"
                + "<Item Id='1'><Value Name='Title'>First</Value><Value Name='Status'>Open</Value></Item>"
                + "<Item Id='2'><Value Name='Title'>Second</Value><Value Name='Status'>Closed</Value></Item>"
                + "</List></Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void ThePluginRunsOnThePostedArgumentsAndThePageGoesBack()
        {
            // Post does not follow redirects, so the Location header it returns is where the page
            // sent the browser back to: the posted Source.
            using (SiteHost host = SiteHost.SharePoint(farm))
            using (HttpWebResponse response = host.Post("/sites/embedded/_layouts/run_embedded_plugin.zentevex.aspx",
                "PluginName", "SetSharePointColumn", "Source", "/sites/embedded/Lists/Orders",
                "site", Site, "list", "Orders", "query", "[Status] == 'Open'", "column", "Approved", "value", "Yes"))
                Assert.Equal("/sites/embedded/Lists/Orders", response.Headers["Location"]);

            // The test reads the farm through a copy of the farm file, named by the same
            // SHAREPOINT_FARM variable the host was started with.
            string saved = Path.Combine(configuration.Folder, "saved.xml");
            File.Copy(farm, saved);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", saved);
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Orders"];
                // Only item 1 matched "[Status] == 'Open'", so only it gets the posted value, and
                // item 2's Approved stays unset.
                Assert.Equal("Yes", list.GetItemById(1)["Approved"]);
                Assert.Null(list.GetItemById(2)["Approved"]);
            }
        }
    }
}
