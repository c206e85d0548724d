/*
 * Runs the check-in page for a SharePoint document or list item: depending on request parameters
 * it moves, checks out, checks in, cycles or undoes a checkout of a file, and on a form postback
 * can start a workflow process against the item. Page_Load first fixes the reference id, taken
 * from the ReferenceId parameter or looked up with elevated privileges from the file found by
 * GetFile. It then dispatches on Move, Checkout and Type. Each branch opens a site/web pair
 * through GetWeb, finds the file through GetFile, acts on it and redirects to Source or a
 * configured return page. The postback branch runs one workflow transaction that creates the
 * process, stores its performers, starts it and queues cache and edge-server updates. OnInit must
 * set configurationContext before Page_Load and the markup helpers use it.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Text;

using Thinktecture.Tools.Web.Services.DynamicProxy;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// Page class whose Load handler does the requested action and usually ends by redirecting. Its
    /// protected helpers return HTML and script fragments that depend on the reference id and
    /// configuration context prepared in Page_Load and OnInit.
    /// </summary>
    public class CheckinPage : ZenteVex.SharePoint.Page.ApproveCheckinCommon
    {
        /// <summary>
        /// Logger names come from the declaring type, found by reflection when the class is first
        /// used. The Trace. and Timer. prefixes give entry/exit tracing a separate logger name from
        /// the main logger, so each can be configured on its own.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType.ToString() );
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );
        /// <summary>
        /// Resolves localized strings by key, such as the page title and error texts, from the
        /// named resource set embedded in the executing assembly.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager( "ZenteVex.ZenteVex", Assembly.GetExecutingAssembly() );

        /// <summary>
        /// Resolves the FileName request parameter as a URL relative to the context web. The
        /// parameter is passed through unchanged, so the returned SPFile may refer to a file that
        /// does not exist.
        /// </summary>
        protected SPFile File
        {
            get
            {
                SPWeb the_web = SPControl.GetContextWeb( Context );
                return the_web.GetFile( this.Request[ "FileName" ] );
            }
        }

        /// <summary>
        /// Builds the URL by plain concatenation, with no encoding. For example, web URL W and
        /// FileName "Shared Documents/a.docx" give W + "/Shared Documents/a.docx".
        /// </summary>
        protected string AbsoluteFileUrl
        {
            get
            {
                SPWeb the_web = SPControl.GetContextWeb( Context );
                return the_web.Url + "/" + this.Request[ "FileName" ];
            }
        }

        /// <summary>
        /// Returns the text "true" in every case; callers get a string, not a bool.
        /// </summary>
        protected string WriteAdminCheckoutBreakPrompt()
        {
            return "true";
        }

        /// <summary>
        /// Always false for this page.
        /// </summary>
        protected bool IsCheckoutToLocal
            {
                get { return false; }
            }

        /// <summary>
        /// Gets the form markup implementation from the instance factory and renders all of its
        /// markup. The inputs are the request Type and FullFileUrl, the referenceId field and
        /// configurationContext. Call it after Page_Load has set referenceId and OnInit has set
        /// configurationContext; otherwise the factory receives null for them.
        /// </summary>
        protected string GetMarkup()
        {
            trace_logger.Entering();
            try
            {
                ZenteVex.Core.InstanceFactory instance_factory = ZenteVex.Core.InstanceFactory.GetInstance();
                // The instance factory maps the requested interface type to a configured
                // implementation, so the concrete markup factory is chosen at run time.
                ZenteVex.View.IFormMarkupFactory markup_factory = (ZenteVex.View.IFormMarkupFactory)instance_factory.GetClassInstance( typeof( ZenteVex.View.IFormMarkupFactory ) );
                ZenteVex.View.IFormMarkup form_markup = markup_factory.GetFormMarkup( this.Request[ "Type" ], this.Request[ "FullFileUrl" ], this.referenceId, true, configurationContext );

                // GetAll joins every markup fragment into one string.
                string markup = form_markup.Markup.GetAll();

                trace_logger.Exiting();

                return markup;
            }
            catch ( Exception e )
            {
                logger.Error( "Exception thrown: {0}", e.ToString() );
                // The exception is logged here and then rethrown, so page rendering still fails.
                throw e;
            }
        }

		/// <summary>
		/// Passes the web URL followed by the current query string, which includes its leading '?',
		/// so the group markup utility sees the same parameters this request received.
		/// </summary>
		protected string GetGroupMarkup()
		{
            SPWeb the_web = SPControl.GetContextWeb( Context );
			return ZenteVex.SharePoint.Impl.SVUtility.GetGroupMarkup( the_web.Url.ToString() + Request.Url.Query );
		}

        /// <summary>
        /// Opens a disposable site/web pair. For type "publish" it is built from the FullFileUrl
        /// parameter; for every other type, including move, checkout, cycle and checkin, it is
        /// built from the context web URL. Callers own the pair and wrap it in using so it is
        /// disposed.
        /// </summary>
        private ZenteVex.SVCore.SiteWebPair GetWeb( string theType )
        {
            trace_logger.Entering();
            try
            {
                ZenteVex.SVCore.SiteWebPair site_web_pair = null;
                // Only the exact lowercase string "publish" takes this path.
                if ( theType == "publish" )
                {
                    string fullFileUrl = base.Request[ "FullFileUrl" ];
                    site_web_pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( fullFileUrl );
                }
                else
                {
                    SPWeb the_web = SPControl.GetContextWeb( Context );
                    site_web_pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( the_web.Url );
                }
                trace_logger.Exiting();
                return site_web_pair;
            }
            catch ( Exception e )
            {
                logger.Error( "Exception thrown: {0}", e.ToString() );
                throw e;
            }
        }

        /// <summary>
        /// Returns the list item named by the ReferenceId parameter in the given web, or null when
        /// that parameter is missing or empty. theType does not affect the result. Errors are
        /// logged and rethrown.
        /// </summary>
        private SPListItem GetListItem( string theType, SPWeb theWeb )
        {
            trace_logger.Entering();
            try
            {
                SPListItem theFile = null;
                if ( base.Request[ "ReferenceId" ] != null && base.Request[ "ReferenceId" ] .Length > 0 )
                {
                    theFile = ZenteVex.SharePoint.Impl.SVUtility.GetListItem( base.Request[ "ReferenceId" ], theWeb );
                }
                return theFile;
            }
            catch ( Exception e )
            {
                logger.Error( "Exception thrown: {0}", e.ToString() );
                throw e;
            }
        }

        /// <summary>
        /// Finds the file for a request and returns null when none can be found. For "publish" the
        /// file comes from FullFileUrl. For other types it comes from FileName relative to theWeb.
        /// If no file exists there and a ReferenceId was given, the file is looked up through that
        /// list item. A null result means callers treat the target as a list item rather than a
        /// file.
        /// </summary>
        private SPFile GetFile( string theType, SPWeb theWeb )
        {
            trace_logger.Entering();
            // Debug logging reads theWeb.Url before the try block, so theWeb must be non-null
            // here.
            if ( logger.IsDebugEnabled ) logger.Debug( "Type: {0}", theType );
            if ( logger.IsDebugEnabled ) logger.Debug( "SPWeb: {0}", theWeb.Url );
            try
            {
                SPFile theFile = null;
                try
                {
                    // Any other type, including an empty one, falls to the FileName lookup in the
                    // else branch.
                    if ( theType == "publish" )
                    {
                        // If post back with publish then we are in a doc workspace.
                        // In that case the FileName parameter only gives the file name.
                        if ( base.Request[ "FullFileUrl" ] != null && base.Request[ "FullFileUrl" ].Length > 0 )
                        {
                            // FullFileUrl is expected to be the absolute URL of the file; an empty
                            // value leaves theFile null.
                            theFile = ZenteVex.SharePoint.Impl.SVUtility.GetFileFromFullUrl( theWeb, base.Request[ "FullFileUrl" ] );
                        }
                    }
                    else
                    {
                        if ( base.Request["FileName"] != null && base.Request["FileName"].Length > 0 )
                        {
                            // SPWeb.GetFile does not fail for a missing path; it returns an object
                            // whose Exists is false, so Exists is tested next.
                            theFile = theWeb.GetFile( base.Request["FileName"] );
                            if ( theFile == null || !theFile.Exists )
                            {
                                // if we are here, then this is a hierarchical list item.  We will
                                // force the privilege here.
                                if ( base.Request["ReferenceId"] != null && base.Request["ReferenceId"].Length > 0 )
                                {
                                    // The impersonator is disposed at the end of the using block,
                                    // which ends the impersonated scope after the lookup.
                                    using ( ZenteVex.SharePoint.Impl.SVUtility.GetSharePointImpersonator() )
                                    {
                                        // A separate site/web pair is opened inside the
                                        // impersonated scope, so the list item lookup runs under
                                        // that identity rather than the caller's web.
                                        using ( ZenteVex.SVCore.SiteWebPair site_web_pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( theWeb.Url ) )
                                        {
                                            SPListItem listItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem( base.Request["ReferenceId"], site_web_pair.Web );
                                            if ( listItem != null )
                                            {
                                                SPFile file = listItem.File;
                                                // The file is opened again through theWeb by its
                                                // URL, so the returned SPFile belongs to the
                                                // caller's web. The impersonated pair is disposed
                                                // when the using block ends.
                                                theFile = theWeb.GetFile( file.Url );
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch ( Exception e )
                {
                    // Any failure in the lookup is downgraded to a warning, and theFile keeps
                    // whatever value it had, usually null, so the item is handled as a non-file.
                    logger.Warn( "Exception thrown (continuing, and assuming the item is not a file): {0}", e.ToString() );
                }
                if ( logger.IsDebugEnabled ) logger.Debug( "Return: {0}", theFile );
                if ( logger.IsDebugEnabled ) if ( theFile != null ) logger.Debug( "Return File Url: {0}", theFile.Url );
                trace_logger.Exiting();
                return theFile;
            }
            catch ( Exception e )
            {
                logger.Error( "Exception thrown: {0}", e.ToString() );
                throw e;
            }
        }

		/// <summary>
		/// Always returns an empty string.
		/// </summary>
		protected string GetDebuggingMarkup()
		{
            return "";
        }

        /// <summary>
        /// On postback, emits a script that puts captured form values back into their controls; on
        /// the first request it returns an empty string. Values come from numbered form fields
        /// SVCaptureName0, SVCaptureId0, SVCaptureValue0, SVCaptureType0, then index 1, and so on.
        /// </summary>
        protected string GetFormUpdateMarkup()
        {
            trace_logger.Entering();
            try
            {
                StringWriter writer = new StringWriter();
                if ( IsPostBack )
                {
                    // The index starts at 0 and counts up, one set of four capture fields per
                    // step.
                    int i = 0;
                    writer.WriteLine( "<script language=\"javascript\">" );
                    writer.WriteLine( "function SVOnLoadWrapper() {" );
                    while ( true )
                    {
                        string captureName = Request.Form[ "SVCaptureName" + i ];
                        // The loop stops at the first missing or empty name. With names at index 0
                        // and 2 but none at 1, only index 0 is replayed.
                        if ( captureName == null || captureName.Length == 0 ) break;

                        string captureId = Request.Form[ "SVCaptureId" + i ];
                        string captureValue = Request.Form[ "SVCaptureValue" + i ];
                        string captureType = Request.Form[ "SVCaptureType" + i ];

                        // Each value is JavaScript-string-encoded before being placed in single
                        // quotes, so quotes, backslashes and line breaks in posted values stay
                        // inside the string literal.
                        writer.WriteLine( "SVRestoreFormValue('" + HttpUtility.JavaScriptStringEncode( captureName ) + "', '" + HttpUtility.JavaScriptStringEncode( captureId ) + "', '" + HttpUtility.JavaScriptStringEncode( captureValue ) + "', '" + HttpUtility.JavaScriptStringEncode( captureType ) + "');" );

                        i++;
                    }
                    writer.WriteLine( "}" );
                    // On IE4 and later, except on Mac, the restore function is hooked to body
                    // onload. On other browsers it is never called and only first-field focus is
                    // set. The script relies on browseris and frm being defined in the page's
                    // script.
                    writer.WriteLine( "if((browseris.ie4up) && !browseris.mac) { document.body.onload = SVOnLoadWrapper; } else { frm.SetFirstFocus(); }" );
                    writer.WriteLine( "</script>" );
                }
                string markup = writer.ToString();
                if ( logger.IsDebugEnabled ) logger.Debug( "Markup:\r\n" + markup );
                trace_logger.Exiting();
                return markup;
            }
            catch ( Exception e )
            {
                logger.Error( "Exception thrown: {0}", e.ToString() );
                throw e;
            }
        }

        /// <summary>
        /// Emits a script that calls SVInit on every object in the page's SVInits array, in array
        /// order. The array itself must already exist when this script runs.
        /// </summary>
        protected string GetJavascriptInitializationMarkup()
        {
            StringWriter writer = new StringWriter();
            writer.WriteLine( "<script>" );
            writer.WriteLine( "for(var i = 0; i < SVInits.length; i++)" );
            writer.WriteLine( "{" );
            writer.WriteLine( "var o = SVInits[i];" );
            writer.WriteLine( "o.SVInit()" );
            writer.WriteLine( "}" );
            writer.WriteLine( "</script>" );
            // StringWriter.ToString still returns the written text after Close, so closing first
            // does not lose the output.
            writer.Close();
            return writer.ToString();
        }

        //***************************************
        // EVENT HANDLERS
        //***************************************

        private void Page_Load( object sender, System.EventArgs ev )
        {
            // Page_Load order matters: logging setup, title, reference id resolution, then exactly
            // one action branch chosen by Move, Checkout and Type.
            trace_logger.Entering();
            if ( logger.IsDebugEnabled )
            {
				// Debug-only diagnostics: the logger context is set up, then the URL, the site,
				// the whole request body and the current login are written to the debug log.
				ZenteVex.SharePoint.Impl.SVUtility.SetupLoggerMDC( logger );

                logger.Debug( "Url: " + base.Request.Url );
                SPWeb the_web = SPControl.GetContextWeb( Context );
                logger.Debug( "Site: " + the_web.Url );
                System.IO.Stream stm = Request.InputStream;
                // The buffer is sized from the stream length and filled with a single Read call.
                byte[] inStrBytes = new byte[ stm.Length ];
                stm.Read( inStrBytes, 0, ( int )stm.Length );
                // ASCII decoding turns any byte above 127 into '?', so non-ASCII form content
                // shows up altered in the log.
                string inStr = System.Text.Encoding.ASCII.GetString( inStrBytes );
                logger.Debug( "Request Contents:\r\n" + inStr );
                logger.Debug( "Current user: {0}", SPControl.GetContextWeb( Context ).CurrentUser.LoginName );
            }

            // The title text comes from resources under the key CheckinPage.Title.
            PageTitleLabel.Text = rm.GetString( "CheckinPage.Title" );

            #region More Page Initialization
            // A non-empty ReferenceId parameter wins. Otherwise the id is derived from the file
            // itself, and stays null if no file is found.
            if ( base.Request[ "ReferenceId" ] != null && base.Request[ "ReferenceId" ].Length > 0 )
            {
                this.referenceId = base.Request[ "ReferenceId" ];
            }
            else
            {
                // The site/web pair is opened inside the delegate so it is created under whatever
                // identity the elevated call runs with, not the caller's.
                SPSecurity.CodeToRunElevated elevated = new SPSecurity.CodeToRunElevated( delegate()
                {
                    using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( Request[ "Type" ] ) )
                    {
                        SPWeb web = site_web_pair.Web;
                        using ( ZenteVex.SharePoint.Impl.RemoteInterfaceFactory rif = new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory() )
                        {
                            logger.Info( "About to get the file." );
                            // GetFile returns null for list items or lookup failures; in that case
                            // referenceId stays null.
                            SPFile theFile = GetFile( base.Request[ "Type" ], web );
                            if ( theFile != null )
                            {
                                logger.Info( "File is non-null." );
                                // The loader builds the id from the file's web-relative URL
                                // together with the site id and web id.
                                this.referenceId = rif.Loader.GetReferenceId( theFile.Url, web.Site.ID, web.ID );
                            }
                            logger.Info( "Got the file." );
                        }
                    }
                } );
                ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges( elevated );
            }
            if ( logger.IsDebugEnabled ) logger.Debug( "ReferenceId set to {0}", this.referenceId );
            #endregion

			try
			{
				// Only the exact string "true" selects this branch; "True" or "1" falls through to
				// the Checkout test and then the Type dispatch.
				if(Request["Move"] == "true")
				{
					logger.Info( "Processing 'Move' request." );

					// "move" is not "publish", so GetWeb and GetFile both work from the context
					// web and the FileName parameter.
					string theType = "move";

					using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
					{
						SPWeb thisWeb = site_web_pair.Web;
						// SharePoint rejects updates made during a GET request unless
						// AllowUnsafeUpdates is set on the web, and the move and approval below
						// write to the list.
						thisWeb.AllowUnsafeUpdates = true;

						SPFile theFile = GetFile( theType, thisWeb );
						string referenceId = null;
						string filename = Request[ "FileName" ];
						try
						{
                            // GetReferenceId can throw for the file; the failure is logged and
                            // referenceId is left null.
                            referenceId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId( theFile );
						}
						catch ( Exception e )
						{
							logger.Warn( "Exception thrown (probably because the file is currently in 'Pending' or 'Rejected' mode):\r\n" + e.ToString() );
							referenceId = null;
						}
						// Folder is read from the request and normalized below so it can be placed
						// between the library root and the file name.
						string folder = this.Page.Request[ "Folder" ];

						// Remove leading and trailing '/'.
						if ( folder.Length > 0 )
						{
							// Adds a trailing slash and strips leading slashes. For example,
							// "/Archive/2020" becomes "Archive/2020/" and "/" becomes "". An empty
							// folder stays empty, so the file lands in the library root.
							if ( !folder.EndsWith( "/" ) ) folder = folder + "/";
							while ( folder.StartsWith( "/" ) ) folder = folder.Substring( 1 );
						}

						// The text before the first ';' of the reference id is read as the list
						// GUID. If there is no ';', no move happens, but the redirect below still
						// runs.
						int semiIndex = referenceId.IndexOf( ";" );
						if ( semiIndex != -1 )
						{
							logger.Info( "About to parse the reference id." );

							Guid listGuid = new Guid( referenceId.Substring( 0, semiIndex ) );
							// The list is looked up by GUID in the current web and cast to a
							// document library, so the id must name a document library in this
							// web.
							SPDocumentLibrary documentLibrary = ( SPDocumentLibrary )( thisWeb.Lists[ listGuid ] );
							// For example, root folder "Archive", folder "2020/" and file "a.docx"
							// give "Archive/2020/a.docx". StripTrailingSlash keeps the root from
							// ending up with a doubled slash.
							string newLocation = ZenteVex.SharePoint.Impl.SVUtility.StripTrailingSlash( documentLibrary.RootFolder.Url ) + "/" + folder + theFile.Name;

							theFile.MoveTo( newLocation );

							// After the move, the item's moderation status is set to Approved and
							// saved, so the moved file is not left pending approval.
							theFile.Item.ModerationInformation.Status = SPModerationStatusType.Approved;
							theFile.Item.Update();

							logger.Info( "Did the move items." );
						}
					}

					// The redirect happens after the using block, once the site/web pair has been
					// disposed.
					ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( Request[ "Source" ] );
				}
				else if(Request["Checkout"] == "true")
				{
					logger.Info( "Processing 'Checkout' request." );

					// As with move, "checkout" makes GetWeb and GetFile use the context web and
					// the FileName parameter.
					string theType = "checkout";

					using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
					{
						SPWeb thisWeb = site_web_pair.Web;
						thisWeb.AllowUnsafeUpdates = true;

						SPFile theFile = GetFile( theType, thisWeb );
						string referenceId = null;
						string filename = Request[ "FileName" ];
						try
						{
                            referenceId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId( theFile );
						}
						catch ( Exception e )
						{
							logger.Warn( "Exception thrown (probably because the file is currently in 'Pending' or 'Rejected' mode):\r\n" + e.ToString() );
							referenceId = null;
						}

						// errorPage is empty, so the error page path is the web's server-relative
						// URL plus "/_layouts/error.zentevex.aspx".
						string errorPage = "";

						if ( referenceId == null )
						{
							logger.Info( "Could not get the reference information for the file, probably because its moderation status is not 'Approved'.  Forwarding to error page." );
							// TrimEnd avoids a double slash. A root web "/" gives "/_layouts/…",
							// and "/sites/a/" gives "/sites/a/_layouts/…". Source and the
							// localized message are URL-encoded as query values.
							string redirect = thisWeb.ServerRelativeUrl.TrimEnd( '/' ) + "/_layouts" + errorPage + "/error.zentevex.aspx?Source=" + SPEncode.UrlEncode( Request[ "Source" ] ) + "&Error="
									+ SPEncode.UrlEncode( rm.GetString( "CheckinPage.CouldNotGetReferenceError" ) );
							ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( redirect );

						}
						else if ( ZenteVex.SharePoint.Impl.SVUtility.IsProcessRunning( referenceId, this.configurationContext ) )
						{
							logger.Info( "Item already has a process running against it.  Forwarding to error page." );
							string redirect = thisWeb.ServerRelativeUrl.TrimEnd( '/' ) + "/_layouts" + errorPage + "/error.zentevex.aspx?Source=" + SPEncode.UrlEncode( Request[ "Source" ] ) + "&Error="
									+ SPEncode.UrlEncode( rm.GetString( "CheckinPage.ProcessRunningError" ) );
							ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( redirect );
						}
						else
						{
							logger.Info( "About to perform check out." );
							// The file is checked out to the current user, then the browser is
							// sent back to Source.
							theFile.CheckOut();
							ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( Request[ "Source" ] );
							logger.Info( "Performed check out." );
						}
					}
				}
				else
				{
					// Type selects among cycle, undocheckout, the postback workflow path and the
					// document workspace path below.
					string theType = base.Request[ "Type" ];
                    //no type a null will break next steps
                    if( null == theType || 0 == theType.Length )
                    {
                        logger.Info( "The Type parameter is null, so setting to 'checkin'." );
                        // An empty or missing Type is treated as "checkin", which later steps
                        // compare against.
                        theType = "checkin";
                    }
					if ( logger.IsDebugEnabled ) logger.Debug( "About to process a '{0}' request.", theType );

                    // cycle and undocheckout are tested before IsPostBack, so they run on both
                    // first requests and postbacks.
                    if ( theType == "cycle" )
                    {
                        logger.Info( "The Type parameter is 'cycle'." );

                        using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
                        {
							SPWeb thisWeb = site_web_pair.Web;
                            logger.Info( "About to perform check out/check in/check out cycle." );
                            thisWeb.AllowUnsafeUpdates = true;
                            SPFile theFile = GetFile( theType, thisWeb );
                            logger.Info( "About to check out." );
                            // The sequence check out, check in with the localized automated
                            // comment, check out again records a check-in while leaving the file
                            // checked out at the end.
                            theFile.CheckOut();
                            logger.Info( "Checked out." );
                            logger.Info( "About to check in." );
                            theFile.CheckIn( rm.GetString( "CheckinPage.AutomatedCheckin" ) );
                            logger.Info( "Checked in." );
                            logger.Info( "About to check out." );
                            theFile.CheckOut();
                            logger.Info( "Checked out." );
                            logger.Info( "Performed check out/check in/check out cycle." );
                        }

                        ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( Request[ "Source" ] );
                    }
                    else if ( theType == "undocheckout" )
                    {
                        logger.Info( "The Type parameter is 'undocheckout'." );

                        using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
                        {
							SPWeb thisWeb = site_web_pair.Web;
                            thisWeb.AllowUnsafeUpdates = true;
                            SPFile theFile = GetFile( theType, thisWeb );
                            logger.Info( "About to undo the checkout." );
                            // Discards the current checkout of the file found through FileName,
                            // then redirects to Source.
                            theFile.UndoCheckOut();
                            logger.Info( "Undid the checkout." );
                        }

                        ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( Request[ "Source" ] );
                    }
                    else if ( IsPostBack )
                    {
                        string formReturnPage = "";
                        // This first pair is used only to read configuration and is disposed
                        // before the main work opens its own pair.
                        using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
                        {
							SPWeb thisWeb = site_web_pair.Web;
							ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)(ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory)));
							ZenteVex.SVCore.SVConfigurationContext context1 = new ZenteVex.SVCore.SVConfigurationContext(thisWeb.Url);
							ZenteVex.Core.IConfiguration configuration1 = cf.GetConfiguration(context1);
							SPFile theFile = GetFile( theType, thisWeb );
                            string theDocId = "";
                            // theDocId is the parent list id when the file has an item in a list,
                            // and an empty string otherwise. It is passed as the list scope of the
                            // lookup.
                            if ( theFile != null && theFile.Item != null && theFile.Item.ParentList != null )
                            {
                                theDocId = theFile.Item.ParentList.ID.ToString();
                            }
							// Please note that this use of web.ID for scoping will have to change.
                            formReturnPage = configuration1.GetValue( "DocReturnPage", "", thisWeb.Site.ID.ToString(), thisWeb.ID.ToString(), theDocId );
						}

                        // Only Action "UpdateProcess" skips the whole block; in that case no
                        // action or redirect happens here and the page renders normally.
                        if ( Request[ "Action" ] == null || Request[ "Action" ] != "UpdateProcess" )
                        {
                            if ( logger.IsDebugEnabled ) logger.Debug( "Action = {0}", ZenteVex.SharePoint.Impl.SVUtility.SafeToString( Request[ "Action" ] ) );

                            SPUser wfUser = SPControl.GetContextWeb( Context ).CurrentUser;
                            string wfUserName = wfUser.Name;
                            string wfUserId = wfUser.ID.ToString();
                            string wfLoginName = wfUser.LoginName;
                            string wfUserEmail = wfUser.Email;
                            // User comments are truncated by the utility before they are used for
                            // check-in and for starting the process.
                            string wfUserComments = ZenteVex.SharePoint.Impl.SVUtility.TruncateComments( Request[ "SVComments" ] );
                            string wfCheckinAction = Request[ "CheckinAction" ];

                            // Cancel changes nothing and redirects using the same rule as the end
                            // of the postback path.
                            if ( wfCheckinAction == "Cancel" )
                            {
                                string redirect = GetRedirect( Request[ "Source" ], formReturnPage );
                                ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( redirect );
                            }
                            else
                            {
                                // A fresh site/web pair is opened for the check-in and workflow
                                // work and disposed when this block ends.
                                using ( ZenteVex.SVCore.SiteWebPair site_web_pair = GetWeb( theType ) )
                                {
                                    SPWeb theWeb = site_web_pair.Web;

									SPListItem theListItem = null;

                                    logger.Info( "About to get the SPFile." );
                                    SPFile theFile = GetFile( theType, theWeb );
                                    logger.Info( "Got the SPFile." );
                                    string theFileLeafName = null;
									bool itemWasCheckedIn = false;
                                    if ( theFile != null )
                                    {
                                        logger.Info( "theFile is non-null." );
                                        // theFileLeafName holds the file's web-relative URL. Later
                                        // it decides how the process title is built.
                                        theFileLeafName = theFile.Url;
                                        if ( logger.IsDebugEnabled ) logger.Debug( "File URL: {0}", theFileLeafName );

                                        theListItem = theFile.Item;

                                        // Publish always enters. Other types enter only when the
                                        // file is checked out and the type is not "route". For
                                        // example, "checkin" on a checked-out file enters; "route"
                                        // never enters but still starts a workflow below;
                                        // "checkin" on a file that is not checked out does
                                        // neither.
                                        if ( theType == "publish" || ( theType != "route" && theFile.CheckedOutBy != null ) )
                                        {
                                            logger.Info( "Entered block for 'publish' and not 'route'." );
                                            // Undoing the checkout leaves itemWasCheckedIn false,
                                            // so no workflow starts for this request.
                                            if ( wfCheckinAction == "ActionUndoCheckout" )
                                            {
                                                logger.Info( "About to undo the checkout." );
                                                theFile.UndoCheckOut();
                                                logger.Info( "Undid the checkout." );
                                            }
                                            else
                                            {
                                                // do this this for all things except publish, which is no longer used.
                                                if ( theType != "publish" )
                                                {
                                                    logger.Info( "About to do the check in." );
                                                    theFile.CheckIn( wfUserComments );
                                                    logger.Info( "Did the check in." );
                                                    if ( logger.IsDebugEnabled ) logger.Debug( "Comments: {0}", ZenteVex.SharePoint.Impl.SVUtility.SafeToString( wfUserComments ) );

                                                    // Get the new file.
                                                    theFile = GetFile( theType, theWeb );

                                                    theListItem = theFile.Item;
                                                }

												// Set for publish as well, even though publish skips
												// the check-in, so publish requests also reach the
												// workflow section.
												itemWasCheckedIn = true;

                                                logger.Info( "About to process field values." );
                                                // Posted form values are written into the list item
                                                // by the base class helper.
                                                ProcessFieldValues( Request, theListItem );
                                                logger.Info( "Processed field values." );

                                                logger.Info( "About to test for Manage Lists." );
                                                SPWeb contextWeb = SPControl.GetContextWeb( Context );
                                                logger.Info( "About to call DoesUserHavePermissions." );
                                                // Permission is checked on the context web for the
                                                // current user, not on the pair opened above. Only
                                                // users with CancelCheckout have the file approved,
                                                // with an empty approval comment.
                                                bool result = contextWeb.DoesUserHavePermissions( SPBasePermissions.CancelCheckout );
                                                logger.Info( "Called DoesUserHavePermissions." );
                                                if ( result )
                                                {
                                                    logger.Info( "Current user has Manage Lists." );

                                                    logger.Info( "About to approve the file." );
                                                    theFile.Approve( "" );
                                                    logger.Info( "Approved the file." );
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        logger.Info( "theFile is null." );
                                        // With no file, the target is the list item named by
                                        // ReferenceId, which may itself be null when the parameter
                                        // is absent.
                                        theListItem = GetListItem( theType, theWeb );
                                        // recall that theItem could be null for the list item.
                                        if ( theListItem != null )
                                        {
                                            logger.Info( "About to process field values." );
                                            ProcessFieldValues( Request, theListItem );
                                            logger.Info( "Processed field values." );
                                        }
                                    }

                                    #region Workflow Process Handling
                                    SPList theList = null;
                                    // theList stays null when there is no list item; code below
                                    // that reads its title or template then fails.
                                    if ( theListItem != null ) theList = theListItem.ParentList;

                                    // A process starts for route requests or after a check-in or
                                    // publish, unless SkipProcess is exactly "1".
                                    if ( theType == "route" || itemWasCheckedIn )
                                    {
                                        if ( Request[ "SkipProcess" ] != "1" )
                                        {
                                            SPField submitter_field = null;

                                            try
                                            {
                                                // The submitter column is found by internal name but
                                                // written through its display title. A missing
                                                // column or a null item only logs a warning.
                                                submitter_field = theListItem.Fields.GetFieldByInternalName( "SVSubmitter" );
                                                theListItem[ submitter_field.Title ] = wfUserName;
                                                theListItem.Update();
                                            }
                                            catch ( Exception e )
                                            {
                                                logger.Warn( "An exception was thrown (continuing): {0}", e.ToString() );
                                            }

                                            string webUrl = theWeb.Url;

                                            // The wrapper is disposed in the finally block below,
                                            // whether the process starts or an exception is
                                            // thrown.
                                            ZenteVex.SharePoint.Impl.ContextWrapper context_wrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper( theList, webUrl );
                                            try
                                            {
                                                ZenteVex.WorkFlow.WFContext context = context_wrapper.GetContext();
												// The workflow context's container is set to the web
												// id, scoping the process to this web.
												context.setContainer( theWeb.ID.ToString() );

                                                // We now have access to both the file (for a document or form library item) and
                                                // to the list item for both cases as well.  theFile will be non-null if we are
                                                // processing a file (document local or document workspaces), and theItem will
                                                // be non-null if we are processing a list item (hierarchical list, etc).

                                                string theProcessDefinitionId = Request[ "ProcessDefinitionId" ];
                                                // A missing definition id stops the request with a
                                                // localized message that includes the list title and
                                                // web URL.
                                                if ( string.IsNullOrEmpty( theProcessDefinitionId ) )
                                                {
                                                    string exceptionMessage = string.Format( rm.GetString( "Form.FormSourceDocumentLibrary.NoProcessDefinitions" ), theList.Title, theWeb.Url );
                                                    logger.Error( exceptionMessage );
                                                    throw new Exception( exceptionMessage );
                                                }

                                                long processDefinitionId;
                                                // The id is parsed with the invariant culture and
                                                // integer style, so only a number reaches the query
                                                // text built below. For example, " 42 " parses to 42
                                                // and "-5" to -5, while "12a" is rejected.
                                                if ( !long.TryParse( theProcessDefinitionId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out processDefinitionId ) )
                                                {
                                                    throw new ArgumentException( "The ProcessDefinitionId parameter is not a valid identifier." );
                                                }

	                                            // The filter is built as "id = " followed by the
	                                            // parsed number, with the page's configuration data
	                                            // setting passed through.
	                                            object[] processes = ZenteVex.WorkFlow.WFProcessDef.query( context, "id = " + processDefinitionId.ToString( System.Globalization.CultureInfo.InvariantCulture ), configurationContext.svDT );
	                                            // The first element of the query result is taken as
	                                            // the process definition.
	                                            ZenteVex.WorkFlow.WFProcessDef process_def = (ZenteVex.WorkFlow.WFProcessDef)( processes[ 0 ] );

                                                ZenteVex.WorkFlow.WFProcess theProcess = null;

                                                System.Collections.IList performer_defs = process_def.getPerformerDefs( context );

                                                try
                                                {
                                                    // Everything from here through commitTransaction is
                                                    // undone by rollBackTransaction in the catch below
                                                    // if any step throws.
                                                    context.beginTransaction();

                                                    // The item location is recorded as 0 plus the
                                                    // virtual server GUID, site id and web id, then
                                                    // serialized to a string stored with the process
                                                    // instance.
                                                    ZenteVex.SharePoint.Impl.ListItemInfo list_item_info = new ZenteVex.SharePoint.Impl.ListItemInfo( 0,
                                                                                                        ZenteVex.SharePoint.Impl.SVUtility.GetVirtualServerGuid( theWeb.Site ).ToString(),
                                                                                                        theWeb.Site.ID.ToString(),
                                                                                                        theWeb.ID.ToString() );
                                                    string serialized_info = ZenteVex.SharePoint.Impl.SVUtility.Serialize( typeof( ZenteVex.SharePoint.Impl.ListItemInfo ), list_item_info );

                                                    string process_title = "";
                                                    if ( theFileLeafName != null && theFileLeafName.Length > 0 )
                                                    {
                                                        string[] file_parts = ZenteVex.SharePoint.Impl.SVUtility.ParseDocumentLibraryFile( theFileLeafName );
                                                        // The title is the definition name, " - ", and
                                                        // element 2 of the parsed document library path.
                                                        process_title = process_def.getName() + " - " + file_parts[ 2 ];
                                                    }
                                                    else
                                                    {
                                                        try
                                                        {
                                                            ZenteVex.View.IListDisplayNameMap display_name_map = (ZenteVex.View.IListDisplayNameMap)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance( typeof( ZenteVex.View.IListDisplayNameMap ) );
                                                            // For list items, the display-name column is chosen
                                                            // from the list's base template. Any failure, such
                                                            // as a missing column or a null value, falls back to
                                                            // the generic title.
                                                            string display_name_field = display_name_map.GetDisplayName( (int)theListItem.ParentList.BaseTemplate );
                                                            process_title = theListItem[ display_name_field ].ToString();
                                                        }
                                                        catch ( Exception )
                                                        {
                                                            process_title = "Generic Item Process";
                                                        }
                                                    }

                                                    string signature = null;
                                                    byte[] salt = null;
                                                    // When signing is enabled, a fresh random salt of
                                                    // SALT_SIZE bytes is made. The signature covers the
                                                    // web URL and reference id. If no calculator exists
                                                    // for the list template, the signature stays null
                                                    // but the salt is still passed on.
                                                    if (process_def.isSignatureEnabled())
                                                    {
                                                        salt = new byte[ZenteVex.Core.Constants.SALT_SIZE];
                                                        ZenteVex.SharePoint.Impl.SVUtility.GetRandomBytes(salt);
                                                        ZenteVex.Crypto.ISignatureCalculatorFactory calc_factory = (ZenteVex.Crypto.ISignatureCalculatorFactory)(ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Crypto.ISignatureCalculatorFactory)));
                                                        ZenteVex.Crypto.ISignatureCalculator sig_calc = calc_factory.GetSignatureCalculator((int)theList.BaseTemplate);
                                                        if ( sig_calc != null )
                                                        {
															// referenceId here is the page field resolved at the
															// start of Page_Load, not the local variables from
															// the Move and Checkout branches.
															ZenteVex.SharePoint.Impl.ReferenceId rid = new ZenteVex.SharePoint.Impl.ReferenceId(referenceId);
                                                            signature = sig_calc.GetSignature(theWeb.Url, rid, salt);
                                                        }
                                                    }

                                                    ZenteVex.WorkFlow.ILicenseHook license_hook = (ZenteVex.WorkFlow.ILicenseHook)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance( typeof( ZenteVex.WorkFlow.ILicenseHook ) );
                                                    // The license hook is attached before createInstance
                                                    // so it is in place when the instance is created.
                                                    process_def.setLicenseHook(license_hook);

                                                    ZenteVex.SharePoint.Impl.SVUtility.AddDefaultContextImplementations(context);

                                                    // Creates the instance with the title, the
                                                    // originator's login, the reference id, the
                                                    // serialized location, and the signature and salt,
                                                    // which may be null.
                                                    theProcess =
                                                            process_def.createInstance( context,
                                                                    process_title
                                                                    , wfLoginName
                                                                    , referenceId
                                                                    , ""
                                                                    , serialized_info
                                                                    , signature
                                                                    , salt
                                                                    , 0L
                                                                    , null );

												    // The XML source can only be set after creation,
												    // because it needs the new process id.
												    context.setXmlSource( new ZenteVex.SharePoint.Impl.XmlSourceProcessImpl( theProcess.getId(), theProcess ) );

                                                    string listGuid = null;

                                                    // The list GUID comes from the reference id and
                                                    // scopes the process variables to that list.
                                                    listGuid = ( new ZenteVex.SharePoint.Impl.ReferenceId( referenceId ) ).GetListGuid();
                                                    ZenteVex.WorkFlow.IWFVariables variables = new ZenteVex.SharePoint.Impl.VariablesSPImpl( theWeb.Site.ID, theWeb.ID, new Guid( listGuid ), context);

                                                    theProcess.setVariableImpl( variables );
                                                    theProcess.setDispositionInterface(
                                                            new ZenteVex.SharePoint.Impl.DispositionSPImpl( 2 ) );

                                                    logger.Info( "About to store the actors." );

                                                    // ProcessWorkflowParticipants returns the performer
                                                    // definitions it could not complete. They are
                                                    // retried after commit if the process is running.
                                                    System.Collections.ArrayList incomplete_parts = null;
                                                    if ( performer_defs != null )
                                                    {
                                                        incomplete_parts =
                                                                ZenteVex.SharePoint.Impl.SVUtility.ProcessWorkflowParticipants(
                                                                                            context,
                                                                                            theProcess,
                                                                                            performer_defs,
                                                                                            theWeb.Site.ID,
                                                                                            theWeb.ID,
                                                                                            wfLoginName,
																							null,
                                                                                            new ZenteVex.SharePoint.Impl.KeyValuePairCollectionWebImpl( base.Request ),
																							true );
                                                    }
                                                    else
                                                    {
                                                        logger.Warn( "No WFPerformerDefs found associated with the process definition." );
                                                    }

                                                    // The current user is stored as the Originator
                                                    // performer.
                                                    ZenteVex.WorkFlow.WFPerformer me =
                                                        new ZenteVex.WorkFlow.WFPerformer( theProcess.getId(),
                                                                                    "Originator",
                                                                                    wfLoginName,
                                                                                    wfUserEmail,
                                                                                    wfUserName,
                                                                                    wfLoginName
                                                                                    );

                                                    me.store( context );

                                                    ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)(ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory)));
                                                    ZenteVex.SVCore.SVConfigurationContext context1 = new ZenteVex.SVCore.SVConfigurationContext(theWeb.Url);
                                                    ZenteVex.Core.IConfiguration configuration1 = cf.GetConfiguration(context1);
																// Please note that this use of web.ID for scoping will have to change.
                                                    string theProcessOwner = configuration1.GetValue("ProcessOwner", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theList.ID.ToString());
                                                    bool processOwnerHandled = false;
                                                    if(theProcessOwner != null && theProcessOwner.Length > 0)
													{
                                                        // The delegate assigns the captured locals me and
                                                        // processOwnerHandled. C# anonymous delegates
                                                        // capture variables, not copies, so the test after
                                                        // the elevated call sees the change.
                                                        SPSecurity.CodeToRunElevated elevated2 = new SPSecurity.CodeToRunElevated( delegate()
                                                        {
                                                            using ( ZenteVex.SVCore.SiteWebPair site_web_pair2 = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( theWeb.Url ) )
                                                            {
                                                                SPSite thisSite = site_web_pair2.Site;
                                                                SPWeb thisWeb2 = site_web_pair2.Web;

                                                                ZenteVex.SharePoint.Impl.SVUserCollection userCollectionObj = ZenteVex.SharePoint.Impl.SVUtility.GetUserCollection(thisWeb2);
                                                                // The owner name is looked up among the users of a
                                                                // web opened under elevated privileges. If no user
                                                                // matches, the fallback below applies.
                                                                ZenteVex.Model.ISVUser foundUser = userCollectionObj.GetByUserName(theProcessOwner);
                                                                if (foundUser != null)
                                                                {
                                                                    me = new ZenteVex.WorkFlow.WFPerformer(theProcess.getId(),
                                                                                                           "ProcessOwner",
                                                                                                            foundUser.LoginName,
                                                                                                            foundUser.Email,
                                                                                                           foundUser.Name,
                                                                                                            foundUser.LoginName );
                                                                    me.store(context);
                                                                    processOwnerHandled = true;
                                                                }
                                                            }
                                                        } );
                                                        ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges( elevated2 );
													}
                                                    // Exactly one ProcessOwner performer is stored: the
                                                    // configured user if found, otherwise the current
                                                    // user.
                                                    if(processOwnerHandled == false)
													{
                                                        me = new ZenteVex.WorkFlow.WFPerformer( theProcess.getId(),
																				                "ProcessOwner",
																				                wfLoginName,
																				                wfUserEmail,
																				                wfUserName,
																				                wfLoginName);
                                                        me.store(context);
													}

                                                    logger.Info( "Stored the actors." );

                                                    logger.Info( "About to start the process." );

                                                    // The process is started with the truncated user
                                                    // comments.
                                                    theProcess.start( context, wfUserComments );

                                                    logger.Info( "Started the process." );

                                                    logger.Info("About to invalidate the cache for the item.");

                                                    // The item and its list are marked dirty under the
                                                    // reference id so cached data for them is refreshed.
                                                    ZenteVex.SharePoint.Impl.SVUtility.InsertDirtyItem(context, referenceId, "update");
                                                    ZenteVex.SharePoint.Impl.SVUtility.InsertDirtyList(context, referenceId);

                                                    logger.Info("Invalidated the cache for the item.");

                                                    string edgeServers = configuration1.GetValue( "EdgeServers", "" );
                                                    // Splitting an empty setting gives an array with one
                                                    // empty string, so one event is stored even when no
                                                    // edge server is configured. For "a,b", two events
                                                    // are stored.
                                                    string[] kvs = edgeServers.Split( new char[] { ',' } );
                                                    if ( kvs != null )
                                                    {
                                                        for ( int j = 0; j < kvs.Length; j++ )
                                                        {
                                                            string edgeServer = kvs[ j ];
                                                            logger.Info( "About to insert the SVEvent entry for updating the Edge server." );
                                                            ( new ZenteVex.Model.Event( referenceId,
                                                                                        3,
                                                                                        1,
                                                                                        null,
                                                                                        "ZenteVex.SharePoint.Impl.EventHandlerUpdateEdgeImpl",
                                                                                        "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<EventHandlerUpdateEdgeImpl xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n<Server>"
                                                                                            + edgeServer + "</Server>\r\n<ReferenceId>"
                                                                                            + referenceId + "</ReferenceId>\r\n<Url>"
                                                                                            + theWeb.Url + "</Url>\r\n</EventHandlerUpdateEdgeImpl>",
                                                                                        null
                                                            ) ).Store( context );
                                                            logger.Info( "Inserted the SVEvent entry for updating the Edge server." );
                                                        }
                                                    }

                                                    // Commit happens before the status column and
                                                    // swimlane updates, so failures in those later steps
                                                    // no longer undo the process.
                                                    context.commitTransaction();

                                                    if (ZenteVex.SharePoint.Impl.SVUtility.IsProcessRunning( referenceId, configurationContext ) )
                                                    {
                                                        logger.Info( "About to set the ZenteVex Process Status in the SharePoint column, if applicable." );
                                                        try
                                                        {
                                                            // The item is reloaded by the ReferenceId request
                                                            // parameter. If that parameter is absent the item is
                                                            // null and the resulting failure is only logged.
                                                            theListItem = GetListItem( theType, theWeb );
                                                            ZenteVex.SharePoint.Impl.SVUtility.SetZenteVexProcessStatus( theWeb, theListItem, ZenteVex.WorkFlow.WFProcessState.Running );
                                                            theListItem.Update();
                                                        }
                                                        catch ( Exception e )
                                                        {
                                                            logger.Warn( "Exception thrown (continuing): {0}", e.ToString() );
                                                        }
                                                        logger.Info( "Set the ZenteVex Process Status in the SharePoint column." );

                                                        if ( incomplete_parts != null && incomplete_parts.Count > 0 )
                                                        {
                                                            logger.Info( "About to attempt to update incomplete swimlanes." );
                                                            // The retry passes false for the last argument and
                                                            // the user's display name instead of the login name
                                                            // used on the first pass.
                                                            ZenteVex.SharePoint.Impl.SVUtility.ProcessWorkflowParticipants(
                                                                                        context,
                                                                                        theProcess,
                                                                                        incomplete_parts,
                                                                                        theWeb.Site.ID,
                                                                                        theWeb.ID,
                                                                                        wfUserName,
                                                                                        null,
                                                                                        new ZenteVex.SharePoint.Impl.KeyValuePairCollectionWebImpl( base.Request ),
																						false );
                                                            logger.Info( "Attempted to update incomplete swimlanes." );
                                                        }
                                                    }
                                                }
                                                catch ( Exception e )
                                                {
                                                    // Any failure inside the transaction rolls it back
                                                    // and is rethrown. The finally block still disposes
                                                    // the context wrapper.
                                                    context.rollBackTransaction();
                                                    logger.Error( "Exception thrown: {0}", e.ToString() );
                                                    throw e;
                                                }
                                            }
                                            finally
                                            {
                                                context_wrapper.Dispose();
                                            }
                                        }
                                    }
                                    #endregion

                                    // Redirects to the configured return page or to Source, using
                                    // the rule in GetRedirect.
                                    string redirect = GetRedirect( Request[ "Source" ], formReturnPage );
                                    ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( redirect );
                                }
                            }
                        }

                    }
                    else if ( base.Request[ "FullFileUrl" ] != null && base.Request[ "FullFileUrl" ].Length > 0 )
                    {
                        logger.Info( "FullFileUrl is non-null -- Document Workspace is active." );
                        SPSecurity.CodeToRunElevated elevated = new SPSecurity.CodeToRunElevated( delegate()
                        {
                            // SharePoint Doc Workspace item
                            SPFile theFile = ZenteVex.SharePoint.Impl.SVUtility.GetFileFromFullUrl( base.Request[ "FullFileUrl" ] );

                            SPList theList = theFile.Item.ParentList;

                            // Non-custom document library item
                            if ( theList.BaseTemplate != ( SPListTemplateType )( ZenteVex.SVCore.SVConstants.SPLISTTYPE_DOCEX ) )
                            {
                                ZenteVex.SharePoint.Impl.SVUtility.DoRedirect( Request[ "Source" ] );
                            }
                        } );
                        ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges( elevated );
                    }
                }
			}
			catch(Exception e)
			{
				// Any exception from the dispatch is logged once more here and rethrown, so the
				// request fails.
				logger.Error( "Exception thrown: {0}", e.ToString() );
				throw e;
			}
            trace_logger.Exiting();
		}


        /// <summary>
        /// Wires the Load handler and builds configurationContext from the context web URL before
        /// base.OnInit, so both exist before Page_Load runs.
        /// </summary>
        protected override void OnInit( EventArgs e )
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();

            this.configurationContext = new ZenteVex.SVCore.SVConfigurationContext( SPControl.GetContextWeb( Context ).Url );

            base.OnInit( e );
        }

		/// <summary> 
		///		Required method for Designer support - do not modify 
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler( this.Page_Load );

		}

        /// <summary>
        /// Holds the item's reference id, set in Page_Load. It is null when the request has no
        /// ReferenceId and no file could be found, and GetMarkup and the workflow code read it.
        /// </summary>
        private string referenceId;

        /// <summary>
        /// Prefers the configured return page over Source; when both are null or empty the result
        /// is null. For example, an empty setting and Source "/x" give "/x".
        /// </summary>
        private string GetRedirect( string theSource, string theFormReturnPage )
        {
            trace_logger.Entering();
            string redirect = null;
            if ( theFormReturnPage != null && theFormReturnPage.Length > 0 )
            {
                logger.Info( "BRANCH: Redirecting to Configurator option." );
                redirect = theFormReturnPage;
            }
            else if ( theSource != null && theSource.Length > 0 )
            {
                logger.Info( "BRANCH: Redirecting to Source argument." );
                redirect = theSource;
            }
            if ( logger.IsDebugEnabled ) logger.Debug( "Redirect: {0}", redirect );
            trace_logger.Exiting();
            return redirect;
        }

        protected bool fDoPublish = false;
        protected bool fMustBreakCheckOut = false;

		/// <summary>
		/// ASP.NET binds these protected fields to the page's controls with matching IDs;
		/// PageTitleLabel receives the localized title in Page_Load.
		/// </summary>
		protected System.Web.UI.WebControls.Label PageTitleLabel;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolderTitleBreadcrumb;
        /// <summary>
        /// Set in OnInit for the context web URL and passed to markup building and process checks.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext configurationContext;
    }
}
