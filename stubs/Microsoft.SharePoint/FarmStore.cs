// Stand-in for SharePoint: the one farm of this machine, kept in memory and in the XML file named by SHAREPOINT_FARM
// (default farm.xml in the working directory). Loaded at first use (again when SHAREPOINT_FARM names another file), saved on each Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal static class FarmStore
    {
        static SPFarm farm;
        static string loadedPath;
        internal static readonly object Lock = new object();

        internal static string FilePath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                return Path.GetFullPath(string.IsNullOrEmpty(p) ? "farm.xml" : p);
            }
        }

        internal static SPFarm Farm
        {
            get
            {
                lock (Lock)
                {
                    string path = FilePath;
                    if (farm == null || path != loadedPath) { farm = Load(path); loadedPath = path; }
                    return farm;
                }
            }
        }

        internal static void Save()
        {
            lock (Lock)
            {
                if (farm == null) return;
                XElement x = new XElement("Farm", new XAttribute("Id", farm.Id),
                    PropertiesToXml(farm.Properties),
                    farm.Solutions.Cast<SPSolution>().Select(s => new XElement("Solution", new XAttribute("Name", s.Name), new XAttribute("Deployed", s.Deployed))),
                    farm.FeatureDefinitions.Items.Select(d => new XElement("FeatureDefinition", new XAttribute("Id", d.Id), new XAttribute("Name", d.DisplayName ?? ""),
                        new XAttribute("Scope", d.Scope), new XAttribute("ReceiverAssembly", d.ReceiverAssembly ?? ""), new XAttribute("ReceiverClass", d.ReceiverClass ?? ""))),
                    farm.ListTemplatesList.Select(t => new XElement("ListTemplate", new XAttribute("Name", t.Name), new XAttribute("Type", (int)t.Type))),
                    farm.WebApplicationsList.Select(WebAppToXml));
                string path = loadedPath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                x.Save(path);
            }
        }

        static SPFarm Load(string path)
        {
            SPFarm f = new SPFarm();
            if (!File.Exists(path)) return f;
            XElement x = XElement.Load(path);
            f.Id = GuidOf(x, "Id");
            PropertiesFromXml(x, f.Properties);
            foreach (XElement s in x.Elements("Solution"))
                f.Solutions.Add(new SPSolution { Name = (string)s.Attribute("Name"), Deployed = (bool?)s.Attribute("Deployed") ?? false });
            foreach (XElement d in x.Elements("FeatureDefinition"))
                f.FeatureDefinitions.Items.Add(new SPFeatureDefinition
                {
                    Id = GuidOf(d, "Id"), DisplayName = (string)d.Attribute("Name"), ReceiverAssembly = (string)d.Attribute("ReceiverAssembly"), ReceiverClass = (string)d.Attribute("ReceiverClass"),
                    Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)d.Attribute("Scope") ?? "Web")
                });
            foreach (XElement t in x.Elements("ListTemplate"))
                f.ListTemplatesList.Add(new SPListTemplate { Name = (string)t.Attribute("Name"), Type = (SPListTemplateType)(int)t.Attribute("Type") });
            foreach (XElement wa in x.Elements("WebApplication"))
                f.WebApplicationsList.Add(WebAppFromXml(wa, f));
            return f;
        }

        internal static Guid GuidOf(XElement x, string name)
        {
            string s = (string)x.Attribute(name);
            if (!string.IsNullOrEmpty(s)) return new Guid(s);
            // Without one, the id of the element's place in the file: the same on every load (and in a copy of the file).
            string place = string.Join("/", x.AncestorsAndSelf().Select(e => e.Name.LocalName + e.ElementsBeforeSelf().Count())) + "@" + name;
            using (MD5 md5 = MD5.Create()) return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(place)));
        }

        static XElement PropertiesToXml(IDictionary props)
        {
            XElement x = new XElement("Properties");
            foreach (DictionaryEntry e in props)
                if (e.Value != null) x.Add(new XElement("Property", new XAttribute("Key", e.Key), new XAttribute("Value", Convert.ToString(e.Value, CultureInfo.InvariantCulture))));
            return x;
        }

        static void PropertiesFromXml(XElement owner, IDictionary props)
        {
            XElement x = owner.Element("Properties");
            if (x == null) return;
            foreach (XElement p in x.Elements("Property")) props[(string)p.Attribute("Key")] = (string)p.Attribute("Value");
        }

        static XElement WebAppToXml(SPWebApplication wa)
        {
            return new XElement("WebApplication", new XAttribute("Id", wa.Id), new XAttribute("Name", wa.Name ?? ""), new XAttribute("Url", wa.Url),
                new XAttribute("Path", wa.IisPath ?? ""),
                PropertiesToXml(wa.Properties),
                wa.WebConfigModifications.Select(m => new XElement("WebConfigModification", new XAttribute("Name", m.Name ?? ""), new XAttribute("Path", m.Path ?? ""),
                    new XAttribute("Owner", m.Owner ?? ""), new XAttribute("Type", m.Type), new XAttribute("Sequence", m.Sequence), new XAttribute("Value", m.Value ?? ""))),
                wa.FeaturesList.Select(g => new XElement("Feature", new XAttribute("Id", g))),
                wa.SitesList.Select(SiteToXml));
        }

        static SPWebApplication WebAppFromXml(XElement x, SPFarm f)
        {
            SPWebApplication wa = new SPWebApplication { Id = GuidOf(x, "Id"), Name = (string)x.Attribute("Name"), Url = (string)x.Attribute("Url"), IisPath = (string)x.Attribute("Path"), Farm = f };
            PropertiesFromXml(x, wa.Properties);
            foreach (XElement m in x.Elements("WebConfigModification"))
                wa.WebConfigModifications.Add(new SPWebConfigModification((string)m.Attribute("Name"), (string)m.Attribute("Path"))
                {
                    Owner = (string)m.Attribute("Owner"), Value = (string)m.Attribute("Value"), Sequence = (uint?)m.Attribute("Sequence") ?? 0,
                    Type = (SPWebConfigModification.SPWebConfigModificationType)Enum.Parse(typeof(SPWebConfigModification.SPWebConfigModificationType), (string)m.Attribute("Type") ?? "EnsureChildNode")
                });
            foreach (XElement g in x.Elements("Feature")) wa.FeaturesList.Add(GuidOf(g, "Id"));
            foreach (XElement s in x.Elements("Site")) wa.SitesList.Add(SiteFromXml(s, wa));
            return wa;
        }

        static XElement SiteToXml(SPSite s)
        {
            return new XElement("Site", new XAttribute("Id", s.ID), new XAttribute("Url", s.Url),
                s.FeaturesList.Select(g => new XElement("Feature", new XAttribute("Id", g))),
                WebToXml(s.RootWeb));
        }

        static SPSite SiteFromXml(XElement x, SPWebApplication wa)
        {
            SPSite s = new SPSite(wa, GuidOf(x, "Id"), ((string)x.Attribute("Url")).TrimEnd('/'));
            foreach (XElement g in x.Elements("Feature")) s.FeaturesList.Add(GuidOf(g, "Id"));
            XElement w = x.Element("Web");
            s.SetRootWeb(w == null ? new SPWeb(s, null, "", "") : WebFromXml(w, s, null));
            return s;
        }

        static XElement WebToXml(SPWeb w)
        {
            return new XElement("Web", new XAttribute("Id", w.ID), new XAttribute("Name", w.Name), new XAttribute("Title", w.Title ?? ""),
                new XAttribute("Description", w.Description ?? ""), new XAttribute("Locale", w.Locale.Name), new XAttribute("UniquePermissions", w.HasUniqueRoleAssignments),
                PropertiesToXml(w.AllProperties),
                w.FeaturesList.Select(g => new XElement("Feature", new XAttribute("Id", g))),
                w.IsRootWeb ? w.SiteUsers.Cast<SPUser>().Select(u => new XElement("User", new XAttribute("Id", u.ID), new XAttribute("LoginName", u.LoginName),
                    new XAttribute("Name", u.Name ?? ""), new XAttribute("Email", u.Email ?? ""), new XAttribute("IsSiteAdmin", u.IsSiteAdmin), new XAttribute("IsDomainGroup", u.IsDomainGroup))) : null,
                w.IsRootWeb ? w.SiteGroups.Cast<SPGroup>().Select(g => new XElement("Group", new XAttribute("Id", g.ID), new XAttribute("Name", g.Name),
                    new XAttribute("Description", g.Description ?? ""), new XAttribute("Owner", g.Owner == null ? 0 : g.Owner.ID),
                    g.Users.Cast<SPUser>().Select(u => new XElement("Member", new XAttribute("Id", u.ID))))) : null,
                w.RoleDefinitionsOwn ? w.RoleDefinitions.Cast<SPRoleDefinition>().Select(r => new XElement("RoleDefinition", new XAttribute("Id", r.Id), new XAttribute("Name", r.Name),
                    new XAttribute("Description", r.Description ?? ""), new XAttribute("BasePermissions", r.BasePermissions))) : null,
                RolesToXml(w),
                w.Lists.Cast<SPList>().Select(ListToXml),
                w.Webs.Cast<SPWeb>().Select(WebToXml));
        }

        static IEnumerable<XElement> RolesToXml(SPSecurableObject o)
        {
            if (!o.HasUniqueRoleAssignments) return Enumerable.Empty<XElement>();
            return o.RoleAssignments.Cast<SPRoleAssignment>().Select(a => new XElement("RoleAssignment", new XAttribute("Principal", a.Member.ID),
                new XAttribute("Roles", string.Join(";", a.RoleDefinitionBindings.Cast<SPRoleDefinition>().Select(r => r.Name)))));
        }

        static void RolesFromXml(XElement x, SPSecurableObject o, SPWeb web)
        {
            foreach (XElement a in x.Elements("RoleAssignment"))
            {
                int id = (int)a.Attribute("Principal");
                SPPrincipal p = (SPPrincipal)web.SiteUsers.FindById(id) ?? web.SiteGroups.FindById(id);
                if (p == null) continue;
                SPRoleAssignment ra = new SPRoleAssignment(p);
                foreach (string r in ((string)a.Attribute("Roles") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    SPRoleDefinition d = web.RoleDefinitions.Find(r);
                    if (d != null) ra.RoleDefinitionBindings.Add(d);
                }
                o.RoleAssignments.AddLoaded(ra);
            }
        }

        static SPWeb WebFromXml(XElement x, SPSite site, SPWeb parent)
        {
            SPWeb w = new SPWeb(site, parent, (string)x.Attribute("Name") ?? "", (string)x.Attribute("Title") ?? "");
            w.ID = GuidOf(x, "Id");
            w.Description = (string)x.Attribute("Description");
            string loc = (string)x.Attribute("Locale");
            if (!string.IsNullOrEmpty(loc)) w.Locale = new CultureInfo(loc);
            PropertiesFromXml(x, w.AllProperties);
            foreach (DictionaryEntry e in w.AllProperties) w.Properties.Load((string)e.Key, (string)e.Value);
            foreach (XElement g in x.Elements("Feature")) w.FeaturesList.Add(GuidOf(g, "Id"));
            foreach (XElement u in x.Elements("User"))
                w.SiteUsers.AddLoaded(new SPUser(w, (int)u.Attribute("Id"), (string)u.Attribute("LoginName"), (string)u.Attribute("Name"), (string)u.Attribute("Email"))
                { IsSiteAdmin = (bool?)u.Attribute("IsSiteAdmin") ?? false, IsDomainGroup = (bool?)u.Attribute("IsDomainGroup") ?? false });
            foreach (XElement g in x.Elements("Group"))
            {
                SPGroup grp = new SPGroup(w, (int)g.Attribute("Id"), (string)g.Attribute("Name")) { Description = (string)g.Attribute("Description") };
                foreach (XElement m in g.Elements("Member"))
                {
                    SPUser u = w.SiteUsers.FindById((int)m.Attribute("Id"));
                    if (u != null) grp.Users.AddLoaded(u);
                }
                w.SiteGroups.AddLoaded(grp);
            }
            foreach (XElement g in x.Elements("Group"))
            {
                int owner = (int?)g.Attribute("Owner") ?? 0;
                w.SiteGroups.FindById((int)g.Attribute("Id")).Owner = (SPPrincipal)w.SiteUsers.FindById(owner) ?? w.SiteGroups.FindById(owner);
            }
            if (x.Elements("RoleDefinition").Any())
            {
                w.RoleDefinitionsOwn = true;
                foreach (XElement r in x.Elements("RoleDefinition"))
                    w.RoleDefinitions.AddLoaded(new SPRoleDefinition((int?)r.Attribute("Id") ?? 0, (string)r.Attribute("Name"), (string)r.Attribute("Description"),
                        (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), (string)r.Attribute("BasePermissions") ?? "EmptyMask")));
            }
            else if (parent == null) w.RoleDefinitionsOwn = true;
            if (parent == null && w.RoleDefinitions.Count == 0) w.RoleDefinitions.AddDefaults();
            if ((bool?)x.Attribute("UniquePermissions") ?? parent == null) { w.BreakRoleInheritance(false); RolesFromXml(x, w, w); }
            foreach (XElement l in x.Elements("List")) w.Lists.AddLoaded(ListFromXml(l, w));
            foreach (XElement s in x.Elements("Web")) w.Webs.AddLoaded(WebFromXml(s, site, w));
            return w;
        }

        static XElement ListToXml(SPList l)
        {
            return new XElement("List", new XAttribute("Id", l.ID), new XAttribute("Title", l.Title), new XAttribute("Url", l.RootFolder.Name),
                new XAttribute("Description", l.Description ?? ""), new XAttribute("Template", (int)l.BaseTemplate), new XAttribute("BaseType", l.BaseType),
                new XAttribute("EnableVersioning", l.EnableVersioning), new XAttribute("EnableModeration", l.EnableModeration), new XAttribute("Hidden", l.Hidden),
                new XAttribute("UniquePermissions", l.HasUniqueRoleAssignments), new XAttribute("NextId", l.NextItemId),
                PropertiesToXml(l.RootFolder.Properties),
                l.Fields.Cast<SPField>().Where(f => !f.BuiltIn).Select(f => f.ToXml()),
                l.EventReceivers.Cast<SPEventReceiverDefinition>().Select(e => new XElement("EventReceiver", new XAttribute("Type", e.Type), new XAttribute("Assembly", e.Assembly ?? ""), new XAttribute("Class", e.Class ?? ""), new XAttribute("Data", e.Data ?? ""))),
                RolesToXml(l),
                l.AllFolders.Where(f => f != l.RootFolder).Select(f => new XElement("Folder", new XAttribute("Url", f.ListRelativeUrl))),
                l.AllItems.Select(i => ItemToXml(i)));
        }

        static XElement ValuesToXml(string tag, IDictionary<string, object> values, SPList list)
        {
            XElement x = new XElement(tag);
            foreach (KeyValuePair<string, object> v in values)
                if (v.Value != null) x.Add(new XElement("Value", new XAttribute("Name", v.Key), SPField.ValueToString(v.Value)));
            return x;
        }

        static XElement ItemToXml(SPListItem i)
        {
            XElement x = new XElement("Item", new XAttribute("Id", i.ID), new XAttribute("UniqueId", i.UniqueId), new XAttribute("Folder", i.FolderUrl ?? ""),
                new XAttribute("Type", i.FileSystemObjectType));
            foreach (KeyValuePair<string, object> v in i.Values)
                if (v.Value != null) x.Add(new XElement("Value", new XAttribute("Name", v.Key), SPField.ValueToString(v.Value)));
            foreach (SPListItemVersion v in i.VersionList)
                x.Add(new XElement("Version", new XAttribute("Label", v.VersionLabel), new XAttribute("Created", v.Created.ToString("o")),
                    v.Values.Where(p => p.Value != null).Select(p => new XElement("Value", new XAttribute("Name", p.Key), SPField.ValueToString(p.Value)))));
            SPFile file = i.FileIfAny;
            if (file != null)
            {
                XElement fx = new XElement("File", new XAttribute("Name", file.Name), new XAttribute("CheckedOutBy", file.CheckedOutById),
                    new XAttribute("Level", file.StoredLevel), Convert.ToBase64String(file.Content ?? new byte[0]));
                foreach (SPFileVersion v in file.Versions)
                    fx.Add(new XElement("Version", new XAttribute("Label", v.VersionLabel), new XAttribute("Comment", v.CheckInComment ?? ""), new XAttribute("Created", v.Created.ToString("o")),
                        Convert.ToBase64String(v.Content ?? new byte[0])));
                x.Add(fx);
            }
            if (i.AttachmentContents.Count > 0)
                foreach (KeyValuePair<string, byte[]> a in i.AttachmentContents) x.Add(new XElement("Attachment", new XAttribute("Name", a.Key), Convert.ToBase64String(a.Value)));
            RolesToXml(i).ToList().ForEach(x.Add);
            return x;
        }

        static SPList ListFromXml(XElement x, SPWeb web)
        {
            SPListTemplateType tt = (SPListTemplateType)((int?)x.Attribute("Template") ?? 100);
            SPList l = SPList.Create(web, (string)x.Attribute("Title"), (string)x.Attribute("Url"), tt, GuidOf(x, "Id"));
            l.Description = (string)x.Attribute("Description");
            l.EnableVersioning = (bool?)x.Attribute("EnableVersioning") ?? false;
            l.EnableModeration = (bool?)x.Attribute("EnableModeration") ?? false;
            l.Hidden = (bool?)x.Attribute("Hidden") ?? false;
            PropertiesFromXml(x, l.RootFolder.Properties);
            foreach (XElement f in x.Elements("Field")) l.Fields.AddLoaded(SPField.FromXml(l.Fields, f));
            foreach (XElement e in x.Elements("EventReceiver"))
            {
                SPEventReceiverDefinition d = l.EventReceivers.Add();
                l.EventReceivers.Items.Add(d);
                d.Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), (string)e.Attribute("Type"));
                d.Assembly = (string)e.Attribute("Assembly"); d.Class = (string)e.Attribute("Class"); d.Data = (string)e.Attribute("Data");
            }
            if ((bool?)x.Attribute("UniquePermissions") ?? false) { l.BreakRoleInheritance(false); RolesFromXml(x, l, web); }
            foreach (XElement f in x.Elements("Folder")) l.EnsureFolder((string)f.Attribute("Url"));
            foreach (XElement ix in x.Elements("Item"))
            {
                SPListItem i = new SPListItem(l, (int)ix.Attribute("Id"), (string)ix.Attribute("Folder"));
                i.UniqueId = GuidOf(ix, "UniqueId");
                i.FileSystemObjectType = (SPFileSystemObjectType)Enum.Parse(typeof(SPFileSystemObjectType), (string)ix.Attribute("Type") ?? "File");
                foreach (XElement v in ix.Elements("Value")) i.Values[(string)v.Attribute("Name")] = l.ParseValue((string)v.Attribute("Name"), v.Value);
                foreach (XElement vx in ix.Elements("Version"))
                {
                    SPListItemVersion ver = new SPListItemVersion(i, (string)vx.Attribute("Label"), DateTime.Parse((string)vx.Attribute("Created"), null, DateTimeStyles.RoundtripKind));
                    foreach (XElement v in vx.Elements("Value")) ver.Values[(string)v.Attribute("Name")] = l.ParseValue((string)v.Attribute("Name"), v.Value);
                    i.VersionList.Add(ver);
                }
                XElement fx = ix.Element("File");
                if (fx != null)
                {
                    SPFile file = new SPFile(l.EnsureFolder(i.FolderUrl), (string)fx.Attribute("Name"), Convert.FromBase64String(fx.Nodes().OfType<XText>().Select(t => t.Value).FirstOrDefault() ?? ""));
                    file.CheckedOutById = (int?)fx.Attribute("CheckedOutBy") ?? 0;
                    file.Level = (SPFileLevel)Enum.Parse(typeof(SPFileLevel), (string)fx.Attribute("Level") ?? "Published");
                    foreach (XElement vx in fx.Elements("Version"))
                        file.Versions.AddLoaded(new SPFileVersion(file, (string)vx.Attribute("Label"), Convert.FromBase64String(vx.Value), (string)vx.Attribute("Comment"),
                            DateTime.Parse((string)vx.Attribute("Created"), null, DateTimeStyles.RoundtripKind)));
                    file.ParentFolder.Files.AddLoaded(file);
                    file.ItemRef = i;
                    i.FileIfAny = file;
                }
                foreach (XElement a in ix.Elements("Attachment")) i.AttachmentContents[(string)a.Attribute("Name")] = Convert.FromBase64String(a.Value);
                if (ix.Elements("RoleAssignment").Any()) { i.BreakRoleInheritance(false); RolesFromXml(ix, i, web); }
                l.AllItems.Add(i);
            }
            l.NextItemId = Math.Max((int?)x.Attribute("NextId") ?? 1, l.AllItems.Count == 0 ? 1 : l.AllItems.Max(i => i.ID) + 1);
            return l;
        }
    }
}
