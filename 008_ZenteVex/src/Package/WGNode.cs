/*
 * Plain data holder for one workflow node, with a name, a node type and a box given by left, top,
 * width and height in integer units. The parameterless constructor and the read-write properties
 * let XmlSerializer build and fill it. The other constructor sets every field at once.
 */
using System.Xml.Serialization;

namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for WGNode.
	/// </summary>
	public class WGNode
	{
		#region Member variables

		private string name;
		private string nodeType;
        private int left;
        private int top;
        private int width;
        private int height;
		#endregion

		#region Constructors

		public WGNode()
		{
		}

		public WGNode(string theName, string theNodeType, int theLeft, int theTop, int theWidth, int theHeight)
		{
            name = theName;
			nodeType = theNodeType;
            left = theLeft;
            top = theTop;
            width = theWidth;
            height = theHeight;
		}

		#endregion

		#region Properties

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string NodeType
		{
			get { return nodeType; }
			set { nodeType = value; }
		}

        public int Left
        {
            get { return left; }
            set { left = value; }
        }

        public int Top
        {
            get { return top; }
            set { top = value; }
        }

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public int Height
        {
            get { return height; }
            set { height = value; }
        }

		#endregion
	}
}
