using System.Collections;
using System.Collections.Specialized;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// A set that keeps its members in the order they were added.
	/// </summary>
	public class ListSet : DictionarySet
	{
		public ListSet()
		{
			InternalDictionary = new ListDictionary();
		}

		public ListSet(ICollection initialValues) : this()
		{
			AddAll(initialValues);
		}
	}
}
