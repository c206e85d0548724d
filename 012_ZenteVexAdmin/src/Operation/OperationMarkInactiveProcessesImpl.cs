/*
 * Queues an immediate run of a service executor by inserting a service entry, rather than doing
 * the work itself. Execute builds a small schedule document of type now. It embeds that document
 * as text in a MarkInactiveProcessesExecutor document, together with the dry-run and delete flags,
 * the users to notify and the web application's default-zone address. That document becomes the
 * payload of the new entry. The service context comes from the web application's global
 * configuration and is disposed even when the insert fails.
 */
using System;
using System.Xml;
using System.IO;
using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.Item;
using ZenteVex.WorkFlow;
using ZenteVex.Service;
using ZenteVex.SVCore;
using RaltaFen.SQL;
using RaltaFen.DataAccessLayer;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Admin.Operation;
using Microsoft.SharePoint.Administration;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationMarkInactiveProcessesImpl.
	/// </summary>
	public class OperationMarkInactiveProcessesImpl: OperationCommon, IOperation
	{
		bool dryRun;
		bool deleteWorkflow;
		SVConfigurationContext configurationContext;
		private string usersToNotify;

		public OperationMarkInactiveProcessesImpl(bool theDryRun, bool theDeleteWorkflow, string pstrUsersToNotify, SVConfigurationContext theConfigurationContext)
		{
			dryRun = theDryRun;
			deleteWorkflow = theDeleteWorkflow;
			usersToNotify = pstrUsersToNotify;
			configurationContext = theConfigurationContext;
		}	

		public void Execute()
		{
			string strScheduleXML = string.Empty;
			string myXml;
			System.IO.StringWriter scheduleSW = new System.IO.StringWriter();
			XmlTextWriter scheduleWriter = new XmlTextWriter(scheduleSW);

			scheduleWriter.WriteStartDocument();
			scheduleWriter.WriteStartElement("ScheduleSVService");
			scheduleWriter.WriteElementString("Type", "now");
			scheduleWriter.WriteElementString("ScheduleDay", string.Empty);
			scheduleWriter.WriteElementString("ScheduleTime", string.Empty);
			scheduleWriter.WriteEndElement();
			scheduleWriter.WriteEndDocument();
			scheduleWriter.Close();
			// An XmlTextWriter over a StringWriter writes an encoding="utf-16" declaration, and
			// that declaration stays part of this string.
			strScheduleXML = scheduleSW.ToString();
			string webAppGuid = configurationContext.WebAppGuid.ToString();
			SPWebApplication webApp = SVCoreUtility.GetWebAppByGuid(webAppGuid);
			// The value sent as the host name is the full absolute address of the default zone,
			// not just a host.
			string hostName = webApp.GetResponseUri( SPUrlZone.Default).AbsoluteUri;
			System.IO.StringWriter theSW = new System.IO.StringWriter();
			XmlTextWriter theWriter = new XmlTextWriter(theSW);

			theWriter.WriteStartDocument();
			theWriter.WriteStartElement("MarkInactiveProcessesExecutor");
			theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

			// The flags are lowercased so they read true or false, as XML Schema booleans do,
			// rather than True or False.
			theWriter.WriteElementString("IsDryRun", dryRun.ToString().ToLower());
			theWriter.WriteElementString("IsDeleteProcesses", deleteWorkflow.ToString().ToLower());
			// WriteElementString escapes the markup, so the schedule document travels as text, not
			// as child elements.
			theWriter.WriteElementString("ScheduleXml", strScheduleXML);
			theWriter.WriteElementString("UsersToNotify", usersToNotify);
			theWriter.WriteElementString("HostName", hostName);

			theWriter.WriteEndElement();
			theWriter.WriteEndDocument();
			theWriter.Close();
			myXml = theSW.ToString();

			IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(webAppGuid);
			Service.SVServiceContext svContext = Service.SVService.GetContext(globalConfig);

			try
			{
				DateTime runTime = System.DateTime.Now;
				// The entry stores the payload together with the assembly and full type name of
				// the executor it is meant for.
				Service.SVServiceUtility.InsertServiceEntry( svContext, 
															runTime, 
															"MarkInactiveProcesses",
															myXml,
															SVCoreUtility.ZenteVexAssemblyName,
															"ZenteVex.Service.MarkInactiveProcessesExecutor",
															0L );
			}
			finally
			{
				if( null != svContext )
				{
					svContext.Dispose();
				}
			}
			// This is printed only after the insert returns. An exception from the insert
			// propagates once the context has been disposed.
			Console.WriteLine("Job added Successfully.");
		}	
	}
}
