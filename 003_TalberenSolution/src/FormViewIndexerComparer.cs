using System;
using System.Collections;

namespace Talberen.Solution
{
	/// <summary>
	/// IComparer implementation ordering form view indexers by id
	/// </summary>
	class FormViewIndexerComparer : IComparer
	{
		/// <summary>
		/// Throws on null or non-indexer items; used for sorting before comparing collections.
		/// </summary>
		public int Compare(object x, object y)
		{
			return ((FormViewIndexer) x).Id.CompareTo(((FormViewIndexer) y).Id);
		}
	}
}
