using System.Collections;

namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for ReferencedItemInfo.
	/// </summary>
	class ReferencedItemInfo
	{
		#region Member variables

		/// <summary>
		/// Holds item XML with the list of file names that go with it.
		/// </summary>
		public string xml;
		public ArrayList filenames;

		#endregion
	}
}
