/*
 * Represents a folder node that holds an ordered list of child nodes. Type is always FOLDER_TYPE,
 * Url is always empty, and the indexer returns an empty string for any key. AddChild and
 * ChildCount both dereference the children list, so that list must not be null.
 */
using System;
using System.Collections;

namespace ZenteVex.View
{
	/// <summary>
	/// Summary description for NodeDirectoryImpl.
	/// </summary>
	public class NodeDirectoryImpl : INode
	{
		/// <summary>
		/// Keeps a reference to the caller's list, so later changes made through either side are
		/// seen by both.
		/// </summary>
		public NodeDirectoryImpl(int theId, string theFolderName, NodeDirectoryImpl theParent, IList theChildren)
		{
			id = theId;
			name = theFolderName;
			parent = theParent;
			children = theChildren;
		}

		/// <summary>
		/// Starts with an empty ArrayList, so AddChild and ChildCount can be used right away.
		/// </summary>
		public NodeDirectoryImpl(int theId, string theFolderName, NodeDirectoryImpl theParent)
		{
			id = theId;
			name = theFolderName;
			parent = theParent;
			children = new ArrayList();
		}

		#region Public Methods
		/// <summary>
		/// Appends to the end of the current list. It throws if Children was set to null, or was
		/// passed in as null.
		/// </summary>
		public void AddChild(INode theNode)
		{
			children.Add(theNode);
		}

		#endregion
		#region Properties

		public int Id
		{
			get
			{
				return id;
			}
		}

		public int Type
		{
			get
			{
				return INode_Fields.FOLDER_TYPE;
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

		public string Url
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// Accepts any INode, while the constructors only accept a NodeDirectoryImpl.
		/// </summary>
		public INode Parent
		{
			get
			{
				return parent;
			}
			set
			{
				parent = value;
			}
		}

		public System.Collections.IList Children
		{
			get
			{
				return children;
			}
			set
			{
				children = value;
			}
		}
		
		public int ChildCount
		{
			get
			{
				return children.Count;
			}
		}

		public object this[string theKey]
		{
			get
			{
				return "";
			}
		}

		#endregion

		#region Private vars

		private int id;
		private string name;
		private INode parent;
		private IList children;

		#endregion
	}
}
