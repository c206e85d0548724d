// Stand-in for SharePoint's client object model: the context of one web, over the stand-in farm (ClientFarm).
using System;
using System.Net;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : ClientRuntimeContext
    {
        private Web web;
        private Site site;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public ClientContext(Uri webFullUri) : this(webFullUri.AbsoluteUri)
        {
        }

        public Web Web
        {
            get { return web ?? (web = new Web(this)); }
        }

        public Site Site
        {
            get { return site ?? (site = new Site(this)); }
        }

        /// <summary>Runs the queued calls against the farm and saves it when they change it; a URL that names no web answers 404.</summary>
        public override void ExecuteQuery()
        {
            lock (ClientFarm.Sync)
            {
                FarmWeb();
                bool changes = HasChanges;
                try
                {
                    base.ExecuteQuery();
                }
                finally
                {
                    if (changes) ClientFarm.Save();
                }
            }
        }

        internal FarmWeb FarmWeb()
        {
            FarmWeb found = ClientFarm.Current.FindWeb(Url);
            if (found == null)
                throw new WebException("The remote server returned an error: (404) Not Found.", null, WebExceptionStatus.ProtocolError, null);
            return found;
        }

        /// <summary>The login the credentials name: domain\user, or the process's user for default credentials.</summary>
        internal string LoginName
        {
            get
            {
                NetworkCredential credential = Credentials == null ? null : Credentials.GetCredential(new Uri(Url), "NTLM");
                if (credential == null || string.IsNullOrEmpty(credential.UserName))
                    return Environment.UserDomainName + "\\" + Environment.UserName;
                return string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
            }
        }
    }
}
