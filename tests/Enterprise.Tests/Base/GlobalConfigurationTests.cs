using System.IO;
using Xunit;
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
            string protectedValue = Protect.EncryptSring(Protect.ToSecureString("s3cret"));
            WriteConfig(path, "http://127.0.0.1/", protectedValue);

            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path);
            Assert.Equal("http://127.0.0.1/", configuration.GetValue("localurl"));
            Assert.Equal(protectedValue, configuration.GetValue("EMailApprovalPassword"));
            Assert.Equal("s3cret", configuration.GetPValue("EMailApprovalPassword"));
            Assert.Equal("plain", configuration.GetPValue("PlainPassword"));
            Assert.Null(configuration.GetValue("TempDirectory"));
            Assert.Equal("0.00:05:00", configuration.GetValue("ConfiguratorCacheTTL", "0.00:05:00"));
            Assert.Equal(path, configuration.GetPath());

            // The file is read once; a change shows only after the configuration is invalidated.
            WriteConfig(path, "http://127.0.0.1:8080/", protectedValue);
            Assert.Same(configuration, GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path));
            configuration.Invalidate();
            Assert.Equal("http://127.0.0.1:8080/", GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(path).GetValue("LocalUrl"));
            File.Delete(path);
        }
    }
}
