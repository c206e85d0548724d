using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using ZenteVex.MIME;
using ZenteVex.SVCore;

namespace ZenteVex.WebDAV
{
	/// <summary>
	/// Reads an Exchange mailbox's Inbox over WebDAV: PROPFIND lists the messages, GET with
	/// "Translate: f" fetches one as MIME text, DELETE removes it. theServer is the server's host
	/// name or address (http is assumed) or a URL; the Inbox is /exchange/USER/Inbox/ under it.
	/// </summary>
	public class Server
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private const string DAV = "DAV:";

		private string inboxUrl;
		private NetworkCredential credential;
		private bool authenticated;

		public Server(string theServer, string theUsername, string thePassword)
		{
			string baseUrl = theServer.StartsWith("http") ? theServer.TrimEnd('/') : "http://" + theServer;
			string user = theUsername.Contains("\\") ? theUsername.Substring(theUsername.IndexOf('\\') + 1) : theUsername;
			inboxUrl = baseUrl + "/exchange/" + user + "/Inbox/";
			credential = theUsername.Contains("\\")
				? new NetworkCredential(user, thePassword, theUsername.Substring(0, theUsername.IndexOf('\\')))
				: new NetworkCredential(theUsername, thePassword);
			try
			{
				// A Depth 0 PROPFIND on the Inbox only checks that the credentials work. The
				// response is closed at once.
				using (Send("PROPFIND", inboxUrl, "0"))
				{
					authenticated = true;
				}
			}
			catch (WebException e)
			{
				// A refused login does not throw; IsAuthenticated stays false. Exceptions other
				// than WebException still propagate.
				logger.Error("The Inbox at {0} could not be opened: {1}", inboxUrl, e.Message);
			}
		}

		public bool IsAuthenticated
		{
			get { return authenticated; }
		}

		private HttpWebResponse Send(string theMethod, string theUrl, string theDepth)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(theUrl);
			request.Method = theMethod;
			request.Credentials = credential;
			// Only PROPFIND passes a depth and carries this body. GET and DELETE pass null and get
			// "Translate: f", so a GET returns the message source.
			if (theDepth != null)
			{
				request.Headers.Add("Depth", theDepth);
				request.ContentType = "text/xml";
				byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/><a:iscollection/></a:prop></a:propfind>");
				// ContentLength is the byte count and must be set before the request stream is
				// opened.
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
			}
			else
			{
				request.Headers.Add("Translate", "f");
			}
			return (HttpWebResponse)request.GetResponse();
		}

		/// <summary>
		/// One DAV:response node per message in the Inbox.
		/// </summary>
		public XmlNodeList GetAllEmailsFromInbox()
		{
			XmlDocument document = new XmlDocument();
			// The document type and external references in the reply are not fetched.
			document.XmlResolver = null;
			using (HttpWebResponse response = Send("PROPFIND", inboxUrl, "1"))
			{
				document.Load(response.GetResponseStream());
			}
			XmlNamespaceManager nm = new XmlNamespaceManager(document.NameTable);
			nm.AddNamespace("a", DAV);
			// Depth 1 lists the Inbox and its children. The filter removes every entry flagged as
			// a collection, such as folders.
			return document.SelectNodes("/a:multistatus/a:response[not(a:propstat/a:prop/a:iscollection='1')]", nm);
		}

		private static string GetHref(XmlNode theResponse)
		{
			// A response without an href gives a NullReferenceException here.
			return theResponse[ "href", DAV ].InnerText;
		}

		public MimeMessage GetEmail(XmlNode theResponse)
		{
			using (HttpWebResponse response = Send("GET", GetHref(theResponse), null))
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return new MimeMessage(reader.ReadToEnd());
			}
		}

		public bool DeleteEmail(XmlNode theResponse)
		{
			try
			{
				using (Send("DELETE", GetHref(theResponse), null))
				{
					return true;
				}
			}
			catch (WebException e)
			{
				// The href is read again only to log it.
				logger.Error("The message {0} could not be deleted: {1}", GetHref(theResponse), e.Message);
				return false;
			}
		}
	}
}
