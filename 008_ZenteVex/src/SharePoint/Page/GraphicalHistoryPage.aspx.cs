/*
 * Returns an HTML fragment stored as markup.html in a subfolder, named by the tempdir request
 * value, of the public temp images directory. Page_Load does nothing beyond tracing.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Resources;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Xml.XPath;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.Win32.SafeHandles;
	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

	using ZenteVex.SVCore;

	public class GraphicalHistoryPage : WorkflowPageBase
	{
		#region Core Logic
		static private SVLogger logger = SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		static private ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		#endregion Core Logic

		protected string GetMarkup()
		{
			trace_logger.Entering();

			string tempdir = Request["tempdir"];

			IGlobalConfiguration gconfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			string dir = gconfig.GetValue(
				"PublicTempDirectory",
				"\\Inetpub\\wwwroot\\wss\\VirtualDirectories\\80\\zentevex"
				);
			string imagesDir = Path.Combine(dir, "images");
			// Builds <PublicTempDirectory>\images\<tempdir>\markup.html. With the default
			// directory and tempdir abc, the result ends in zentevex\images\abc\markup.html.
			dir = Path.Combine(imagesDir, tempdir);
			dir += "\\";
			string path = dir + "markup.html";

			// Both paths are made absolute, and the file is read only when the full path starts
			// with the images folder plus a separator. A tempdir such as ..\..\x that resolves
			// outside it, or a sibling folder like images2, returns an empty string and logs a
			// warning.
			string imagesRoot = Path.GetFullPath(imagesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			string markup = string.Empty;
			if (fullPath.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
			{
				markup = SVUtility.ReadFile(fullPath);
			}
			else
			{
				logger.Warn("Requested markup path is outside the images directory: {0}", fullPath);
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return Markup: {0}", markup);
			}

			trace_logger.Exiting();

			return markup;
		}

		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			trace_logger.Exiting();
		}
		#region Web Form Designer generated code
		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
