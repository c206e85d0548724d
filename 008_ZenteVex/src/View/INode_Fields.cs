/*
 * Numeric type codes for file, folder and root tree nodes.
 */
using System.Xml.XPath;

namespace ZenteVex.View
{
	public struct INode_Fields
	{
		public static readonly int FILE_TYPE = 1;
		public static readonly int FOLDER_TYPE = 2;
		public static readonly int ROOT_TYPE = 3;
	}
}
