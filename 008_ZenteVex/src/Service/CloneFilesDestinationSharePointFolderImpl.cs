namespace ZenteVex.Service
{
	/// <summary>
	/// Puts each cloned file into one SharePoint folder under its own name, overwriting a file of
	/// that name, and copies its column values.
	/// </summary>
	public class CloneFilesDestinationSharePointFolderImpl : ICloneFilesDestination
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private Microsoft.SharePoint.SPWeb web;
		private string folderUrl;

		public CloneFilesDestinationSharePointFolderImpl(Microsoft.SharePoint.SPWeb theWeb, string theFolderUrl)
		{
			web = theWeb;
			folderUrl = theFolderUrl;
		}

		/// <summary>
		/// Columns the destination list lacks are skipped. Returns true: further files may follow.
		/// </summary>
		public bool PutFile(ICloneableFile theFile)
		{
			Put(web, folderUrl.TrimEnd('/') + "/" + theFile.Name, theFile);
			return true;
		}

		internal static void Put(Microsoft.SharePoint.SPWeb theWeb, string theFileUrl, ICloneableFile theFile)
		{
			theWeb.AllowUnsafeUpdates = true;
			Microsoft.SharePoint.SPFile file = theWeb.Files.Add(theFileUrl, theFile.Contents, true);
			Microsoft.SharePoint.SPListItem item = file.Item;
			System.Collections.IEnumerator names = theFile.GetPropertyNameEnumerator();
			while (names.MoveNext())
			{
				string name = (string)names.Current;
				if (item.Fields.ContainsField(name))
				{
					item[name] = theFile.GetPropertyValue(name);
				}
				else
				{
					logger.Info("The destination has no column {0}.", name);
				}
			}
			item.Update();
		}
	}
}
