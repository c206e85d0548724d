// Stand-in for SharePoint: the base of SharePoint's collections.
using System;
using System.Collections;

namespace Microsoft.SharePoint
{
    public abstract class SPBaseCollection : ICollection
    {
        public abstract int Count { get; }
        public abstract IEnumerator GetEnumerator();
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { foreach (object o in this) array.SetValue(o, index++); }
    }
}
