using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using SVConfigurator;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Programs
{
    /// <summary>
    /// SVConfigurator on a server of the SharePoint stand-in (needs a display: build.sh runs the tests under Xvfb):
    /// Load reads the configuration file in the web application's folder and the site's lists and subsites, and a
    /// key added to the global configuration is saved to that file and shown by the next Load.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ConfiguratorTests
    {
        static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>A new window, as Main opens it, with the site loaded.</summary>
        static ConfigForm Loaded()
        {
            ConfigForm form = new ConfigForm(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration());
            form.Show();
            Find<TextBox>(form, "siteURL").Text = "http://localhost/sites/cfg";
            Find<Button>(form, "RetrieveSite").PerformClick();
            return form;
        }

        [Fact]
        public void LoadShowsTheServerAndSaveWritesAnAddedKeyToItsConfigurationFile()
        {
            using (ZenteVexConfiguration configuration = new ZenteVexConfiguration(
                "<add key=\"LocalUrl\" value=\"http://localhost/sites/cfg\" /><add key=\"UseSharePointToken\" value=\"false\" />"))
            {
                string folder = configuration.Folder, config = Path.Combine(folder, "zentevex.config");
                configuration.Farm(
                    "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost' Path='{folder}'>"
                    + "<Site Url='http://localhost/sites/cfg'><Web Name='' Title='Config'>"
                    + "<List Title='Orders' Url='Lists/Orders' Template='100' />"
                    + "<List Title='Hidden Cache' Url='Lists/Cache' Template='100' Hidden='true' />"
                    + "<Web Name='team' Title='Team'><List Title='Tasks' Url='Lists/Tasks' Template='107' /></Web>"
                    + "</Web></Site></WebApplication></Farm>");
                using (ConfigForm form = Loaded())
                {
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
                Assert.Contains("TempDirectory", File.ReadAllText(config));
                // Loaded again, the global node shows the saved file (in a new window: under Mono a second Load in the
                // same window first selects the site node, whose settings are in the workflow database).
                using (ConfigForm form = Loaded())
                {
                    object shown = Find<PropertyGrid>(form, "configProp").SelectedObject;
                    Assert.Equal(folder, TypeDescriptor.GetProperties(shown)["TempDirectory"]?.GetValue(shown));
                    Assert.Equal("http://localhost/sites/cfg", TypeDescriptor.GetProperties(shown)["LocalUrl"].GetValue(shown));
                }
            }
        }
    }
}
