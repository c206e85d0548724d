// Stand-in for SharePoint's client object model (Microsoft.SharePoint.Client.Runtime): the request context.
// Calls made on client objects are queued and run, in order, when ExecuteQuery is called.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.SharePoint.Client")]

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        internal readonly List<Action> Pending = new List<Action>();

        public ClientRuntimeContext(string webFullUrl)
        {
            if (webFullUrl == null) throw new ArgumentNullException("webFullUrl");
            Url = webFullUrl;
        }

        public string Url { get; private set; }

        public ICredentials Credentials { get; set; }

        /// <summary>Queues the retrieval of the object; the named properties are read from the model on use.
        /// A retrieval that filters a collection (c => c.Where(...)) keeps only the members it selects.</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
            foreach (Expression<Func<T, object>> retrieval in retrievals)
            {
                Func<T, object> select = retrieval.Compile();
                clientObject.Retrievals.Add(o => select((T)o));
            }
            Pending.Add(clientObject.Retrieve);
        }

        /// <summary>Queues a query; the returned sequence is filled when ExecuteQuery runs.</summary>
        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> clientObjects) where T : ClientObject
        {
            var result = new List<T>();
            Pending.Add(() => { result.Clear(); result.AddRange(clientObjects); });
            return result;
        }

        /// <summary>Whether a queued call changes the server's data.</summary>
        protected internal bool HasChanges { get; internal set; }

        internal void AddQuery(Action action)
        {
            Pending.Add(action);
        }

        public virtual void ExecuteQuery()
        {
            Action[] actions = Pending.ToArray();
            Pending.Clear();
            HasChanges = false;
            foreach (Action action in actions)
            {
                action();
            }
        }

        public void Dispose()
        {
            Pending.Clear();
        }
    }
}
