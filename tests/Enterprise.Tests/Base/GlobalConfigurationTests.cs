using System.IO;
using Xunit;
using System.Xml;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Base
{
    public class GlobalConfigurationTests
    {
        static string WriteConfig(string path, string localUrl, string password)
        {
            File.WriteAllText(path, "<configuration><appSettings>"
                + "<add key=\"LocalUrl\" value=\"" + localUrl + "\" />"
                + "<add key=\"EMailApprovalPassword\" value=\"" + password + "\" />"
                + "<add key=\"PlainPassword\" value=\"plain\" />"
                + "</appSettings></configuration>");
            return path;
        }

        [Fact]
        public void ConfigurationFileGivesValuesAndDecryptsProtectedOnes()
        {
            string path = Path.Combine(Path.GetTempPath(), "zentevex-" + Path.GetRandomFileName() + ".config");
            // The password is stored protected, so GetValue returns the stored text and only
            // GetPValue gives the plain one.
            string protectedValue = Protect.EncryptSring(Protect.ToSecureString("s3cret"));
            WriteConfig(path, "http://127.0.0.1/", protectedValue);

            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path);
            // Key lookup ignores case: the file writes "LocalUrl".
            Assert.Equal("http://127.0.0.1/", configuration.GetValue("localurl"));
            Assert.Equal(protectedValue, configuration.GetValue("EMailApprovalPassword"));
            Assert.Equal("s3cret", configuration.GetPValue("EMailApprovalPassword"));
            // A value that was never protected comes back from GetPValue unchanged.
            Assert.Equal("plain", configuration.GetPValue("PlainPassword"));
            Assert.Null(configuration.GetValue("TempDirectory"));
            // The second argument is what comes back when the key is absent.
            Assert.Equal("0.00:05:00", configuration.GetValue("ConfiguratorCacheTTL", "0.00:05:00"));
            Assert.Equal(path, configuration.GetPath());

            // The file is read once and kept while it is unchanged; a later change shows at once.
            Assert.Same(configuration, GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path));
            WriteConfig(path, "http://127.0.0.1:8080/", protectedValue);
            File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddSeconds(1));   // later than the file system's clock tick of the first write
            Assert.Equal("http://127.0.0.1:8080/", GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path).GetValue("LocalUrl"));
            File.Delete(path);
        }

        [Fact]
        public void ConfiguratorSavesTheGlobalConfigurationToItsFileWithABackup()
        {
            string path = Path.Combine(Path.GetTempPath(), "zentevex-" + Path.GetRandomFileName() + ".config");
            WriteConfig(path, "http://127.0.0.1/", "plain");
            SVConfiguration svConfig = new SVConfiguration(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path));

            XmlDocument doc = svConfig.LoadZenteVexConfig();
            ((XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='LocalUrl']")).SetAttribute("value", "http://127.0.0.1:8080/");
            svConfig.UpdateZenteVexConfig(doc);

            // The pattern accepts any middle part, so the test does not depend on how the backup
            // name is stamped.
            string[] backups = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + ".*.zentevex");
            Assert.Single(backups);
            Assert.Contains("value=\"http://127.0.0.1/\"", File.ReadAllText(backups[0]));
            // Read straight from the file rather than through the factory's kept instance, so this
            // checks what was saved.
            Assert.Equal("http://127.0.0.1:8080/", GlobalConfigurationImpl.LoadFromFile(path).GetValue("LocalUrl"));
            File.Delete(backups[0]);
            File.Delete(path);
        }
    }
}
