/*
 * Renders a form of the current SharePoint list's fields inside a table row. The list comes from
 * the GUID in the List request parameter. Column names to hide are read from the
 * UploadExcludeColumns setting for that site, web and list, then joined with fixed omissions into
 * directives for SharePointFieldForm. The form's markup is wrapped with a localized description.
 * Any exception is logged and rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

#region Using Directives

// Using directives provide general access to resources without using qualifers.
using System.Web;
using System.Web.UI;

#endregion

namespace ZenteVex.SharePoint.Control
{
	[ToolboxData("<{0}:SharePointFieldsControl runat=server></{0}:SharePointFieldsControl>")]
	[DefaultProperty("Text")]
	public class SharePointFieldsControl : ControlCommon
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The description shown above the form is looked up here by key at render time.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

		#region Control Logic

		protected override void RenderContents(HtmlTextWriter output)
		{
			try {
				trace_logger.Entering();
				SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
				// List must hold a GUID string; a missing or malformed value makes new Guid throw,
				// which the catch below logs and rethrows.
				string listType = HttpContext.Current.Request["List"];
				SPList list = web.Lists[new Guid(listType)];
				// Get the configuration for this web
				IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
				SVConfigurationContext coreContext = new SVConfigurationContext(web.Url);
				IConfiguration configuration = factory.GetConfiguration(coreContext);
				// Get a list of strings of all the exclude columns
				string allcol = configuration.GetValue(
												"UploadExcludeColumns",
												"",
												web.Site.ID.ToString(),
												web.ID.ToString(),
												list.ID.ToString());
				// Empty pieces are dropped but names are not trimmed: "A,,B," gives A and B, while
				// "A, B" gives A and " B".
				string[] strcol = allcol.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				ArrayList arraycol = new ArrayList();
				// setup the form config
				arraycol.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "Last Submitter"));
				if (allcol != null)
				{
					// convert the strings to SharePoint field form directives
					for (int i = 0; i < strcol.Length; i++)
					{
						// omit all
						arraycol.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, strcol[i]));
					}
				}
				// omit the history columns as well
				arraycol.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "TalberenArchivedHistory"));
				arraycol.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "IsOfflineHistoryReady"));

				// The ArrayList is converted to a typed array in the order the directives were
				// added.
				SharePointFieldFormConfig sharePointFieldFormConfig = new SharePointFieldFormConfig(
							web.Url,
							list.Title,
							(SharePointFieldFormDirective[])arraycol.ToArray(typeof(SharePointFieldFormDirective)));

				SharePointFieldForm sharePointFieldForm = new SharePointFieldForm(sharePointFieldFormConfig);
				// Write the form out
				string markup = sharePointFieldForm.GetMarkup();
				if (logger.IsDebugEnabled) {
					logger.Debug("Markup: {0}", markup);
				}
				// The writes assume an enclosing two-column table: one spanning cell holds the
				// description and a nested full-width table holding the form rows.
				output.Write("<tr><td colspan=2>");
				output.Write("<span class=\"ms - informationbar\">");
				output.Write(rm.GetString("SharePoint.Control.SharePointFieldsControl.Description"));
				output.Write("</span>");
				output.Write("<br/>");
				output.Write("<table width=\"100%\">");
				output.Write(markup);
				output.Write("</table></td></tr>");
				trace_logger.Exiting();
			} catch (Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				// Rethrows after logging so the page still sees the failure. Throwing the caught
				// variable restarts its stack trace at this line.
				throw e;
			}
		}
		#endregion
	}
}
