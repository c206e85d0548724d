using System;

namespace Talberen.Solution
{
	/// <summary>
	/// Form View Indexer
	/// </summary>
	public class FormViewIndexer
	{
		/// <summary>
		/// Identity rests on id alone; name and description play no part in equality.
		/// </summary>
		Guid id;
		string name;
		string description;

		/// <summary>
		/// The default constructor gives a new random id, which deserialization then overwrites.
		/// </summary>
		public FormViewIndexer()
		{
			id = System.Guid.NewGuid();
		}

		public FormViewIndexer(Guid theId, string theName, string theDescription)
		{
			id = theId;
			name = theName;
			description = theDescription;
		}

		/// <summary>
		/// Override of ToString method
		/// </summary>
		/// <returns>String that are used to uniquely describe the indexer</returns>
		public override string ToString()
		{
			return "ID: " + id + ", Name: " + name + ", Description: " + description;
		}

		/// <summary>
		/// Override of Equals
		/// </summary>
		/// <param name="obj">Object to compare against this object</param>
		/// <returns>true if the object is equal to this object</returns>
		public override bool Equals(object obj)
		{
			bool retVal = false;
			if (obj != null && obj is FormViewIndexer)
			{
				retVal = this.id.Equals(((FormViewIndexer) obj).Id);
			}
			return retVal;
		}

		/// <summary>
		/// Overrides GetHashCode to match Equals
		/// </summary>
		/// <returns>Int hash code</returns>
		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		/// <summary>
		/// The id of the indexer
		/// </summary>
		public Guid Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		/// <summary>
		/// The name of the indexer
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
		/// The description of the indexer
		/// </summary>
		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				description = value;
			}
		}
	}
}
