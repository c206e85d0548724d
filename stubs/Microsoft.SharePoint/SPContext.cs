// Stand-in for SharePoint: the request context (SPContext), elevation (SPSecurity) and SPException.
using System;
using System.Runtime.Serialization;
using System.Web;

namespace Microsoft.SharePoint
{
    [Serializable]
    public class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception inner) : base(message, inner) { }
        protected SPException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public int ErrorCode { get { return HResult; } }
    }

    public sealed class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic] static int elevated;
        internal static bool Elevated { get { return elevated > 0; } }

        /// <summary>Runs the delegate; webs it opens meanwhile see the system account as their current user.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            elevated++;
            try { secureCode(); }
            finally { elevated--; }
        }
        /// <summary>
        /// CatchAccessDeniedException starts false in this stub; in SharePoint it starts true, so
        /// access-denied errors redirect to the access-denied page.
        /// </summary>
        public static bool CatchAccessDeniedException { get; set; }
    }

    /// <summary>The web (and list/item named by the query string's List and ID) of the current HTTP request.</summary>
    public sealed class SPContext
    {
        readonly SPWeb web;
        readonly HttpContext http;
        SPContext(SPWeb web, HttpContext http) { this.web = web; this.http = http; }

        public static SPContext Current
        {
            get
            {
                HttpContext h = HttpContext.Current;
                if (h == null) return null;
                SPContext c = h.Items["SPContext"] as SPContext;
                if (c != null) return c;
                SPWeb w = WebControls.SPControl.WebOfRequest(h);
                if (w == null) return null;
                c = new SPContext(w, h);
                h.Items["SPContext"] = c;
                return c;
            }
        }
        /// <summary>
        /// This stub also sets HttpContext.Current to the given context; SharePoint's GetContext
        /// leaves HttpContext.Current unchanged.
        /// </summary>
        public static SPContext GetContext(HttpContext context) { HttpContext.Current = context; return Current; }
        public static SPContext GetContext(SPWeb web) { return new SPContext(web, HttpContext.Current); }

        public SPWeb Web { get { return web; } }
        public SPSite Site { get { return web.Site; } }
        public SPList List
        {
            get
            {
                string l = http == null ? null : http.Request.QueryString["List"];
                if (string.IsNullOrEmpty(l)) return null;
                try { return web.Lists[new Guid(l)]; } catch (FormatException) { return web.Lists.TryGetList(l); }
            }
        }
        public Guid ListId { get { SPList l = List; return l == null ? Guid.Empty : l.ID; } }
        public int ItemId { get { int.TryParse(http == null ? null : http.Request.QueryString["ID"], out int id); return id; } }
        public SPListItem ListItem { get { SPList l = List; return l == null || ItemId == 0 ? null : l.GetItemById(ItemId); } }
        public SPItem Item { get { return ListItem; } }
        public SPRegionalSettings RegionalSettings { get { return web.RegionalSettings; } }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The service context of a site (user profiles and other services hang on it).</summary>
    public sealed class SPServiceContext
    {
        SPServiceContext(SPSite site) { Site = site; }
        public static SPServiceContext GetContext(SPSite site) { return new SPServiceContext(site); }
        public static SPServiceContext GetContext(System.Web.HttpContext context) { return new SPServiceContext(WebControls.SPControl.GetContextSite(context)); }
        public static SPServiceContext Current { get { SPContext c = SPContext.Current; return c == null ? null : new SPServiceContext(c.Site); } }
        public SPSite Site { get; private set; }
    }
}
