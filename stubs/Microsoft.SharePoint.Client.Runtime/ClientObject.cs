// Stand-in for SharePoint's client object model (Microsoft.SharePoint.Client.Runtime): client objects and errors.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    public abstract class ClientObject
    {
        protected ClientObject(ClientRuntimeContext context)
        {
            Context = context;
        }

        public ClientRuntimeContext Context { get; private set; }

        internal readonly List<Func<object, object>> Retrievals = new List<Func<object, object>>();

        /// <summary>Run by ExecuteQuery for a loaded object: reads it from the server, throwing a ServerException when it does not exist.</summary>
        protected internal virtual void Retrieve()
        {
        }

        /// <summary>Queues a call that ExecuteQuery runs.</summary>
        protected void Queue(Action action)
        {
            Context.AddQuery(action);
        }

        /// <summary>Queues a call that changes the server's data.</summary>
        protected void QueueChange(Action action)
        {
            Context.AddQuery(action);
            Context.HasChanges = true;
        }
    }

    /// <summary>A collection that holds the objects read when it was retrieved.</summary>
    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private List<T> items;

        protected ClientObjectCollection(ClientRuntimeContext context) : base(context)
        {
        }

        /// <summary>Reads the members of the collection from the server.</summary>
        protected abstract IEnumerable<T> ReadItems();

        protected internal override void Retrieve()
        {
            items = new List<T>(ReadItems());
            foreach (Func<object, object> retrieval in Retrievals)
            {
                var selected = retrieval(this) as IEnumerable<T>;
                if (selected != null) items = new List<T>(selected);
            }
        }

        private List<T> Items
        {
            get
            {
                if (items == null) Retrieve();
                return items;
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>Drops an object that was deleted from the retrieved collection.</summary>
        internal void RemoveRetrieved(T item)
        {
            if (items != null) items.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ClientValueObject
    {
    }

    /// <summary>The error the server returns for a request that fails.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }
}
