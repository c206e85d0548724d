/*
 * Holds the install's two target lists, SharePoint web applications and site collection locations,
 * both created empty by the constructor.
 */
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;

namespace CodePlex.SharePointInstaller
{
    public sealed class InstallOptions
    {
        private readonly IList<SPWebApplication> webApplicationTargets;
        private readonly IList<SiteLoc> siteCollectionTargets;

        public InstallOptions()
        {
            webApplicationTargets = new List<SPWebApplication>();
            siteCollectionTargets = new List<SiteLoc>();
        }

        /// <summary>
        /// The getter hands out the list itself, so callers add targets directly to it.
        /// </summary>
        public IList<SPWebApplication> WebApplicationTargets { get { return webApplicationTargets; } }

        public IList<SiteLoc> SiteCollectionTargets { get { return siteCollectionTargets; } }
    }
}
