using System.EnterpriseServices.Internal;
using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that puts an assembly into the global assembly cache; Uninstall takes it out.
	/// </summary>
	public class InstallationStepGacInstallImpl : IInstallationStep
	{
		public InstallationStepGacInstallImpl()
		{
		}

		public InstallationStepGacInstallImpl(string theAssemblyFilename, bool isDryRun)
		{
			this.assemblyFilename = theAssemblyFilename;
			this.dryRun = isDryRun;
		}

		public string AssemblyFilename
		{
			get { return this.assemblyFilename; }
			set { this.assemblyFilename = value; }
		}

		/// <summary>
		/// The dry-run flag comes only from the second constructor.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			if (!this.dryRun)
			{
				// GacInstall takes the assembly's file path; a new Publish helper is made for each
				// call.
				new Publish().GacInstall(this.assemblyFilename);
				theLog.WriteLine("Installed '" + this.assemblyFilename + "' in the GAC.");
			}
			else
				theLog.WriteLine("Dry Run GAC install: '" + this.assemblyFilename + "'");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Uninstall on a dry run does nothing and, unlike Install, logs nothing.
			if (!this.dryRun)
			{
				new Publish().GacRemove(this.assemblyFilename);
				theLog.WriteLine("Removed '" + this.assemblyFilename + "' from the GAC.");
			}
		}

		#region Private attributes
		private string assemblyFilename;
		private bool dryRun;
		#endregion
	}
}
