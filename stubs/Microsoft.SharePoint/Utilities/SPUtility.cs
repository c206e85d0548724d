// Stand-in for SharePoint: encoding helpers (SPEncode, SPHttpUtility) and SPUtility.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public sealed class SPEncode
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
        public static string HtmlDecode(string s) { return HttpUtility.HtmlDecode(s); }
        public static string UrlEncode(string s) { return HttpUtility.UrlEncode(s); }
        public static string UrlDecodeAsUrl(string s) { return s == null ? null : Uri.UnescapeDataString(s); }
        /// <summary>Escapes the characters of a URL that are not allowed in it, leaving its / : ? = & in place.</summary>
        public static string UrlEncodeAsUrl(string s)
        {
            if (s == null) return null;
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                if (c == ' ') b.Append("%20");
                else if (c > 127 || c == '"' || c == '<' || c == '>' || c == '#' || c == '%' || c == '{' || c == '}' || c == '|' || c == '\\' || c == '^' || c == '`' || c == '\'')
                    foreach (byte x in Encoding.UTF8.GetBytes(c.ToString())) b.Append('%').Append(x.ToString("X2"));
                else b.Append(c);
            }
            return b.ToString();
        }
        /// <summary>Escapes a string for a JavaScript string literal.</summary>
        public static string ScriptEncode(string s)
        {
            if (s == null) return null;
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '"' || c == '\'') b.Append('\\').Append(c);
                else if (c < 32 || c > 127 || c == '<' || c == '>' || c == '&') b.Append("\\u").Append(((int)c).ToString("X4"));
                else b.Append(c);
            }
            return b.ToString();
        }
        public static void WriteHtmlEncodeWithQuote(HttpResponse output, string value, char quoteChar)
        {
            output.Write(quoteChar); output.Write(HtmlEncode(value)); output.Write(quoteChar);
        }
        public static void WriteUrlEncodeAsUrlWithQuote(HttpResponse output, string value, char quoteChar)
        {
            output.Write(quoteChar); output.Write(UrlEncodeAsUrl(value)); output.Write(quoteChar);
        }
    }

    public sealed class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
        public static void HtmlEncode(string s, TextWriter output) { output.Write(HttpUtility.HtmlEncode(s)); }
        public static string HtmlDecode(string s) { return HttpUtility.HtmlDecode(s); }
        public static string EcmaScriptStringLiteralEncode(string s) { return SPEncode.ScriptEncode(s); }
    }

    public sealed class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes) { return (baseUrlPath ?? "").TrimEnd('/') + "/" + (additionalNodes ?? "").TrimStart('/'); }
    }

    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, RelativeToLocalizedLayoutsPage = 8, UseSource = 16, DoNotEncodeUrl = 32, DoNotEndResponse = 64, Static = 128, RelativeToTemplatePage = 256 }

    public sealed class SPPrincipalInfo
    {
        internal SPPrincipalInfo(string login, string name, string email, int id, SPPrincipalType type) { LoginName = login; DisplayName = name; Email = email; PrincipalId = id; PrincipalType = type; }
        public string LoginName { get; private set; }
        public string DisplayName { get; private set; }
        public string Email { get; private set; }
        public int PrincipalId { get; private set; }
        public SPPrincipalType PrincipalType { get; private set; }
    }

    public enum SPPrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }

    public sealed class SPUtility
    {
        /// <summary>The folder of the SharePoint hive (templates, layouts): SHAREPOINT_HIVE, else a folder "hive" beside the farm file.</summary>
        public static string GetGenericSetupPath(string subDir)
        {
            string root = Environment.GetEnvironmentVariable("SHAREPOINT_HIVE");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetDirectoryName(FarmStore.FilePath), "hive");
            return string.IsNullOrEmpty(subDir) ? root : Path.Combine(root, subDir.Replace('\\', Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// The version is ignored here, so every version gets the same folder; SharePoint returns
        /// the hive folder of the version asked for.
        /// </summary>
        public static string GetVersionedGenericSetupPath(string subDir, int version) { return GetGenericSetupPath(subDir); }
        public static int CompatibilityLevel { get { return 14; } }
        public static string GetGenerateVersionFromUrl(string url) { return "14"; }
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dt) { return dt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }

        /// <summary>A user or group of the web by login, name or e-mail; an unknown Windows login is taken as a new user of the web.</summary>
        public static SPPrincipalInfo ResolvePrincipal(SPWeb web, string input, SPPrincipalType scopes, SPPrincipalSource sources, SPUserCollection usersContainer, bool inputIsEmailOnly)
        {
            // Only the web's site groups and site users are searched; sources and usersContainer
            // are ignored, while SharePoint also searches Windows and membership accounts.
            if (string.IsNullOrEmpty(input)) return null;
            if ((scopes & SPPrincipalType.SharePointGroup) != 0)
                foreach (SPGroup g in web.SiteGroups)
                    if (string.Equals(g.Name, input, StringComparison.OrdinalIgnoreCase)) return new SPPrincipalInfo(g.Name, g.Name, "", g.ID, SPPrincipalType.SharePointGroup);
            foreach (SPUser u in web.SiteUsers)
                if (string.Equals(u.LoginName, input, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, input, StringComparison.OrdinalIgnoreCase)
                    || (!inputIsEmailOnly && string.Equals(u.Name, input, StringComparison.OrdinalIgnoreCase)))
                    return new SPPrincipalInfo(u.LoginName, u.Name, u.Email, u.ID, u.IsDomainGroup ? SPPrincipalType.SecurityGroup : SPPrincipalType.User);
            return null;
        }
        public static SPPrincipalInfo ResolvePrincipal(SPWeb web, string input, SPPrincipalType scopes, SPPrincipalSource sources, SPUserCollection usersContainer)
        {
            return ResolvePrincipal(web, input, scopes, sources, usersContainer, false);
        }
        public static SPPrincipalInfo ResolveWindowsPrincipal(SPWebApplication webApp, string input, SPPrincipalType scopes, bool inputIsEmailOnly)
        {
            // Any DOMAIN\name is accepted here without a lookup and gets ID -1; SharePoint asks
            // Windows and gives null for an unknown account.
            if (string.IsNullOrEmpty(input) || !input.Contains("\\")) return null;
            return new SPPrincipalInfo(input, input.Substring(input.IndexOf('\\') + 1), "", -1, SPPrincipalType.User);
        }
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            // Stays false here even when Take cuts the list; SharePoint sets it when maxCount is
            // reached.
            reachedMaxCount = false;
            foreach (SPGroup g in web.SiteGroups)
                if (string.Equals(g.Name, input, StringComparison.OrdinalIgnoreCase))
                    return g.Users.Cast<SPUser>().Take(maxCount).Select(u => new SPPrincipalInfo(u.LoginName, u.Name, u.Email, u.ID, SPPrincipalType.User)).ToArray();
            return new SPPrincipalInfo[0];
        }

        /// <summary>Sends through the SMTP server named by the farm property OutboundSmtpServer (default localhost).</summary>
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            // fAppendHtmlTag and fHtmlEncode are ignored here; SharePoint wraps the body in html
            // tags or HTML-encodes it when they are set.
            StringDictionary h = new StringDictionary { { "to", to }, { "subject", subject }, { "content-type", "text/html" } };
            return SendEmail(web, h, htmlBody);
        }
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody, bool appendFooter)
        {
            return SendEmail(web, fAppendHtmlTag, fHtmlEncode, to, subject, htmlBody);
        }
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            try
            {
                string from = messageHeaders["from"] ?? (FarmStore.Farm.Properties["OutboundSmtpFrom"] as string ?? "sharepoint@localhost");
                using (MailMessage m = new MailMessage(from, messageHeaders["to"], messageHeaders["subject"], messageBody))
                {
                    m.IsBodyHtml = (messageHeaders["content-type"] ?? "text/html").Contains("html");
                    if (!string.IsNullOrEmpty(messageHeaders["cc"])) m.CC.Add(messageHeaders["cc"]);
                    if (!string.IsNullOrEmpty(messageHeaders["bcc"])) m.Bcc.Add(messageHeaders["bcc"]);
                    new SmtpClient(FarmStore.Farm.Properties["OutboundSmtpServer"] as string ?? "localhost").Send(m);
                }
                return true;
            }
            catch (SmtpException) { return false; }
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context) { return Redirect(url, flags, context, null); }
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            string target = url;
            if ((flags & (SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.RelativeToLocalizedLayoutsPage)) != 0)
            {
                SPContext c = SPContext.Current;
                target = (c == null ? "" : c.Web.ServerRelativeUrl.TrimEnd('/')) + "/_layouts/" + url.TrimStart('/');
            }
            if (!string.IsNullOrEmpty(queryString)) target += (target.Contains("?") ? "&" : "?") + queryString;
            context.Response.Redirect(target, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }
    }
}
