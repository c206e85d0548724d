namespace ZenteVex.Service
{
	/// <summary>
	/// A clone source of the files directly in one SharePoint folder (subfolders are not walked).
	/// </summary>
	public class CloneFilesSourceSharePointFolderImpl : ICloneFilesSource
	{
		private Microsoft.SharePoint.SPWeb web;
		private string folderUrl;

		public CloneFilesSourceSharePointFolderImpl(Microsoft.SharePoint.SPWeb theWeb, string theFolderUrl)
		{
			web = theWeb;
			folderUrl = theFolderUrl;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			System.Collections.ArrayList files = new System.Collections.ArrayList();
			foreach (Microsoft.SharePoint.SPFile file in web.GetFolder(folderUrl).Files)
			{
				files.Add(new CloneableFileSharePointImpl(file));
			}
			return files.GetEnumerator();
		}
	}
}
