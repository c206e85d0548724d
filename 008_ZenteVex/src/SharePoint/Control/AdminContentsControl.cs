using System;
using System.ComponentModel;
using System.Web.UI;
using System.Diagnostics;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.WorkFlow;
using ZenteVex.Core;
using System.IO;
using System.Data;
using System.Web;

namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	/// Renders the administration view of the workflow processes of all sites.
	/// </summary>
	[DefaultProperty("Text"), 
	ToolboxData("<{0}:AdminContentsControl runat=server></{0}:AdminContentsControl>")]
	public class AdminContentsControl : ControlCommon
	{
        /// <summary>
        /// Defines the logger for this class.
        /// </summary>
        private static readonly ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		[
		Bindable(true), 
		Category("Appearance"), 
		DefaultValue(""), 
		Localizable(true)
		] 
		public string Text
		{
			get
			{
				// A value that was never set reads back as an empty string, not null.
				String s = (String) ViewState["Text"];
				return ((s == null) ? String.Empty : s);
			}

			set
			{
				ViewState["Text"] = value;
			}
		}

		/// <summary>
		/// Copies the rows of the view, in the view's sort order, into a new table with the same
		/// schema, so that WriteXml writes them sorted.
		/// </summary>
		private static System.Data.DataTable ConvertDataViewToDataTable(System.Data.DataView dv)
		{
			DataTable dt = dv.Table.Clone();

			foreach (DataRowView drv in dv)
			{
				DataRow dr = dt.NewRow();
				for (int i = 0; i < dv.Table.Columns.Count; i++)
				{
					dt.Columns[i].ColumnName = dv.Table.Columns[i].ColumnName;
					dr[i] = drv[i];
				}
				dt.Rows.Add(dr);
			}

			return dt;
		}

		protected override void RenderContents(HtmlTextWriter output)
		{
            trace_logger.Entering();

			StringWriter sw = new StringWriter();
			
			// A View query value reuses the table cached under that key. With no value a new key
			// is created, so the first load always queries all sites. If the cached entry is
			// missing or has expired, the sites are queried again and stored under a new key.
			string theCacheId = HttpContext.Current.Request["View"];
			DataTable theDataTable = null;
			if ((theCacheId != null) && (theCacheId.Length > 0))
			{
				theDataTable = (DataTable)HttpContext.Current.Cache[theCacheId];
			}
			else
			{
				theCacheId = Guid.NewGuid().ToString("b");
			}

			SPWeb web = SPControl.GetContextWeb(Context);
			var theConfigurationContext = new SVCore.SVConfigurationContext(web.Url);
			var factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			var config = factory.GetConfiguration(theConfigurationContext);

			if (theDataTable == null)
			{
				using (var theContextWrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(theConfigurationContext))
				{
					// get the process list
					var ctx = theContextWrapper.GetContext();
					var table = WFProcessHelper.QueryAllSites(ctx, "");
					theDataTable = table;
					theCacheId = Guid.NewGuid().ToString("b");
					// The key is passed on as CacheId in the State node, so later requests can
					// send it back through View.
					HttpContext.Current.Cache[theCacheId] = theDataTable;
				}
			}

			DataView dv;
			DataTable dtSorted;
			// The configured directory is used if set. Otherwise the default config path is used
			// to find the localized ZenteVexAdminDetail.xsl.
			string theConfigDirectory = config.GetValue("ZenteVexConfigDirectory", @"\Program Files\ZenteVex\config");				// config dir
			// Sorting, adding the State node and the stylesheet transform all run with elevated
			// privileges. sw is filled inside the delegate and written out only after it returns.
			SVCore.SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				// Rows are sorted by ProcessName. The empty filter keeps every current row.
				dv = new DataView(theDataTable, "", "ProcessName", System.Data.DataViewRowState.CurrentRows);
				dtSorted = ConvertDataViewToDataTable(dv);

				StringWriter swTmp = new StringWriter();
				dtSorted.WriteXml(swTmp);
				swTmp.Close();

				string myStr = swTmp.ToString();
				myStr = AddListItemState(myStr, theCacheId);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("XML: {0}", myStr);
				}

				// create the html report
				string myOutput = ZenteVex.View.MarkupCreator.CreateMarkup(myStr,
				  ZenteVex.SharePoint.Impl.SVUtility.MakePath(theConfigDirectory, ZenteVex.SharePoint.Impl.SVUtility.GetUICultureFilename(@"ZenteVexAdminDetail.xsl")));
				if (logger.IsDebugEnabled)
				{
					logger.Debug("HTML: {0}", myOutput);
				}

				sw.Write(myOutput);
			});
			sw.Close();

			output.Write(sw.ToString());
            trace_logger.Exiting();
		}
	}
}
