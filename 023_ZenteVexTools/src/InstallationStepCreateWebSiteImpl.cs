using System.DirectoryServices;
using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that creates an IIS web site with the given identifier, port and root
	/// directory. Uninstall removes the site if this step created it.
	/// </summary>
	public class InstallationStepCreateWebSiteImpl : IInstallationStep
	{
		public InstallationStepCreateWebSiteImpl()
		{
		}

		public InstallationStepCreateWebSiteImpl(string theSiteName, int thePort, int theIdentifier, string theRootDirectory, bool isDryRun)
		{
			this.siteName = theSiteName;
			this.port = thePort;
			this.identifier = theIdentifier;
			this.rootDirectory = theRootDirectory;
			this.dryRun = isDryRun;
		}

		public string SiteName
		{
			get { return this.siteName; }
			set { this.siteName = value; }
		}

		public int Port
		{
			get { return this.port; }
			set { this.port = value; }
		}

		public int Identifier
		{
			get { return this.identifier; }
			set { this.identifier = value; }
		}

		public string RootDirectory
		{
			get { return this.rootDirectory; }
			set { this.rootDirectory = value; }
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
				theLog.WriteLine("Dry Run Create Web Site: '" + this.siteName + "' on port " + this.port + ".");
				return;
			}
			DirectoryEntry w3svc = new DirectoryEntry(W3svcPath);
			// The identifier becomes the site's metabase name, so it must not already be in use.
			DirectoryEntry site = w3svc.Children.Add(this.identifier.ToString(), "IIsWebServer");
			site.Properties["ServerComment"].Value = this.siteName;
			// IIS bindings read IP:port:host. For example, ":8080:" means all addresses on port
			// 8080, with any host header.
			site.Properties["ServerBindings"].Value = ":" + this.port + ":";
			site.CommitChanges();
			// Executed is set before the root directory is added, so Uninstall removes the site
			// even if adding the root fails.
			this.executed = true;
			DirectoryEntry root = site.Children.Add("Root", "IIsWebVirtualDir");
			root.Properties["Path"].Value = this.rootDirectory;
			root.CommitChanges();
			theLog.WriteLine("Created web site '" + this.siteName + "' (" + this.identifier + ") on port " + this.port + ".");
		}

		public void Uninstall(TextWriter theLog)
		{
			if (this.executed)
			{
				DirectoryEntry w3svc = new DirectoryEntry(W3svcPath);
				w3svc.Children.Remove(w3svc.Children.Find(this.identifier.ToString(), "IIsWebServer"));
				w3svc.CommitChanges();
				theLog.WriteLine("Deleted web site '" + this.siteName + "'.");
			}
		}

		#region Private attributes
		private const string W3svcPath = "IIS://localhost/W3SVC";
		private string siteName;
		private int port;
		private int identifier;
		private string rootDirectory;
		private bool executed;
		private bool dryRun;
		#endregion
	}
}
