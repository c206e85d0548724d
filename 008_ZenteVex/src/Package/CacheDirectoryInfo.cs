/*
 * Keeps a site id, a web id and a directory path together as one object, which
 * CleanupTemporaryDirectories casts its argument back into.
 */
using System;

namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for CacheDirectoryInfo.
	/// </summary>
	public class CacheDirectoryInfo
	{
		public Guid siteGuid;
		public Guid webGuid;
		public string directory;

		public CacheDirectoryInfo(Guid theSiteGuid, Guid theWebGuid, string theDirectory)
		{
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			directory = theDirectory;
		}
	}
}
