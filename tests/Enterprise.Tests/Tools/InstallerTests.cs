/*
 * Tests for the installer tools: the wizard pages driven through their controls in a shown form,
 * the plugin-registry merge, an install and uninstall round trip of file steps, and the localized
 * name of the built-in users group. They also cover how the database configurator stores, reads
 * back and logs a farm connection string. The file tests work in a fresh temporary directory. The
 * farm tests write to the local farm's property bag, and the logging test swaps the NLog
 * configuration and restores it in a finally block.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using CodePlex.SharePointInstaller;
using Xunit;
using ZenteVex.Tools;

namespace Enterprise.Tests.Tools
{
    // The installer's wizard pages, shown in its own form (needs a display: build.sh runs the tests under Xvfb).
    public class InstallerPageTests
    {
        /// <summary>
        /// Controls.Find with true searches the whole control tree and returns an array; indexing
        /// [0] throws IndexOutOfRangeException when no control has that name.
        /// </summary>
        static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true)[0];

        /// <summary>
        /// The page is added to the form's content and the form is shown, so the page's handlers
        /// and the form's navigation buttons respond; the caller disposes the form.
        /// </summary>
        static InstallerForm Show(InstallerControl page)
        {
            var form = new InstallerForm();
            form.ContentControls.Add(page);
            form.Show();
            return form;
        }

        [Fact]
        public void LicencePageEnablesNextOnlyOnceAccepted()
        {
            using (var form = Show(new WFEULAControl()))
            {
                var next = Find<Button>(form, "nextButton");
                // Next starts disabled until the licence is accepted.
                Assert.False(next.Enabled);
                Find<RadioButton>(form, "radioButtonAccept").Checked = true;
                Assert.True(next.Enabled);
                // Switching back to reject disables Next again, so its state follows the current
                // choice rather than staying on after the first acceptance.
                Find<RadioButton>(form, "radioButtonReject").Checked = true;
                Assert.False(next.Enabled);
            }
        }

        [Fact]
        public void DatabasePageBuildsTheConnectionStringFromItsFields()
        {
            using (var form = Show(new WFDatabaseConfigurationControl()))
            {
                Find<TextBox>(form, "txtDatabaseInstance").Text = "db01\\WF";
                Find<TextBox>(form, "txtPassword").Text = "s3cret ";
                // Clicking Next writes the connection string to the form's configuration. The
                // builder parses it back so the test compares values by key, not string layout.
                Find<Button>(form, "nextButton").PerformClick();

                var cs = new SqlConnectionStringBuilder(form.CurrentWFConfigurtions.WFConnectionString);
                Assert.Equal("db01\\WF", cs.DataSource);
                // Catalog and user id are never typed in this test, so these are the page's
                // defaults.
                Assert.Equal("zentevex", cs.InitialCatalog);
                Assert.Equal("svdb", cs.UserID);
                // The trailing space survives, so the password is not trimmed.
                Assert.Equal("s3cret ", cs.Password);
                // The credentials go in as SQL authentication, not integrated security.
                Assert.False(cs.IntegratedSecurity);
            }
        }

        [Fact]
        public void DatabasePageKeepsNextDisabledWhileARequiredFieldIsBlank()
        {
            using (var form = Show(new WFDatabaseConfigurationControl()))
            {
                var next = Find<Button>(form, "nextButton");
                Find<TextBox>(form, "txtPassword").Text = "pw";
                // An instance name of only spaces counts as blank.
                Find<TextBox>(form, "txtDatabaseInstance").Text = "   ";
                Assert.False(next.Enabled);
                Find<TextBox>(form, "txtDatabaseInstance").Text = "db01";
                Assert.True(next.Enabled);
                // With Windows authentication chosen, Next goes back to disabled even though both
                // text fields hold values.
                Find<RadioButton>(form, "radioWindows").Checked = true;
                Assert.False(next.Enabled);
            }
        }
    }

    public class InstallerFileTests
    {
        static string TempDir()
        {
            // A random name keeps concurrent runs from sharing a directory.
            string dir = Path.Combine(Path.GetTempPath(), "tools-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void MergePluginDescMergesDeployedAndNewPlugins()
        {
            string dir = TempDir();
            string oldFile = Path.Combine(dir, "old.xml"), newFile = Path.Combine(dir, "new.xml");
            // Deployed registry: Zeta exists only here, and Beta has the old description and
            // parameters.
            File.WriteAllText(oldFile, @"<?xml version=""1.0""?><PluginRegistry>
  <Plugin Name=""Zeta"" Class=""Z"" Assembly=""A"" Description=""kept""><Parameters><P/></Parameters></Plugin>
  <Plugin Name=""Beta"" Class=""B"" Assembly=""A"" Description=""old""><Parameters><Old/></Parameters></Plugin></PluginRegistry>");
            // New registry: it replaces Beta and adds Alpha, whose attribute holds an apostrophe
            // that must survive the merge.
            File.WriteAllText(newFile, @"<PluginRegistry>
  <Plugin Name=""Beta"" Class=""B"" Assembly=""A"" Description=""new""><Parameters><New/></Parameters></Plugin>
  <Plugin Name=""Alpha"" Class=""It's"" Assembly=""A""/></PluginRegistry>");

            // The merge class is found by name through reflection. MergeFiles is called with a
            // fresh Guid string, the new file and the old file, and it returns the merged XML as a
            // string.
            Type type = typeof(InstallerForm).Assembly.GetType("CodePlex.SharePointInstaller.MergePluginDescImpl");
            string merged = (string)type.GetMethod("MergeFiles", new[] { typeof(string), typeof(string), typeof(string) })
                .Invoke(Activator.CreateInstance(type), new object[] { Guid.NewGuid().ToString(), newFile, oldFile });

            var doc = new XmlDocument();
            doc.LoadXml(merged);
            var plugins = doc.SelectNodes("/PluginRegistry/Plugin");
            // Plugins come out sorted by Name (Alpha, Beta, Zeta) whatever their order in the
            // inputs.
            Assert.Equal(new[] { "Alpha", "Beta", "Zeta" }, new[] { plugins[0].Attributes["Name"].Value, plugins[1].Attributes["Name"].Value, plugins[2].Attributes["Name"].Value });
            // For a plugin in both files, the new entry wins as a whole: its description, and its
            // Parameters replace the old ones instead of merging.
            Assert.Equal("new", plugins[1].Attributes["Description"].Value);
            Assert.NotNull(plugins[1].SelectSingleNode("Parameters/New"));
            Assert.Null(plugins[1].SelectSingleNode("Parameters/Old"));
            // A plugin found only in the deployed file is kept unchanged.
            Assert.Equal("kept", plugins[2].Attributes["Description"].Value);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InstallerMakesDirectoryAndCopiesFileThenUninstallRemovesThem()
        {
            string dir = TempDir();
            string source = Path.Combine(dir, "plugindesc.xml");
            File.WriteAllText(source, "<PluginRegistry/>");
            string target = Path.Combine(dir, "Config");
            string copy = Path.Combine(target, "plugindesc.xml");

            // Steps run in the order added, so the directory exists before the copy. Uninstall
            // undoes them: it removes the copy and the directory and leaves the source file.
            var installer = new SVInstaller();
            installer.AddStep(new InstallationStepMkdirImpl(target));
            installer.AddStep(new InstallationStepCopyFileImpl(source, copy));
            installer.Install(TextWriter.Null);
            Assert.Equal("<PluginRegistry/>", File.ReadAllText(copy));

            installer.Uninstall(TextWriter.Null);
            Assert.False(Directory.Exists(target));
            Assert.True(File.Exists(source));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GermanBuiltinUsersGroupCarriesItsBuiltinDomain()
        {
            // The thread culture is switched for this one call and restored in finally, so later
            // tests on this thread keep their culture.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // Under de-DE the group comes back in lower case with its built-in domain prefix.
                Assert.Equal("vordefiniert\\benutzer", ZenteVex.Tools.InstallationUtility.GetBuiltinUsersString());
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}

namespace Enterprise.Tests.Tools
{
    public class DatabaseConfiguratorFarmTests
    {
        [Fact]
        public void FarmPropertyIsStoredEncryptedAndReadBackPerWebApplication()
        {
            // A fresh web application id gives a property key unique to this run.
            string webAppId = Guid.NewGuid().ToString();
            var farm = new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(webAppId);
            const string cs = "Data Source=db01;Initial Catalog=zentevex;User ID=svdb;Password=pw";

            // The third argument asks for the value to be stored encrypted; the method reports
            // success with true.
            Assert.True(farm.SetFarmProperty("RaltaFenConnectionString", cs, true));

            // The farm property is keyed by the property name, an underscore and the web
            // application id.
            string stored = Microsoft.SharePoint.Administration.SPFarm.Local.Properties["RaltaFenConnectionString_" + webAppId].ToString();
            Assert.StartsWith("!~@/", stored);
            // The stored value carries the expected prefix and no plain-text password.
            Assert.DoesNotContain("Password=pw", stored);
            // A new instance with the same id decrypts to the original text, and
            // DBConnection.GetConnectionString reads the same property.
            Assert.Equal(cs, new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(webAppId).GetFarmProperty("RaltaFenConnectionString", true));
            Assert.Equal(cs, RaltaFen.SQL.DBConnection.GetConnectionString(webAppId));
            // An id with nothing stored yields an empty string, not null or an exception.
            Assert.Equal("", new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(Guid.NewGuid().ToString()).GetFarmProperty("RaltaFenConnectionString", true));
        }

        [Fact]
        public void StoredConnectionStringIsLoggedWithItsPasswordMasked()
        {
            // The memory target keeps each rendered message; a layout of only the message lets the
            // assertions match the text exactly.
            var log = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            var logging = new NLog.Config.LoggingConfiguration();
            logging.AddRuleForAllLevels(log);
            // The global NLog configuration is saved here and restored in finally, so other tests
            // log as before.
            NLog.Config.LoggingConfiguration previousLogging = NLog.LogManager.Configuration;
            NLog.LogManager.Configuration = logging;
            try
            {
                var farm = new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(Guid.NewGuid().ToString());
                // The database named before the password, by either of its keys.
                Assert.True(farm.SetFarmProperty("RaltaFenConnectionString", "Data Source=db01;Initial Catalog=zentevex;User ID=svdb;Password=secret", true));
                // This form uses Server and Database keywords and has a key after the password,
                // which must stay intact after the masked value.
                Assert.True(farm.SetFarmProperty("RaltaFenConnectionString", "Server=db01;Database=zentevex;User ID=svdb;Password=secret;Connect Timeout=30", true));

                Assert.Contains("PropertyValue:Data Source=db01;Initial Catalog=zentevex;User ID=svdb;Password=******", log.Logs);
                Assert.Contains("PropertyValue:Server=db01;Database=zentevex;User ID=svdb;Password=******;Connect Timeout=30", log.Logs);
                // No log line contains the password value in any form.
                Assert.DoesNotContain(log.Logs, l => l.Contains("secret"));
            }
            finally
            {
                NLog.LogManager.Configuration = previousLogging;
            }
        }
    }
}
