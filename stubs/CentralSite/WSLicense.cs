// Stand-in for the Central site's licence service (WSLicense.asmx). The site's licence server can't be
// had: it answers who may sign in (anyone the site's web answers for) and refuses every seat check-out,
// so no licence is ever granted here.
using System;
using System.Collections;
using System.Data;
using System.Net;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSLicense : WebService
    {
        /// <summary>The server release the stand-in answers as.</summary>
        public const string ServerVersion = "10.6";

        /// <summary>The site URL the request was made under: the URL (by its Host header) up to /_vti_bin/.</summary>
        internal static string SiteUrl(System.Web.HttpRequest request)
        {
            string url = "http://" + request.Headers["Host"] + request.Path;
            int index = url.IndexOf("/_vti_bin/", StringComparison.OrdinalIgnoreCase);
            return index < 0 ? url : url.Substring(0, index);
        }

        /// <summary>
        /// The user's sign-in details: authenticated when the site's web answers for the user, with
        /// the server version, the licence terms and the SharePoint generation of the site.
        /// </summary>
        [WebMethod]
        public DataSet ShuttleUserExists(string userName, int productId)
        {
            var result = new DataSet("ShuttleUser");
            DataTable user = result.Tables.Add("UserDetails");
            foreach (string column in new[] { "authenticated", "eShuttleLicenseOnly", "error", "serverversion", "evaluation", "expirydate", "maintenance" })
                user.Columns.Add(column);
            DataTable roles = result.Tables.Add("UserRoles");
            roles.Columns.Add("NAME");
            roles.Columns.Add("DisplayName");
            DataTable site = result.Tables.Add("SiteExists");
            site.Columns.Add("SiteExists");
            site.Columns.Add("SPVersion");

            string siteUrl = SiteUrl(Context.Request);
            string error = string.Empty;
            try
            {
                using (var ctx = new ClientContext(siteUrl) { Credentials = new NetworkCredential(userName, string.Empty) })
                {
                    User current = ctx.Web.CurrentUser;
                    ctx.Load(current);
                    ctx.ExecuteQuery();
                }
            }
            catch (WebException)
            {
                error = "The site " + siteUrl + " does not exist.";
            }
            user.Rows.Add(error.Length == 0, false, error, ServerVersion, 0, DateTime.MaxValue.ToString("s"), true);
            site.Rows.Add(error.Length == 0, "14.0.0.0");
            return result;
        }

        [WebMethod]
        public bool CheckedOut(string userName, int productId)
        {
            return false;
        }

        [WebMethod]
        public bool CheckedOutAfter103(string userName, int productId, string clientVersion)
        {
            return false;
        }

        [WebMethod]
        public bool CheckedOutAfter104(string userName, int productId, string clientVersion)
        {
            return false;
        }

        /// <summary>No seat is ever checked out, so there is none to give back.</summary>
        [WebMethod]
        public bool CheckIn(string userName, string siteUrl, int productId)
        {
            return false;
        }

        [WebMethod]
        public bool CheckInAfterV104(string userName, string siteUrl, int productId)
        {
            return false;
        }

        /// <summary>[connected, licence checked out]: the site answers, no licence is held.</summary>
        [WebMethod]
        public object[] CheckConnection(string userName, int productId)
        {
            return new object[] { true, false };
        }

        [WebMethod]
        public object[] CheckConnectionAfterV104(string userName, int productId)
        {
            return new object[] { true, false };
        }

        /// <summary>[site exists, message]: whether the site's web answers.</summary>
        [WebMethod]
        public object[] SiteExists()
        {
            string siteUrl = SiteUrl(Context.Request);
            try
            {
                using (var ctx = new ClientContext(siteUrl))
                    ctx.ExecuteQuery();
            }
            catch (WebException)
            {
                return new object[] { false, "The site " + siteUrl + " does not exist." };
            }
            return new object[] { true, string.Empty };
        }

        [WebMethod]
        public bool UrlOrFolderExist(string url)
        {
            return WSFiles.FolderExists(SiteUrl(Context.Request), url);
        }
    }
}
