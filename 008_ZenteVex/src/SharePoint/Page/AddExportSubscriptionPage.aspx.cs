/*
 * Reads the settings posted by an export-subscription form and builds them into an
 * ExportSubscriptionExecutor XML document. It queues that document as a service entry and then
 * redirects the browser to the export assignments selection page. All the work happens in
 * Page_Load, which OnInit attaches to the page's Load event. The recipient, originator and
 * participant fields each hold either "SVAll" or a radio key, and that key selects matching "Name"
 * and "Type" request fields.
 */
using System;
using System.Web;
using System.Resources;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.Service;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using System.IO;
using System.Xml;

namespace ZenteVex.SharePoint.Page
{
	public class AddExportSubscriptionPage : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// trace_logger brackets Page_Load with Entering and Exiting calls.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private void Page_Load(object sender, System.EventArgs ev) {
            trace_logger.Entering();
			
			string site, listname, recipient, frequency, time, origtype, partytype, statustype, datetype;
			site = Request["SVSite"];
			listname = Request["SVListName"];
			recipient = Request["SVSubscriptionRecipient"];
			frequency = Request["SVSubscriptionFrequency"];
			time = Request["SVSubscriptionTime"];
			origtype = Request["SVFilterOriginator"];
			partytype = Request["SVFilterUser"];
			statustype = Request["SVFilterStatus"];
            datetype = Request["SVFilterDate"];
            String radio = null;
            String partyname2 = null;
            String partytype2 = null;
            // A non-"SVAll" value is used as a suffix: for example, the value "2" reads Name2 and
            // Type2. For "SVAll" the type stays null and the name is the literal "SVAll".
            radio = partytype;
            if (radio != "SVAll")
            {
                partyname2 = Request["Name" + radio];
                partytype2 = Request["Type" + radio];
            }
            else
            {
                partyname2 = "SVAll";
            }
            String origname2 = null;
            String origtype2 = null;
            radio = origtype;
            if (radio != "SVAll")
            {
                origname2 = Request["Name" + radio];
                origtype2 = Request["Type" + radio];
            }
            else
            {
                origname2 = "SVAll";
            }
            String reciptype2 = null;
            String recipname2 = null;
            radio = recipient;
            if (radio != "SVAll")
            {
                recipname2 = Request["Name" + radio];
                reciptype2 = Request["Type" + radio];
            }
            else
            {
                recipname2 = "SVAll";
            }
            // radio is reused here to hold the subscription's own name, which is written into the
            // Name element.
            radio = Request["SVName"];

			Uri uri = base.Request.Url;
			String authority = uri.Authority;
			DateTime now = DateTime.Now;
			StringWriter sw = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(sw);
			writer.WriteStartDocument();
			writer.WriteStartElement("ExportSubscriptionExecutor");
			// The xsd and xsi namespace declarations are written as ordinary attributes on the
			// root element.
			writer.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteElementString("Name", radio);
            writer.WriteElementString("Authority", authority);
            writer.WriteElementString("Site", site);
            writer.WriteElementString("ListName", listname);
            writer.WriteElementString("RecipientUserName", recipname2);
            writer.WriteElementString("RecipientType", reciptype2);
            writer.WriteElementString("Frequency", frequency);
            writer.WriteElementString("Time", time);
            writer.WriteElementString("OriginatorUserName", origname2);
            writer.WriteElementString("OriginatorType", origtype2);
            writer.WriteElementString("ParticipantUserName", partyname2);
            writer.WriteElementString("ParticipantType", partytype2);
            writer.WriteElementString("Status", statustype);
            writer.WriteElementString("Date", datetype);
			writer.WriteEndElement();
			writer.WriteEndDocument();
			// Closing the writer flushes the XML into the StringWriter, so ToString returns the
			// complete document.
			writer.Close();				
			string argList = sw.ToString();
			// The service entry is inserted with the connection and transaction from the wrapped
			// workflow context. The using block disposes the wrapper after the insert.
			SVConfigurationContext svctx = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
			using (ContextWrapper svctxWrapper = SVUtility.GetContextWrapper(svctx))
			{
				WFContext theContext = svctxWrapper.GetContext();
				SVServiceContext ctx = new SVServiceContext(theContext.getConn(), theContext.getTransaction());
				// The entry is stamped with the current local time and holds the XML argument
				// list, the assembly name, the executor type name, and a trailing 0.
				SVServiceUtility.InsertServiceEntry(ctx, now, "exportsubscription", argList, SVCoreUtility.ZenteVexAssemblyName
					, "ZenteVex.Service.ExportSubscriptionExecutor", 0);
			}
			String suffix = "";	
            String layoutsPrefix = "/_layouts";
            // The "/_layouts" default is overwritten by the path that matches the site's
            // compatibility level. suffix stays empty.
            layoutsPrefix = SVCoreUtility.GetLayoutsPath(SPControl.GetContextWeb(Context).Site.CompatibilityLevel);		
            // The target URL is the context web URL passed through ReplaceAuthority with the
            // request's authority, followed by the layouts path and the page name.
            string redirect = SVUtility.ReplaceAuthority(SPControl.GetContextWeb(Context).Url, uri.Authority) + layoutsPrefix + suffix + "/export_assignments_select.zentevex.aspx";
			SVUtility.DoRedirect(redirect);
            trace_logger.Exiting();
        }
		
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so Page_Load is attached before the page
		/// raises Load.
		/// </summary>
		protected override void OnInit(System.EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}		

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}
