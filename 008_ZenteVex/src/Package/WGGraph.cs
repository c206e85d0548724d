/*
 * Holds one named workflow graph: the name of its parent, a graphic as raw bytes and its nodes.
 * GetNode finds a node by exact, case-sensitive name with a linear scan and returns the first
 * match. It returns null when there are no nodes or when no node matches.
 */
using System.Xml.Serialization;
using ZenteVex.SVCore;

namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for WGGraph.
	/// </summary>
	public class WGGraph
	{
		#region Member variables

		private string name;
		private string parent;
		private byte[] graphic;
		private WGNode[] nodes;

		#endregion

		#region Constructors

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor; this one provides it.
		/// </summary>
		public WGGraph()
		{
		}

		public WGGraph(string theName, string theParent, byte[] theGraphic, WGNode[] theNodes)
		{
			name = theName;
			parent = theParent;
			graphic = theGraphic;
			nodes = theNodes;
		}

		#endregion

		#region Properties

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Parent
		{
			get { return parent; }
			set { parent = value; }
		}

		public byte[] Graphic
		{
			get { return graphic; }
			set { graphic = value; }
		}

		public WGNode[] Nodes
		{
			get { return nodes; }
			set { nodes = value; }
		}

		#endregion

		#region Member functions

		public WGNode GetNode(string theName)
		{
			WGNode wgNode = null;

			if (nodes != null)
			{
				for (int s = 0; s < nodes.Length; s++)
				{
					// Every array element must be non-null, since Name is read without a check.
					if (nodes[s].Name == theName)
					{
						wgNode = nodes[s];
						break;
					}
				}
			}

			return wgNode;
		}

		#endregion
	}
}
