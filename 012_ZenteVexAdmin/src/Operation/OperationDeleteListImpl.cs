/*
 * Deletes one list, found by its title in the web resolved from a URL, by looking the list up and
 * passing its ID to the collection's Delete.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationDeleteListImpl.
	/// </summary>
	public class OperationDeleteListImpl : OperationCommon, IOperation
	{
        private string url;
        private string name;

		public OperationDeleteListImpl(string theUrl, string theName)
		{
            this.url = theUrl;
            this.name = theName;
		}

		public void Execute()
		{
			using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(url))
			{				
				SPSite spSite = swPair.Site;
				SPWeb spWeb = swPair.Web;

                SPList list = spWeb.Lists[this.name];
                // Delete takes the list's ID, so the list is first fetched by its display name.
                spWeb.Lists.Delete(list.ID);
			}
		}		
	}
}
