/*
 * Answers license checks for workflow items by deferring wholly to the shared license manager
 * singleton. The site, web, list, item and process arguments are accepted but never consulted.
 */
using System;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
	[StructureMap.Pluggable("ZenteVex.SharePoint.Impl.LicenseHookStandardImpl", "")]
	public class LicenseHookStandardImpl : ILicenseHook
	{
		public bool
			CheckLicense(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, int theItemId, string theProcessName)
		{
			bool isLicenseValid = false;

			if (SVLicenseManager.GetInstance().IsValid())
				isLicenseValid = true;

			return isLicenseValid;
		}
	}
}
