// Stand-in for SharePoint: site collections (SPSite) and webs (SPWeb), held by the farm in FarmStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        readonly SPSite src;          // the farm's own copy; this handle reads through it
        SPWeb rootWeb;
        string openedUrl;
        internal List<Guid> FeaturesList = new List<Guid>();
        SPWebApplication webApp;
        Guid id;
        string url;
        internal SPUserToken token;

        internal SPSite(SPWebApplication wa, Guid id, string url) { src = this; webApp = wa; this.id = id; this.url = url; openedUrl = url; }
        internal void SetRootWeb(SPWeb w) { rootWeb = w; }
        /// <summary>The next free id for a user or group of the site (users and groups share one range).</summary>
        internal int NextPrincipalId()
        {
            SPWeb r = src.rootWeb;
            int max = 0;
            foreach (SPUser u in r.SiteUsers) max = Math.Max(max, u.ID);
            foreach (SPGroup g in r.SiteGroups) max = Math.Max(max, g.ID);
            return max + 1;
        }

        public SPSite(string requestUrl) : this(requestUrl, (SPUserToken)null) { }
        public SPSite(string requestUrl, SPUserToken userToken)
        {
            src = SPWebApplication.FindSite(requestUrl);
            if (src == null) throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found. Verify that you have typed the URL correctly.");
            openedUrl = requestUrl;
            token = userToken;
            if (token != null) Acting.Add(this);
        }
        public SPSite(Guid id) : this(id, (SPUserToken)null) { }
        public SPSite(Guid id, SPUserToken userToken)
        {
            src = FarmStore.Farm.WebApplicationsList.SelectMany(w => w.SitesList).FirstOrDefault(s => s.id == id);
            if (src == null) throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            openedUrl = src.url;
            token = userToken;
            if (token != null) Acting.Add(this);
        }
        /// <summary>
        /// The zone is ignored here, so the site always opens at its stored URL. SharePoint opens
        /// it at the URL of the given zone.
        /// </summary>
        public SPSite(Guid id, SPUrlZone zone) : this(id) { }

        public Guid ID { get { return src.id; } }
        public string Url { get { return src.url; } }
        public string ServerRelativeUrl { get { string p = new Uri(src.url + "/").AbsolutePath.TrimEnd('/'); return p.Length == 0 ? "/" : p; } }
        public string HostName { get { return new Uri(src.url).Host; } }
        public int Port { get { return new Uri(src.url).Port; } }
        public SPWeb RootWeb { get { return src.rootWeb; } }
        public SPWebApplication WebApplication { get { return src.webApp; } }
        public SPContentDatabase ContentDatabase { get { return new SPContentDatabase(src.webApp); } }
        public SPUserToken UserToken { get { return token ?? (SPSecurity.Elevated ? SystemAccount.UserToken : null); } }
        public SPUser SystemAccount { get { return SPUser.System(RootWeb); } }
        public SPUser Owner { get { return RootWeb.SiteUsers.Cast<SPUser>().FirstOrDefault(u => u.IsSiteAdmin); } set { value.IsSiteAdmin = true; } }
        public bool AllowUnsafeUpdates { get; set; }
        public bool CatchAccessDeniedException { get; set; }
        /// <summary>
        /// This is always Default in this stub. SharePoint gives the zone the site was opened
        /// through.
        /// </summary>
        public SPUrlZone Zone { get { return SPUrlZone.Default; } }
        public bool ReadOnly { get; set; }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(src.FeaturesList, this, null); } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(src.rootWeb.SelfAndDescendants().ToList(), null); } }
        public SPSiteCollection Parent { get { return src.webApp.Sites; } }
        /// <summary>
        /// This is fixed at 14 in this stub. SharePoint gives the site's own compatibility level.
        /// </summary>
        public int CompatibilityLevel { get { return 14; } }
        public Guid GetVirtualServerGuid() { return src.webApp.Id; }
        public SPListTemplateCollection GetCustomListTemplates(SPWeb web) { return new SPListTemplateCollection(); }

        public SPWeb OpenWeb()
        {
            string path = new Uri(openedUrl).AbsolutePath.TrimEnd('/');
            SPWeb best = src.rootWeb;
            foreach (SPWeb w in src.rootWeb.SelfAndDescendants())
            {
                string wp = w.ServerRelativeUrl.TrimEnd('/');
                if ((path.Equals(wp, StringComparison.OrdinalIgnoreCase) || path.StartsWith(wp + "/", StringComparison.OrdinalIgnoreCase)) && wp.Length > best.ServerRelativeUrl.TrimEnd('/').Length) best = w;
            }
            return best;
        }
        public SPWeb OpenWeb(string strUrl) { return OpenWeb(strUrl, false); }
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            if (string.IsNullOrEmpty(strUrl)) return OpenWeb();
            string rel = strUrl;
            if (Uri.IsWellFormedUriString(strUrl, UriKind.Absolute)) rel = new Uri(strUrl).AbsolutePath;
            string path = rel.StartsWith("/") ? rel.TrimEnd('/') : (ServerRelativeUrl.TrimEnd('/') + "/" + rel.Trim('/')).TrimEnd('/');
            foreach (SPWeb w in src.rootWeb.SelfAndDescendants())
                if (w.ServerRelativeUrl.TrimEnd('/').Equals(path, StringComparison.OrdinalIgnoreCase)) return w;
            throw new FileNotFoundException("There is no Web named \"" + strUrl + "\".");
        }
        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb w = src.rootWeb.SelfAndDescendants().FirstOrDefault(x => x.ID == gWebId);
            if (w == null) throw new FileNotFoundException("There is no Web with the id " + gWebId + ".");
            return w;
        }
        public string MakeFullUrl(string strUrl) { return strUrl.StartsWith("/") ? new Uri(new Uri(src.url), strUrl).ToString() : strUrl; }
        public void Delete() { src.webApp.SitesList.Remove(src); FarmStore.Save(); }
        public void Close() { Acting.Remove(this); }
        public void Dispose() { Acting.Remove(this); }
        public override string ToString() { return Url; }

        /// <summary>Sites opened with a user token on this thread and not yet disposed; the last one's user acts (SPWeb.CurrentUser).</summary>
        [ThreadStatic] static List<SPSite> acting;
        static List<SPSite> Acting { get { return acting ?? (acting = new List<SPSite>()); } }
        internal static SPUserToken ActingToken { get { return acting == null || acting.Count == 0 ? null : acting[acting.Count - 1].token; } }
    }

    /// <summary>Name/value pairs kept by a web; writes go through to the web's AllProperties.</summary>
    public class SPPropertyBag : StringDictionary
    {
        internal Hashtable target;
        internal void Load(string key, string value) { base[key] = value; }
        public override string this[string key] { get { return base[key]; } set { base[key] = value; if (target != null) target[key] = value; } }
        public override void Add(string key, string value) { base.Add(key, value); if (target != null) target[key] = value; }
        public override void Remove(string key) { base.Remove(key); if (target != null) target.Remove(key); }
        public void Update() { FarmStore.Save(); }
    }

    public class SPWeb : SPSecurableObject, IDisposable
    {
        internal SPSite site;
        SPWeb parent;
        internal List<Guid> FeaturesList = new List<Guid>();
        internal bool RoleDefinitionsOwn;
        SPRoleDefinitionCollection roleDefinitions = new SPRoleDefinitionCollection();
        SPUserCollection siteUsers;
        SPGroupCollection siteGroups;
        SPFolder rootFolder;

        internal SPWeb(SPSite site, SPWeb parent, string name, string title)
        {
            this.site = site; this.parent = parent; Name = name; Title = title; ID = Guid.NewGuid();
            Locale = CultureInfo.GetCultureInfo("en-US");
            AllProperties = new Hashtable(StringComparer.OrdinalIgnoreCase);
            Properties = new SPPropertyBag { target = AllProperties };
            Lists = new SPListCollection(this);
            Webs = new SPWebCollection(new List<SPWeb>(), this);
            siteUsers = new SPUserCollection(this);
            siteGroups = new SPGroupCollection(this);
            rootFolder = new SPFolder(this, null, null, "");
            Created = DateTime.Now;
        }

        internal IEnumerable<SPWeb> SelfAndDescendants() { yield return this; foreach (SPWeb w in Webs.Items) foreach (SPWeb d in w.SelfAndDescendants()) yield return d; }
        internal override SPSecurableObject SecurityParent { get { return parent; } }
        internal override SPWeb SecurityWeb { get { return this; } }

        public Guid ID { get; internal set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public CultureInfo Locale { get; set; }
        public DateTime Created { get; internal set; }
        /// <summary>
        /// This is always the present time in this stub. SharePoint gives when an item in the web
        /// was last modified.
        /// </summary>
        public DateTime LastItemModifiedDate { get { return DateTime.Now; } }
        public SPSite Site { get { return site; } }
        public SPWeb ParentWeb { get { return parent; } }
        public bool IsRootWeb { get { return parent == null; } }
        /// <summary>
        /// This is always true, even for a deleted web. SharePoint gives false for a web that does
        /// not exist.
        /// </summary>
        public bool Exists { get { return true; } }
        public bool AllowUnsafeUpdates { get; set; }
        /// <summary>
        /// This is fixed whatever template created the web. SharePoint gives the web's own
        /// template.
        /// </summary>
        public string WebTemplate { get { return "STS"; } }
        public Hashtable AllProperties { get; private set; }
        public SPPropertyBag Properties { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPWebCollection Webs { get; private set; }
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(this); } }
        public SPFolder RootFolder { get { return rootFolder; } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(FeaturesList, null, this); } }
        /// <summary>
        /// This is always 0 in this stub. SharePoint gives the configuration of the web's template.
        /// </summary>
        public short Configuration { get { return 0; } }
        public bool ParserEnabled { get; set; } = true;
        public SPView GetViewFromUrl(string listUrl)
        {
            SPList l = GetList(listUrl);
            return l.Views.Cast<SPView>().FirstOrDefault(v => listUrl.EndsWith(v.Url, StringComparison.OrdinalIgnoreCase)) ?? l.DefaultView;
        }
        public string GetFileAsString(string strUrl) { return System.Text.Encoding.UTF8.GetString(GetFile(strUrl).OpenBinary()); }

        public string ServerRelativeUrl
        {
            get
            {
                if (parent == null) return site.ServerRelativeUrl;
                return parent.ServerRelativeUrl.TrimEnd('/') + "/" + Name;
            }
        }
        public string Url { get { return parent == null ? site.Url : parent.Url + "/" + Name; } }

        public SPRoleDefinitionCollection RoleDefinitions { get { return RoleDefinitionsOwn || parent == null ? roleDefinitions : parent.RoleDefinitions; } }
        public SPUserCollection SiteUsers { get { return parent == null ? siteUsers : parent.SiteUsers; } }
        public SPUserCollection AllUsers { get { return SiteUsers; } }
        public SPUserCollection Users { get { return SiteUsers; } }
        public SPGroupCollection SiteGroups { get { return parent == null ? siteGroups : parent.SiteGroups; } }
        public SPGroupCollection Groups { get { return SiteGroups; } }
        public SPUser Author { get { return SiteUsers.Cast<SPUser>().FirstOrDefault(u => u.IsSiteAdmin); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(null); } }

        /// <summary>The system account when elevated, else the user of the token of the site last opened with one, else the user of the current HTTP request, else the process's user.</summary>
        public SPUser CurrentUser
        {
            get
            {
                string login = null;
                if (SPSecurity.Elevated) login = SPUser.SystemLogin;
                else if (SPSite.ActingToken != null) login = SPSite.ActingToken.LoginName;
                else if (HttpContext.Current != null && HttpContext.Current.User != null && !string.IsNullOrEmpty(HttpContext.Current.User.Identity.Name)) login = HttpContext.Current.User.Identity.Name;
                else login = (string.IsNullOrEmpty(Environment.UserDomainName) ? "" : Environment.UserDomainName + "\\") + Environment.UserName;
                return EnsureUser(login);
            }
        }
        public bool UserIsSiteAdmin { get { return CurrentUser.IsSiteAdmin || SPSecurity.Elevated; } }
        public bool UserIsWebAdmin { get { return UserIsSiteAdmin || DoesUserHavePermissions(SPBasePermissions.ManageWeb); } }

        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName)) throw new ArgumentNullException("logonName");
            SPUserCollection users = SiteUsers;
            SPUser u = users.FindByLogin(logonName);
            // Any unknown login becomes a new site user here. SharePoint throws when the login
            // cannot be resolved.
            if (u == null)
            {
                SPGroup g = SiteGroups.FindByName(logonName);
                u = new SPUser(site.RootWeb, site.NextPrincipalId(), logonName, logonName.Substring(logonName.IndexOf('\\') + 1), null);
                users.AddLoaded(u);
                FarmStore.Save();
            }
            return u;
        }

        public SPList GetList(string strUrl)
        {
            string rel = strUrl;
            if (Uri.TryCreate(strUrl, UriKind.Absolute, out Uri absolute) && absolute.Scheme.StartsWith("http")) rel = absolute.AbsolutePath;
            rel = Uri.UnescapeDataString(rel);
            string path = rel.StartsWith("/") ? rel : ServerRelativeUrl.TrimEnd('/') + "/" + rel;
            foreach (SPWeb w in site.RootWeb.SelfAndDescendants())
                foreach (SPList l in w.Lists.Items)
                {
                    string lp = l.RootFolder.ServerRelativeUrl;
                    if (path.Equals(lp, StringComparison.OrdinalIgnoreCase) || path.StartsWith(lp + "/", StringComparison.OrdinalIgnoreCase)) return l;
                }
            throw new FileNotFoundException("The list " + strUrl + " does not exist.");
        }

        /// <summary>Web-relative path of a URL (absolute, server-relative or web-relative).</summary>
        internal string WebRelative(string strUrl)
        {
            string rel = strUrl ?? "";
            // An absolute URL may hold unescaped characters (a space in a folder name).
            if (Uri.TryCreate(rel, UriKind.Absolute, out Uri absolute) && absolute.Scheme.StartsWith("http")) rel = absolute.AbsolutePath;
            rel = Uri.UnescapeDataString(rel);
            if (rel.StartsWith("/"))
            {
                string me = ServerRelativeUrl.TrimEnd('/');
                if (rel.StartsWith(me + "/", StringComparison.OrdinalIgnoreCase)) rel = rel.Substring(me.Length + 1);
                else if (rel.Equals(me, StringComparison.OrdinalIgnoreCase)) rel = "";
                else rel = rel.TrimStart('/');
            }
            return rel.Trim('/');
        }

        internal SPList ListOfUrl(string webRelative)
        {
            foreach (SPList l in Lists.Items)
            {
                string n = l.RootFolder.Name;
                if (webRelative.Equals(n, StringComparison.OrdinalIgnoreCase) || webRelative.StartsWith(n + "/", StringComparison.OrdinalIgnoreCase)) return l;
            }
            return null;
        }

        public SPFile GetFile(string strUrl)
        {
            string rel = WebRelative(strUrl);
            SPList l = ListOfUrl(rel);
            SPFile f = l == null ? null : l.FindFile(rel);
            return f ?? new SPFile(this, rel);
        }
        public SPFile GetFile(Guid uniqueId)
        {
            foreach (SPList l in Lists.Items) foreach (SPListItem i in l.AllItems) if (i.FileIfAny != null && i.UniqueId == uniqueId) return i.FileIfAny;
            throw new FileNotFoundException("The file " + uniqueId + " does not exist.");
        }
        public SPFolder GetFolder(string strUrl)
        {
            string rel = WebRelative(strUrl);
            if (rel.Length == 0) return rootFolder;
            SPList l = ListOfUrl(rel);
            SPFolder f = l == null ? null : l.FindFolder(rel);
            if (f != null) return f;
            // A folder not (yet) there still knows its name and parent by its URL.
            int slash = rel.LastIndexOf('/');
            return new SPFolder(this, null, slash < 0 ? rootFolder : GetFolder(rel.Substring(0, slash)), rel.Substring(slash + 1)) { missing = true };
        }
        public SPFolder GetFolder(Guid uniqueId)
        {
            foreach (SPList l in Lists.Items) foreach (SPFolder f in l.AllFolders) if (f.UniqueId == uniqueId) return f;
            return new SPFolder(this, null, null, "") { missing = true };
        }
        public SPListItem GetListItem(string strUrl)
        {
            SPFile f = GetFile(strUrl);
            if (f.Exists) return f.Item;
            SPFolder d = GetFolder(strUrl);
            if (d.Exists && d.Item != null) return d.Item;
            throw new FileNotFoundException("The item " + strUrl + " does not exist.");
        }
        public object GetFileOrFolderObject(string strUrl)
        {
            SPFile f = GetFile(strUrl);
            if (f.Exists) return f;
            return GetFolder(strUrl);
        }
        public SPFolderCollection Folders { get { return rootFolder.SubFolders; } }
        public SPFileCollection Files { get { return rootFolder.Files; } }
        public SPListTemplateCollection ListTemplates { get { return new SPListTemplateCollection(FarmStore.Farm.ListTemplatesList); } }
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();

        /// <summary>
        /// Every subweb is returned here, with no permission filter. SharePoint returns only the
        /// subwebs the current user may see.
        /// </summary>
        public SPWebCollection GetSubwebsForCurrentUser() { return new SPWebCollection(Webs.Items.ToList(), this); }

        public void Update() { FarmStore.Save(); }
        public void Delete() { if (parent != null) { parent.Webs.Items.Remove(this); FarmStore.Save(); } }
        public void Close() { }
        public void Dispose() { }
        public override string ToString() { return Url; }
    }

    public class SPWebCollection : IEnumerable
    {
        internal List<SPWeb> Items;
        readonly SPWeb parent;
        internal SPWebCollection(List<SPWeb> items, SPWeb parent) { Items = items; this.parent = parent; }
        internal void AddLoaded(SPWeb w) { Items.Add(w); }
        public int Count { get { return Items.Count; } }
        public SPWeb this[int index] { get { return Items[index]; } }
        public SPWeb this[Guid id] { get { SPWeb w = Items.FirstOrDefault(x => x.ID == id); if (w == null) throw new FileNotFoundException("There is no Web with the id " + id + "."); return w; } }
        public SPWeb this[string name]
        {
            get
            {
                SPWeb w = Items.FirstOrDefault(x => x.Name.Equals(name.Trim('/'), StringComparison.OrdinalIgnoreCase) || x.ServerRelativeUrl.Equals("/" + name.Trim('/'), StringComparison.OrdinalIgnoreCase));
                if (w == null) throw new FileNotFoundException("There is no Web named \"" + name + "\".");
                return w;
            }
        }
        public string[] Names { get { return Items.Select(w => w.Name).ToArray(); } }
        public SPWeb Add(string strWebUrl) { return Add(strWebUrl, strWebUrl, "", 1033, "STS#0", false, false); }
        /// <summary>A new web below the parent web, or (in SPSite.AllWebs) at a site-relative URL below the web that holds its parent path.</summary>
        public SPWeb Add(string strWebUrl, string title, string description, uint lcid, string template, bool uniquePermissions, bool convertIfThere)
        {
            string name = strWebUrl.Trim('/');
            SPWeb under = parent;
            if (under == null)
            {
                SPSite site = Items[0].Site;
                string parentPath = name.Contains("/") ? name.Substring(0, name.LastIndexOf('/')) : "";
                under = parentPath.Length == 0 ? site.RootWeb : site.OpenWeb(parentPath);
            }
            if (name.Contains("/")) name = name.Substring(name.LastIndexOf('/') + 1);
            SPWeb w = new SPWeb(under.site, under, name, title) { Description = description, Locale = CultureInfo.GetCultureInfo((int)lcid) };
            if (uniquePermissions) w.BreakRoleInheritance(true);
            under.Webs.Items.Add(w);
            if (Items != under.Webs.Items) Items.Add(w);
            FarmStore.Save();
            return w;
        }
        public SPWeb Add(string strWebUrl, string title, string description, uint lcid, SPWebTemplate template, bool uniquePermissions, bool convertIfThere)
        {
            return Add(strWebUrl, title, description, lcid, template == null ? "STS#0" : template.Name, uniquePermissions, convertIfThere);
        }
        public void Delete(string name) { Items.Remove(this[name]); FarmStore.Save(); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPWebTemplate
    {
        public string Name { get; set; }
        public string Title { get; set; }
    }

    public class SPRegionalSettings
    {
        readonly SPWeb web;
        internal SPRegionalSettings(SPWeb web) { this.web = web; TimeZone = new SPTimeZone(); }
        public SPRegionalSettings(SPWeb web, bool b) : this(web) { }
        public uint LocaleId { get { return (uint)(web == null ? 1033 : web.Locale.LCID); } }
        public string DecimalSeparator { get { return web == null ? "." : web.Locale.NumberFormat.NumberDecimalSeparator; } }
        public string ThousandSeparator { get { return web == null ? "," : web.Locale.NumberFormat.NumberGroupSeparator; } }
        public SPTimeZone TimeZone { get; set; }
    }

    /// <summary>The stand-in keeps all times in local time: UTC and local conversions use this machine's zone.</summary>
    public class SPTimeZone
    {
        public DateTime UTCToLocalTime(DateTime date) { return date.Kind == DateTimeKind.Local ? date : DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime(); }
        public ushort ID { get { return 0; } }
        public string Description { get { return TimeZoneInfo.Local.DisplayName; } }
    }
}
