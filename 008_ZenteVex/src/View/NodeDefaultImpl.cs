/*
 * Implements INode for a node whose id, type, name, URL, parent and children are all supplied to
 * the constructor. Parent is the only property that can be changed afterward. All members are
 * virtual so a subclass can override them.
 */
using System;
using System.Collections;

namespace ZenteVex.View
{

	/// <summary>
	/// A node impl that doesn't fit into any other catagory.
	/// </summary>
	public class NodeDefaultImpl : INode
	{
		/// <summary>
		/// Stores every argument as given, with no checks. theChildren may be null, and ChildCount
		/// allows for that.
		/// </summary>
		public NodeDefaultImpl(string theName, string theUrl, int theId, int theType, INode theParent, IList theChildren)
		{
			name = theName;
			url = theUrl;
			id = theId;
			type = theType;
			parent = theParent;
			children = theChildren;

		}
		#region private vars
		#endregion
		private string name;
		private string url;
		private int id;
		private int type;
		private INode parent;
		private IList children;

		#region INode Members

		public virtual int Id
		{
			get
			{
				return id;
			}
		}

		public virtual int Type
		{
			get
			{
				return type;
			}
		}

		public virtual string Name
		{
			get
			{
				return name;
			}
		}

		public virtual string ImageName
		{
			get
			{
				return "page.gif";
			}
		}

		public virtual string Url
		{
			get
			{
				return url;
			}
		}

		public virtual IList Children
		{
			get
			{
				return children;
			}
		}

		/// <summary>
		/// A null child list counts as zero children rather than throwing.
		/// </summary>
		public virtual int ChildCount
		{
			get
			{
				if(children == null)
				{
					return 0;
				}
				return children.Count;
			}
		}

		public virtual INode Parent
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

		/// <summary>
		/// Returns an empty string for every key, because this node keeps no attributes.
		/// </summary>
		public virtual object this[string theKey]
		{
			get
			{
				return "";
			}
		}

		#endregion
	}
}
