/*
 * Represents a file leaf node with no children. Apart from id and name, its data comes from a
 * Hashtable supplied by the caller, which the Url property and the indexer read by key.
 * NodeDatabaseImpl's converting constructor reads this same table through Attributes.
 */
using System;
using System.Collections;

namespace ZenteVex.View
{
	/// <summary>
	/// Summary description for NodeFileImpl.
	/// </summary>
	public class NodeFileImpl : INode
	{
		public NodeFileImpl(int theId, string theName, NodeDirectoryImpl theParent, Hashtable theAttributes)
		{
			id = theId;
			name = theName;
			parent = theParent;
			attributes = theAttributes;
		}

		#region Properties
		public int Id
		{
			get
			{
				return	id;
			}
		}

		public int Type
		{
			get
			{
				return INode_Fields.FILE_TYPE;
			}
		}

		public string Name
		{
			get
			{
				return name;
			}
		}

		public string ImageName
		{
			get
			{
				return "page.gif";
			}
		}

		/// <summary>
		/// A missing "Url" key gives null. A value that is not a string makes the cast throw.
		/// </summary>
		public string Url
		{
			get
			{
				return (string)attributes["Url"];
			}
		}

		public INode Parent
		{
			get
			{
				return parent;
			}
			// Assigning an INode that is not a NodeDirectoryImpl throws InvalidCastException. Null
			// is accepted.
			set
			{
				parent = (NodeDirectoryImpl)value;
			}
		}

		public System.Collections.IList Children
		{
			get
			{
				return null;
			}
		}

		public int ChildCount
		{
			get
			{
				return 0;
			}
		}

		public Hashtable Attributes
		{
			get
			{
				return attributes;
			}
		}

		/// <summary>
		/// A key that is not in the table returns null, as the Hashtable indexer does.
		/// </summary>
		public object this[string theKey]
		{
			get
			{
				return attributes[theKey];
			}
		}
		#endregion

		#region Private Vars
		private int id;
		private string name;
		private NodeDirectoryImpl parent;
		private Hashtable attributes;
		#endregion
	}
}
