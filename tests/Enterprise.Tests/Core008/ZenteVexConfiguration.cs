using System;
using System.IO;
using Microsoft.Win32;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The product's global configuration file with the given settings ({folder} stands for the
    /// folder it is in), named in the registry as the installer does; removed on Dispose.
    /// </summary>
    public class ZenteVexConfiguration : IDisposable
    {
        const string Version = "core008-tests";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "core008-" + Path.GetRandomFileName());
        readonly object previousVersion;

        public ZenteVexConfiguration(string theSettings)
        {
            Directory.CreateDirectory(Folder);
            string config = Path.Combine(Folder, "zentevex.config");
            File.WriteAllText(config, "<configuration><appSettings>" + theSettings.Replace("{folder}", Folder) + "</appSettings></configuration>");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
            {
                previousVersion = key.GetValue("CurrentVersion");
                key.SetValue("CurrentVersion", Version);
                using (RegistryKey version = key.CreateSubKey(Version))
                    version.SetValue("ConfigFile0", config);
            }
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
        }

        public void Dispose()
        {
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration().Invalidate();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenteVex"))
            {
                key.DeleteSubKeyTree(Version, false);
                if (previousVersion != null)
                    key.SetValue("CurrentVersion", previousVersion);
                else
                    key.DeleteValue("CurrentVersion", false);
            }
            Directory.Delete(Folder, true);
        }
    }
}
