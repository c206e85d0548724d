// Stand-in for SharePoint: users, groups, role definitions and role assignments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 0x1, AddListItems = 0x2, EditListItems = 0x4, DeleteListItems = 0x8, ApproveItems = 0x10,
        OpenItems = 0x20, ViewVersions = 0x40, DeleteVersions = 0x80, CancelCheckout = 0x100, ManagePersonalViews = 0x200,
        ManageLists = 0x800, ViewFormPages = 0x1000, Open = 0x10000, ViewPages = 0x20000, AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000, ApplyStyleSheets = 0x100000, ViewUsageData = 0x200000, CreateSSCSite = 0x400000,
        ManageSubwebs = 0x800000, CreateGroups = 0x1000000, ManagePermissions = 0x2000000, BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000, AddDelPrivateWebParts = 0x10000000, UpdatePersonalWebParts = 0x20000000, ManageWeb = 0x40000000,
        UseClientIntegration = 0x1000000000, UseRemoteAPIs = 0x2000000000, ManageAlerts = 0x4000000000, CreateAlerts = 0x8000000000,
        EditMyUserInfo = 0x10000000000, EnumeratePermissions = 0x4000000000000000, FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public enum SPRoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    [Flags]
    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public abstract class SPMember
    {
        public virtual int ID { get; internal set; }
    }

    public abstract class SPPrincipal : SPMember
    {
        internal SPWeb web;
        public virtual string Name { get; set; }
        public virtual string LoginName { get; internal set; }
        public SPWeb ParentWeb { get { return web; } }
        public virtual void Update() { FarmStore.Save(); }
        public override string ToString() { return LoginName ?? Name; }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(SPWeb web, int id, string login, string name, string email)
        {
            this.web = web; ID = id; LoginName = login; Name = string.IsNullOrEmpty(name) ? login : name; Email = email ?? "";
        }
        internal const int SystemId = 1073741823;
        internal const string SystemLogin = "SHAREPOINT\\system";
        /// <summary>The system account: the acting user of elevated code; it is no stored user of the site.</summary>
        internal static SPUser System(SPWeb web) { return new SPUser(web, SystemId, SystemLogin, "System Account", "") { IsSiteAdmin = true }; }
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public bool IsDomainGroup { get; set; }
        /// <summary>
        /// This stub always returns null, whereas SharePoint returns the user's own regional
        /// settings when the user has set them.
        /// </summary>
        public SPRegionalSettings RegionalSettings { get { return null; } }
        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
        public SPGroupCollection Groups
        {
            get
            {
                SPGroupCollection c = new SPGroupCollection(web);
                foreach (SPGroup g in web.SiteGroups) if (g.Users.FindById(ID) != null) c.AddLoaded(g);
                return c;
            }
        }
    }

    public class SPGroup : SPPrincipal
    {
        internal SPGroup(SPWeb web, int id, string name) { this.web = web; ID = id; Name = name; LoginName = name; Users = new SPUserCollection(web); }
        public override string Name { get { return base.Name; } set { base.Name = value; LoginName = value; } }
        public string Description { get; set; }
        public SPPrincipal Owner { get; set; }
        public SPUserCollection Users { get; private set; }
        public bool ContainsCurrentUser { get { SPUser u = web.CurrentUser; return u != null && Users.FindById(u.ID) != null; } }
        public void AddUser(SPUser user) { if (Users.FindById(user.ID) == null) Users.AddLoaded(user); }
        /// <summary>
        /// This stub ignores email, name and notes and adds the user that EnsureUser gives for the
        /// login, whereas SharePoint uses those values for the user it adds.
        /// </summary>
        public void AddUser(string login, string email, string name, string notes) { AddUser(web.EnsureUser(login)); }
    }

    public class SPUserToken
    {
        internal string LoginName;
        internal SPUserToken(string login) { LoginName = login; }
        /// <summary>
        /// This stub reads the bytes as a UTF-8 login name, whereas in SharePoint these bytes are a
        /// serialized token, like the ones UserToken.BinaryToken returns.
        /// </summary>
        public SPUserToken(byte[] token) { LoginName = System.Text.Encoding.UTF8.GetString(token); }
    }

    public class SPUserCollection : IEnumerable
    {
        readonly List<SPUser> users = new List<SPUser>();
        readonly SPWeb web;
        internal SPUserCollection(SPWeb web) { this.web = web; }
        internal void AddLoaded(SPUser u) { users.Add(u); }
        internal void RemoveLoaded(SPUser u) { users.RemoveAll(x => x.ID == u.ID); }
        internal SPUser FindById(int id) { return id == SPUser.SystemId ? SPUser.System(web) : users.FirstOrDefault(u => u.ID == id); }
        internal SPUser FindByLogin(string login)
        {
            if (string.Equals(login, SPUser.SystemLogin, StringComparison.OrdinalIgnoreCase)) return SPUser.System(web);
            SPUser found = users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            // An identity claim (i:0#.w|DEMO\user) names the user of the login it encodes, as on a claims web application.
            if (found == null && Administration.Claims.SPClaimProviderManager.IsEncodedClaim(login)) found = FindByLogin(login.Substring(login.IndexOf('|') + 1));
            return found;
        }
        public int Count { get { return users.Count; } }
        public SPUser this[int index] { get { return users[index]; } }
        public SPUser this[string loginName] { get { SPUser u = FindByLogin(loginName); if (u == null) throw new SPException("User cannot be found."); return u; } }
        public SPUserCollection GetCollection(string[] loginNames)
        {
            SPUserCollection c = new SPUserCollection(web);
            foreach (string l in loginNames) { SPUser u = FindByLogin(l); if (u != null) c.AddLoaded(u); }
            return c;
        }
        public SPUser GetByID(int id) { SPUser u = FindById(id); if (u == null) throw new SPException("User cannot be found."); return u; }
        public SPUser GetByEmail(string email) { SPUser u = users.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)); if (u == null) throw new SPException("User cannot be found."); return u; }
        public void Add(string login, string email, string name, string notes)
        {
            SPUser u = web.EnsureUser(login);
            if (!string.IsNullOrEmpty(email)) u.Email = email;
            if (!string.IsNullOrEmpty(name)) u.Name = name;
            if (this != web.SiteUsers) AddLoaded(u);
            FarmStore.Save();
        }
        public void Remove(string login) { SPUser u = FindByLogin(login); if (u != null) users.Remove(u); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return users.ToList().GetEnumerator(); }
    }

    public class SPGroupCollection : IEnumerable
    {
        readonly List<SPGroup> groups = new List<SPGroup>();
        readonly SPWeb web;
        internal SPGroupCollection(SPWeb web) { this.web = web; }
        internal void AddLoaded(SPGroup g) { groups.Add(g); }
        internal SPGroup FindById(int id) { return groups.FirstOrDefault(g => g.ID == id); }
        internal SPGroup FindByName(string name) { return groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public int Count { get { return groups.Count; } }
        public SPGroup this[int index] { get { return groups[index]; } }
        public SPGroup this[string name] { get { SPGroup g = FindByName(name); if (g == null) throw new SPException("Group cannot be found."); return g; } }
        public SPGroup GetByID(int id) { SPGroup g = FindById(id); if (g == null) throw new SPException("Group cannot be found."); return g; }
        public SPGroupCollection GetCollection(string[] names)
        {
            SPGroupCollection c = new SPGroupCollection(web);
            foreach (string n in names) { SPGroup g = FindByName(n); if (g != null) c.AddLoaded(g); }
            return c;
        }
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            if (FindByName(name) != null) throw new SPException("The specified name is already in use.");
            SPGroup g = new SPGroup(web.Site.RootWeb, web.Site.NextPrincipalId(), name) { Description = description, Owner = owner as SPPrincipal };
            if (defaultUser != null) g.AddUser(defaultUser);
            web.Site.RootWeb.SiteGroups.AddLoaded(g);
            FarmStore.Save();
        }
        public void Remove(string name) { groups.RemoveAll(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)); FarmStore.Save(); }
        public void Remove(int index) { groups.RemoveAt(index); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return groups.ToList().GetEnumerator(); }
    }

    public class SPRoleDefinition
    {
        internal SPRoleDefinition(int id, string name, string description, SPBasePermissions perms) { Id = id; Name = name; Description = description; BasePermissions = perms; }
        public SPRoleDefinition() { }
        public int Id { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public SPBasePermissions BasePermissions { get; set; }
        public SPRoleType Type { get; internal set; }
        public bool Hidden { get; set; }
        public int Order { get; set; }
        public void Update() { FarmStore.Save(); }
    }

    public class SPRoleDefinitionCollection : IEnumerable
    {
        readonly List<SPRoleDefinition> defs = new List<SPRoleDefinition>();
        internal void AddLoaded(SPRoleDefinition d) { if (d.Id == 0) d.Id = 1073741820 + defs.Count; defs.Add(d); }
        internal SPRoleDefinition Find(string name) { return defs.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)); }
        internal void AddDefaults()
        {
            const SPBasePermissions read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions | SPBasePermissions.ViewFormPages
                | SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.BrowseUserInfo | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs | SPBasePermissions.CreateAlerts;
            const SPBasePermissions contribute = read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions
                | SPBasePermissions.ManagePersonalViews | SPBasePermissions.AddDelPrivateWebParts | SPBasePermissions.UpdatePersonalWebParts | SPBasePermissions.BrowseDirectories | SPBasePermissions.EditMyUserInfo;
            AddLoaded(new SPRoleDefinition(1073741829, "Full Control", "", SPBasePermissions.FullMask) { Type = SPRoleType.Administrator });
            AddLoaded(new SPRoleDefinition(1073741828, "Design", "", contribute | SPBasePermissions.ManageLists | SPBasePermissions.ApproveItems | SPBasePermissions.AddAndCustomizePages) { Type = SPRoleType.WebDesigner });
            AddLoaded(new SPRoleDefinition(1073741827, "Contribute", "", contribute) { Type = SPRoleType.Contributor });
            AddLoaded(new SPRoleDefinition(1073741826, "Read", "", read) { Type = SPRoleType.Reader });
        }
        public int Count { get { return defs.Count; } }
        public SPRoleDefinition this[int index] { get { return defs[index]; } }
        public SPRoleDefinition this[string name] { get { SPRoleDefinition d = Find(name); if (d == null) throw new SPException("Permission level cannot be found."); return d; } }
        public SPRoleDefinition GetByType(SPRoleType type) { SPRoleDefinition d = defs.FirstOrDefault(x => x.Type == type); if (d == null) throw new SPException("Permission level cannot be found."); return d; }
        public void Add(SPRoleDefinition d) { if (Find(d.Name) != null) throw new SPException("The role definition already exists."); AddLoaded(d); FarmStore.Save(); }
        public void Delete(string name) { defs.RemoveAll(d => d.Name == name); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return defs.ToList().GetEnumerator(); }
    }

    public class SPRoleDefinitionBindingCollection : IEnumerable
    {
        readonly List<SPRoleDefinition> defs = new List<SPRoleDefinition>();
        public int Count { get { return defs.Count; } }
        public SPRoleDefinition this[int index] { get { return defs[index]; } }
        public void Add(SPRoleDefinition d) { if (!defs.Contains(d)) defs.Add(d); }
        public void Remove(SPRoleDefinition d) { defs.Remove(d); }
        public void Remove(int index) { defs.RemoveAt(index); }
        public void RemoveAll() { defs.Clear(); }
        public bool Contains(SPRoleDefinition d) { return defs.Contains(d); }
        public IEnumerator GetEnumerator() { return defs.ToList().GetEnumerator(); }
    }

    public class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal principal) { Member = principal; RoleDefinitionBindings = new SPRoleDefinitionBindingCollection(); }
        public SPRoleAssignment(string login, string email, string name, string notes)
        {
            SPWeb web = SPContext.Current != null ? SPContext.Current.Web : null;
            Member = web != null ? (SPPrincipal)web.EnsureUser(login) : new SPUser(null, 0, login, name, email);
            RoleDefinitionBindings = new SPRoleDefinitionBindingCollection();
        }
        public SPPrincipal Member { get; private set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }
        public SPSecurableObject Parent { get; internal set; }
        public void Update() { FarmStore.Save(); }
    }

    public class SPRoleAssignmentCollection : IEnumerable
    {
        readonly List<SPRoleAssignment> list = new List<SPRoleAssignment>();
        readonly SPSecurableObject owner;
        internal SPRoleAssignmentCollection(SPSecurableObject owner) { this.owner = owner; }
        internal void AddLoaded(SPRoleAssignment a) { a.Parent = owner; list.Add(a); }
        internal IEnumerable<SPRoleAssignment> All { get { return list; } }
        public int Count { get { return list.Count; } }
        public SPRoleAssignment this[int index] { get { return list[index]; } }
        public void Add(SPRoleAssignment a)
        {
            SPRoleAssignment old = list.FirstOrDefault(x => x.Member.ID == a.Member.ID && x.Member.GetType() == a.Member.GetType());
            if (old != null) { foreach (SPRoleDefinition d in a.RoleDefinitionBindings) old.RoleDefinitionBindings.Add(d); }
            else AddLoaded(a);
            FarmStore.Save();
        }
        public void Remove(SPPrincipal p) { list.RemoveAll(x => x.Member.ID == p.ID); FarmStore.Save(); }
        public void Remove(int index) { list.RemoveAt(index); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
    }

    /// <summary>Something that holds role assignments, its own or (until BreakRoleInheritance) its parent's.</summary>
    public abstract class SPSecurableObject
    {
        SPRoleAssignmentCollection own;
        internal abstract SPSecurableObject SecurityParent { get; }
        internal abstract SPWeb SecurityWeb { get; }
        public bool HasUniqueRoleAssignments { get { return own != null; } }
        public SPRoleAssignmentCollection RoleAssignments
        {
            get
            {
                if (own != null) return own;
                return SecurityParent != null ? SecurityParent.RoleAssignments : (own = new SPRoleAssignmentCollection(this));
            }
        }
        public virtual void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (own != null) return;
            SPRoleAssignmentCollection from = SecurityParent != null ? SecurityParent.RoleAssignments : null;
            own = new SPRoleAssignmentCollection(this);
            if (copyRoleAssignments && from != null)
                foreach (SPRoleAssignment a in from.All)
                {
                    SPRoleAssignment c = new SPRoleAssignment(a.Member);
                    foreach (SPRoleDefinition d in a.RoleDefinitionBindings) c.RoleDefinitionBindings.Add(d);
                    own.AddLoaded(c);
                }
        }
        /// <summary>
        /// This stub ignores clearSubscopes, whereas SharePoint, when it is true, also resets
        /// unique permissions on child objects.
        /// </summary>
        public virtual void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) { BreakRoleInheritance(copyRoleAssignments); }
        public virtual void ResetRoleInheritance() { if (SecurityParent != null) own = null; FarmStore.Save(); }

        /// <summary>The permissions the user holds here: site admins hold all; else the union of the roles bound to the user or to a group holding the user.</summary>
        internal SPBasePermissions PermissionsOf(SPUser user)
        {
            if (user == null) return SPBasePermissions.EmptyMask;
            if (user.IsSiteAdmin) return SPBasePermissions.FullMask;
            SPBasePermissions p = SPBasePermissions.EmptyMask;
            foreach (SPRoleAssignment a in RoleAssignments.All)
            {
                bool holds = a.Member is SPUser ? a.Member.ID == user.ID : a.Member is SPGroup && ((SPGroup)a.Member).Users.FindById(user.ID) != null;
                if (holds) foreach (SPRoleDefinition d in a.RoleDefinitionBindings) p |= d.BasePermissions;
            }
            return p;
        }
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return (PermissionsOf(SecurityWeb.CurrentUser) & permissionMask) == permissionMask; }
        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            SPUser u = SecurityWeb.SiteUsers.FindByLogin(login);
            return (PermissionsOf(u) & permissionMask) == permissionMask;
        }
        public SPBasePermissions GetUserEffectivePermissions(string login) { return PermissionsOf(SecurityWeb.SiteUsers.FindByLogin(login)); }
    }
}
