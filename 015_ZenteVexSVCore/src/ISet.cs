/*
 * Declares an untyped set contract that adds set algebra returning an ISet and modifiers returning
 * a bool to ICollection, enumeration and cloning; implementations decide what each bool reports.
 */
using System;
using System.Collections;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// A set of objects
	/// </summary>
	public interface ISet : ICollection, IEnumerable, ICloneable
	{
        ISet Union(ISet a);
        ISet Intersect(ISet a);
        ISet Minus(ISet a);
        ISet ExclusiveOr(ISet a);
        bool Contains(Object o);
        bool ContainsAll(System.Collections.ICollection c);
        bool IsEmpty { get; }

        // Modifier methods
        bool Add(Object o);
        bool AddAll(System.Collections.ICollection c);
        bool Remove(Object o);
        bool RemoveAll(System.Collections.ICollection c);
        bool RetainAll(System.Collections.ICollection c);
        void Clear();
    }
}
