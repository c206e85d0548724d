using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.Tools;

namespace Enterprise.Tests.Tools
{
    /// <summary>
    /// Installer steps that edit the server's files, run from an installer script as SVInstaller keeps it (its steps
    /// serialized by type), installed and then uninstalled in reverse order.
    /// </summary>
    public class InstallerStepTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "tools-steps-" + Path.GetRandomFileName());

        public InstallerStepTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The installer as written to its script and read back.</summary>
        static SVInstaller Script(params IInstallationStep[] steps)
        {
            SVInstaller installer = new SVInstaller();
            foreach (IInstallationStep step in steps) installer.AddStep(step);
            // The serialize-and-read round trip means the steps run only with what their
            // serialized form keeps.
            XmlSerializer serializer = new XmlSerializer(typeof(SVInstaller));
            StringWriter script = new StringWriter();
            serializer.Serialize(script, installer);
            return (SVInstaller)serializer.Deserialize(new StringReader(script.ToString()));
        }

        [Fact]
        public void ScriptMergesThePluginsRegistersTheServicesAndUninstallPutsTheFilesBack()
        {
            string plugins = Write("plugindesc.xml", "<PluginRegistry>"
                + "<Plugin Name='Wait' Class='ZenteVex.Plugin.WaitPlugin' Assembly='DalsaLin' Description='old' Custom='kept'><Parameters><Old/></Parameters></Plugin>"
                + "<Plugin Name='Local' Class='Site.Local' Assembly='SitePlugins' /></PluginRegistry>");
            string shipped = Write("plugindesc.new.xml", "<PluginRegistry>"
                + "<Plugin Name='Wait' Class='ZenteVex.Plugin.WaitPlugin' Assembly='DalsaLin' Description='new' Custom='changed' />"
                + "<Plugin Name='CommandLine' Class='ZenteVex.Plugin.CommandLinePlugin' Assembly='DalsaLin'><Parameters><New/></Parameters></Plugin></PluginRegistry>");
            const string Disco = "<discovery xmlns=\"http://schemas.xmlsoap.org/disco/\">\r\n  <contractRef ref=\"lists\" />\r\n</discovery>\r\n";
            string disco = Write("spdisco.aspx", Disco);
            string web = Write("web.config", "<add key=\"Version\" value=\"5.0\" />");

            // Install runs the steps in this order; Uninstall undoes them in reverse.
            SVInstaller installer = Script(new InstallationStepMergePluginDescImpl(shipped, plugins, false),
                new InstallationStepSpdiscoImpl(disco), new InstallationStepReplaceStringImpl(web, "5.0", "6.0", false));
            StringWriter log = new StringWriter();
            installer.Install(log);

            XmlDocument merged = new XmlDocument();
            merged.Load(plugins);
            XmlNodeList all = merged.SelectNodes("/PluginRegistry/Plugin");
            // The merge orders plugins by name and keeps Local, which exists only in the site's
            // file.
            Assert.Equal(new[] { "CommandLine", "Local", "Wait" }, new[] { all[0].Attributes["Name"].Value, all[1].Attributes["Name"].Value, all[2].Attributes["Name"].Value });
            Assert.NotNull(all[0].SelectSingleNode("Parameters/New"));
            // The shipped description, the site's own attributes; the old parameters go even though the shipped plug-in has none.
            Assert.Equal("new", all[2].Attributes["Description"].Value);
            Assert.Equal("kept", all[2].Attributes["Custom"].Value);
            Assert.Null(all[2].SelectSingleNode("Parameters"));

            string registered = File.ReadAllText(disco);
            Assert.Contains("/_vti_bin/WFServices.asmx?wsdl", registered);
            // The service entry is inserted inside the discovery element, before its closing tag.
            Assert.True(registered.IndexOf("WFServices.asmx") < registered.IndexOf("</discovery>"));
            Assert.Equal("<add key=\"Version\" value=\"6.0\" />", File.ReadAllText(web));

            // Run again, the services are registered once.
            Script(new InstallationStepSpdiscoImpl(disco)).Install(log);
            Assert.Equal(registered, File.ReadAllText(disco));

            installer.Uninstall(log);
            // Uninstall restores the file exactly, CRLFs included.
            Assert.Equal(Disco, File.ReadAllText(disco));
            Assert.Equal("<add key=\"Version\" value=\"5.0\" />", File.ReadAllText(web));
        }

        [Fact]
        public void FormUpgradeKeepsTheVersionAnItemHoldsAndSetsItOnlyWhereEmpty()
        {
            using (ZenteVexConfiguration configuration = new ZenteVexConfiguration(""))
            {
                // A form library upgraded before: its SVVersion column is a text column.
                configuration.Farm("5a1e0000-0000-4000-8000-0000000000d1", "<Site Url='http://localhost/sites/upgrade'><Web Name='' Title='Upgrade'>"
                    + "<List Title='Requests' Url='Requests' Template='32111'><Field Name='SVDescription' Type='Text' /><Field Name='SVVersion' Type='Text' />"
                    + "<Item Id='1'><Value Name='Title'>Kept</Value><Value Name='SVVersion'>1024</Value></Item>"
                    + "<Item Id='2'><Value Name='Title'>Empty</Value></Item></List>"
                    + "<List Title='Forms' Url='Forms' Template='101'><Item Id='1'><File Name='Requests.xsn'>AA==</File></Item></List></Web></Site>");

                // The install log is discarded.
                Script(new InstallationStepUpgradeFormsImpl()).Install(new StringWriter());

                using (SPSite site = new SPSite("http://localhost/sites/upgrade"))
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists["Requests"];
                    // An item that already holds a version keeps it.
                    Assert.Equal("1024", Convert.ToString(list.GetItemById(1)["SVVersion"]));
                    // The form template's version, 1.0.
                    Assert.Equal("512", Convert.ToString(list.GetItemById(2)["SVVersion"]));
                }
            }
        }
    }
}
