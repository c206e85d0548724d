/*
 * Replaces the content of an existing library file with an uploaded file. GetFile finds the file
 * from RootFolder or ListName plus FileName, and falls back to the list item named by ReferenceId.
 * On first load, Page_Load requires a FileName, a found file and a checkout by the current user.
 * OnSVSubmit requires the upload's leaf name to equal FileName, saves the bytes over the file and
 * redirects to Source. GetWebInfoMarkup writes hidden inputs with the file name and the web URLs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Diagnostics;

using Microsoft.SharePoint;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public class ReplacePage : UploadPage
	{
		#region Fields
		
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex",Assembly.GetExecutingAssembly());

		#endregion

        private SPFile GetFile()
        {
			SPFile f = null;

			SPWeb theWeb = SPControl.GetContextWeb(Context);
			if (Request["RootFolder"] != null && Request["RootFolder"].Length > 0)
			{
			    // Request["RootFolder"] is of the form: /[list-name]/[sub-folders]
				string theXPath = Request["RootFolder"].Substring(theWeb.ServerRelativeUrl.TrimEnd('/').Length + 1) + '/' + Request["FileName"];
				f = theWeb.GetFile(theXPath);
			}
			else if (Request["ListName"] != null && Request["ListName"].Length > 0)
			{
				string theXPath = Request["ListName"] + '/' + Request["FileName"];
				f = theWeb.GetFile(theXPath);
			}

			// try and get it by id instead
			if (f == null || !f.Exists)
			{
				if (Request["ReferenceId"] != null && Request["ReferenceId"].Length > 0)
				{
					using (IDisposable theImpersonator = SVUtility.GetSharePointImpersonator())
					{
						// The item is read through a separately opened site and web that are
						// disposed with these using blocks. The file is fetched again from the
						// context web by its URL.
						using (SiteWebPair theSiteWeb = SVCoreUtility.GetSiteWebPair(theWeb.Url))
						{
							SPListItem theListItem = SVUtility.GetListItem(Request["ReferenceId"], theSiteWeb.Web);
							if (theListItem != null)
							{
								SPFile theListFile = theListItem.File;
								f = theWeb.GetFile(theListFile.Url);
							}
						}
					}
				}
			}

			return f;
		}

		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			// These checks run only on the first request; postbacks skip them.
			if (!IsPostBack)
			{
				// page needs the file name
				if (Request["FileName"] == null || Request["FileName"].Length == 0)
				{
					throw new Exception(rm.GetString("Common.InternalError"));
				}

				SPWeb theWeb = SPControl.GetContextWeb(Context);
				SPFile theFile = GetFile();

				if (theFile == null)
				{
					throw new Exception(rm.GetString("Common.InternalError"));
				}

				// Make sure we are the current user
				if (theFile.CheckedOutBy == null || theFile.CheckedOutBy.LoginName.ToLower() != theWeb.CurrentUser.LoginName.ToLower())
				{
					throw new Exception(rm.GetString("ReplacePage.NotCheckedOut"));
				}
			}
			
			trace_logger.Exiting();
		}

		private string GetLeafName(string s)
		{
			// Keeps the part after the last backslash; for example, C:\docs\x.doc gives x.doc, and
			// a name without a backslash is returned unchanged.
			int index = s.LastIndexOf('\\');
			if (index < 0)
			{
				return s;
			}
			
			return s.Substring(index + 1);
		}

		protected void OnSVSubmit(object sender, System.EventArgs e)
		{
			trace_logger.Entering();

			System.Web.HttpPostedFile f = this.InputFile.PostedFile;
			string fileName = GetLeafName(f.FileName);
			
			// The comparison is exact and case-sensitive.
			if (fileName != Request["FileName"])
			{
				throw new Exception(String.Format(rm.GetString("ReplacePage.FileNameIncorrect"), Request["FileName"]));
			}

			// save this file
			SPFile theFile = GetFile();
			theFile.SaveBinary(f.InputStream);

			// With UseSource, the redirect target is taken from the Source parameter.
			SPUtility.Redirect(System.Web.HttpContext.Current.Request["Source"], SPRedirectFlags.UseSource|SPRedirectFlags.DoNotEncodeUrl, Context);
			
			trace_logger.Exiting();
		}

		protected string GetWebInfoMarkup()
		{
			trace_logger.Entering();

			StringWriter sw = new StringWriter();

			SPWeb theWeb = SPControl.GetContextWeb(Context);
			if (Request["FileName"] != null && Request["FileName"].ToString().Length > 0)
			{
				// The file name comes from the request and is HTML-encoded before it is placed in
				// the attribute.
				sw.Write("<input type=\"hidden\" name=\"FileName\" id=\"FileName\" value=\"" + SPEncode.HtmlEncode(Request["FileName"]) + "\">\n");
			}
			sw.Write("<input type=\"hidden\" name=\"SVWebUrl\" id=\"SVWebUrl\" value=\"" + theWeb.Url + "\">\n");
			sw.Write("<input type=\"hidden\" name=\"SVServerRelativeWebUrl\" id=\"SVServerRelativeWebUrl\" value=\"" + theWeb.ServerRelativeUrl + "\">\n");

			sw.Close();
			
			string theReturn = sw.ToString();
			if (logger.IsDebugEnabled)
			{
			    logger.Debug("Return: {0}", theReturn);
			}
			
			trace_logger.Exiting();
			
			return theReturn;
		}


		#region Override Methods

		protected override void OnInit(EventArgs e)
		{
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
