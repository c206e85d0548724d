/*
 * Renders a SharePoint web part that lists a document library's folders and files together with
 * their workflow state. Settings live in the attributed properties, which the tool pane edits and
 * the web part framework stores either shared or per user. OnPreRender registers the stylesheet
 * and script and resolves the title link. RenderWebPart then reads navigation state from request
 * parameters and session keys suffixed with the part's ID, applies any pending move, marks the
 * library for approval, and either writes cached markup or builds it through a tree factory. In
 * scrolling overflow mode it also builds its own table. Static loggers, a page cache and a lock
 * are shared by every instance in the process.
 */
using System;
using System.Collections;

using System.Collections.Generic;
using System.ComponentModel;

using System.Diagnostics;

using System.IO;

using System.Runtime.InteropServices; 
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Xml.Serialization;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
namespace ZenteVex.SharePoint.WebPart
{
    /// <summary>
    /// ToolboxData supplies the tag written when the part is dropped onto a page, and XmlRoot gives
    /// the namespace used when its properties are serialized.
    /// </summary>
    [ToolboxData("<{0}:ExplorerWebPart runat=server></{0}:ExplorerWebPart>"), XmlRoot(Namespace = "ZenteVex.SharePoint.WebPart"), DefaultProperty("Text")]
    public class ExplorerWebPart : ZenteVexWebPart
    {
        /// <summary>
        /// Ten matches the DefaultValue attributes on MaxDisplay and MaxRetrieve, and the backing
        /// fields further down are initialized to the same literal.
        /// </summary>
        private const int defaultMaxDisplay = 10;
        private const int defaultMaxRetrieve = 10;
        private const bool EDGE_ENABLED = false; 
        private const bool DEBUG_ENABLED = false;
        /// <summary>
        /// Three loggers per class: this one for progress and errors, the Trace one for
        /// Entering/Exiting pairs, and the Timer one for the elapsed-time debug lines in
        /// RenderWebPart.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        
        /// <summary>
        /// Library name used for every list lookup. When null or empty, OnPreRender replaces it
        /// with a localized default from the resource table before rendering.
        /// </summary>
        private string library;
        /// <summary>
        /// Chooses between the "client" and "server" tree factory in RenderWebPart, and is also
        /// passed to GetTree as its integer value.
        /// </summary>
        private ProcessingType processingType;
        private bool flatMode = false;
        private OverflowBehaviorType overflowBehavior = OverflowBehaviorType.AllPages;
        private string columnTitles;
        private string viewName;
        private string manualNameGenerator;
        private string manualNameGeneratorDescription;
        /// <summary>
        /// Static, so one cache serves every instance in the AppDomain. RenderWebPart looks entries
        /// up by the part's trimmed ID.
        /// </summary>
        private static PageCache pageCache;
        
        private static Hashtable edgeServerErrors = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Serializes calls to SetDocumentLibraryForApproval across all instances and threads in
        /// this process.
        /// </summary>
        private static object documentLibraryLock = new object();
        /// <summary>
        /// Shared resource manager for the localized strings used during rendering, such as the
        /// default library name and column titles.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
        private static SPSecurity.CodeToRunElevated cachedWaitOnMutex;

        /// <summary>
        /// Creates the shared page cache once per AppDomain, before any instance exists, so
        /// RenderWebPart never sees it null.
        /// </summary>
        static ExplorerWebPart()
        {
            int pageCacheSize = 30;
            pageCache = new PageCache(pageCacheSize);
        }    

        /// <summary>
        /// Builds a new ResourceManager on each call over the same resource base name and returns
        /// the string for id. ResourceManager.GetString yields null when the id is absent.
        /// </summary>
        public override string LoadResource(string id)
        {
            trace_logger.Entering();
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
            string val = rm.GetString(id);
            trace_logger.Exiting();
            return val;
        }
		

