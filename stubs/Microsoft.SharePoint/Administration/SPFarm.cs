// Stand-in for SharePoint: the farm and its web applications, services, servers, timer jobs and solutions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4 }
    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }
    public enum SPServerRole { Invalid = 0, WebFrontEnd = 1, Application = 2, SingleServer = 3 }
    public enum SPObjectStatus { Online = 0, Disabled = 1, Offline = 2, Unprovisioning = 3, Provisioning = 4, Upgrading = 5 }

    public class SPPersistedObject
    {
        public SPPersistedObject() { }
        protected SPPersistedObject(string name, SPPersistedObject parent) { Name = name; Parent = parent; }
        public Guid Id { get; set; } = Guid.NewGuid();
        public virtual string Name { get; set; }
        public virtual string DisplayName { get { return Name; } }
        public SPPersistedObject Parent { get; internal set; }
        public SPFarm Farm { get { return FarmStore.Farm; } internal set { } }
        public virtual Hashtable Properties { get; } = new Hashtable();
        public SPObjectStatus Status { get; set; }
        public virtual void Update() { FarmStore.Save(); }
        public virtual void Update(bool ensure) { Update(); }
        /// <summary>
        /// Delete only saves here and removes nothing; SharePoint deletes the object from the
        /// configuration database.
        /// </summary>
        public virtual void Delete() { FarmStore.Save(); }
        public override string ToString() { return Name; }
    }

    /// <summary>The farm: SPFarm.Local, loaded from SHAREPOINT_FARM at first use.</summary>
    public sealed class SPFarm : SPPersistedObject
    {
        internal List<SPWebApplication> WebApplicationsList = new List<SPWebApplication>();
        internal List<SPListTemplate> ListTemplatesList = new List<SPListTemplate>();
        internal SPFarm() { Name = "SharePoint_Config"; }
        public static SPFarm Local { get { return FarmStore.Farm; } }
        /// <summary>
        /// The connection string is ignored; this always returns the one loaded farm.
        /// </summary>
        public static SPFarm Open(string connectionString) { return FarmStore.Farm; }
        public override Hashtable Properties { get; } = new Hashtable();
        public SPSolutionCollection Solutions { get; } = new SPSolutionCollection();
        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();
        /// <summary>
        /// Only three services are listed here, whereas a SharePoint farm lists every installed
        /// service.
        /// </summary>
        public SPServiceCollection Services { get { return new SPServiceCollection(new List<SPService> { SPWebService.ContentService, SPWebService.AdministrationService, TimerService }); } }
        /// <summary>
        /// Only the local machine is listed, unlike a real farm, which lists every server joined to
        /// it.
        /// </summary>
        public SPServerCollection Servers { get { return new SPServerCollection(new List<SPServer> { SPServer.Local }); } }
        public SPTimerService TimerService { get; } = new SPTimerService();
        /// <summary>
        /// Always true in this stub; SharePoint checks the caller against the farm administrators.
        /// </summary>
        public bool CurrentUserIsAdministrator() { return true; }
        public bool CurrentUserIsAdministrator(bool allowContentApplicationAccess) { return true; }
        /// <summary>
        /// Only web applications are found by id here; SharePoint finds any persisted object.
        /// </summary>
        public SPPersistedObject GetObject(Guid id) { return WebApplicationsList.FirstOrDefault(w => w.Id == id); }
        public override void Update() { FarmStore.Save(); }
    }

    public class SPServer : SPPersistedObject
    {
        static readonly SPServer local = new SPServer { Name = Environment.MachineName, Role = SPServerRole.SingleServer };
        public static SPServer Local { get { return local; } }
        public SPServerRole Role { get; set; }
    }

    public class SPServerCollection : IEnumerable
    {
        readonly List<SPServer> items;
        internal SPServerCollection(List<SPServer> items) { this.items = items; }
        public SPServerCollection(SPFarm farm) : this(new List<SPServer> { SPServer.Local }) { }
        public int Count { get { return items.Count; } }
        public SPServer this[string name] { get { return items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPService : SPPersistedObject
    {
        public SPService() { }
        protected SPService(string name, SPFarm farm) : base(name, farm) { }
        public SPJobDefinitionCollection JobDefinitions { get; } = new SPJobDefinitionCollection();
        public SPServiceInstanceDependencyCollection Instances { get { return new SPServiceInstanceDependencyCollection(new List<SPServiceInstance> { new SPServiceInstance { Name = Name, Service = this } }); } }
    }

    public class SPTimerService : SPService
    {
        internal SPTimerService() { Name = "SPTimerV4"; }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        public SPService Service { get; internal set; }
        public SPServer Server { get { return SPServer.Local; } }
    }

    public class SPServiceInstanceDependencyCollection : IEnumerable
    {
        readonly List<SPServiceInstance> items;
        internal SPServiceInstanceDependencyCollection(List<SPServiceInstance> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPServiceCollection : IEnumerable
    {
        readonly List<SPService> items;
        internal SPServiceCollection(List<SPService> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public SPService this[string name] { get { return items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public T GetValue<T>() where T : SPService { return items.OfType<T>().FirstOrDefault(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>The content (web application) service and the central administration service.</summary>
    public sealed class SPWebService : SPService
    {
        static readonly SPWebService content = new SPWebService { Name = "", admin = false };
        static readonly SPWebService administration = new SPWebService { Name = "WSS_Administration", admin = true };
        bool admin;
        public static SPWebService ContentService { get { return content; } }
        public static SPWebService AdministrationService { get { return administration; } }
        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(FarmStore.Farm.WebApplicationsList.Where(w => w.IsAdministrationWebApplication == admin).ToList()); }
        }
        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();
        /// <summary>Keeps the web.config changes with the farm and applies the service's and each web application's to the web.config in its folder (Path), in Sequence order.</summary>
        public void ApplyWebConfigModifications()
        {
            // The changes go at once to the local web.config only, and a missing file is skipped;
            // SharePoint applies them through a timer job on every server.
            FarmStore.Save();
            foreach (SPWebApplication wa in WebApplications)
            {
                string file = Path.Combine(wa.GetIisSettingsWithFallback(SPUrlZone.Default).Path.FullName, "web.config");
                if (!File.Exists(file)) continue;
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (SPWebConfigModification m in WebConfigModifications.Concat(wa.WebConfigModifications).OrderBy(m => m.Sequence))
                {
                    XmlElement parent = (XmlElement)doc.SelectSingleNode(m.Path);
                    if (parent == null) throw new SPException("Failed to apply a web.config modification to file \"" + file + "\". The specified node \"" + m.Path + "\" was not found in the web.config file.");
                    if (m.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute) parent.SetAttribute(m.Name, m.Value);
                    else if (parent.SelectSingleNode(m.Name) == null)
                    {
                        // The new node takes the parent's default namespace, as in the file (assemblyBinding's).
                        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                        ns.AddNamespace("", parent.NamespaceURI);
                        parent.AppendChild(doc.ReadNode(new XmlTextReader(m.Value, XmlNodeType.Element, new XmlParserContext(null, ns, null, XmlSpace.None))));
                    }
                }
                doc.Save(file);
            }
        }
    }

    public class SPWebApplicationCollection : IEnumerable
    {
        readonly List<SPWebApplication> items;
        internal SPWebApplicationCollection(List<SPWebApplication> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public SPWebApplication this[Guid id] { get { return items.FirstOrDefault(w => w.Id == id); } }
        public SPWebApplication this[string name] { get { return items.FirstOrDefault(w => w.Name == name); } }
        public SPWebApplication this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPIisSettings
    {
        public SPIisSettings() { }
        internal SPIisSettings(string path) { Path = new DirectoryInfo(path); }
        public DirectoryInfo Path { get; set; }
        public string ServerComment { get; set; }
        /// <summary>
        /// Fixed false here; SharePoint reports whether the zone uses claims authentication.
        /// </summary>
        public bool UseClaimsAuthentication { get { return false; } }
        public Collection<SPServerBinding> ServerBindings { get { Uri u = new Uri(Url ?? "http://localhost/"); return new Collection<SPServerBinding> { new SPServerBinding { HostHeader = u.Host, Port = u.Port } }; } }
        internal string Url;
    }

    public class SPServerBinding
    {
        public string HostHeader { get; set; }
        public int Port { get; set; }
        public string IPAddress { get; set; }
    }

    public class SPAlternateUrl
    {
        public Uri Uri { get; private set; }
        public SPUrlZone UrlZone { get; private set; }
    }

    /// <summary>A web application: its URL, its site collections, properties, web.config changes and the IIS folder (Path) of its site.</summary>
    public class SPWebApplication : SPPersistedObject
    {
        internal List<SPSite> SitesList = new List<SPSite>();
        internal List<Guid> FeaturesList = new List<Guid>();
        internal string IisPath;
        string url;
        internal string Url { get { return url; } set { url = (value ?? "http://localhost").TrimEnd('/'); } }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            SPSite s = FindSite(requestUri.ToString());
            if (s != null) return s.WebApplication;
            return FarmStore.Farm.WebApplicationsList.FirstOrDefault(w => SameAuthority(new Uri(w.Url), requestUri));
        }

        static bool SameAuthority(Uri a, Uri b) { return a.Port == b.Port && (string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) || (IsLocal(a.Host) && IsLocal(b.Host))); }
        static bool IsLocal(string host) { return host == "localhost" || host == "127.0.0.1" || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase); }

        /// <summary>The site collection that a URL lies in (longest matching site URL), or null.</summary>
        internal static SPSite FindSite(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return null;
            string path = Uri.UnescapeDataString(u.AbsolutePath).TrimEnd('/');
            SPSite best = null;
            foreach (SPWebApplication wa in FarmStore.Farm.WebApplicationsList)
            {
                if (!SameAuthority(new Uri(wa.Url), u)) continue;
                foreach (SPSite s in wa.SitesList)
                {
                    string sp = new Uri(s.Url + "/").AbsolutePath.TrimEnd('/');
                    if ((sp.Length == 0 || path.Equals(sp, StringComparison.OrdinalIgnoreCase) || path.StartsWith(sp + "/", StringComparison.OrdinalIgnoreCase))
                        && (best == null || sp.Length > new Uri(best.Url + "/").AbsolutePath.TrimEnd('/').Length)) best = s;
                }
            }
            return best;
        }

        public SPSiteCollection Sites { get { return new SPSiteCollection(this); } }
        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();
        public SPWebService WebService { get { return IsAdministrationWebApplication ? SPWebService.AdministrationService : SPWebService.ContentService; } }
        public bool IsAdministrationWebApplication { get { return "true".Equals(Properties["IsAdministrationWebApplication"] as string, StringComparison.OrdinalIgnoreCase); } }
        public bool UseClaimsAuthentication { get; set; }
        public SPJobDefinitionCollection JobDefinitions { get; } = new SPJobDefinitionCollection();
        public SPFeatureCollection Features { get { return new SPFeatureCollection(FeaturesList, this); } }
        public SPPolicyCollection Policies { get; } = new SPPolicyCollection();
        public SPApplicationPool ApplicationPool { get { return new SPApplicationPool { Name = Name, Username = Properties["ApplicationPoolUsername"] as string ?? Environment.UserName }; } }
        public SPPolicyRoleCollection PolicyRoles { get { return new SPPolicyRoleCollection(); } }
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            // Only the Default zone is present here; SharePoint has an entry for each zone the web
            // application is extended to.
            get { return new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, GetIisSettingsWithFallback(SPUrlZone.Default) } }; }
        }
        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return new SPIisSettings(string.IsNullOrEmpty(IisPath) ? Path.Combine(Path.GetDirectoryName(FarmStore.FilePath), "wss", Name ?? Id.ToString()) : IisPath) { ServerComment = Name, Url = Url };
        }
        /// <summary>
        /// The zone is ignored; SharePoint returns the URL of the zone asked for.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) { return new Uri(Url + "/"); }
        public Uri GetResponseUri(SPUrlZone zone, string path) { return new Uri(new Uri(Url + "/"), path); }
        public override void Update() { FarmStore.Save(); }
    }

    public class SPApplicationPool : SPPersistedObject
    {
        public string Username { get; set; }
    }

    public class SPPolicyRole
    {
        public string Name { get; set; }
        public SPBasePermissions GrantRightsMask { get; set; }
        public SPBasePermissions DenyRightsMask { get; set; }
    }

    /// <summary>The web application's policy roles: full control, full read, deny write, deny all.</summary>
    public class SPPolicyRoleCollection : List<SPPolicyRole>
    {
        internal SPPolicyRoleCollection()
        {
            Add(new SPPolicyRole { Name = "Full Control", GrantRightsMask = SPBasePermissions.FullMask });
            Add(new SPPolicyRole { Name = "Full Read", GrantRightsMask = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions | SPBasePermissions.Open | SPBasePermissions.ViewPages });
            Add(new SPPolicyRole { Name = "Deny Write", DenyRightsMask = SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems });
            Add(new SPPolicyRole { Name = "Deny All", DenyRightsMask = SPBasePermissions.FullMask });
        }
    }

    public class SPPolicyRoleBindingCollection : List<SPPolicyRole> { }

    public class SPPolicy
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public SPPolicyRoleBindingCollection PolicyRoleBindings { get; } = new SPPolicyRoleBindingCollection();
    }
    public class SPPolicyCollection : List<SPPolicy>
    {
        public SPPolicy Add(string userName, string displayName) { SPPolicy p = new SPPolicy { UserName = userName, DisplayName = displayName }; Add(p); return p; }
    }

    public class SPSiteCollection : IEnumerable
    {
        readonly SPWebApplication wa;
        internal SPSiteCollection(SPWebApplication wa) { this.wa = wa; }
        public int Count { get { return wa.SitesList.Count; } }
        public SPWebApplication WebApplication { get { return wa; } }
        public string[] Names { get { return wa.SitesList.Select(s => s.ServerRelativeUrl.TrimStart('/')).ToArray(); } }
        public SPSite this[int index] { get { return new SPSite(wa.SitesList[index].ID); } }
        public SPSite this[string url] { get { return new SPSite(url.StartsWith("/") || !url.Contains("://") ? wa.Url + "/" + url.TrimStart('/') : url); } }
        public SPSite this[Guid id] { get { return new SPSite(id); } }
        /// <summary>A new site collection at a URL of this web application, owned by the login given.</summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            // The language and web template are ignored here; SharePoint builds the root web from
            // them.
            string full = siteUrl.Contains("://") ? siteUrl.TrimEnd('/') : wa.Url + "/" + siteUrl.Trim('/');
            if (wa.SitesList.Any(s => s.Url.Equals(full.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))) throw new SPException("Another site already exists at " + full + ".");
            SPSite s = new SPSite(wa, Guid.NewGuid(), full.TrimEnd('/'));
            SPWeb root = new SPWeb(s, null, "", title) { Description = description };
            s.SetRootWeb(root);
            root.RoleDefinitions.AddDefaults();
            root.BreakRoleInheritance(false);
            SPUser owner = root.EnsureUser(ownerLogin);
            owner.IsSiteAdmin = true; owner.Name = ownerName ?? owner.Name; owner.Email = ownerEmail ?? "";
            SPRoleAssignment a = new SPRoleAssignment(owner);
            a.RoleDefinitionBindings.Add(root.RoleDefinitions.GetByType(SPRoleType.Administrator));
            root.RoleAssignments.Add(a);
            wa.SitesList.Add(s);
            FarmStore.Save();
            return new SPSite(s.ID);
        }
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail) { return Add(siteUrl, "", "", 1033, "STS#0", ownerLogin, ownerLogin, ownerEmail); }
        public void Delete(string siteUrl) { this[siteUrl].Delete(); }
        public IEnumerator GetEnumerator() { return wa.SitesList.Select(s => new SPSite(s.ID)).ToList().GetEnumerator(); }
    }

    public class SPContentDatabase : SPPersistedObject
    {
        readonly SPWebApplication wa;
        internal SPContentDatabase(SPWebApplication wa) { this.wa = wa; Id = wa == null ? Guid.Empty : wa.Id; Name = "WSS_Content"; }
        public SPWebApplication WebApplication { get { return wa; } }
        public SPSiteCollection Sites { get { return wa.Sites; } }
        public string Server { get { return SPServer.Local.Name; } }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode = 0, EnsureAttribute = 1, EnsureSection = 2 }
        public SPWebConfigModification() { }
        public SPWebConfigModification(string name, string xpath) { Name = name; Path = xpath; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }

    // Solutions.
    public enum SPSolutionDeploymentJobType { Deploy = 0, Retract = 1 }
    public enum SPSolutionOperationResult { NoActionPerformed = 0, DeploymentInProgress = 1, DeploymentSucceeded = 2, DeploymentWarningsOccurred = 3, DeploymentError = 4, RetractionInProgress = 5, RetractionSucceeded = 6, RetractionWarningsOccurred = 7, RetractionError = 8, DeploymentSolutionValidationErrors = 9 }

    public class SPSolution : SPPersistedObject
    {
        public bool Deployed { get; set; }
        /// <summary>
        /// Fixed false in this stub; SharePoint reports whether a deployment or retraction job is
        /// pending.
        /// </summary>
        public bool JobExists { get { return false; } }
        public SPSolutionOperationResult LastOperationResult { get; internal set; }
        public string LastOperationDetails { get { return LastOperationResult.ToString(); } }
        public Guid SolutionId { get { return Id; } }
        public override void Delete() { FarmStore.Farm.Solutions.Items.Remove(this); FarmStore.Save(); }
        public SPSolutionLanguagePack GetLanguagePack(uint lcid) { return new SPSolutionLanguagePack { LanguageId = (int)lcid }; }
    }

    public class SPSolutionLanguagePack { public int LanguageId { get; set; } }

    public class SPCompatibilityRange
    {
        public SPCompatibilityRange(int minCompatibilityLevel, int maxCompatibilityLevel) { MinCompatibilityLevel = minCompatibilityLevel; MaxCompatibilityLevel = maxCompatibilityLevel; }
        public int MinCompatibilityLevel { get; private set; }
        public int MaxCompatibilityLevel { get; private set; }
    }

    public class SPSolutionCollection : IEnumerable
    {
        internal List<SPSolution> Items = new List<SPSolution>();
        internal void Add(SPSolution s) { Items.Add(s); }
        public int Count { get { return Items.Count; } }
        public SPSolution this[string name] { get { return Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public SPSolution this[Guid id] { get { return Items.FirstOrDefault(s => s.Id == id); } }
        /// <summary>Adds a solution package (.wsp) by its file name; its content is not unpacked.</summary>
        public SPSolution Add(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The solution file " + path + " does not exist.", path);
            SPSolution s = new SPSolution { Name = Path.GetFileName(path).ToLowerInvariant() };
            if (this[s.Name] != null) throw new SPException("A solution with the same name \"" + s.Name + "\" already exists in the solution store.");
            Items.Add(s);
            FarmStore.Save();
            return s;
        }
        public void Remove(string name) { Items.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    // Timer jobs.
    public abstract class SPSchedule
    {
        internal abstract DateTime NextRun(DateTime now);
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule() { Time = DateTime.Now; }
        public SPOneTimeSchedule(DateTime time) { Time = time; }
        public DateTime Time { get; set; }
        internal override DateTime NextRun(DateTime now) { return Time; }
    }

    /// <summary>A timer job. A job scheduled once runs its Execute when its time comes (at Update if the time has passed); a failure is traced.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        Timer timer;
        public SPJobDefinition() { }
        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name; WebApplication = webApplication; Server = server; LockType = lockType;
            Service = webApplication == null ? null : webApplication.WebService;
        }
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) { Name = name; Service = service; Server = server; LockType = lockType; }
        public string Title { get; set; }
        public string Description { get { return Title; } }
        public SPSchedule Schedule { get; set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPService Service { get; private set; }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public DateTime LastRunTime { get; private set; }
        public bool IsDisabled { get; set; }

        public virtual void Execute(Guid targetInstanceId) { }
        public virtual void Execute(SPJobState jobState) { }

        SPJobDefinitionCollection Owner { get { return WebApplication != null ? WebApplication.JobDefinitions : Service != null ? Service.JobDefinitions : null; } }

        public override void Update()
        {
            SPJobDefinitionCollection owner = Owner;
            if (owner != null && !owner.Items.Contains(this)) { owner.Items.RemoveAll(j => j.Name == Name); owner.Items.Add(this); }
            // Only one-time schedules run here; SharePoint's timer service also runs recurring
            // schedules.
            if (Schedule is SPOneTimeSchedule once && !IsDisabled && timer == null)
            {
                TimeSpan wait = once.Time - DateTime.Now;
                if (wait <= TimeSpan.Zero) Run();
                else timer = new Timer(_ => Run(), null, wait, Timeout.InfiniteTimeSpan);
            }
        }
        public override void Delete() { SPJobDefinitionCollection owner = Owner; if (owner != null) owner.Items.Remove(this); if (timer != null) timer.Dispose(); timer = null; }

        void Run()
        {
            LastRunTime = DateTime.Now;
            Guid target = WebApplication != null ? WebApplication.Id : Guid.Empty;
            // Execute runs in this process, on the caller's thread or a timer thread, not in the
            // SharePoint timer service's process.
            try { Execute(target); }
            // The timer service records a failed run in the job's history; the scheduler and the timer thread go on.
            catch (Exception e) { System.Diagnostics.Trace.TraceError("Timer job " + Name + " failed: " + e); }
            finally
            {
                if (Schedule is SPOneTimeSchedule) { SPJobDefinitionCollection owner = Owner; if (owner != null) owner.Items.Remove(this); }
                if (timer != null) { timer.Dispose(); timer = null; }
            }
        }
    }

    public class SPJobState { }

    public class SPJobDefinitionCollection : IEnumerable
    {
        internal List<SPJobDefinition> Items = new List<SPJobDefinition>();
        public int Count { get { return Items.Count; } }
        public SPJobDefinition this[Guid id] { get { return Items.FirstOrDefault(j => j.Id == id); } }
        public void Remove(Guid id) { Items.RemoveAll(j => j.Id == id); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }
}
