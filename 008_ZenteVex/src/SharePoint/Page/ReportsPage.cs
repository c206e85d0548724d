using System;
using System.Data;
using System.Data.Common;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	/// Reports page that only users with Manage Lists rights may open.
	/// </summary>
	public class ReportsPage : AdminCommon
	{
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        private void Page_Load(object sender, System.EventArgs ev)
		{
            trace_logger.Entering();

            // Any other user gets an access-denied error before the page renders. The trace exit
            // is logged only for users who are allowed in.
            if (!ManageLists)
            {
                throw new Exception(rm.GetString("Common.AccessDenied"));
            }

            trace_logger.Exiting();
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}	
		#endregion
	}
}
