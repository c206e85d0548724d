using System;
using System.Collections;
using System.Xml.Serialization;

namespace ZenteVex.View
{
	/// <summary>
	/// A database node implementation
	/// </summary>
	public class NodeDatabaseImpl : INode
	{
		/// <summary>
		/// You should never need to call this constructor.
		/// <p>This default constructor only exists to enable serialization of this class.</p>
		/// </summary>
		public NodeDatabaseImpl()
		{
		}
		/// <summary>
		/// You should never need to call this constructor.
		/// <p>This constructor is provided to allow conversion from NodeFileSPListItemImpl to NodeDatabaseImpl</p>
		/// </summary>
		public NodeDatabaseImpl(NodeFileSPListItemImpl theNode)
		{
			// The source node must have loaded its attributes already; if its Attributes is still
			// null, attributes.Keys throws here.
			id = theNode.Id;
			name = theNode.Name;
			
			attributes = theNode.Attributes;

			url = theNode.Url;
			
			// The array holds one [key, value] pair per attribute so the XmlSerializer, which
			// skips the Hashtable, can still carry the attributes.
			values = new object[attributes.Keys.Count][];
			
			int x = 0;
			
			// Hashtable enumeration order is not defined, so the order of pairs in values can
			// differ between runs; lookups after deserialization go by key, not position.
			foreach (object key in attributes.Keys)
			{
				values[x] = new object[] {key, attributes[key]};
				x++;
			}
		}

		/// <summary>
		/// You should never need to call this constructor.
		/// <p>This constructor is provided to allow conversion from NodeFileImpl to NodeDatabaseImpl</p>
		/// </summary>
		public NodeDatabaseImpl(NodeFileImpl theNode)
		{
			// Same conversion as for the list item node; a null Attributes on the source throws at
			// attributes.Keys.
			id = theNode.Id;
			name = theNode.Name;
			
			attributes = theNode.Attributes;

			url = theNode.Url;
			
			values = new object[attributes.Keys.Count][];
			
			int x = 0;
			
			foreach (object key in attributes.Keys)
			{
				values[x] = new object[] {key, attributes[key]};
				x++;
			}
		}

		#region Properties
		/// <summary>
		/// Gets or sets the ID of this node
		/// </summary>
		public int Id
		{
			get
			{
				return	id;
			}
			set
			{
				id = value;
			}
		}

		/// <summary>
		/// Gets the type of this node
		/// </summary>
		public int Type
		{
			get
			{
				// Reported as a file node whatever it was converted from, so Children is always
				// null and ChildCount always 0.
				return INode_Fields.FILE_TYPE;
			}
		}

		/// <summary>
		/// Gets or sets the name of this node
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		
		/// <summary>
		/// Gets the image name of this node closed state
		/// </summary>
		public string ImageName
		{
			get
			{
				return "page.gif";
			}
		}

		/// <summary>
		/// Gets or sets the URL of this node
		/// </summary>
		public string Url
		{
			get
			{
				return url;
			}
			set
			{
				url = value;
			}
		}

		/// <summary>
		/// Gets or sets the parent of this node
		/// </summary>
		[XmlIgnore()]
		public INode Parent
		{
			get
			{
				return parent;
			}
			set
			{
				// The cast throws InvalidCastException for any parent that is not a
				// NodeDirectoryImpl; a null parent passes.
				parent = (NodeDirectoryImpl)value;
			}
		}

		/// <summary>
		/// Gets the children of this node
		/// </summary>
		public IList Children
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the number of children of this node
		/// </summary>
		public int ChildCount
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Gets the value of the specified property on this node.
		/// For example, node["Description"] will get the current value
		/// of the item's Description property.
		/// </summary>
		public object this[string theKey]
		{
			get
			{
				// After XML deserialization only values is filled, since Attributes is XmlIgnore;
				// the table is rebuilt from values on first lookup.
				if(attributes == null)
				{
					InitializeAttributes();
				}

				// A key that is absent returns null rather than throwing, as Hashtable does.
				return attributes[theKey];
			}
		}

		/// <summary>
		/// Gets the values of this item's properties in hashtable form
		/// </summary>
		[XmlIgnore]
		public Hashtable Attributes
		{
			get
			{
				return attributes;
			}
			set
			{
				attributes = value;
			}
		}
		
		/// <summary>
		/// Gets the values of this item's properties in array form wrapped in an array (because each element
		/// in the array will have the form [String, Object] meaning each element has a key/name and a value.
		/// </summary>
		public object[][]Values
		{
			get
			{
				return values;
			}
			set
			{
				values = value;
			}
		}
		#endregion
		#region Private Methods

		/// <summary>
		/// For really complicated reasons, the XmlSerializer cannot serialize a HashTable, so we're
		/// doubly serializing to an array
		/// </summary>
		private void InitializeAttributes()
		{
			// Needs values to be set; if both attributes and values are null, values.Length throws
			// NullReferenceException.
			attributes = new Hashtable();

			for(int i = 0; i < values.Length; i++)
			{
				object[] o = values[i];
				// A duplicate key in values keeps the last pair's value.
				attributes[o[0]] = o[1];
			}
		}

		#endregion

		#region Private Vars
		/// <summary>
		/// The id of this node
		/// </summary>
		private int id;
		
		/// <summary>
		/// The name of this node
		/// </summary>
		private string name;
		
		/// <summary>
		/// The parent of this node
		/// </summary>
		private NodeDirectoryImpl parent;
		
		/// <summary>
		/// The values of this item in hashtable form
		/// </summary>
		private Hashtable attributes;
		
		/// <summary>
		/// This node's URL
		/// </summary>
		private string url;

		/// <summary>
		/// The values of this item in array form wrapped in an array.
		/// Look at the Values property for more information.
		/// </summary>
		private object[][] values;

		#endregion
	}
}
