using System;
using System.DirectoryServices;
using System.IO;
using ZenteVex.SVCore;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that creates a local Windows account. The password is kept encrypted
	/// (see Protect). Uninstall removes the account if this step created it.
	/// </summary>
	public class InstallationStepCreateAccountImpl : IInstallationStep
	{
		public InstallationStepCreateAccountImpl()
		{
		}

		public InstallationStepCreateAccountImpl(string theUsername, string thePassword, string theDescription, bool isDryRun)
		{
			this.username = theUsername;
			this.password = thePassword;
			this.description = theDescription;
			this.dryRun = isDryRun;
		}

		public string Username
		{
			get { return this.username; }
			set { this.username = value; }
		}

		public string Password
		{
			get { return this.password; }
			set { this.password = value; }
		}

		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public bool Executed
		{
			get { return this.executed; }
			set { this.executed = value; }
		}

		public void Install(TextWriter theLog)
		{
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Create Account: '" + this.username + "'");
				return;
			}
			DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
			DirectoryEntry user = machine.Children.Add(this.username, "user");
			// The password is decrypted only here. A value without the prefix is used as it
			// stands, and one that fails to decrypt becomes "".
			user.Invoke("SetPassword", new object[] { Protect.ToInsecureString(Protect.DecryptString(this.password)) });
			user.Invoke("Put", new object[] { "Description", this.description ?? string.Empty });
			// The account exists only after CommitChanges. A failure before this leaves executed
			// false, so Uninstall does nothing.
			user.CommitChanges();
			this.executed = true;
			theLog.WriteLine("Created account '" + this.username + "'.");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Only an account this step created is removed, and dry runs never set executed.
			// Executed is public, so a restored step can carry it.
			if (this.executed)
			{
				DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
				machine.Children.Remove(machine.Children.Find(this.username, "user"));
				theLog.WriteLine("Deleted account '" + this.username + "'.");
			}
		}

		#region Private attributes
		private string username;
		private string password;
		private string description;
		private bool executed;
		private bool dryRun;
		#endregion
	}
}
