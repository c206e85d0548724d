namespace ZenteVex.Service
{
	/// <summary>
	/// A clone source of one SharePoint file.
	/// </summary>
	public class CloneFilesSourceSharePointFileImpl : ICloneFilesSource
	{
		private Microsoft.SharePoint.SPFile file;

		public CloneFilesSourceSharePointFileImpl(Microsoft.SharePoint.SPFile theFile)
		{
			file = theFile;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new ICloneableFile[] { new CloneableFileSharePointImpl(file) }.GetEnumerator();
		}
	}
}