        /// <summary>
        /// Stored shared, so one value applies to every user. Browsable(false) keeps it out of the
        /// tool pane, so it can only be set through the stored properties.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ),
            FriendlyName("Maximum To Retrieve"),
            Description("Controls the maximum number of items that will be loaded from the server in the ZenteVex Explorer."),
            Category("ZenteVex Settings"),
            Browsable(false),
            DefaultValue(10)
        ]
        public int MaxRetrieve
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.maxRetrieve; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.maxRetrieve = value;
            }
        }

		/// <summary>
		/// Personal storage lets each user point the part at a different library. RenderWebPart
		/// falls back to this name as the root folder when no other root is known.
		/// </summary>
		[
            WebPartStorage( Storage.Personal ),
            FriendlyName("Library"),
            Description("Library Property"),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.Library", "ExplorerWebPart.Category", "ExplorerWebPart.LibraryDescription" ), 
            Browsable(true), 
            DefaultValue( "" )
        ]
        public String Library
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.library; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.library = value;              
            }
        }

		/// <summary>
		/// Passed unchanged to the tree factory's GetTree, together with
		/// ManualNameGeneratorDescription.
		/// </summary>
		[
            WebPartStorage( Storage.Personal ),
            FriendlyName("Manual Name Generator"),
            Description("Manual Name Generator"),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.ManualNameGenerator", "ExplorerWebPart.Category", "ExplorerWebPart.ManualNameGeneratorDescription" ), 
            Browsable(true), 
            DefaultValue( "" )
        ]
        public String ManualNameGenerator
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.manualNameGenerator; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.manualNameGenerator = value;              
            }
        }

        
        /// <summary>
        /// Empty by default. It is passed as the last GetTree argument and applies to all date
        /// fields in the rendered tree.
        /// </summary>
        [
            WebPartStorage( Storage.Personal ),
            FriendlyName("Date Format"),
            Description("Date Format for all date fields."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.DateFormat", "ExplorerWebPart.Category", "ExplorerWebPart.DateFormatDescription" ), 
            Browsable(true), 
            DefaultValue( "" )
        ]
        public String DateFormat
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.dateFormat; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.dateFormat = value;              
            }
        }

        /// <summary>
        /// Passed to GetTree right after ManualNameGenerator.
        /// </summary>
        [
            WebPartStorage( Storage.Personal ),
            FriendlyName("Manual Name Generator Description"),
            Description("Manual Name Generator Description"),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.ManualNameGeneratorDescription", "ExplorerWebPart.Category", "ExplorerWebPart.ManualNameGeneratorDescriptionDescription" ), 
            Browsable(true), 
            DefaultValue( "" )
        ]
        public String ManualNameGeneratorDescription
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.manualNameGeneratorDescription; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.manualNameGeneratorDescription = value;              
            }
        }
		
		/// <summary>
		/// Entries are split on commas, with double quotes as the quote marker. Each entry is
		/// either a column name or "column|heading". For example, Author|Written by,Title gives
		/// columns Author and Title with headings Written by and Title. A configured ViewName takes
		/// precedence over this list.
		/// </summary>
		[
            WebPartStorage( Storage.Personal ),
            FriendlyName("Columns"),
            Description("Comma-separated list of columns to include."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.Columns", "ExplorerWebPart.Category", "ExplorerWebPart.ColumnsDescription" ), 
            Browsable(true), 
            DefaultValue( "" )

        ]
        public String ColumnTitles
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.columnTitles; 
            }

            set 
            { 
                logger.Info( "Setting" );
                this.columnTitles = value;              
            }
        }

        /// <summary>
        /// When set and found in the library, the view's fields become the columns. If the lookup
        /// throws, the view is treated as absent and ColumnTitles is used instead.
        /// </summary>
        [
            WebPartStorage( Storage.Personal ), 
            Browsable(true), 
            ResourcesAttribute( "ExplorerWebPart.SharePointView", "ExplorerWebPart.Category", "ExplorerWebPart.SharePointViewDescription" ),
            Description("SharePoint View to bind the ZenteVex Explorer to."),
            DefaultValue( "" ),
            FriendlyName("SharePoint View"),
            Category("ZenteVex Settings")
        ]
        public String ViewName
        {
            get 
            { 
                logger.Info( "Getting" );
                return this.viewName; 
            }

            set 
            { 
                logger.Info( "Setting" );
                this.viewName = value;              
            }
        }
        
        /// <summary>
        /// Shared setting passed to GetTree as the number of items shown per page. The setter
        /// rejects anything below one.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ),
            Browsable(true),
            ResourcesAttribute( "ExplorerWebPart.MaximumToDisplay", "ExplorerWebPart.Category", "ExplorerWebPart.MaximumToDisplayDescription" ),
            FriendlyName("Maximum To Display"),
            Description("Controls the maximum number of items that will be shown in the ZenteVex Explorer with only the top level directory expanded."),
            Category("ZenteVex Settings"),
            DefaultValue( 10 )
        ]
        public int MaxDisplay
        {
            get 
            {
                logger.Info( "Getting" );
                return maxDisplay; 
            }

            set
            {
                // WebPartPageUserException is the web part framework's way of showing this message
                // to the user editing the property, so zero or negative values are never stored.
                if ( value < 1 )
                {
                    throw new WebPartPageUserException( "Enter a positive number." );
                }
                
                logger.Info( "Setting" );
                this.maxDisplay = value;
            }
        }

        /// <summary>
        /// Adds 1 to the include flags sent to the tree factory, and keeps approved files in the
        /// scrolling table.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ), 
            FriendlyName("Include Approved"),
            Description("This setting says whether or not approved items should be shown in ZenteVex Explorer."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.IncludeApproved", "ExplorerWebPart.Category", "ExplorerWebPart.IncludeApprovedDescription" ), 
            Browsable(true), 
            DefaultValue( true )
        ]
        public bool IncludeApproved
        {
            get 
            { 
                logger.Info( "Getting" );
                return includeApproved; 
            }

            set 
            { 
                logger.Info( "Setting" );
                this.includeApproved = value;              
            }
        }

        /// <summary>
        /// Adds 2 to the include flags and keeps pending files in the scrolling table.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ),
            FriendlyName("Include Pending"), 
            Description("This setting says whether or not pending items should be shown in ZenteVex Explorer."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.IncludePending", "ExplorerWebPart.Category", "ExplorerWebPart.IncludePendingDescription" ), 
            Browsable(true), 
            DefaultValue( true )
        ]
        public bool IncludePending
        {
            get 
            { 
                logger.Info( "Getting" );
                return includePending; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.includePending = value;              
            }
        }

        /// <summary>
        /// Adds 4 to the include flags and keeps rejected (Denied) files in the scrolling table.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ), 
            FriendlyName("Include Rejected"), 
            Description("This setting says whether or not rejected items should be shown in ZenteVex Explorer."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.IncludeRejected", "ExplorerWebPart.Category", "ExplorerWebPart.IncludeRejectedDescription" ), 
            Browsable(true), 
            DefaultValue( true )
        ]
        public bool IncludeRejected
        {
            get 
            { 
                logger.Info( "Getting" );
                return includeRejected; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.includeRejected = value;              
            }
        }

        /// <summary>
        /// Hidden from the tool pane. Its value picks the client or server tree factory.
        /// </summary>
        [
            WebPartStorage( Storage.Personal ), 
            FriendlyName("Document Library Processing"),
            Description("Controls where the item processing will be done."),
            Category("ZenteVex Settings"),
            Browsable(false), 
            DefaultValue( ProcessingType.ServerSideProcessing )
        ]
        public ProcessingType ProcessingType
        {
            get 
            { 
                logger.Info( "Getting" );
                return processingType; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.processingType = value;              
            }
        }
        
        /// <summary>
        /// Scrolling makes RenderWebPart build its own scrolling table, and DetailView forces the
        /// tree to page one. The chosen value is also passed to GetTree.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ), 
            FriendlyName("Overflow Behavior"), 
            Description("Controls how the Web Part handles more items than it can display at one time."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ZenteVexWebPart.OverflowBehavior", "ExplorerWebPart.Category", "ZenteVexWebPart.OverflowBehaviorDescription" ), 
            Browsable(true), 
            DefaultValue( OverflowBehaviorType.AllPages )
        ]
        public OverflowBehaviorType OverflowBehavior
        {
            get 
            { 
                logger.Info( "Getting" );
                return overflowBehavior; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.overflowBehavior = value;              
            }
        }
       
        /// <summary>
        /// Only the initial mode. A mode sent in the request or saved in the session wins over it.
        /// </summary>
        [
            WebPartStorage( Storage.Personal ), 
            FriendlyName("Flat Mode"), 
            Description("Controls whether to initially display in flat or tree mode."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.FlatMode", "ExplorerWebPart.Category", "ExplorerWebPart.FlatModeDescription" ), 
            Browsable(true), 
            DefaultValue( false )
        ]
        public bool FlatMode
        {
            get 
            { 
                logger.Info( "Getting" );
                return flatMode; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.flatMode = value;              
            }
        }
        
        /// <summary>
        /// Passed straight to GetTree.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ), 
            FriendlyName("Show Extensions"), 
            Description("Controls whether to show file extensions."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "ExplorerWebPart.ShowExtensions", "ExplorerWebPart.Category", "ExplorerWebPart.ShowExtensionsDescription" ), 
            Browsable(true), 
            DefaultValue( true )
        ]
        public bool ShowExtensions
        {
            get 
            { 
                logger.Info( "Getting" );
                return showExtensions; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.showExtensions = value;              
            }
        }
        
        /// <summary>
        /// Used only when OverflowBehavior is Scrolling. A value of zero or less omits the height
        /// style, so the div is not limited in height.
        /// </summary>
        [
            WebPartStorage( Storage.Shared ), 
            FriendlyName("Scrolling List Height"), 
            Description("Height in pixels of the scrolling list when in scrolling mode."),
            Category("ZenteVex Settings"),
            ResourcesAttribute( "WebPart.ScrollingListHeight", "ExplorerWebPart.Category", "WebPart.ScrollingListHeightDescription" ), 
            Browsable(true), 
            DefaultValue( 300 )
        ]
        public int ScrollingListHeight
        {
            get 
            { 
                logger.Info( "Getting" );
                return scrollingListHeight; 
            }

            set 
            {
                logger.Info( "Setting" );
                this.scrollingListHeight = value;              
            }
        }
        
                 
        /// <summary>
        /// Initial values match each property's DefaultValue attribute, so a newly added part and
        /// one whose stored values equal the defaults behave the same.
        /// </summary>
        private int maxDisplay = 10;
        private int maxRetrieve = 10;
        private bool includeApproved = true;
        private bool includePending = true;
        private bool includeRejected = true;
        private bool showExtensions = true;

        private int scrollingListHeight = 300;
        /// <summary>
        /// Empty by default, matching the DefaultValue on DateFormat.
        /// </summary>
        private String dateFormat = "";
        
        /// <summary>
        /// Runs before rendering. It fixes the library name, registers the stylesheet and script
        /// for the page, and sets the title link to the library's AllItems view.
        /// </summary>
        protected override void OnPreRender( EventArgs e )
        {
			trace_logger.Entering();
            SPWeb web = SPControl.GetContextWeb( this.Context ); 
            
			try
			{
                // Filling the field here also changes what the Library property returns, so
                // RenderWebPart sees the default name as well.
                if ( library == null || library.Length == 0 )
                {
                    library = rm.GetString( "ExplorerWebPart.ProcessControlledSharedDocuments" );
                }

                // The path includes the UI culture's LCID, so an English (United States) thread
                // with LCID 1033 loads /_layouts/1033/styles/sv.css.
                string css = "<link rel='stylesheet' type='text/css' href='/_layouts/" + Thread.CurrentThread.CurrentUICulture.LCID + "/styles/sv.css'/>";

                // Configuration is resolved per web URL, so different sites can give different
                // CustomCss values.
                IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance( typeof( IConfigurationFactory ) );
                SVConfigurationContext configurationContext = new SVConfigurationContext( web.Url );
                IConfiguration configuration = factory.GetConfiguration( configurationContext );
                string customCSS = configuration.GetValue( "CustomCss", "" );
                // An empty CustomCss value adds nothing. Otherwise a second link is added after
                // the built-in one, so its rules are applied later.
                if ( customCSS.Length > 0 )
                {
                    css = css + "<link rel='stylesheet' type='text/css' href='" + customCSS + "'/>";
                }

                // Registering by type and key emits the block only once per page, even when
                // several instances of the part sit on the same page.
                Page.ClientScript.RegisterClientScriptBlock( Page.GetType(), "CustomCssKey", css );

                // The revision number is appended as a query string, so the script URL changes
                // whenever the revision changes.
                string js = "<script language=\"javascript\" src=\"/_layouts/" + Thread.CurrentThread.CurrentUICulture.LCID + "/sv.js?v=" + SVUtility.GetRevision() + "\"></script>";
                Page.ClientScript.RegisterClientScriptBlock( Page.GetType(), "CustomJsKey", js );

                // Must be set before the list lookups below for root folders to be included in the
                // list collection's results.
                web.Lists.IncludeRootFolder = true;
            }
            catch ( Exception exception )
            {
                // Failures while setting up styles, script or configuration are logged and
                // rethrown, so nothing after this block runs.
                logger.Error( "Exception thrown: {0}", exception.ToString() );
                throw exception;
            }

            // The cast throws if the named list is missing or is not a document library. The catch
            // then builds the link from the name alone.
            try
            {
                SPDocumentLibrary docLibrary = (SPDocumentLibrary) web.Lists[ library ];
                this.TitleUrl = SVUtility.StripTrailingSlash( docLibrary.RootFolder.Url ) + "/Forms/AllItems.aspx";              
            }
            catch ( Exception )
            {
                // Uses the configured library name as a relative path, which is enough when the
                // name equals the library's URL segment.
                this.TitleUrl = SVUtility.StripTrailingSlash( library ) + "/Forms/AllItems.aspx";
            }
            
            // Makes the link server-relative. For example, a web at /sites/team and a root folder
            // URL of Shared Documents give /sites/team/Shared Documents/Forms/AllItems.aspx.
            this.TitleUrl = SVUtility.StripTrailingSlash( web.ServerRelativeUrl ) + "/" + this.TitleUrl;

			trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the standard web part tool part first, then the custom property tool part, which
        /// shows the Browsable properties above under their categories.
        /// </summary>
        public override Microsoft.SharePoint.WebPartPages.ToolPart[] GetToolParts()
        {
			trace_logger.Entering();
            Microsoft.SharePoint.WebPartPages.ToolPart[] toolPart = new ToolPart[2];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();

            toolPart[ 0 ] = wptp;
            toolPart[ 1 ] = custom;

			trace_logger.Exiting();
            return toolPart;
        }
        
        /// <summary>
        /// Resolves navigation state for this instance from the request and session, applies a
        /// pending move, and marks the library for approval. It then writes either cached markup or
        /// markup built by the tree factory, with an extra table in scrolling mode. Any exception
        /// that is not handled locally is logged and rethrown.
        /// </summary>
        protected override void RenderWebPart( HtmlTextWriter output )
        {
            trace_logger.Entering();

            if ( logger.IsDebugEnabled ) logger.Debug( "AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory );
            if ( logger.IsDebugEnabled ) logger.Debug( "ZenteVex Version: {0}", SVUtility.GetRevision() );
            if ( logger.IsDebugEnabled ) logger.Debug( "Culture: {0}", Thread.CurrentThread.CurrentUICulture );
            
            // Stays null when the page has no session state. Each state value then falls back to
            // request parameters or to defaults.
            HttpSessionState session = null;
            try
            {
                //There seems to be some sort of simultaneity problem, where it crashes if two users try to first access
                //the library from the explorer within the same few milliseconds.  Putting this guy inside a mutex
                //prevents that from happening.

                SVCoreUtility.RunWithElevatedPrivileges( delegate()
                {
                    logger.Info("About to wait on the Mutex.");
                    // The mutex is named, so every request using the same name contends for it.
                    // WaitOne blocks only while another holder owns it, and the mutex is released
                    // straight away, so later steps are not covered by it.
                    Mutex mutex = new Mutex( false, "SVMutex" );
                    mutex.WaitOne();
                    mutex.ReleaseMutex();
                    mutex.Close();
                    logger.Info("Released and closed the Mutex.");
                } );

                // Start of the interval reported by the Timer logger at the end of the method.
                DateTime start = DateTime.Now;
                
                logger.Info("About to get the HttpSessionState.");
                session = HttpContext.Current.Session;
                logger.Info("Got the HttpSessionState.");

                logger.Info("About to get the scrolling behavior.");
                // Scrolling mode is the only case in which the hand-built table below is produced.
                bool scrolling = this.overflowBehavior == OverflowBehaviorType.Scrolling;
                logger.Info("Got the scrolling behavior.");
                                
                logger.Info("About to get the SPWeb.");
	            SPWeb web = SPControl.GetContextWeb(this.Context); 
                logger.Info("Got the SPWeb.");
                
                if (logger.IsDebugEnabled) logger.Debug("Web: {0}", web);

                web.Lists.IncludeRootFolder = true;

                SPList libraryAsSPList = null;

                try
                {
                    logger.Info("About to get the library.");
                    if (logger.IsDebugEnabled) logger.Debug("Library: {0}", Library);
                    // The indexer throws for an unknown name. The catch writes a warning with the
                    // configured name and returns, so the rest of the part is skipped and the page
                    // still renders.
                    libraryAsSPList = web.Lists[Library];
                    logger.Info("Got the library.");
                }
                catch ( Exception exception )
                {
                    logger.Error( "Exception thrown: {0}", exception.ToString() );
                    // still, we want to return something
                    output.Write( "<b>Warning:  The Talberen Explorer is configured with library '" + Library + "', which it cannot access.</b>" );
                    return;
                }

                // Drops the first two characters of the control ID, so an ID of g_5f2 gives 5f2.
                // This trimmed value suffixes every request and session key and is the cache key.
                // An ID shorter than two characters makes Substring throw.
                string id = this.ID.Substring( 2 );
                
                // The library's GUID as a string. It prefixes item keys for the workflow lookup
                // and is passed to the status and name column processors.
                string ct = libraryAsSPList.ID.ToString();
                string scrollingMarkup = "";

                logger.Info("About to do the move items.");
                // The client signals a move with two request values: the item ID and the target
                // folder path, both keyed by this instance's ID.
                string file_item_id_param_name = "SVMoveItem_" + id;
                string file_folder_param_name = "SVMoveFolder_" + id;
        	    if (this.Page.Request[ file_item_id_param_name ] != null && this.Page.Request[ file_item_id_param_name ].Length > 0)
        	    {
        		    // A non-numeric value throws here, outside the inner try, so it reaches the
        		    // outer catch and fails the render.
        		    int itemId = Convert.ToInt32(this.Page.Request[ file_item_id_param_name ]);

                    try
                    {
                        SPDocumentLibrary spDocumentLibrary = (SPDocumentLibrary) web.Lists[ library ];
                        SPListItem item = spDocumentLibrary.GetItemById( itemId );
                        SPFile file = item.File;
                        // Folder path relative to the library root. An empty path moves the file
                        // to the root itself.
                        string path = this.Page.Request[ file_folder_param_name ];

                        //trim the path of any front / and make sure it ends in a /
                        if ( path.Length > 0 )
                        {
                            // Adds one trailing slash and strips every leading slash. For example,
                            // /Archive/2 becomes Archive/2/, so it can be joined directly between
                            // the root URL and the file name.
                            if ( !path.EndsWith( "/" ) )
                            {
                                path += "/";
                            }

                            while ( path.StartsWith( "/" ) )
                            {
                                path = path.Substring( 1 ); 
                            }
                        }

                        // For a root folder URL of Shared Documents, a path of Archive/ and a file
                        // named report.docx, the target is Shared Documents/Archive/report.docx.
                        string sourceUri = SVUtility.StripTrailingSlash( spDocumentLibrary.RootFolder.Url ) + "/" + path + file.Name;

                        file.MoveTo( sourceUri );

                        // After the move, the item's moderation status is set to Approved and
                        // saved with Update.
                        file.Item.ModerationInformation.Status = SPModerationStatusType.Approved;
                        (file.Item as SPItem).Update();
                        
                    }
                    catch ( Exception exception )
                    {   
                        // Any failure in the move, such as a missing item or a name clash at the
                        // target, is logged as a warning and rendering continues normally.
                        logger.Warn( "Exception thrown (continuing): {0}", exception.ToString() );
                    }
                }

                logger.Info("Did the move items.");

                logger.Info("About to do the page view state.");
                // Page number precedence: default 1, then the session value, then an explicit
                // SVPage_ request value. Later steps (search, reset, new root, new mode) set it
                // back to 1.
                string page_viewstate_param_name = "SVPageViewState_" + id;
                int currentPage = 1;    
                if (session != null)
                {
                    string page_viewstate = (string) session[ page_viewstate_param_name ];

                    if (page_viewstate != null && page_viewstate.Length > 0)
                    {
                        currentPage = Convert.ToInt32(page_viewstate);
                    }
                }

                string pname = "SVPage_" + id;
                // Convert.ToInt32 throws on a non-numeric page value, and the outer catch
                // rethrows.
                string pv = this.Page.Request[ pname ];
                if (pv != null && pv.Length > 0)
                {
                    currentPage = Convert.ToInt32(pv);
                }

                logger.Info("Did the page view state.");

                logger.Info("About to do the filter.");
                // The saved filter is a comma-joined list of terms. It is read from the session
                // when there is one, and otherwise from a request parameter of the same name.
                string filter_viewstate_param_name = "SVFilterViewState_" + id;
                string[] filterString = null;
                string filter_viewstate = null;

                if (session != null)
                {
                    filter_viewstate = (string) session[ filter_viewstate_param_name ];
                } else {
                    filter_viewstate = this.Page.Request[ filter_viewstate_param_name ];
                }

                if (filter_viewstate != null && filter_viewstate.Length > 0)
                {
                    // Splitting on commas means a saved term that itself contains a comma comes
                    // back as two terms on the next request.
                    filterString = filter_viewstate.Split( ',' );
                }

                string search_text_param_name = id + "_search_text";
                string search_text = this.Page.Request[ search_text_param_name ];
                if ( search_text != null && search_text.Length > 0 )
                {
                    // New search text is appended to the existing terms. For example, saved terms
                    // a,b plus search c give a, b, c, and later saved as a,b,c. Any new search
                    // returns to page one.
                    if ( filterString == null || filterString.Length == 0 )
                    {
                        filterString = new string[ 1 ];
                        filterString[ 0 ] = search_text;
                    }
                    else
                    {
                        string[] newFilterString = new string[ filterString.Length + 1 ];
                        Array.Copy( filterString, newFilterString, filterString.Length );
                        newFilterString[ newFilterString.Length - 1 ] = search_text;
                        filterString = newFilterString;
                    }

                    currentPage = 1;
                }
                
                logger.Info("Did the filter.");

                logger.Info("About to do the reset.");
                string reset_search_param_name = "SVResetSearch_" + id;
                // Any non-empty reset value clears every filter term and returns to page one.
                // Because this runs after the search step, it also discards search text sent in
                // the same request.
                if ( this.Page.Request[ reset_search_param_name ] != null && this.Page.Request[ reset_search_param_name ].Length > 0 )
                {
                    filterString = null;
                    currentPage = 1;
                }
                logger.Info("Did the reset.");

                logger.Info("About to do the root folder.");
                // Root folder precedence: an explicit SVRoot_ request value (which also resets to
                // page one), then the session or request view-state value, then the library name.
                string root_folder_viewstate_param_name = "SVRootViewState_" + id;
                string root_folder_param_name = "SVRoot_" + id;
                string rootFolder = this.Page.Request[ root_folder_param_name ];
                if ( rootFolder == null || rootFolder.Length == 0 )
                {
                    if ( session != null )
                    {
                        rootFolder = (string) session[ root_folder_viewstate_param_name ];
                    }
                    else
                    {
                        rootFolder = this.Page.Request[ root_folder_viewstate_param_name ];
                    }
                }
                else
                {
                    currentPage = 1;
                }

                if ( rootFolder == null || rootFolder.Length == 0 )
                {
                    rootFolder = Library;
                }
                logger.Info("Did the root folder.");
                
                logger.Info("About to do the mode.");
                string mode_viewstate_param_name = "SVModeViewState_" + id;
                string expansion_mode_param_name = "SVMode_" + id;
                // Mode precedence: the SVMode_ request value (which resets to page one), then the
                // session, then FlatMode. Without a session, there is no request fallback for the
                // saved mode, unlike the root folder.
                string mode = this.Page.Request[ expansion_mode_param_name ];
                if ( mode == null || mode.Length == 0 )
                {
                    if ( session != null )
                    {
                        mode = ( string ) session[ mode_viewstate_param_name ];
                    }
                }
                else
                {
                    currentPage = 1;
                }

                if ( mode == null || mode.Length == 0 )
                {
                    // Only the exact string flat is treated as flat mode below. Every other value
                    // takes the tree-mode branches.
                    if ( flatMode == true )
                    {
                        mode = "flat";
                    }
                    else
                    {
                        mode = "tree";
                    }
                }
                logger.Info("Did the mode.");

                // Saves the resolved root, page and mode so the next request without explicit
                // parameters shows the same state. An empty filter removes the key, so an old
                // filter cannot reappear.
                if ( session != null ) 
                {
                    logger.Info("Session state is NON-NULL.");
                    session[ root_folder_viewstate_param_name ] = rootFolder;
                    session[ page_viewstate_param_name ] = currentPage.ToString();
                    session[ mode_viewstate_param_name ] = mode;

                    if ( filterString != null && filterString.Length > 0 )
                    {
                        filter_viewstate = String.Join( ",", filterString ); 
                        session[ filter_viewstate_param_name ] = "" + filter_viewstate;      
                    }
                    else
                    {
                        session.Remove( filter_viewstate_param_name );
                    }
                }

                logger.Info("About to get the current SPWeb.");
  	            SPWeb currentWeb = SPControl.GetContextWeb(this.Context); 

  	            string contents_url = SPEncode.UrlEncodeAsUrl( SVUtility.StripTrailingSlash( currentWeb.Url ) + "/" + library );
                if (logger.IsDebugEnabled) logger.Debug("Getting files from URL: {0}", contents_url);
                
                try
                {
                    logger.Info("About to impersonate.");
                    // Runs with elevated privileges so the loader call is not limited by the
                    // current user's rights. The factory is disposed once the call ends.
                    SPSecurity.CodeToRunElevated setLibraryForApproval = delegate()
                    {
                        logger.Info("Impersonated.");
                        using ( RemoteInterfaceFactory ruf = new RemoteInterfaceFactory() )
                        {
                            // Only one SetDocumentLibraryForApproval call for any library runs at
                            // a time in this process.
                            lock ( documentLibraryLock )
                            {
                                ruf.Loader.SetDocumentLibraryForApproval( library, SPControl.GetContextSite( this.Context ).ID, SPControl.GetContextWeb( this.Context ).ID );
                            }
                        }
                    };
                    SVCoreUtility.RunWithElevatedPrivileges( setLibraryForApproval );
                }
                catch ( Exception exception )
                {
                    logger.Warn( "Exception thrown: {0}", exception.ToString() );
                    // An exception whose message contains this text is treated as a missing
                    // library. A localized notice naming the library is written and rendering
                    // stops. Any other exception propagates.
                    if ( exception.Message.IndexOf( "Value does not fall" ) != -1 )
                    {
                        String str = string.Format( rm.GetString( "ExplorerWebPart.DocumentLibraryDoesNotExist" ), library);
                        output.Write( "<span>" + str + "</span>" );
                        return;
                    }
                    throw exception;
                }

                // get the tree factory for the configured processing type
                ITreeFactoryFactory treeFactoryFactory = ( ITreeFactoryFactory ) InstanceFactory.GetInstance().GetClassInstance( typeof( ITreeFactoryFactory ) );
                // ClientSideProcessing selects the client factory. Every other value, including
                // the default ServerSideProcessing, selects the server factory.
                ITreeFactory treeFactory = treeFactoryFactory.GetFactory( this.processingType == ProcessingType.ClientSideProcessing ? "client" : "server" );
                
                // Bit flags for the tree factory: approved 1, pending 2, rejected 4. With approved
                // and rejected on and pending off, the value is 1 + 0 + 4 = 5.
                int includeFlags = ( includeApproved ? 1 : 0 ) + ( includePending ? 2 : 0 ) + ( includeRejected ? 4 : 0 );

                // Looks up the same library again as a document library. Its GUID string replaces
                // ct, and its views and fields drive the columns.
                SPDocumentLibrary documentLibrary = (SPDocumentLibrary)currentWeb.Lists[ this.library ];
                Guid tGuid = documentLibrary.ID;
                ct = tGuid.ToString();
                string[] columns = null;
                string[] headings = null;
                SPView spView = null;

                try
                {
                    // A missing view makes the indexer throw. The catch maps that to null, and the
                    // configured column list is used instead.
                    if ( viewName != null && viewName.Length > 0 )
                    {
                        spView = documentLibrary.Views[ viewName ];
                    }
                }
                catch ( Exception )
                {
                    spView = null;
                }

                // With a view, both the column names and headings come from the view's fields, in
                // view order.
                if ( spView != null )
                {
                    logger.Info("The view is NON-NULL.");
                    if ( logger.IsDebugEnabled ) logger.Debug( "SharePoint View: {0}", spView );

                    ArrayList columnsArrayList = new ArrayList();
                    ArrayList headingsArrayList = new ArrayList();
                    SPFieldCollection fields = documentLibrary.Fields;
                    for (int i = 0; i < spView.ViewFields.Count; i++)
                    {
                        string fieldName = spView.ViewFields[i];
                        // View fields are internal names. Known fields are shown by display title,
                        // and names that do not resolve are kept as they are for both column and
                        // heading.
                        SPField field = fields.GetFieldByInternalName( fieldName );
                        if ( field != null )
                        {
                            columnsArrayList.Add( field.Title );
                            headingsArrayList.Add( field.Title );
                        }
                        else
                        {
                            columnsArrayList.Add( fieldName );
                            headingsArrayList.Add( fieldName );
                        }
                    }

                    columns = ( string[] ) columnsArrayList.ToArray( typeof( string ) );
                    headings = ( string[] ) headingsArrayList.ToArray( typeof( string ) );
                }
                else if ( columnTitles != null && columnTitles.Length > 0 )
                {
                    logger.Info("Column titles are NON-NULL.");
                    if ( logger.IsDebugEnabled ) logger.Debug( "Column Titles: {0}", columnTitles );
                    // Without a view, columns come from the comma-separated setting, and each
                    // entry can carry its own heading after a pipe.
                    columns = SVUtility.SplitQuoted( columnTitles, ",", "\"" );
                    headings = new string[ columns.Length ];
                    for ( int i = 0; i < columns.Length; i++ )
                    {
                        string element = columns[ i ];
                        // Only the first two pipe parts are used. For example, Modified|Changed
                        // on|x gives column Modified with heading Changed on.
                        string[] parts = element.Split( '|' );
                        if ( parts.Length > 1 )
                        {
                            columns[ i ] = parts[ 0 ];
                            headings[ i ] = parts[ 1 ];
                        }
                        else
                        {
                            headings[ i ] = columns[ i ];
                        }
                    }
                }

                ITree tree = null;  
    
                DateTime start_get_tree = DateTime.Now;
            
                IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance( typeof( IConfigurationFactory ) );
                SVConfigurationContext configurationContext = new SVConfigurationContext( web.Url );
                IConfiguration gconfiguration = factory.GetConfiguration( configurationContext );
                int pageLevelCacheMaxCount = Convert.ToInt32( gconfiguration.GetValue( "PageLevelCacheMaxCount", "30" ) );

                logger.Info("About to check for markup in cache.");
                // Looks up markup under this instance's trimmed ID. A non-empty hit is written as
                // is, and every query and tree build below is skipped.
                string retVal = pageCache.GetEntry( id, "0" );

                if ( logger.IsInfoEnabled )
                {
                    if ( retVal == null )
                    {
                        logger.Info("DID NOT find an entry in the cache.");
                        if (logger.IsDebugEnabled) logger.Debug("Table ID '{0}'.", id);
                    }
                    else
                    {
                        logger.Info("Markup retrieved from cache.");
                    }
                }

                logger.Info("Checked for markup in cache.");

                if ( retVal == null || retVal.Length == 0 )
                {
                    // The workflow context is only valid inside this using block. Both the
                    // running-process lookup and GetTree need it.
                    using ( ContextWrapper contextWrapper = SVUtility.GetContextWrapper( configurationContext ) )
                    {
                        WFContext context = contextWrapper.GetContext();

                        try
                        {
                            if ( scrolling )
                            {
                                // The resolved root folder is the starting point for both item
                                // queries below.
                                SPFolder root = web.GetFolder( rootFolder );
                                StringWriter stringWriter = new StringWriter();
                                HtmlTextWriter htmlTextWriter = new HtmlTextWriter( stringWriter );

                                ArrayList files = new ArrayList();
                                ArrayList folders = new ArrayList();
                                ArrayList itemIds = new ArrayList();
                                
                                SPQuery query = new SPQuery();
                                // The first query selects folders only (FSObjType 1), sorted by
                                // file name.
                                query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">1</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";
                                query.Folder = root;
                                
                                if ( mode == "flat" ) 
                                {
                                    // In flat mode the query descends into every subfolder, so all
                                    // nested folders are listed, not only direct children.
                                    query.ViewAttributes = "Scope='Recursive'";
                                }
                                
                                // Removes the row limit so every matching item is returned in one
                                // query.
                                query.RowLimit = uint.MaxValue;
                                SPListItemCollection spListItemCollection = libraryAsSPList.GetItems( query );

                                if ( logger.IsDebugEnabled ) logger.Debug( "Retrieved {0} items from the folder.", spListItemCollection.Count );

                                // Add the folders
                                for ( int i = 0; i < spListItemCollection.Count; i++ )
                                {
                                    SPListItem folder = spListItemCollection[ i ];
                                    folders.Add( folder );
                                }
                                
                                // Populate the files
                                if ( spView != null )
                                {
                                    // With a view configured, the file query takes the view's own
                                    // query. That query is not restricted by FSObjType here.
                                    SPView scrollingView = libraryAsSPList.Views[ viewName ];
                                    query = new SPQuery( scrollingView );
                                    query.ViewFields = null; //this doesn't seem to be what we want.  We want actually fields!
                                }
                                else
                                {
                                    query = new SPQuery();
                                    // Without a view, the second query selects files only
                                    // (FSObjType 0), sorted by file name.
                                    query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">0</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";
                                }
                                query.Folder = root;
                                query.RowLimit = uint.MaxValue;

                                spListItemCollection = libraryAsSPList.GetItems( query );

                                foreach ( SPListItem spListItem in spListItemCollection )
                                {
                                    SPFile file = spListItem.File;
                                    // Items with no file behind them, such as folders returned by
                                    // a view query, are skipped.
                                    if ( file == null )
                                    {
                                        continue;
                                    }

                                    // only include the item if it meets the criteria!
                                    SPModerationStatusType status = ( file.Item.ModerationInformation != null ) ? file.Item.ModerationInformation.Status : SPModerationStatusType.Approved;
                                    // An item is kept unless its status is excluded. With
                                    // IncludePending off, a Pending file fails the third test and
                                    // is dropped. Items without moderation information count as
                                    // Approved.
                                    if ( ( status != SPModerationStatusType.Approved || IncludeApproved ) && ( status != SPModerationStatusType.Denied || IncludeRejected ) && ( status != SPModerationStatusType.Pending || IncludePending ) )
                                    {
                                        files.Add( file );

                                        int itemId = file.Item.ID; // this is the column ITEM_ID in WF
                                        // Keys have the form libraryGuid;itemId, for example
                                        // <guid>;42. The workflow lookup below matches running
                                        // processes by this key.
                                        itemIds.Add( ct + ";" + itemId );
                                    }
                                }

                                // retrieves the process model(s) that match the array of SP document ID's
                                Hashtable runningProcesses = WFProcess.QueryRunningProcesses( context, (string[]) itemIds.ToArray( typeof( string ) ) );

                                // Fixed columns always come first: status, icon, then name. The
                                // status and name processors use the running-process table to show
                                // workflow state.
                                ArrayList columnProcessors = new ArrayList();
                                columnProcessors.Add( new ColumnTextExtractorStatusImpl( runningProcesses, ct, web.Url ) );
                                columnProcessors.Add( new ColumnTextExtractorIconImpl() );
                                columnProcessors.Add( new ColumnTextExtractorNameImpl( runningProcesses, rm.GetString( "ExplorerWebPart.Name" ), id, ct ) );

                                // When both a view and ColumnTitles are set, the columns used here
                                // come from the view, because the view branch above wins.
                                if ( ColumnTitles != null && ColumnTitles.Length > 0 )
                                {
                                    for ( int i = 0; i < columns.Length; i++ )
                                    {
                                        columnProcessors.Add( new ColumnTextExtractorAttributeImpl( columns[ i ], headings[ i ] ) );
                                    }
                                }
                                else
                                {
                                    // Without configured columns, three defaults are shown: last
                                    // submitter, checked-out user and title.
                                    columnProcessors.Add( new ColumnTextExtractorAttributeImpl( rm.GetString( "ExplorerWebPart.LastSubmitter" ), "SVSubmitter" ) );
                                    columnProcessors.Add( new ColumnTextExtractorCheckedOutToImpl( rm.GetString( "ExplorerWebPart.CheckedOutTo" ) ) ); // these are different because of a quirk of SPListItem
                                    columnProcessors.Add( new ColumnTextExtractorAttributeImpl( rm.GetString( "ExplorerWebPart.Title" ), "Title" ) );
                                }

                                // The div ID is what the header cells' style expression uses to
                                // read the scroll offset.
                                htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Id, id + "_div" );

                                if ( scrollingListHeight > 0 )
                                {
                                    // Limits the div to the configured height and turns on
                                    // scrolling, so long lists scroll inside the part.
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Style, "overflow:auto;height:" + scrollingListHeight + "px;" );
                                }

                                htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Div );

                                htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Style, "width:97%;" );
                                htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Class, "ms-summarystandardbody" );
                                htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Border, "0" );
                                htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Table );

                                htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Thead );
                                htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Tr );
                                for ( int i = 0; i < columnProcessors.Count; i++ )
                                {
                                    ColumnTextExtractor columnProcessor = ( ColumnTextExtractor ) columnProcessors[ i ];
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Class, "ms-vh2" );
                                    // The expression keeps each header cell at the div's current
                                    // scroll position in browsers that evaluate CSS expressions,
                                    // so the headings stay visible while the body scrolls.
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Style, "font-weight: normal; font-size: 8pt;position:relative;top:expression(document.getElementById('" + id + "_div').scrollTop-2);z-index:20" );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Th );
                                    htmlTextWriter.Write( columnProcessor.GetTitle() );
                                    htmlTextWriter.RenderEndTag();
                                }
                                htmlTextWriter.RenderEndTag();
                                htmlTextWriter.RenderEndTag();

                                // Zero-based file row number, passed to each column processor.
                                int rowIndex = 0;
                                htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Tbody );
                                
                                // In tree mode, the first body row shows the current root folder
                                // with an open-folder icon. It has no checkbox cell and no link.
                                if ( mode != "flat" )
                                {
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Tr );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    htmlTextWriter.Write( "&nbsp;" ); // up folder is not selectable, so it needs empty cells
                                    htmlTextWriter.RenderEndTag();
                                    
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Src, "/_layouts/images/folder-open.gif" );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Img );
                                    htmlTextWriter.RenderEndTag();
                                    htmlTextWriter.RenderEndTag();

                                    // The name cell gets a colspan of one less than the number of
                                    // column processors.
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Colspan, "" + ( columnProcessors.Count - 1 ) );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    htmlTextWriter.Write( root.Name );
                                    htmlTextWriter.RenderEndTag();
                                    htmlTextWriter.RenderEndTag();
                                }

                                foreach ( SPListItem folder in folders )
                                {
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Tr );
                                    
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    htmlTextWriter.Write( "&nbsp;" ); // folders are not selectable, so they need empty cells
                                    htmlTextWriter.RenderEndTag();
                                    
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    htmlTextWriter.Write( "&nbsp;" );
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Src, "/_layouts/images/folder-closed.gif" );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Img );
                                    htmlTextWriter.RenderEndTag();
                                    htmlTextWriter.RenderEndTag();
                                    
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Colspan, "" + ( columnProcessors.Count - 1 ) );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Td );
                                    // Clicking a folder calls the client script with this
                                    // instance's ID and the folder URL, script-encoded so quotes
                                    // in the URL cannot break the string. The script makes that
                                    // folder the new root.
                                    htmlTextWriter.AddAttribute( HtmlTextWriterAttribute.Href, "javascript:SVOnMakeRootServer('" + id + "', '" + SPEncode.ScriptEncode( folder.Folder.Url ) + "');" );
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.A );
                                    htmlTextWriter.Write( folder.Name );
                                    htmlTextWriter.RenderEndTag();
                                    htmlTextWriter.RenderEndTag();
                                    
                                    htmlTextWriter.RenderEndTag();
                                }
                                
                                // File rows follow the folder rows, in the order the file query
                                // returned them.
                                foreach ( SPFile file in files )
                                {
                                    htmlTextWriter.RenderBeginTag( HtmlTextWriterTag.Tr );
                                    for ( int i = 0; i < columnProcessors.Count; i++ )
                                    {
                                        ColumnTextExtractor columnProcessor = ( ColumnTextExtractor ) columnProcessors[ i ];
                                        // No cell is opened around the processor output, so each
                                        // processor's text must supply its own cell markup.
                                        htmlTextWriter.Write( columnProcessor.GetColumnText( file.Item, rowIndex ) );
                                    }
                                    htmlTextWriter.RenderEndTag();
                                    rowIndex++;
                                }
                                
                                // Closes the tbody, then the table, then the div, matching the
                                // order they were opened.
                                htmlTextWriter.RenderEndTag();
                                
                                htmlTextWriter.RenderEndTag();
                                htmlTextWriter.RenderEndTag();
                                htmlTextWriter.Close();
                                // Captured markup is handed to the tree below, which combines it
                                // into the final output.
                                scrollingMarkup = stringWriter.ToString();

                                if ( timer_logger.IsDebugEnabled ) timer_logger.Debug( "RenderWebPart Time: {0}", DateTime.Now.Subtract( start ) );
                            }

                            // Detail view always starts from page one, overriding any page
                            // resolved earlier.
                            if ( overflowBehavior == OverflowBehaviorType.DetailView )
                            {
                                currentPage = 1;
                            }

                            // Passes int.MaxValue as the retrieve limit and MaxDisplay as the page
                            // size, along with all resolved navigation state. In non-scrolling
                            // modes, scrollingMarkup is still the empty string.
                            tree = treeFactory.GetTree(context, this.library, id, int.MaxValue, this.MaxDisplay, currentPage, filterString, (int)this.ProcessingType, rootFolder, mode, includeFlags, columns, headings, viewName, manualNameGenerator, manualNameGeneratorDescription, null, showExtensions, this.overflowBehavior, dateFormat);

                            if ( timer_logger.IsDebugEnabled ) timer_logger.Debug( "GetTree Time: {0}", DateTime.Now.Subtract( start_get_tree ) );

                            // The tree produces the complete markup, merging in the scrolling
                            // table when there is one.
                            retVal = tree.GetMarkup( scrollingMarkup );
                        }
                        catch ( Exception exception )
                        {
                            logger.Error( "Exception thrown: {0}", exception.ToString() );
                            throw exception;
                        }
                    }
                }

                if ( logger.IsDebugEnabled ) logger.Debug( "Markup:\r\n{0}", retVal );
                // Writes either the cached markup or the markup just built.
                output.Write( retVal );
                
                if ( timer_logger.IsDebugEnabled ) timer_logger.Debug( "RenderWebPart Time: {0}", DateTime.Now.Subtract( start ) );
            }
            catch ( Exception exception )
            {
                // Failures not handled inside the method are logged and rethrown, so the hosting
                // page handles them.
                logger.Error( "Exception thrown: {0}", exception.ToString() );
                throw exception;
            }

			trace_logger.Exiting();       
        }
                
    }
}
