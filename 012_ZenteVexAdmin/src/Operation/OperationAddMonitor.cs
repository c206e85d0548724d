/*
 * Schedules a document monitor job. Execute opens the site and web for the URL and builds a small
 * XML description of the list, process, owner field, expiration field and gatekeeper. It then
 * stores that XML as a service entry for the next day, using the inherited database helpers. The
 * connection is closed in a finally block, and the site/web pair is disposed when the using block
 * ends.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint;
	using System.Data.SqlClient;
	using System.IO;
	using System.Xml;
	using SVCoreUtility = ZenteVex.SVCore.SVCoreUtility;
	using IGlobalConfiguration = ZenteVex.SVCore.IGlobalConfiguration;
	using SiteWebPair = ZenteVex.SVCore.SiteWebPair;

	public class OperationAddMonitor : OperationCommon, IOperation
	{

		private string _theUrl;
		private string _theList;
		private string _theProcess;
		private string _theOwner;
		private string _theTimeStamp;
		private string _theGateKeeper;
		private IGlobalConfiguration configuration;
		public OperationAddMonitor(string theUrl, 
			string theList, 
			string theProcess, 
			string theOwner, 
			string theTimeStamp,
			string theGateKeeper,
			IGlobalConfiguration theConfiguration)
		{
			_theUrl = theUrl;
			_theList = theList;
			_theProcess = theProcess;
			_theOwner = theOwner;
			_theTimeStamp = theTimeStamp;
			_theGateKeeper = theGateKeeper;
			configuration = theConfiguration;
		}

		public void Execute()
		{
			using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(_theUrl))
			{
				SPSite spSite = pair.Site;
				SPWeb spWeb = pair.Web;
				// The lookup by list title throws when no list has that name, before any XML or
				// database work is done.
				SPList spList = spWeb.Lists[_theList];
				StringWriter strWriter = new StringWriter();
				// Because the writer wraps a StringWriter, the XML declaration names utf-16 as the
				// encoding.
				XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("DocumentMonitorExecutor");
				xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
				xmlWriter.WriteElementString("SiteName", _theUrl);
				// The gatekeeper value is stored under the element name SwimLane.
				xmlWriter.WriteElementString("SwimLane", _theGateKeeper);
				xmlWriter.WriteElementString("ListName", _theList);
				xmlWriter.WriteElementString("ProcessName", _theProcess);
				xmlWriter.WriteElementString("OwnerField", _theOwner);
				xmlWriter.WriteElementString("ExpirationField", _theTimeStamp);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
				// Closing the writer flushes it, so the StringWriter holds the complete document
				// before it is read.
				xmlWriter.Close();
				string data = strWriter.ToString();
				SqlConnection connection = this.OpenConnection(configuration);
				try
				{
					// Parsing the short date string drops the time of day and gives midnight
					// today, so a run at 15:30 schedules the entry for 00:00 the following day, in
					// local time and the current culture.
					System.DateTime scheduleDate = System.DateTime.Parse(System.DateTime.Now.ToShortDateString());
					scheduleDate = scheduleDate.AddDays(1);
					// The entry carries the "documentmonitor" key, the XML payload, and the
					// assembly and full type name of the executor class.
					this.InsertServiceEntry(connection,
						scheduleDate,
						"documentmonitor",
						data,
						"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68",
						"ZenteVex.Service.DocumentMonitorExecutor");
				}
				finally{
					this.CloseConnection(connection);
				}
			}
		}
	}
}
