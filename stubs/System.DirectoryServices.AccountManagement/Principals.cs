// Stand-in for System.DirectoryServices.AccountManagement: the principal classes that the AD group
// performer resolver calls. A directory server is a host that is not here: a search finds no principal.
using System;
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null) { }

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = userName;
        }

        public ContextType ContextType { get; private set; }
        public string Name { get; private set; }
        public string UserName { get; private set; }
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context) { Context = context; }
        public PrincipalContext Context { get; private set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string SamAccountName { get; set; }
        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context) { }
        public string EmailAddress { get; set; }
    }

    public class GroupPrincipal : Principal
    {
        private readonly List<Principal> members = new List<Principal>();
        public GroupPrincipal(PrincipalContext context) : base(context) { }
        /// <summary>
        /// Always empty, recursive or not; the real class reads the group's members from the
        /// directory.
        /// </summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive) { return new PrincipalSearchResult<Principal>(members); }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly IEnumerable<T> found;
        internal PrincipalSearchResult(IEnumerable<T> found) { this.found = found; }
        public IEnumerator<T> GetEnumerator() { return found.GetEnumerator(); }
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher(Principal queryFilter) { QueryFilter = queryFilter; }
        public Principal QueryFilter { get; private set; }
        // No directory server answers here.
        public Principal FindOne() { return null; }
        public void Dispose() { }
    }
}
