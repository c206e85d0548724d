using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SVCore;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The product's feature receivers as SharePoint calls them when a feature is installed or activated:
    /// installing the web application feature registers the list features and runs the installation
    /// timer job on the default web application; activating it turns the site collection feature on in
    /// every site collection, puts its web.config changes into the web application's web.config and schedules
    /// the activation timer job; the
    /// site collection feature refuses the central administration web application.
    /// </summary>
    [Collection("SharePoint farm")]
    public class FeatureActivationTests : IDisposable
    {
        const string WebApplicationId = "5a1e0000-0000-4000-8000-0000000000f1";
        readonly ZenteVexConfiguration configuration;
        readonly string folder;

        public FeatureActivationTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            folder = configuration.Folder;
            Directory.CreateDirectory(Path.Combine(folder, "hive", "WorkflowRoot", "wwwRoot"));
            // The web application's web.config, with the nodes that SharePoint's own holds.
            Directory.CreateDirectory(Path.Combine(folder, "80"));
            // The existing web.config holds each node that the activation changes attach to.
            // enableSessionState starts as false here, and the test expects it to be true
            // afterwards.
            File.WriteAllText(Path.Combine(folder, "80", "web.config"), "<configuration><SharePoint><SafeMode CallStack='true' /><SafeControls /></SharePoint>"
                + "<system.web><pages enableSessionState='false' /><compilation debug='true' /><customErrors mode='Off' /></system.web>"
                + "<runtime><assemblyBinding xmlns='urn:schemas-microsoft-com:asm.v1' /></runtime></configuration>");
            // The farm properties key the connection string by the web application's id, and
            // RaltaFenID names that same web application. The second web application is marked as
            // central administration, and the site collection feature must refuse it.
            configuration.Farm(
                "<Farm><Properties><Property Key='RaltaFenConnectionString_" + WebApplicationId + "' Value='Data Source=127.0.0.1,1;Initial Catalog=ZenteVex' />"
                + "<Property Key='RaltaFenID' Value='" + WebApplicationId + "' /></Properties>"
                + "<FeatureDefinition Id='" + SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID + "' Name='RaltaFenParent' Scope='WebApplication' ReceiverAssembly='ZenteVex' ReceiverClass='ZenteVex.SharePoint.Features.RaltaFenParentFeatureEventReceiver' />"
                + "<FeatureDefinition Id='" + SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID + "' Name='RaltaFen' Scope='Site' ReceiverAssembly='ZenteVex' ReceiverClass='ZenteVex.SharePoint.Features.RaltaFenFeatureEventReceiver' />"
                + "<WebApplication Id='" + WebApplicationId + "' Name='SharePoint - 80' Url='http://localhost' Path='" + Path.Combine(folder, "80") + "'>"
                + "<Site Url='http://localhost/sites/features-a'><Web Name='' Title='A' /></Site>"
                + "<Site Url='http://localhost/sites/features-b'><Web Name='' Title='B' /></Site></WebApplication>"
                + "<WebApplication Id='5a1e0000-0000-4000-8000-0000000000f2' Name='SharePoint Central Administration v4' Url='http://localhost:2010' Path='" + Path.Combine(folder, "2010") + "'>"
                + "<Properties><Property Key='IsAdministrationWebApplication' Value='true' /></Properties>"
                + "<Site Url='http://localhost:2010'><Web Name='' Title='Central Administration' /></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void WebApplicationFeatureTurnsOnTheSiteFeatureEverywhereAndSchedulesTheActivationJob()
        {
            SPWebApplication webApp = SPWebService.ContentService.WebApplications[new Guid(WebApplicationId)];

            // Adding the feature to the web application runs its receiver's activation step.
            webApp.Features.Add(new Guid(SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID));

            Guid siteFeature = new Guid(SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID);
            // Both site collections are checked, so the feature must be turned on in every site
            // collection of the web application, not just the first.
            foreach (string url in new[] { "http://localhost/sites/features-a", "http://localhost/sites/features-b" })
                using (SPSite site = new SPSite(url))
                    Assert.NotNull(site.Features[siteFeature]);
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(folder, "80", "web.config"));
            // The exact count catches both missing entries and entries added twice.
            Assert.Equal(9, config.SelectNodes("/configuration/SharePoint/SafeControls/SafeControl[starts-with(@Namespace, 'ZenteVex.SharePoint.')]").Count);
            Assert.NotNull(config.SelectSingleNode("/configuration/system.web/securityPolicy/trustLevel[@name='WSS_ZenteVex']"));
            // This was false in the file written above, so activation must have changed it.
            Assert.Equal("true", config.SelectSingleNode("/configuration/system.web/pages/@enableSessionState").Value);
            XmlNamespaceManager ns = new XmlNamespaceManager(config.NameTable);
            ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
            // assemblyBinding and its children are in the asm.v1 namespace. Without a prefix bound
            // to it, the XPath matches nothing.
            Assert.NotNull(config.SelectSingleNode("/configuration/runtime/asm:assemblyBinding/asm:dependentAssembly[asm:assemblyIdentity/@name='DalsaLin']", ns));
            // Single requires activation to schedule exactly one job on this web application.
            SPJobDefinition job = webApp.JobDefinitions.Cast<SPJobDefinition>().Single();
            // The job's name ends with the web application's name in parentheses.
            Assert.Equal("Talberen Workflow Timer Job- Feature activation(SharePoint - 80)", job.Name);
            Assert.IsType<SPOneTimeSchedule>(job.Schedule);
            // The job runs ten seconds later; its work is ActivationTimerJobTests'.
            job.Delete();
        }

        [Fact]
        public void SiteFeatureIsRefusedInCentralAdministration()
        {
            Guid siteFeature = new Guid(SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID);
            using (SPSite site = new SPSite("http://localhost:2010"))
            {
                // Any exception type counts, but its message must mention Central Administration.
                Exception refused = Assert.ThrowsAny<Exception>(() => site.Features.Add(siteFeature));
                Assert.Contains("Central Administration", refused.Message);
                // A refused activation must leave no feature behind in the site.
                Assert.Null(site.Features[siteFeature]);
            }
        }

        [Fact]
        public void InstallingTheFeatureRegistersTheListFeaturesAndPutsTheLoggingFilesInPlace()
        {
            // The feature's manifest in the hive, and the hive's logging files and folders, as the solution deploys them.
            string hive = Path.Combine(folder, "hive");
            Directory.CreateDirectory(Path.Combine(hive, "TEMPLATE", "FEATURES", "RaltaFenParent"));
            File.WriteAllText(Path.Combine(hive, "TEMPLATE", "FEATURES", "RaltaFenParent", "Feature.xml"),
                "<Feature Id='" + SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID + "' Scope='WebApplication' ReceiverAssembly='ZenteVex' ReceiverClass='ZenteVex.SharePoint.Features.RaltaFenParentFeatureEventReceiver' />");
            Directory.CreateDirectory(Path.Combine(hive, "WorkflowRoot", "NlogFiles"));
            foreach (string name in new[] { "OWSTIMER.exe.nlog", "web.nlog", "w3wp.exe.nlog" })
                File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "NlogFiles", name), "<nlog />");
            foreach (string dir in new[] { "BIN", "ISAPI", Path.Combine("TEMPLATE", "LAYOUTS"), "inetsrv" })
                Directory.CreateDirectory(Path.Combine(hive, dir));
            // The IIS install path in the registry points at the hive's inetsrv folder, where one
            // of the logging files is copied. Writing under LocalMachine needs rights to that key.
            using (RegistryKey iis = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
                iis.SetValue("InstallPath", Path.Combine(hive, "inetsrv"));
            try
            {
                // Installing by the manifest path relative to TEMPLATE\FEATURES runs the
                // receiver's installation step.
                SPFarm.Local.FeatureDefinitions.Add("RaltaFenParent\\Feature.xml", new Guid(SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID), true);
            }
            finally
            {
                // The key is removed even if installing throws. Passing false means a key that is
                // already gone is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\InetStp", false);
            }

            foreach (string feature in new[] { SVCoreUtility.PROCESSCONTROLLEDFORMLISTFEATUREGUID, SVCoreUtility.PROCESSCONTROLLEDDOCUMENTLIBRARYFEATUREGUID,
                SVCoreUtility.PROCESSSTATUSLISTFEATUREGUID, SVCoreUtility.ASSIGNMENTSTATUSLISTFEATUREGUID })
                Assert.NotNull(SPFarm.Local.FeatureDefinitions[new Guid(feature)]);
            // OWSTIMER goes to BIN, web.nlog to ISAPI and LAYOUTS, and w3wp to LAYOUTS and
            // inetsrv. The message argument names the copy that is missing.
            foreach (string copy in new[] { Path.Combine("BIN", "OWSTIMER.exe.nlog"), Path.Combine("ISAPI", "web.nlog"),
                Path.Combine("TEMPLATE", "LAYOUTS", "web.nlog"), Path.Combine("TEMPLATE", "LAYOUTS", "w3wp.exe.nlog"), Path.Combine("inetsrv", "w3wp.exe.nlog") })
                Assert.True(File.Exists(Path.Combine(hive, copy)), copy);
        }
    }
}
