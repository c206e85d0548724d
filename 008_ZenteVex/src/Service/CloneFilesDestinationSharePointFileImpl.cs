namespace ZenteVex.Service
{
	/// <summary>
	/// Puts the cloned file at one SharePoint file address; only the first file is taken.
	/// </summary>
	public class CloneFilesDestinationSharePointFileImpl : ICloneFilesDestination
	{
		private Microsoft.SharePoint.SPWeb web;
		private string fileUrl;

		public CloneFilesDestinationSharePointFileImpl(Microsoft.SharePoint.SPWeb theWeb, string theFileUrl)
		{
			web = theWeb;
			fileUrl = theFileUrl;
		}

		/// <summary>
		/// Returns false: one address holds one file, so copying stops.
		/// </summary>
		public bool PutFile(ICloneableFile theFile)
		{
			CloneFilesDestinationSharePointFolderImpl.Put(web, fileUrl, theFile);
			return false;
		}
	}
}
