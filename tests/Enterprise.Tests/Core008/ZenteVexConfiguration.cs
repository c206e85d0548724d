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
        /// <summary>The workflow database where nothing listens (port 1 of this machine) and the installer's SharePoint account.</summary>
        public const string UnreachableDatabase =
            "<add key='SqlConnection' value='Server=127.0.0.1,1;Database=WF;Integrated Security=false;User ID=wf;Password=wf;Connect Timeout=1' />"
            + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />";
        public const string Version = "core008-tests";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "core008-" + Path.GetRandomFileName());
        readonly object previousVersion;
        string previousFarm;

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

        /// <summary>farm.xml in the folder ({folder} stands for it), named by SHAREPOINT_FARM until Dispose; its path.</summary>
        public string Farm(string theFarm)
        {
            string farm = Path.Combine(Folder, "farm.xml");
            File.WriteAllText(farm, theFarm.Replace("{folder}", Folder));
            if (previousFarm == null)
                previousFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM") ?? "";
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
            return farm;
        }

        /// <summary>A farm of one web application on http://localhost in the folder, holding the given sites.</summary>
        public string Farm(string theWebApplicationId, string theSites)
        {
            return Farm("<Farm><WebApplication Id='" + theWebApplicationId + "' Name='SharePoint - 80' Url='http://localhost' Path='{folder}'>"
                + theSites + "</WebApplication></Farm>");
        }

        public void Dispose()
        {
            if (previousFarm != null)
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", previousFarm == "" ? null : previousFarm);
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
