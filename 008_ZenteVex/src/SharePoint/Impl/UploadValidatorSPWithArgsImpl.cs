using System;
using System.Web;
using StructureMap;
using Microsoft.SharePoint;
using ZenteVex.Model;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Whether a file may be uploaded over: not while a process runs on its item. The file is named
	/// by its full URL (UploadValid) or by site, web and file URL (IsUploadValid); a file that is
	/// not there yet may always be uploaded.
	/// </summary>
	[PluggableAttribute("ZenteVex.SharePoint.Impl.UploadValidatorSPWithArgsImpl", "")]
	public class UploadValidatorSPWithArgsImpl : IUploadValidator
	{
		private string fullFileUrl;

		/// <summary>
		/// As InstanceFactory makes it: UploadValid then checks the file that the request names by
		/// SiteGuid, WebGuid and FileUrl, as the pre-upload page's route info reads them.
		/// </summary>
		public UploadValidatorSPWithArgsImpl()
		{
		}

		public UploadValidatorSPWithArgsImpl(string theFullFileUrl)
		{
			fullFileUrl = theFullFileUrl;
		}

		public bool UploadValid
		{
			get
			{
				if (fullFileUrl == null)
				{
					HttpRequest request = HttpContext.Current.Request;
					return IsUploadValid(request["SiteGuid"], request["WebGuid"], request["FileUrl"]);
				}
				using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(fullFileUrl))
				{
					return IsUploadValid(pair.Web, SVUtility.GetFileFromFullUrl(pair.Web, fullFileUrl));
				}
			}
		}

		public bool IsUploadValid(string theSiteGuidString, string theWebGuidString, string theFileUrl)
		{
			using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(theSiteGuidString), new Guid(theWebGuidString)))
			{
				return IsUploadValid(pair.Web, pair.Web.GetFile(theFileUrl));
			}
		}

		private static bool IsUploadValid(SPWeb theWeb, SPFile theFile)
		{
			if (theFile == null || !theFile.Exists || theFile.Item == null)
			{
				return true;
			}
			return !SVUtility.IsProcessRunning(SVUtility.GetReferenceId(theFile), new SVConfigurationContext(theWeb.Url));
		}
	}
}
