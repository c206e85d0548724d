using System;
using System.Collections;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// A set kept as the keys of InternalDictionary, which each subclass chooses.
	/// </summary>
	public abstract class DictionarySet : ISet
	{
		protected IDictionary InternalDictionary;

		/// <summary>
		/// One shared value for every key; only the keys mean anything.
		/// </summary>
		private static readonly object PlaceHolder = new object();

		public ISet Union(ISet a)
		{
			// Set operations return new sets and leave this and a unchanged. A null a gives a
			// copy, except Intersect, which gives an empty set.
			ISet result = (ISet)this.Clone();
			if (a != null)
				result.AddAll(a);
			return result;
		}

		public ISet Intersect(ISet a)
		{
			ISet result = (ISet)this.Clone();
			if (a != null)
				result.RetainAll(a);
			else
				result.Clear();
			return result;
		}

		public ISet Minus(ISet a)
		{
			ISet result = (ISet)this.Clone();
			if (a != null)
				result.RemoveAll(a);
			return result;
		}

		public ISet ExclusiveOr(ISet a)
		{
			if (a == null)
				return (ISet)this.Clone();
			// For example, {1,2} and {2,3} give {1,3}.
			return this.Union(a).Minus(this.Intersect(a));
		}

		public bool Contains(object o)
		{
			return InternalDictionary.Contains(o);
		}

		public bool ContainsAll(ICollection c)
		{
			foreach (object o in c)
			{
				if (!this.Contains(o))
					return false;
			}
			return true;
		}

		public bool IsEmpty
		{
			get { return InternalDictionary.Count == 0; }
		}

		public bool Add(object o)
		{
			if (InternalDictionary.Contains(o))
				return false;
			InternalDictionary.Add(o, PlaceHolder);
			return true;
		}

		public bool AddAll(ICollection c)
		{
			bool changed = false;
			if (c != null)
			{
				foreach (object o in c)
					changed |= this.Add(o);
			}
			return changed;
		}

		public bool Remove(object o)
		{
			bool contained = this.Contains(o);
			if (contained)
				InternalDictionary.Remove(o);
			return contained;
		}

		public bool RemoveAll(ICollection c)
		{
			bool changed = false;
			// Unlike AddAll, c must not be null.
			foreach (object o in c)
				changed |= this.Remove(o);
			return changed;
		}

		public bool RetainAll(ICollection c)
		{
			// Removals are collected first, because removing while enumerating the keys would
			// break the enumerator.
			ArrayList toRemove = new ArrayList();
			foreach (object o in this)
			{
				// For a c that is not an ISet, each element copies c into a new list, so cost
				// grows with this set's size times c's size.
				if (!((c is ISet) ? ((ISet)c).Contains(o) : new ArrayList(c).Contains(o)))
					toRemove.Add(o);
			}
			return this.RemoveAll(toRemove);
		}

		public void Clear()
		{
			InternalDictionary.Clear();
		}

		public object Clone()
		{
			// A subclass needs a public parameterless constructor that sets InternalDictionary.
			// Elements are shared with the clone, not copied.
			DictionarySet clone = (DictionarySet)Activator.CreateInstance(this.GetType());
			clone.AddAll(this);
			return clone;
		}

		public int Count
		{
			get { return InternalDictionary.Count; }
		}

		public bool IsSynchronized
		{
			// Callers that share a set must lock SyncRoot themselves.
			get { return false; }
		}

		public object SyncRoot
		{
			get { return InternalDictionary.SyncRoot; }
		}

		public void CopyTo(Array array, int index)
		{
			InternalDictionary.Keys.CopyTo(array, index);
		}

		public IEnumerator GetEnumerator()
		{
			return InternalDictionary.Keys.GetEnumerator();
		}
	}
}
