using System.IO;
using Microsoft.Win32;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that sets string values under a key of HKEY_LOCAL_MACHINE; Uninstall
	/// deletes them.
	/// </summary>
	public class InstallationStepAddRegistryValuesImpl : IInstallationStep
	{
		public InstallationStepAddRegistryValuesImpl()
		{
		}

		public InstallationStepAddRegistryValuesImpl(string theKeyName, string[] theNames, string[] theValues, bool isDryRun)
		{
			this.keyName = theKeyName;
			this.names = theNames;
			this.values = theValues;
			this.dryRun = isDryRun;
		}

		public string KeyName
		{
			get { return this.keyName; }
			set { this.keyName = value; }
		}

		public string[] Names
		{
			get { return this.names; }
			set { this.names = value; }
		}

		public string[] Values
		{
			get { return this.values; }
			set { this.values = value; }
		}

		public void Install(TextWriter theLog)
		{
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Add Registry Values under '" + this.keyName + "'");
				return;
			}
			// CreateSubKey opens the key if it already exists, so existing values with the same
			// names are overwritten.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(this.keyName);
			// Names and Values pair by index. A shorter Values array throws part way, after the
			// earlier values are already set.
			for (int i = 0; i < this.names.Length; i++)
			{
				key.SetValue(this.names[i], this.values[i]);
				theLog.WriteLine("Set registry value '" + this.keyName + "\\" + this.names[i] + "'.");
			}
			key.Close();
		}

		public void Uninstall(TextWriter theLog)
		{
			if (this.dryRun)
				return;
			// The key is opened for writing, which DeleteValue needs.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(this.keyName, true);
			if (key != null)
			{
				foreach (string name in this.names)
					key.DeleteValue(name, false);
				key.Close();
			}
		}

		#region Private attributes
		private string keyName;
		private string[] names;
		private string[] values;
		private bool dryRun;
		#endregion
	}
}
