/*
 * Collects the field values posted with a request and hands them, with a SharePoint list item, to
 * FieldProcessor. GetFieldValues builds a field form for the list named by the request's ListName
 * parameter on the current context web. It marshals the request through that form into key/value
 * pairs and copies them into a Hashtable, which ProcessFieldValues passes on.
 */
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Administration;
using RaltaFen.SQL;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using Talberen.Solution;
using RaltaFen.DataAccessLayer;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Page {
	public class ApproveCheckinCommon : AssignmentPageCommon {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Dumps all form parameters to the log only when debug logging is on, then passes the
		/// collected values to FieldProcessor; theListItem is not read or changed in this method
		/// itself.
		/// </summary>
		protected void ProcessFieldValues(HttpRequest theRequest, SPListItem theListItem) {
			string debugstr;
			Hashtable fieldvalues;

			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				debugstr = SVUtility.GetFormParameters();
				logger.Debug("Form Parameters:\r\n" + debugstr);
			}

			fieldvalues = GetFieldValues(theRequest);
			FieldProcessor.ProcessFieldValues(fieldvalues, theListItem);

			trace_logger.Exiting();
		}

		protected Hashtable GetFieldValues(HttpRequest theRequest) {
			Hashtable outhashtable;
			SPWeb incontextweb;
			SharePointFieldFormConfig formconfig;
			SharePointFieldForm form;
			IKeyValuePairCollection collection;
			ArrayList fields;

			trace_logger.Entering();
			outhashtable = new Hashtable();

			incontextweb = SPControl.GetContextWeb(Context);
			// Alongside the web URL and list name, the configuration carries an Omit directive
			// that asks the form to leave out the "Last Submitter" field.
			formconfig = new SharePointFieldFormConfig(incontextweb.Url, theRequest["ListName"], new SharePointFieldFormDirective[] {
				                                                                                                       new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "Last Submitter")
			                                                                                                       });
			form = new SharePointFieldForm(formconfig);

			logger.Info("About to create the key/value pair collection.");
			collection = new KeyValuePairCollectionWebImpl(theRequest);
			logger.Info("Created the key/value pair collection.");
			logger.Info("About to marshall values.");
			fields = new ArrayList();
			// Marshall fills the empty list from the request-backed collection; the loop below
			// casts every element to SVKeyValuePair.
			form.Marshall(collection, fields);
			logger.Info("Marshalled values.");
			logger.Info("About to copy values.");
			foreach (SVKeyValuePair field in fields) {
				// Indexer assignment rather than Add, so a key that appears twice keeps its last
				// value instead of throwing.
				outhashtable[field.Key] = field.Value;
			}
			logger.Info("Copied values.");

			trace_logger.Exiting();

			return outhashtable;
		}
	}
}
