/*
 * Shows the exception kept in application state under LastException: its message, its stack trace
 * with line breaks inserted, and a trace log file in HTML and plain form. The fields are filled
 * only on the first request; on a postback they stay null.
 */
using ZenteVex.SharePoint;
using ZenteVex.SVCore;
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;

namespace ZenteVex.SharePoint.Page
{
	public class ErrorReportPage : WorkflowPageBase
	{
		protected string ErrorMessage = null;
		protected string StackTrace = null;
		protected string StackTrace_html = null;

		protected string LogTrace = null;
		protected string LogTrace_html = null;

		protected void Page_Init(object sender, System.EventArgs e)
		{
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (!Page.IsPostBack)
			{
				// Application state is shared by all requests, so this shows the most recent
				// exception stored there by any of them.
				if (HttpContext.Current.Application.Get("LastException") != null)
				{
					try
					{
						Exception lastException = (Exception)HttpContext.Current.Application.Get("LastException");
						ErrorMessage = lastException.Message;
						StackTrace = lastException.StackTrace;

						StackTrace_html = DecorateStackTrace(StackTrace);

						LogTrace_html = GetLogTrace();

						// The plain copy marks the start of each bold section with * and drops
						// </b> and <br/> tags.
						LogTrace = LogTrace_html.Replace("<b>", "*");
						LogTrace = LogTrace.Replace("</b>", "");
						LogTrace = LogTrace.Replace("<br/>", "");
					}
					catch (Exception ex)
					{
						ErrorMessage = ex.Message;
						StackTrace = ex.StackTrace;
					}
				}
				else
				{
					ErrorMessage = "Not available";
					StackTrace = "Not available";
				}
			}
		}

		private string DecorateStackTrace(string StackTrace)
		{

			StackTrace = StackTrace.Trim();
			StackTrace = StackTrace.Replace(" at", "<br>at");
			StackTrace = StackTrace.Replace(" in", "<br>in");

			return StackTrace;


		}

		/// <summary>
		/// Reads svstack.Log from the SVTracePath app setting, falling back to the TempDirectory
		/// global setting or its default. A missing or unreadable file yields the help text below.
		/// </summary>
		private string GetLogTrace()
		{
			string tracePath = System.Configuration.ConfigurationManager.AppSettings["SVTracePath"];
			if (string.IsNullOrEmpty(tracePath))
			{
				IGlobalConfiguration gconfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
				tracePath = gconfig.GetValue("TempDirectory", "\\Program Files\\ZenteVex\\temp");
			}
			string path = Path.Combine(tracePath, "svstack.Log");
			if (File.Exists(path))
			{
				try
				{
					return File.ReadAllText(path);
				}
				catch
				{
				}
            }
			return "Trace is not available. To enable edit <appSettings> in Web.config; SVTraceLevel=0 => no trace, SVTraceLevel=1 => fast trace, SVTraceLevel=2 => debug trace.";
		}
	}
}
