// Stand-in for SharePoint: page and control base classes and the request's web (SPControl.GetContextWeb).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{

    public class SPControl : Control
    {
        /// <summary>The web whose URL the request's URL lies under; the path before /_layouts or /_vti_bin names it.</summary>
        internal static SPWeb WebOfRequest(HttpContext context)
        {
            if (context == null) return null;
            Uri url = context.Request.Url;
            string path = url.AbsolutePath;
            foreach (string marker in new[] { "/_layouts", "/_vti_bin", "/_admin", "/_catalogs" })
            {
                int i = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (i >= 0) { path = path.Substring(0, i); break; }
            }
            SPSite site = SPWebApplication.FindSite(url.GetLeftPart(UriPartial.Authority) + path);
            if (site == null)
            {
                // A site served on another port of this machine (WebHost picks its port): match the path alone.
                foreach (SPWebApplication wa in FarmStore.Farm.WebApplicationsList)
                {
                    site = SPWebApplication.FindSite(wa.Url + path);
                    if (site != null) break;
                }
            }
            if (site == null) return null;
            return new SPSite(site.Url + path.Substring(Math.Min(path.Length, new Uri(site.Url + "/").AbsolutePath.TrimEnd('/').Length))).OpenWeb();
        }

        public static SPWeb GetContextWeb(HttpContext context)
        {
            SPWeb w = WebOfRequest(context);
            if (w == null) throw new System.IO.FileNotFoundException("No site of the farm lies at " + (context == null ? "(no request)" : context.Request.Url.ToString()) + ".");
            return w;
        }
        public static SPSite GetContextSite(HttpContext context) { return GetContextWeb(context).Site; }
    }

    public class UnsecuredLayoutsPageBase : Page
    {
        public SPWeb Web { get { return SPControl.GetContextWeb(Context); } }
        public SPSite Site { get { return Web.Site; } }
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// No rights check here; SharePoint's LayoutsPageBase checks the user's rights on the web
        /// before the page runs.
        /// </summary>
        protected override void OnPreInit(EventArgs e) { base.OnPreInit(e); }
    }

    /// <summary>One resolved (or not) entry of a people picker.</summary>
    public class PickerEntity
    {
        public PickerEntity() { EntityData = new Hashtable(); }
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string Description { get; set; }
        public bool IsResolved { get; set; }
        public Hashtable EntityData { get; set; }
        public object GetValue(string key) { return EntityData[key]; }
    }

    public class PeopleEditor : WebControl
    {
        public const string UserNotFound = "User not found.";
        public PeopleEditor() { Entities = new ArrayList(); ResolvedEntities = new ArrayList(); }
        public ArrayList Entities { get; private set; }
        public ArrayList ResolvedEntities { get; private set; }
        public bool MultiSelect { get; set; }
        public bool AllowEmpty { get; set; } = true;
        public bool AllowTypeIn { get; set; } = true;
        public bool ValidatorEnabled { get; set; }
        public bool ShowCreateButtonInActiveDirectoryAccountCreationMode { get; set; }
        public string SelectionSet { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsValid { get { return Entities.Count > 0 || AllowEmpty; } }
        public int Rows { get; set; } = 1;

        /// <summary>The accounts, comma separated; setting them resolves each against the context web.</summary>
        public string CommaSeparatedAccounts
        {
            get { return string.Join(",", Entities.Cast<PickerEntity>().Select(e => e.Key)); }
            set
            {
                Entities.Clear();
                foreach (string a in (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) Entities.Add(Resolve(a.Trim()));
            }
        }
        /// <summary>
        /// Does nothing here; SharePoint's Validate checks the entries and sets IsValid and
        /// ErrorMessage.
        /// </summary>
        public void Validate() { }
        static PickerEntity Resolve(string account)
        {
            PickerEntity e = new PickerEntity { Key = account, DisplayText = account };
            SPWeb web = HttpContext.Current == null ? null : SPControl.WebOfRequest(HttpContext.Current);
            if (web != null)
            {
                Utilities.SPPrincipalInfo p = Utilities.SPUtility.ResolvePrincipal(web, account, SPPrincipalType.All, Utilities.SPPrincipalSource.All, null, false);
                if (p != null)
                {
                    e.Key = p.LoginName; e.DisplayText = p.DisplayName; e.IsResolved = true;
                    e.EntityData["Email"] = p.Email; e.EntityData["SPUserID"] = p.PrincipalId.ToString();
                    e.EntityData["PrincipalType"] = p.PrincipalType == SPPrincipalType.SharePointGroup ? "SharePointGroup" : "User";
                }
            }
            return e;
        }
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, CommaSeparatedAccounts);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Page != null && Page.IsPostBack && Context.Request.Form[UniqueID] != null) CommaSeparatedAccounts = Context.Request.Form[UniqueID];
        }
    }
}
