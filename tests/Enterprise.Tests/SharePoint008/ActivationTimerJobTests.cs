using System;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SharePoint.SPTimerJob;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The one-time timer jobs that the web application feature schedules, run by the timer service
    /// of the SharePoint stand-in: activation installs the hive's WorkflowRoot into the web
    /// application's folder and puts the error module and the WSS_ZenteVex trust level into its
    /// web.config; deactivation takes both out again. (Its last step, the folders' Windows access
    /// rules, is not supported under Mono: the timer service logs that failure, after the marker.)
    /// </summary>
    [Collection("SharePoint farm")]
    public class ActivationTimerJobTests : IDisposable
    {
        const string Site = "http://localhost/sites/activation";
        readonly ZenteVexConfiguration configuration;
        readonly string folder;
        readonly string wwwRoot;

        public ActivationTimerJobTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            folder = configuration.Folder;
            // The web application's folder is a subfolder, so what activation installs can be told
            // apart from the hive beside it.
            wwwRoot = Path.Combine(folder, "80");
            Directory.CreateDirectory(Path.Combine(wwwRoot, "bin"));
            // The starting web.config has one foreign module and the WSS_Minimal trust, so the
            // test can check that activation puts its own module first and that deactivation
            // restores both.
            File.WriteAllText(Path.Combine(wwwRoot, "web.config"),
                "<configuration><system.webServer><modules><add name='Session' type='Session' /></modules></system.webServer>"
                + "<system.web><securityPolicy><trustLevel name='WSS_Minimal' policyFile='" + Path.Combine(folder, "wss_minimaltrust.config") + "' /></securityPolicy>"
                + "<trust level='WSS_Minimal' originUrl='' /></system.web></configuration>");
            // The trust level in web.config points at this policy file; the WSS_ZenteVex policy
            // made from it is checked under the hive's CONFIG folder.
            File.WriteAllText(Path.Combine(folder, "wss_minimaltrust.config"),
                "<configuration><mscorlib><security><policy><PolicyLevel version='1'><SecurityClasses /><NamedPermissionSets><PermissionSet class='NamedPermissionSet' version='1' Name='SPRestricted' /></NamedPermissionSets>"
                + "<CodeGroup class='FirstMatchCodeGroup' version='1' PermissionSetName='Nothing' /></PolicyLevel></policy></security></mscorlib></configuration>");
            // The hive beside the farm file, as the installer lays it out.
            string hive = Path.Combine(folder, "hive");
            Directory.CreateDirectory(Path.Combine(hive, "CONFIG"));
            Directory.CreateDirectory(Path.Combine(hive, "WorkflowRoot", "wwwRoot", "zentevex", "scripts"));
            File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "wwwRoot", "zentevex", "scripts", "sv.js"), "// sv");
            Directory.CreateDirectory(Path.Combine(hive, "WorkflowRoot", "WebParts", "wpcatalog"));
            File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "WebParts", "wpcatalog", "AdminWebPart.dwp"), "<WebPart />");
            // This is a file in the web part catalog that is not a .dwp, so it must not be copied.
            File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "WebParts", "wpcatalog", "readme.txt"), "not a web part");
            Directory.CreateDirectory(Path.Combine(hive, "WorkflowRoot", "NlogFiles"));
            File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "NlogFiles", "web.nlog"), "<nlog />");
            File.WriteAllText(Path.Combine(hive, "WorkflowRoot", "NlogFiles", "w3wp.exe.nlog"), "<nlog />");
            // Here Path is the web application's own folder rather than {folder}.
            configuration.Farm("<Farm><WebApplication Id='5a1e0000-0000-4000-8000-0000000000e1' Name='SharePoint - 80' Url='http://localhost' Path='" + wwwRoot + "'>"
                + "<Site Url='" + Site + "'><Web Name='' Title='Activation' /></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        static void RunNow(SPJobDefinition job)
        {
            // The assertions read the files right after this, so they expect the job to have run
            // by the time Update returns.
            job.Schedule = new SPOneTimeSchedule(DateTime.Now);
            job.Update();
        }

        static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        [Fact]
        public void ActivationInstallsTheWorkflowRootAndDeactivationTakesTheWebConfigChangesOut()
        {
            SPWebApplication webApp;
            using (SPSite site = new SPSite(Site))
                webApp = site.WebApplication;

            RunNow(new WFTimerJobActivation(WFTimerJobActivation.JobName + "(" + webApp.Name + ")", webApp));

            Assert.True(File.Exists(Path.Combine(wwwRoot, "zentevex", "scripts", "sv.js")));
            Assert.True(Directory.Exists(Path.Combine(wwwRoot, "zentevex", "form")));
            Assert.True(File.Exists(Path.Combine(wwwRoot, "wpcatalog", "AdminWebPart.dwp")));
            Assert.False(File.Exists(Path.Combine(wwwRoot, "wpcatalog", "readme.txt")));
            Assert.True(File.Exists(Path.Combine(wwwRoot, "bin", "web.nlog")));
            XmlDocument config = Load(Path.Combine(wwwRoot, "web.config"));
            // add[1]: the error module must come before any module already present.
            Assert.Equal("BelraTor", config.SelectSingleNode("/configuration/system.webServer/modules/add[1]/@name").Value);
            Assert.Equal("WSS_ZenteVex", config.SelectSingleNode("/configuration/system.web/trust/@level").Value);
            Assert.NotNull(Load(Path.Combine(folder, "hive", "CONFIG", "wss_zentevex.config")).SelectSingleNode("//CodeGroup[@PermissionSetName='ZenteVexCustomTrust']/IMembershipCondition[@Url='$AppDirUrl$/bin/ZenteVex.dll']"));

            // The marker makes a second run leave the folder alone.
            File.Delete(Path.Combine(wwwRoot, "zentevex", "scripts", "sv.js"));
            // With the marker file in place, this run must not copy the deleted script back.
            RunNow(new WFTimerJobActivation(WFTimerJobActivation.JobName + "(" + webApp.Name + ")", webApp));
            Assert.False(File.Exists(Path.Combine(wwwRoot, "zentevex", "scripts", "sv.js")));

            RunNow(new WFTimerJobDeactivation(WFTimerJobDeactivation.JobName + "(" + webApp.Name + ")", webApp));

            config = Load(Path.Combine(wwwRoot, "web.config"));
            Assert.Null(config.SelectSingleNode("/configuration/system.webServer/modules/add[@name='BelraTor']"));
            // Deactivation removes only its own module and leaves the others.
            Assert.NotNull(config.SelectSingleNode("/configuration/system.webServer/modules/add[@name='Session']"));
            Assert.Equal("WSS_Minimal", config.SelectSingleNode("/configuration/system.web/trust/@level").Value);
            Assert.False(File.Exists(Path.Combine(wwwRoot, "bin", "web.nlog")));
            // The marker file stays after deactivation and records the workflow as no longer
            // installed.
            Assert.Equal("false", Load(Path.Combine(wwwRoot, "WFTimerJobActivation.xml")).SelectSingleNode("/TimerJob/Workflow/@Installed").Value);
        }
    }
}
