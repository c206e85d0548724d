// Added: part of the frame (Program, InstallerForm, InstallerControl, InstallConfiguration) that stands in for the
// installer framework hosting the product's installer pages. That framework's system-check, target, installing and
// finished pages are not in the first commit, so the wizard is the licence page and the two database pages and
// deploys nothing: the product's deployment helpers (CompatibilityDeployer, MergeZentevexConfigImpl,
// Helper.WaitForTimerJob) are not called.
using System;
using System.Configuration;
using System.IO;
using Microsoft.SharePoint.Administration;
using ZenteVex.WFDatabaseConfigurator;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// The installer's settings, read from its App.config, and what is installed now, read from
    /// the farm and the registry.
    /// </summary>
    public static class InstallConfiguration
    {
        private static double jobTimeoutSpan = Convert.ToDouble(ConfigurationManager.AppSettings["JobTimeoutSpan"]);

        /// <summary>
        /// Minutes to wait for a solution timer job.
        /// </summary>
        public static double JobTimeoutSpan
        {
            get { return jobTimeoutSpan; }
            set { jobTimeoutSpan = value; }
        }

        public static Guid SolutionId
        {
            get { return new Guid(ConfigurationManager.AppSettings["SolutionId"]); }
        }

        public static string SolutionTitle
        {
            get { return ConfigurationManager.AppSettings["SolutionTitle"]; }
        }

        public static Version InstallerVersion
        {
            get { return new Version(ConfigurationManager.AppSettings["InstallerVersion"]); }
        }

        /// <summary>
        /// The version the farm records for the deployed solution; null when none is recorded.
        /// </summary>
        public static Version InstalledSolutionVersion
        {
            get
            {
                string strVersion = new SharepointFarmInteractions().GetFarmProperty("TalberenWFVersion", false);
                return string.IsNullOrEmpty(strVersion) ? null : new Version(strVersion);
            }
        }

        public static Version InstalledToolVersion
        {
            get { return new Version(RegistryManager.GetKey("Version")); }
        }

        public static bool SolutionInstalled
        {
            get { return SPFarm.Local.Solutions[SolutionId] != null; }
        }

        /// <summary>
        /// Path of the licence text, relative to the installer's folder.
        /// </summary>
        public static string EULA
        {
            get { return GetPath("EULA"); }
        }

        /// <summary>
        /// Folder of the database scripts and configuration files, relative to the installer's folder.
        /// </summary>
        public static string DBScriptsPath
        {
            get { return GetPath("DBScriptsPath"); }
        }

        /// <summary>
        /// Puts the solution title in place of {0}.
        /// </summary>
        public static string FormatString(string str)
        {
            return string.Format(str, SolutionTitle);
        }

        private static string GetPath(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }
    }
}
