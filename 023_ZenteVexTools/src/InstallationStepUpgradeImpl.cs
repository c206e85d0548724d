using System.IO;
using Microsoft.Win32;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Upgrade of a registered installation: when the version under Software\ZenteVex is the one
	/// the step upgrades from, its settings are copied to the new version's key and the new version
	/// becomes CurrentVersion. Uninstall makes the old version current again.
	/// </summary>
	public abstract class InstallationStepUpgradeCommon : IInstallationStepCommon, IInstallationStep
	{
		private string version;
		private string previousVersion;
		/// <summary>
		/// previousVersion is set only by a real Install that upgraded; Uninstall relies on it, so
		/// Uninstall after a dry run, a skipped Install or on a new instance does nothing.
		/// </summary>
		private bool dryRun;

		protected InstallationStepUpgradeCommon()
		{
		}

		protected InstallationStepUpgradeCommon(string theVersion, bool isDryRun)
		{
			this.version = theVersion;
			this.dryRun = isDryRun;
		}

		/// <summary>
		/// The version upgraded to.
		/// </summary>
		public string Version
		{
			get { return version; }
			set { version = value; }
		}

		public string PreviousVersion
		{
			get { return previousVersion; }
			set { previousVersion = value; }
		}

		/// <summary>
		/// True when the installed version is the one this step upgrades from.
		/// </summary>
		protected abstract bool UpgradesFrom(string theInstalledVersion);

		public void Install(TextWriter theLog)
		{
			string installedVersion = GetInstalledVersion();
			// The version is checked before the dry-run flag, so a dry run also logs whether this
			// step would apply.
			if (installedVersion == null || !UpgradesFrom(installedVersion))
			{
				theLog.WriteLine("Installed version '" + installedVersion + "' is not upgraded by " + GetType().Name + ".");
				return;
			}
			if (dryRun)
			{
				theLog.WriteLine("Dry Run upgrade from '" + installedVersion + "' to '" + version + "'.");
				return;
			}
			// Software\ZenteVex under LocalMachine must already exist and be writable by the
			// installer.
			RegistryKey zenteVexKey = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex", true);
			RegistryKey oldKey = zenteVexKey.OpenSubKey(installedVersion);
			// When the old version has no key, the new key is still created, with no values.
			RegistryKey newKey = zenteVexKey.CreateSubKey(version);
			if (oldKey != null)
			{
				foreach (string name in oldKey.GetValueNames())
					newKey.SetValue(name, oldKey.GetValue(name), oldKey.GetValueKind(name));
				oldKey.Close();
			}
			newKey.Close();
			// CurrentVersion switches only after the values are copied.
			zenteVexKey.SetValue("CurrentVersion", version);
			zenteVexKey.Close();
			previousVersion = installedVersion;
			theLog.WriteLine("Upgraded the registered version from '" + installedVersion + "' to '" + version + "'.");
		}

		public void Uninstall(TextWriter theLog)
		{
			if (previousVersion != null)
			{
				RegistryKey zenteVexKey = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex", true);
				zenteVexKey.SetValue("CurrentVersion", previousVersion);
				// The old version's key is never touched, so pointing CurrentVersion back restores
				// it; false makes a missing new key no error.
				zenteVexKey.DeleteSubKeyTree(version, false);
				zenteVexKey.Close();
				theLog.WriteLine("Restored the registered version '" + previousVersion + "'.");
			}
		}
	}

	public class InstallationStep10To20UpgradeImpl : InstallationStepUpgradeCommon
	{
		public InstallationStep10To20UpgradeImpl() { }
		public InstallationStep10To20UpgradeImpl(string theVersion, bool isDryRun) : base(theVersion, isDryRun) { }
		/// <summary>
		/// A prefix test: "1.0" and "1.0.4" both qualify.
		/// </summary>
		protected override bool UpgradesFrom(string theInstalledVersion) { return theInstalledVersion.StartsWith("1.0"); }
	}

	public class InstallationStep30To32UpgradeImpl : InstallationStepUpgradeCommon
	{
		public InstallationStep30To32UpgradeImpl() { }
		public InstallationStep30To32UpgradeImpl(string theVersion, bool isDryRun) : base(theVersion, isDryRun) { }
		protected override bool UpgradesFrom(string theInstalledVersion) { return theInstalledVersion.StartsWith("3.0"); }
	}

	public class InstallationStep40To41UpgradeImpl : InstallationStepUpgradeCommon
	{
		public InstallationStep40To41UpgradeImpl() { }
		public InstallationStep40To41UpgradeImpl(string theVersion, bool isDryRun) : base(theVersion, isDryRun) { }
		protected override bool UpgradesFrom(string theInstalledVersion) { return theInstalledVersion.StartsWith("4.0"); }
	}

	/// <summary>
	/// Upgrades 5.0 build 32 to build 33.
	/// </summary>
	public class InstallationStep5032To5033UpgradeImpl : InstallationStepUpgradeCommon
	{
		public InstallationStep5032To5033UpgradeImpl() { }
		public InstallationStep5032To5033UpgradeImpl(string theVersion, bool isDryRun) : base(theVersion, isDryRun) { }
		/// <summary>
		/// A 5.0 build 32 installation also satisfies InstallationStep50To60UpgradeImpl, whose test
		/// is the prefix alone. The build is compared as the string "32".
		/// </summary>
		protected override bool UpgradesFrom(string theInstalledVersion) { return theInstalledVersion.StartsWith("5.0") && GetInstalledBuild() == "32"; }
	}

	public class InstallationStep50To60UpgradeImpl : InstallationStepUpgradeCommon
	{
		public InstallationStep50To60UpgradeImpl() { }
		public InstallationStep50To60UpgradeImpl(string theVersion, bool isDryRun) : base(theVersion, isDryRun) { }
		protected override bool UpgradesFrom(string theInstalledVersion) { return theInstalledVersion.StartsWith("5.0"); }
	}
}
