using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SVConfigurator;
using Xunit;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Programs
{
    /// <summary>
    /// SVConfigurator on a server of the SharePoint stand-in (needs a display: build.sh runs the tests under Xvfb):
    /// Load reads the configuration file in the web application's folder and the site's lists and subsites, and a
    /// key added to the global configuration is saved to that file.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ConfiguratorTests
    {
        static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        const string Version = "configurator-tests";

        [Fact]
        public void LoadShowsTheServerAndSaveWritesAnAddedKeyToItsConfigurationFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "configurator-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string farm = Path.Combine(folder, "farm.xml");
            File.WriteAllText(farm,
                "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost' Path='" + folder + "'>"
                + "<Site Url='http://localhost/sites/cfg'><Web Name='' Title='Config'>"
                + "<List Title='Orders' Url='Lists/Orders' Template='100' />"
                + "<List Title='Hidden Cache' Url='Lists/Cache' Template='100' Hidden='true' />"
                + "<Web Name='team' Title='Team'><List Title='Tasks' Url='Lists/Tasks' Template='107' /></Web>"
                + "</Web></Site></WebApplication></Farm>");
            string config = Path.Combine(folder, "zentevex.config");
            File.WriteAllText(config, "<configuration><appSettings>"
                + "<add key=\"LocalUrl\" value=\"http://localhost/sites/cfg\" /><add key=\"UseSharePointToken\" value=\"false\" />"
                + "</appSettings></configuration>");
            string previousFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
            // The server's configuration file, named in the registry as the installer does.
            object previousVersion;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
            {
                previousVersion = key.GetValue("CurrentVersion");
                key.SetValue("CurrentVersion", Version);
                using (RegistryKey version = key.CreateSubKey(Version))
                    version.SetValue("ConfigFile0", config);
            }
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
            try
            {
                using (ConfigForm form = new ConfigForm(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                {
                    form.Show();
                    Find<TextBox>(form, "siteURL").Text = "http://localhost/sites/cfg";
                    Find<Button>(form, "RetrieveSite").PerformClick();
                    Assert.Equal("", Find<StatusBar>(form, "statusBar1").Text);

                    TreeView tree = Find<TreeView>(form, "siteTree");
                    Assert.Equal("ZenteVex.Config", tree.SelectedNode.Text);
                    TreeNode site = tree.Nodes[1];
                    Assert.Equal(new[] { "Orders", "team" }, new[] { site.Nodes[0].Text, site.Nodes[1].Text });
                    Assert.Equal(2, site.Nodes.Count);
                    Assert.Equal("Tasks", site.Nodes[1].Nodes[0].Text);

                    // The global node shows the server's file, a true/false value as a Boolean.
                    object shown = Find<PropertyGrid>(form, "configProp").SelectedObject;
                    PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(shown);
                    Assert.Equal("http://localhost/sites/cfg", keys["LocalUrl"].GetValue(shown));
                    Assert.Equal("appSettings", keys["LocalUrl"].Category);
                    Assert.Equal(false, keys["UseSharePointToken"].GetValue(shown));

                    Find<TextBox>(form, "keyBox").Text = "TempDirectory";
                    Find<TextBox>(form, "valueBox").Text = folder;
                    Find<Button>(form, "addKey").PerformClick();
                    Find<Button>(form, "saveButt").PerformClick();
                }
                IGlobalConfiguration saved = GlobalConfigurationImpl.LoadFromFile(config);
                Assert.Equal(folder, saved.GetValue("TempDirectory"));
                Assert.Equal("http://localhost/sites/cfg", saved.GetValue("LocalUrl"));
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
                {
                    key.DeleteSubKeyTree(Version, false);
                    if (previousVersion != null)
                        key.SetValue("CurrentVersion", previousVersion);
                    else
                        key.DeleteValue("CurrentVersion", false);
                }
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", previousFarm);
                Directory.Delete(folder, true);
            }
        }
    }
}
