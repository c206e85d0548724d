/*
 * Queues a deferred e-mail notification for a workflow item. OnWorkFlowEvent reads the return
 * address from global configuration. Under elevated privileges it then reads the farm's outbound
 * SMTP server, opens the list item and copies the workflow arguments into instance fields.
 * writeToSVService then serializes those fields, together with the item's site, web, list and
 * process identifiers, into an XML payload. It stores the payload as a service entry that names
 * the executor type to run later, so it must be called only after the fields are filled.
 */
using System;
using System.IO;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
	/// <remarks>
    /// This is a Workflow plugin.  This plugin writes FormXml to
    /// the service table to be executed after the workflow has finished.
    /// This plugin should be the last one executed.
	/// </remarks>
	public class NotificationTimer : PluginCommon, IWFPluginAction
	{
		/// <summary>
		/// Each logger is named after the declaring type, and the trace and timer loggers add a
		/// prefix so they can be routed separately.
		/// </summary>
		private static SVLogger logger             = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger       = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger       = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Arguments that are never supplied stay empty strings and reach the payload as empty
		/// elements.
		/// </summary>
		private string _date       = "";
		private string _recipients = "";
		private string _file       = "";
		private string _message    = "";
		private string _subject    = "";
		/// <summary>
		/// Each time a condition key is read, its value is appended with a trailing CRLF, so the
		/// values "a" and "b" give "a\r\nb\r\n".
		/// </summary>
		private string _condition  = "";
		/// <summary>
		/// This default is replaced with the farm's outbound SMTP server inside the elevated block
		/// before the payload is written.
		/// </summary>
		private string _smtpServer = "localhost";
		private string _from       = "";

		/// <summary>Constructor</summary>
		public NotificationTimer() {}

		/// <summary>
        /// Called by ZenteVex when a workflow event occurs.
        /// </summary>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();
            string host = hostName + relativeURL;
			SPSite             site      = null;
			SPWeb              web       = null;
			SPList             list      = null;
			SPListItem         item      = null;
			SPFieldCollection  fields    = null;
			string             theXml    = null;

            // Get the "From" address
            SVConfigurationContext svctx = new SVConfigurationContext(hostName + relativeURL);
            IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svctx);
            this._from = globalConfiguration.GetValue("AdminEmailReturnAddress");

            // writeToSVService runs inside this delegate, so it sees the SMTP server and argument
            // fields assigned here.
            SVCoreUtility.RunWithElevatedPrivileges(
                delegate()
                {
					using( SPGlobalAdmin admin = new SPGlobalAdmin() )
					{
						# region Get the SMTP server from the global config.
						_smtpServer = admin.OutboundSmtpServer;
								
						#endregion
					}

					// The site/web pair is disposed when this block ends, after site.ID has
					// already been read for the payload.
					using( SiteWebPair sitewebpair = SVCoreUtility.GetSiteWebPair(host) )
					{
						site      = sitewebpair.Site;
						web       = sitewebpair.Web;
						list      = web.Lists[listName];
						fields    = list.Fields;
						item      = list.GetItemById(itemId);

						if(list.BaseTemplate == (SPListTemplateType)SVConstants.SPLISTTYPE_FORMS)
						{
							theXml = (string)item["FormXml"];
						}
					
						PluginUtil u = new PluginUtil(item);

						WFParms parms = new WFParms();

						parms.parse(arguments, true);

						String[] keys = parms.getKeys();
						String value = null;
						foreach(String key in keys)
						{
							value = parms.getParm(key);

							// Keys are matched case-insensitively, so "Date" and "DATE" both set
							// the date. The frequency key is accepted but stored nowhere, and
							// unknown keys are ignored.
							switch( key.ToLower() )
							{
								case "date":
									this._date = value;
									break;
								case "frequency": break;
								case "recipients":
									this._recipients = value;
									break;
								case "file":
									this._file = value;
									break;
								case "condition":
									this._condition += value + "\r\n";
									break;
								case "message":
									this._message = value;
									break;
								case "subject":
									this._subject = value;
									break;
							}

						}

						// This call must follow the argument loop, because the payload is built
						// from the fields that the loop fills.
						this.writeToSVService(site.ID.ToString());
					}
				}
			);

			trace_logger.Exiting();
			// true is returned whenever no exception escapes, so callers cannot tell from the
			// result whether any argument was present.
			return true;
		}

		private void writeToSVService(string siteGuid)
		{
			// The entry is stamped with local server time rather than UTC.
			DateTime today = System.DateTime.Now;

			System.IO.StringWriter oSW = new System.IO.StringWriter();
			XmlTextWriter  oX = new XmlTextWriter(oSW);
			oX.WriteStartDocument();
			oX.WriteStartElement("NotificationTimerExecutor");
			// The xsd and xsi namespace prefixes are written as plain attributes on the root
			// element.
			oX.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			oX.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			oX.WriteElementString("Server", this._smtpServer);
			oX.WriteElementString("From", this._from);
			oX.WriteElementString("SiteGuid", siteGuid);
			oX.WriteElementString("WebGuid", webId);
			oX.WriteElementString("ListGuid", listId);
			oX.WriteElementString("ItemId", itemId.ToString());
			oX.WriteElementString("AssignmentId", assignmentId.ToString());
			oX.WriteElementString("ProcessId", processId.ToString());
			oX.WriteElementString("TheDate", this._date );
			oX.WriteElementString("TheRecipients", this._recipients );
			oX.WriteElementString("TheFile", this._file );
			oX.WriteElementString("TheCondition", this._condition );
			oX.WriteElementString("TheMessage", this._message );
			oX.WriteElementString("TheSubject", this._subject );
			oX.WriteEndElement();
			oX.WriteEndDocument();
			// Closing the XmlTextWriter flushes its buffered output into the StringWriter, so
			// ToString must come after it.
			oX.Close();
			string payload = oSW.ToString();

			// The entry is tagged "notificationtimer" and names the assembly and executor type
			// that will later consume this payload for the site URL.
			WFPluginUtil.InsertServiceEntry(today, "notificationtimer", payload, 
				SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.NotificationTimerExecutor",
				hostName + relativeURL);
		}
	}
}
