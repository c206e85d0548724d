/*
 * Adds an output filter to this page's response when the site's configuration turns it on. On
 * load, the page reads the ProcessControlledDocumentLibraryMenuFilterEnabled setting for the
 * current site collection and web. It then checks two permissions of the current user with
 * elevated privileges and wraps the current response filter in an SVFilterStream that carries the
 * user and both flags. A response that already has an SVFilterStream as its filter is left alone,
 * so it is not wrapped a second time.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	/// Web part page whose only added behaviour is the Page_Load handler, which OnInit attaches
	/// through InitializeComponent.
	/// </summary>
	public class ExplorerViewDetailPage : Microsoft.SharePoint.WebPartPages.WebPartPage
	{
		#region Fields
		
		/// <summary>
		/// Three loggers per class: a plain one, one under the Trace. prefix for entry and exit,
		/// and one under the Timer. prefix.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex",Assembly.GetExecutingAssembly());

		#endregion
		
		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			// Runs the filter setup when there is no filter or the filter is some other stream
			// type; a response whose filter is already an SVFilterStream skips the whole block.
			if (this.Response.Filter == null || !(this.Response.Filter is SVFilterStream))
			{
				SPWeb theSite = SPControl.GetContextWeb(Context);
				
				logger.Info("About to create the configuration factory.");
				// The concrete configuration factory is whatever InstanceFactory maps the
				// IConfigurationFactory type to.
				IConfigurationFactory theConfigurationFactory = (IConfigurationFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
				logger.Info("Created the configuration factory.");
				
				logger.Info("About to create the configuration context.");
				SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theSite.Url);
				IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

				// Filter if we want to process the control documents
				if (SVUtility.IsAffirmative(theConfiguration.GetValue("ProcessControlledDocumentLibraryMenuFilterEnabled","true",theSite.Site.ID.ToString(),theSite.ID.ToString(),null)))
				{
					// Get the user
					SPUser theUser = theSite.CurrentUser;
					// Both flags start false and are set inside the delegate below; being captured
					// locals, their new values are visible when the filter is built.
					bool theManageLists = false;
					bool theDeleteItems = false;

					SVCoreUtility.RunWithElevatedPrivileges(delegate()
					{
						using (RemoteInterfaceFactory theRemoteInterfaceFactory = new RemoteInterfaceFactory())
						{
							// Each check is made by login name against the current site collection
							// and web IDs: CancelCheckout sets theManageLists and DeleteListItems
							// sets theDeleteItems.
							theManageLists = theRemoteInterfaceFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.CancelCheckout, theSite.Site.ID, theSite.ID);
							theDeleteItems = theRemoteInterfaceFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.DeleteListItems, theSite.Site.ID, theSite.ID);
						}
					});

					// The previous filter is passed in as the inner stream, along with the user
					// ID, login name, both permission flags and the web.
					this.Response.Filter = new SVFilterStream(this.Response.Filter, theSite.CurrentUser.ID, theSite.CurrentUser.LoginName, theManageLists, theDeleteItems, theSite);
				}
			}
			
			trace_logger.Exiting();
		}

		#region Override Methods

		/// <summary>
		/// Raises the <see cref="E:System.Web.UI.Control.Init"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			// InitializeComponent runs before base.OnInit, so Page_Load is attached before the
			// lifecycle reaches the Load event.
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
