/*
 * Registers a scheduled form report by adding one service entry per recipient. It first looks up
 * the site, web and list IDs for the given URL and list name, then reads the XSL file and the
 * optional query file. For each recipient it builds an XML parameter document, tags it
 * "formreport", and inserts it with the name of the executor type that will run it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

using Microsoft.SharePoint;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	public class OperationAddFormReportImpl : OperationCommon, IOperation
	{
		private string url;
		private string listName;
		private string interval;
		private string xsl;
		private string query;
		private string subject;
		private string recipients;
		private IGlobalConfiguration configuration;

		public OperationAddFormReportImpl(string theUrl, string theListName, string theInterval,
			string theXsl, string theQuery, string theSubject, string theRecipients,
			IGlobalConfiguration theConfiguration)
		{
			url = theUrl;
			listName = theListName;
			interval = theInterval;
			xsl = theXsl;
			query = theQuery;
			subject = theSubject;
			recipients = theRecipients;
			configuration = theConfiguration;
		}

		public void Execute()
		{
			string siteGuid;
			string webGuid;
			string listGuid;

			SPSite site;
			SPWeb web;
			SPList list;

			// The site, web and list are only used inside this block. After it, only the three ID
			// strings are used.
			using (SiteWebPair w = SVCoreUtility.GetSiteWebPair(url))
			{
				site = w.Site;
				web = w.Web;
				list = web.Lists[listName];

				siteGuid = site.ID.ToString();
				webGuid = web.ID.ToString();
				listGuid = list.ID.ToString();
			}

			// Fetch xsl
			string xslText = SVUtility.ReadFile(xsl);

			// Fetch query
			string queryText = "";
			// A null or empty query path leaves queryText empty, so the Query element is still
			// written but has no content.
			if (query != null && query.Length > 0)
			{
				queryText = SVUtility.ReadFile(query);
			}

			// Each comma-separated recipient is trimmed and gets its own entry, so "a, b" yields
			// "a" and "b". An empty piece, as in "a,,b", still produces an entry with an empty
			// Recipient.
			foreach (string recp in recipients.Split(','))
			{
				string rcp = recp.Trim();

				// Create inital parameter for service
				StringWriter sw = new StringWriter();
				XmlTextWriter tw = new XmlTextWriter(sw);

				tw.WriteStartDocument();

				tw.WriteStartElement("FormReportExecutor");
				tw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				tw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

				tw.WriteElementString("SiteId", siteGuid);
				tw.WriteElementString("WebId", webGuid);
				tw.WriteElementString("ListId", listGuid);
				tw.WriteElementString("Interval", interval);
				tw.WriteElementString("Xsl", xslText);
				tw.WriteElementString("Query", queryText);
				tw.WriteElementString("Subject", subject);
				tw.WriteElementString("Recipient", rcp);

				tw.WriteEndElement();

				tw.WriteEndDocument();

				tw.Close();

				string parm = sw.ToString();

				// Connect to database
				SqlConnection conn = OpenConnection(configuration);
				// A connection is opened for each recipient and closed in finally. If the insert
				// throws, the loop ends and the remaining recipients get no entry.
				try
				{
					// Get current time
					DateTime c = DateTime.Now;
					InsertServiceEntry(conn, c, "formreport", parm, "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68", "ZenteVex.Service.FormReportExecutor");
				}
				finally
				{
					CloseConnection(conn);
				}
			}
		}
	}
}
