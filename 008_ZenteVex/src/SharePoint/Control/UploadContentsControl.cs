/*
 * A web control with a Text property kept in view state. Its rendering ignores Text and writes a
 * fixed sentence between trace entry and exit.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Reflection;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Control
{
	[ToolboxData("<{0}:UploadContentsControl runat=server></{0}:UploadContentsControl>")]
	[DefaultProperty("Text")]
	public class UploadContentsControl : ControlCommon
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		#region Asp.Net Property

		[Bindable(true), Category("Appearance"), DefaultValue(""), Localizable(true)]
		public string Text {
			get {
				// Returns String.Empty when nothing or null has been stored, so the getter never
				// returns null.
				String s = (String)ViewState["Text"];
				return ((s == null) ? String.Empty : s);
			}
			set {
				ViewState["Text"] = value;
			}
		}

		#endregion

		protected override void RenderContents(HtmlTextWriter output)
		{
			trace_logger.Entering();
			SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
			// Output is this constant; neither Text nor the web fetched above affects it.
			output.Write("This is my test.");
			trace_logger.Exiting();
		}

	}
}
