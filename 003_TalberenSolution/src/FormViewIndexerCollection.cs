using System;
using System.Collections;
using System.Xml.Serialization;

namespace Talberen.Solution
{
	/// <summary>
	/// Collection of form view indexers
	/// </summary>
	[XmlInclude(typeof(FormViewIndexer))]
	public class FormViewIndexerCollection
	{
		ArrayList formViewIndexers = new ArrayList();

		public FormViewIndexerCollection() 
		{
		}


		/// <summary>
		/// Overrides GetHashCode,, must be implemnted whenever the Equals is overriden
		/// </summary>
		/// <returns>Int hash code</returns>
		public override int GetHashCode()
		{
			// XOR is order-independent, matching Equals. Duplicate pairs cancel out, so [A, A]
			// hashes as 0.
			int retVal = 0;
			foreach (FormViewIndexer fvi in formViewIndexers)
			{
				retVal = retVal ^ fvi.GetHashCode();
			}
			return retVal;
		}

		/// <summary>
		/// Performs an equals operation
		/// </summary>
		/// <param name="obj">Object to check against this</param>
		/// <returns>True if objects are deemed equal</returns>
		public override bool Equals(object obj)
		{
			bool retVal = false;
			if (obj != null && obj is FormViewIndexerCollection)
			{
				FormViewIndexerCollection otherCollection = (FormViewIndexerCollection) obj;
				if (otherCollection.Values.Count == this.formViewIndexers.Count)
				{
					// Sorted copies make equality ignore order; duplicates still count, so [A, A]
					// differs from [A, B].
					ArrayList l1 = new ArrayList(otherCollection.formViewIndexers);
					ArrayList l2 = new ArrayList(this.formViewIndexers);
					IComparer ic = new FormViewIndexerComparer();
					l1.Sort(ic);
					l2.Sort(ic);
					retVal = true;
					for (int i = 0, size = l1.Count; i < size; i++)
					{
						if (!l1[i].Equals(l2[i]))
						{
							retVal = false;
							break;
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Adds an indexer to the collection of indexers
		/// </summary>
		/// <param name="o">Indexer to add</param>
		public void Add(FormViewIndexer o)
		{
			formViewIndexers.Add(o);
		}

		/// <summary>
		/// Gets or sets form view idexer values
		/// </summary>
		public ArrayList Values
		{
			get
			{
				return formViewIndexers;
			}
			// Setter exists for XML serialization; no type checks are made on the list assigned.
			set
			{
				formViewIndexers = value;
			}
		}
	}
}
