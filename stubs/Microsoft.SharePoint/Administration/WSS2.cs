// Stand-in for SharePoint: the WSS2 administration types (SPGlobalAdmin, SPVirtualServer), answered from the same farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPGlobalAdmin : IDisposable
    {
        public SPGlobalAdmin() { }
        public bool AllowUnsafeUpdates { get; set; }
        public string OutboundSmtpServer
        {
            get { return FarmStore.Farm.Properties["OutboundSmtpServer"] as string ?? "localhost"; }
            set { FarmStore.Farm.Properties["OutboundSmtpServer"] = value; FarmStore.Save(); }
        }
        public SPVirtualServerCollection VirtualServers { get { return new SPVirtualServerCollection(FarmStore.Farm.WebApplicationsList.Select(w => new SPVirtualServer(w)).ToList()); } }
        public SPGlobalConfig Config { get { return new SPGlobalConfig(); } }
        public SPVirtualServer OpenVirtualServer(Uri uri)
        {
            SPWebApplication w = SPWebApplication.Lookup(uri);
            if (w == null) throw new System.IO.FileNotFoundException("The virtual server " + uri + " is not in the farm.");
            return new SPVirtualServer(w);
        }
        public void Dispose() { }
        public void Close() { }
    }

    public class SPGlobalConfig
    {
        public Hashtable Properties { get { return FarmStore.Farm.Properties; } }
    }

    public class SPVirtualServer
    {
        readonly SPWebApplication wa;
        internal SPVirtualServer(SPWebApplication wa) { this.wa = wa; }
        public SPVirtualServerConfig Config { get { return new SPVirtualServerConfig(wa); } }
        public SPSiteCollection Sites { get { return wa.Sites; } }
        public Uri Url { get { return wa.GetResponseUri(SPUrlZone.Default); } }
        /// <summary>
        /// Always 1 in this stub, whatever the web application. In SharePoint it is the instance id
        /// of the virtual server's own IIS web site.
        /// </summary>
        public int IISInstanceId { get { return 1; } }
        public Guid VirtualServerId { get { return wa.Id; } }
        public SPWebApplication WebApplication { get { return wa; } }
        public SPIisSettings IisWebSiteSettings { get { return wa.GetIisSettingsWithFallback(SPUrlZone.Default); } }
        public string Description { get { return wa.Name; } }
    }

    public class SPVirtualServerConfig
    {
        readonly SPWebApplication wa;
        internal SPVirtualServerConfig(SPWebApplication wa) { this.wa = wa; }
        public SPPropertyBag Properties
        {
            get
            {
                var bag = new SPPropertyBag { target = wa.Properties };
                foreach (DictionaryEntry entry in wa.Properties) bag.Load((string)entry.Key, entry.Value as string);
                return bag;
            }
        }
        public bool EventHandlersEnabled
        {
            get { return !"false".Equals(wa.Properties["EventHandlersEnabled"] as string, StringComparison.OrdinalIgnoreCase); }
            set { wa.Properties["EventHandlersEnabled"] = value ? "true" : "false"; }
        }
        public void Update() { FarmStore.Save(); }
    }

    public class SPVirtualServerCollection : IEnumerable
    {
        readonly List<SPVirtualServer> items;
        internal SPVirtualServerCollection(List<SPVirtualServer> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public SPVirtualServer this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
