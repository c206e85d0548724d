using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that gives an account a full-control policy on a SharePoint web application.
	/// </summary>
	public class InstallationStepWebApplicationPolicyImpl : IInstallationStep
	{
		public InstallationStepWebApplicationPolicyImpl()
		{
		}

		public InstallationStepWebApplicationPolicyImpl(string theUrl, string theUsername, bool isDryRun)
		{
			this.url = theUrl;
			this.username = theUsername;
			this.dryRun = isDryRun;
		}

		public string Url
		{
			get { return this.url; }
			set { this.url = value; }
		}

		public string Username
		{
			get { return this.username; }
			set { this.username = value; }
		}

		public void Install(TextWriter theLog)
		{
			if (this.dryRun)
			{
				theLog.WriteLine("Dry Run Web Application Policy: '" + this.username + "' on '" + this.url + "'");
				return;
			}
			// new Uri throws on a malformed URL.
			SPWebApplication webApplication = SPWebApplication.Lookup(new Uri(this.url));
			foreach (SPPolicyRole policyRole in webApplication.PolicyRoles)
			{
				// The full-control role denies nothing and grants every base permission.
				if (policyRole.DenyRightsMask == SPBasePermissions.EmptyMask && (long)policyRole.GrantRightsMask == (long)SPBasePermissions.FullMask)
				{
					// The account name is also used as the policy's display name.
					SPPolicy policy = webApplication.Policies.Add(this.username, this.username);
					policy.PolicyRoleBindings.Add(policyRole);
					// Without Update, the policy and its binding are not stored.
					webApplication.Update();
					theLog.WriteLine("Gave '" + this.username + "' full control of '" + this.url + "'.");
					// Only the first full-control role found is bound.
					return;
				}
			}
			// Finding no such role is logged as a warning, not thrown; the step then does nothing.
			// Uninstall never removes the policy.
			theLog.WriteLine("WARN: no full control policy role on '" + this.url + "'.");
		}

		public void Uninstall(TextWriter theLog)
		{
			// Nothing to do.
		}

		#region Private attributes
		private string url;
		private string username;
		private bool dryRun;
		#endregion
	}
}
