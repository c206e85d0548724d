/*
 * Loads a SharePoint list form, decides which view of it to show and collects the display settings
 * for that view. The view depends on whether the request opens a workflow assignment, shows the
 * process of an existing item or starts a new item. Initialize fetches the form on a worker
 * thread, sets the FillOutFormType and the view name, marks finished or archived processes as
 * completed, and then reads layout and validation settings scoped to site, web and list. Protected
 * properties and helpers that return script and style text expose these results, and the helpers
 * read form and viewName, so Initialize must run first. GetPlugin separately resolves a named
 * plug-in, loads its assembly and fills it with web, list, item, assignment and posted-field data.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.PluginHelper;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
 
namespace ZenteVex.SharePoint.Page
{
	public partial class FillOutFormPage : AssignmentPageCommon
	{
        // True - ensures SCRIPT, HTML, HEAD, BODY, STYLE, TITLE, LINK, META, \a
        //              INPUT, TEXTAREA, SELECT, OPTION, IMG, A
        // False - ensure no markup to allow for Microsoft SharePoint Designer editing
        private const bool DEBUG_MARKUP = false;
		
        /// <summary>
        /// Defaults for the display settings; Initialize overwrites each one from the request or
        /// configuration, using the same default values for configuration lookups.
        /// </summary>
        private bool formMargin = true;
		private bool formSharePointHeader = true;
        private bool isApproval = false;
        /// <summary>
        /// Name of the form view to render, set near the end of Initialize once a view has been
        /// chosen; IsComposerForm and GetFieldPackJS look up the form zombie by this name.
        /// </summary>
        private string viewName = null;
        private string formUpdateType = "always";
        private string formMsxmlType = "auto";
        private string formInternalDateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Form identifier taken from the SVFormReference request value; ThreadedGetForm reads it
        /// on the worker thread.
        /// </summary>
        private string formReference = null;
        /// <summary>
        /// Filled by ThreadedGetForm on the worker thread; Initialize reads it only after
        /// resetEvent has been signalled.
        /// </summary>
        private ZenteVex.Form.IForm form = null;
        /// <summary>
        /// Set by Initialize to Assignment, Status, Resubmit, Post or Pre depending on the request
        /// values and the process state.
        /// </summary>
        private FillOutFormType type = FillOutFormType.Unknown;
        private bool runningProcess = false;
        /// <summary>
        /// True when the process is finished; Initialize sets it from the process status, the
        /// post-process branch, or an archived disposition found in the history XML.
        /// </summary>
        private bool completedProcess = false;
        /// <summary>
        /// Only "left" or "right" from configuration replace this; any other configured value
        /// leaves it at "center".
        /// </summary>
        private string alignment = "center";
        private string ms_authoringcontrols = "";
        private bool autoIncrementFormVersion = false;
        private string listGuid = null;
        private string processOwner = null;
        /// <summary>
        /// Comma-separated list of script URLs from configuration, turned into script tags by
        /// GetJavascriptInclude.
        /// </summary>
        private string javascriptInclude = null;
        private string attachmentControlValidationType = null;
        private string attachmentControlValidationRegExp = null;
        private string title = null;
        /// <summary>
        /// Assignment fetched in Initialize when a non-zero AssignmentId is given; it is also
        /// stored on the transaction context.
        /// </summary>
        private WFAssignment assignment;
        /// <summary>
        /// Set only by the test constructor; when present, its login name replaces the current
        /// SharePoint user's for view lookups in Initialize.
        /// </summary>
        private ISVUser user;
        private SVConfigurationContext configurationContext;
        private SVTransactionContext transactionContext;
        /// <summary>
        /// Signalled by ThreadedGetForm when the form fetch ends, whether it succeeded or failed;
        /// Initialize blocks on it without a timeout.
        /// </summary>
        private System.Threading.ManualResetEvent resetEvent;
        private ZenteVex.Form.IFormSource formSource;
        /// <summary>
        /// Holds an exception caught on the worker thread so that Initialize can rethrow it on the
        /// request thread after the wait.
        /// </summary>
        private Exception exception = null;
        private string formReturnPage;
        private string version = SVCoreUtility.getFileVersion();
        private bool async;
        private IKeyValuePairCollection keyValuePairCollection;
        private ArrayList attachmentFiles;
		/// <summary>
		/// Assembly name, class name and plug-in directory written by GetPlugInDesc and read right
		/// afterwards by GetPlugin to load and instantiate the plug-in.
		/// </summary>
		private string _assemblyName;
		private string _className;
        private string _pluginDir;
        private string tempDirectory;
        private SiteWebPair backgroundSiteWebPair;
        /// <summary>
        /// Overwritten for assignments with the activity definition's comment requirement, cast to
        /// int.
        /// </summary>
        private int commentRequirement = 1; // Optional
        private bool formProcessingPage = false;

		/// <summary>
		/// Test Constructor
		/// </summary>
		public FillOutFormPage()
		{
            // Both constructors hook the same PreInit handler, so the page life cycle runs
            // identically whichever one is used.
            PreInit += new EventHandler(this.Page_PreInit);
        }
		
		/// <summary>
		/// Test Constructor
		/// </summary>
		public FillOutFormPage( SPWeb theWeb, ISVUser theUser) : base(theWeb)
		{
            // Keeps the supplied user so that Initialize uses its login name rather than the web's
            // current user.
            user = theUser;
            PreInit += new EventHandler(this.Page_PreInit);
        }

        /// <summary>
        /// Read-only views of state computed in Initialize; until it runs, they return the field
        /// defaults.
        /// </summary>
        public bool IsApproval
        {
            get { return isApproval; }
        }

        protected bool RunningProcess
        {
            get { return runningProcess; }
        }
        protected bool CompletedProcess
        {
            get { return completedProcess; }
        }
        protected string ListGuid
        {
            get { return listGuid; }
        }
        protected string Alignment
        {
            get { return alignment; }
        }

        protected string Title
        {
            get { return title; }
        }
        protected string Version
        {
            get { return version; }
        }

        /// <summary>
        /// Runs on the thread started by Initialize, which passes its inputs through fields because
        /// a ThreadStart takes no arguments. Any exception is caught and stored rather than thrown,
        /// because an exception left unhandled on this thread would not reach the request thread.
        /// </summary>
        private void ThreadedGetForm()
        {
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);

            try
            {
                form = formSource.GetForm(transactionContext, configurationContext, new FormIdentifier(formReference));
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown (setting for throw in main thread): {0}", ex.ToString());
                exception = ex;
            }
            
            // Outside the try block so that the wait in Initialize is released after both a
            // successful fetch and a failure.
            resetEvent.Set();

            if (timer_logger.IsDebugEnabled)
                SVTimerManager.Stop();
            trace_logger.Exiting();
        }

		/// <summary>
		/// Traverses the plugindesc.xml file in order to retrieve the plug-in information used
		/// to call the show dialog method of the plug-in.
		/// </summary>
		/// <param name="name">Name of the plug-in to get the desc of</param>
		private void GetPlugInDesc( string name )
		{
            // Finds the assembly and class of a plug-in, first in the plugindesc.xml file under
            // the configured plug-in directory and, when that file is absent, in XML fetched per
            // web application. The results go into _assemblyName and _className; if no entry is
            // found, an exception with a localized message is thrown.
            trace_logger.Entering();
            if ( logger.IsDebugEnabled )
                logger.Debug("Name: {0}", name);

			IConfigurationFactory cf = (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
			ZenteVex.Core.IConfiguration config = cf.GetConfiguration( null );
			string pluginDir = config.GetValue( "PluginDirectory", ""); 
			
			// Stored for GetPlugin, which uses it as the folder for Assembly.LoadFrom.
			_pluginDir = pluginDir;
			
			string pluginDesc = pluginDir + "/plugindesc.xml";
			if ( logger.IsDebugEnabled )
				logger.Debug("Plug-in description path: {0}", pluginDesc);

			bool found = false;

			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the description XML are
			// not fetched during Load or LoadXml.
			xmlDoc.XmlResolver = null;
			XmlNode node = null;
			if ( File.Exists( pluginDesc ) )
			{
				FileStream fs = new FileStream( pluginDesc, FileMode.Open, FileAccess.Read, 
												FileShare.Read );
				xmlDoc.Load( fs );
				
				if ( logger.IsDebugEnabled )
					logger.Debug("Plug-in description: {0}", SVUtility.GetString( xmlDoc ) );
					
				// Only the first Plugin element whose Name attribute equals the requested name
				// exactly (case-sensitive) is used; elements without a Name attribute are skipped.
				foreach ( XmlNode candidate in xmlDoc.SelectNodes( "/PluginRegistry/Plugin" ) )
				{
					XmlAttribute nameAttribute = candidate.Attributes[ "Name" ];
					if ( nameAttribute != null && nameAttribute.Value == name )
					{
						node = candidate;
						break;
					}
				}
				// The stream is closed only after the scan, so a read or parse exception above
				// leaves it for the garbage collector to release.
				fs.Close();
			}
			else
			{
				// The plug-in XML is no longer contained in a local file (it is in the DB)
				string webAppGuid = configurationContext.WebAppGuid.ToString();
				// The XML returned here is expected to have a Plugin root element; its Name is not
				// compared again, unlike in the file branch.
				RaltaFen.DataAccessLayer.WFServerConfiguration config2 = new RaltaFen.DataAccessLayer.WFServerConfiguration(webAppGuid);
				string pluginXml = config2.GetPluginXML(name);
				xmlDoc.LoadXml(pluginXml);
				
				if ( logger.IsDebugEnabled )
					logger.Debug("Plug-in description: {0}", SVUtility.GetString( xmlDoc ) );
					
				node = xmlDoc.SelectSingleNode("Plugin");
			}

			if ( node != null )
			{
                logger.Info("Found the plug-in.");
				// Both attributes are read without null checks, so a matching element must carry
				// Assembly and Class.
				_assemblyName = node.Attributes[ "Assembly" ].Value;
				_className = node.Attributes[ "Class" ].Value;
				found = true;
			}

			if ( !found )
			{
                logger.Info("Plug-in was not found.");
				string error = string.Format( rm.GetString("Plugin.WFPluginFactory.PluginNotFound"), name );
				throw new Exception( error ); 
			}
            trace_logger.Exiting();
		}

        /// <summary>
        /// Retrieves the plugin by calling the plugin factory with the name, reference id
        /// assignment id and form xml.
        /// </summary>
        /// <param name="pluginName">Name of the plug-in to get</param>
        /// <param name="theReferenceId">The reference id of the form the plug-in operates upon</param>
        /// <param name="theAssignmentIdString">The id string of the assignment the plug-in operates upon</param>
        /// <param name="theFormXml">The xml of the form the plug-in operates upon</param>
        /// <returns>The configured plug-in</returns>
        private IWFPluginAction GetPlugin(string pluginName, string theReferenceId, string theAssignmentIdString, string theFormXml)
        {
            // Builds a plug-in instance for the given name and configures it with data from the
            // current web, the reference id, the assignment and the posted form fields.
            // GetPlugInDesc supplies the assembly and class names. The method then tries three
            // ways to load the assembly before it creates the type through its public
            // parameterless constructor.
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Plug-in name: {0}", pluginName);
                logger.Debug("Reference Id: {0}", theReferenceId);
                logger.Debug("Assignment Id: {0}", theAssignmentIdString);
                logger.Debug("Form XML: {0}", theFormXml);
            }

            IWFPluginAction plugin = null;

            logger.Info("About to get the plug-in description.");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Plugin Name: {0}", pluginName);
            }
            GetPlugInDesc(pluginName);
            logger.Info("Got the plugin description.");

            logger.Info("About to load Assembly.");
            Assembly asmptr = null;
            // Load order: by name (GAC or probing path), then LoadFrom the plug-in directory
            // joined with a backslash, and finally the executing assembly. Each failed attempt is
            // only logged, so the last fallback is always reached.
            try
            {
                logger.Info("Attempting to use Assembly.Load().");
                asmptr = Assembly.Load(_assemblyName);
            }
            catch (Exception ex)
            {
                // If the assembly was explicitly added to the bin, Load might not have found it.
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                asmptr = null;
            }
            finally
            {
                if (asmptr == null)
                {
                    try
                    {
                        logger.Info("Attempting to use Assembly.LoadFrom() with a full path.");
                        asmptr = Assembly.LoadFrom(@_pluginDir + @"\" + _assemblyName);
                    }
                    catch (Exception ex)
                    {
                        // If the assembly was explicitly added to the bin, Load might not have found it.
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                        asmptr = null;
                    }
                    finally
                    {
                        if (asmptr == null)
                        {
                            logger.Info("Getting the executing assembly.");
                            asmptr = Assembly.GetExecutingAssembly();
                        }
                    }
                }
            }
            logger.Info("Loaded Assembly.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Assembly Name: " + _assemblyName);
                logger.Debug("Assembly: " + asmptr);
            }
            if (asmptr == null)
                logger.Error("Returned Assembly was null.");

            logger.Info("About to get type.");
            // When the class is not in the chosen assembly, t is null and CreateInstance below
            // throws.
            Type t = asmptr.GetType(_className);
            logger.Info("Got type.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Classname: " + _className);
                logger.Debug("Type: " + t);
            }
            if (t == null)
                logger.Error("Returned Type was null.");

            logger.Info("About to create instance.");
            // The false argument means only a public parameterless constructor is accepted.
            IWFPluginAction instance = (IWFPluginAction)Activator.CreateInstance(t, false);
            plugin = instance;
            logger.Info("Created instance.");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("IWFPluginAction instantiated: " + instance);
            }
            if (instance == null)
                logger.Error("Created IWFPluginAction was null.");

            // Store off some common variables
            logger.Info("About to configure the plugin.");
            SPWeb web_ = SPControl.GetContextWeb(Context);
            instance.relativeURL = web_.ServerRelativeUrl;
            Uri uriDup = new Uri(web_.Url);
            instance.hostName = uriDup.GetLeftPart(UriPartial.Authority);
            instance.webId = web_.ID.ToString();

            // The reference id is split into a list GUID and an item id, and the list title is
            // looked up in the current web by that GUID.
            if (theReferenceId != null && theReferenceId.Length > 0)
            {
                logger.Info("BRANCH: Reference ID is non-null.");
                
                //Id and parse reference id.
                ReferenceId id = new ReferenceId(theReferenceId);
                SPList list = web_.Lists[new Guid(id.GetListGuid())];

                instance.listName = list.Title;
                instance.listId = id.GetListGuid();
                instance.itemId = id.GetItemId();
            }

            //Check if assignment id is non-null
            if (theAssignmentIdString != null && theAssignmentIdString.Length > 0)
            {
                // Loads the assignment and then its process only to pass the process id to the
                // plug-in; the context wrapper is disposed in finally even if a fetch fails.
                instance.assignmentId = Convert.ToInt64(theAssignmentIdString);
                SVConfigurationContext cfgCtx = new SVConfigurationContext(web_.Url);
                ContextWrapper sdcw = SVUtility.GetContextWrapper(cfgCtx);
				try
				{
					WFContext wappliCtx = sdcw.GetContext();
					WFAssignment currentAssignment = WFAssignment.fetch(wappliCtx, Convert.ToInt64(theAssignmentIdString), cfgCtx.svDT);
					WFProcess process = WFProcess.fetch(wappliCtx, currentAssignment.getProcessId(), cfgCtx.svDT);
					instance.processId = process.getId();
				}
				finally
				{
					if (sdcw != null)
						sdcw.Dispose();
				}
            }
            instance.FormXml = theFormXml;
            StringWriter writer = new StringWriter();
            bool commaNeeded = false;
            // Every posted field except the five reserved keys is written as a double-quoted
            // "key=value" pair, separated by commas and in AllKeys order. For example, fields A=1
            // and B=x give "A=1","B=x". Values are written as posted, with no escaping.
            foreach (string key in Request.Form.AllKeys)
            {
                if (key == "PluginName" || key == "ReferenceId"
                        || key == "AssignmentId" || key == "FormXml" || key == "Source")
                    continue;
                if (commaNeeded)
                    writer.Write(",");
                writer.Write("\"");
                writer.Write(key);
                writer.Write("=");
                writer.Write(Request.Form[key]);
                writer.Write("\"");
                commaNeeded = true;
            }
            writer.Close();
            instance.arguments = writer.ToString();
            trace_logger.Exiting();
            return plugin;
        }
        private void Initialize(SVTransactionContext theTransactionContext, IKeyValuePairCollection keyValuePairs, SPWeb theWeb)
        {
			// Prepares the page for one request. It loads the form, determines the request type
			// and the view, flags completed processes, resolves the SharePoint list and reads the
			// display settings. The branches are checked in order: a non-zero AssignmentId, then a
			// ReferenceId, then a new item. Each sets type and possibly chosenViewName; a missing
			// view name falls back to the form's default view.
			trace_logger.Entering();
			if ( timer_logger.IsDebugEnabled )
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);

			// Used only to log elapsed times at the named checkpoints when timer debugging is
			// enabled.
			DateTime started = DateTime.Now;
			if ( logger.IsDebugEnabled )
				logger.Debug("Logged in user: {0}", theWeb.CurrentUser.LoginName);
				
			string loginName = null;
			if(user == null)
				loginName = theWeb.CurrentUser.LoginName;
			else
				loginName = user.LoginName;

            IFormSourceFactory formSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Form.IFormSourceFactory));
			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "Before GetFormSource()");
			if ( logger.IsDebugEnabled )
				logger.Debug("Web URL: {0}", theWeb.Url);
			// The form source is chosen per web URL and saved in a field because the worker thread
			// reads it.
			IFormSource source = formSourceFactory.GetFormSource( theWeb.Url );
			formSource = source;
			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "After GetFormSource()");
				
			string formReferenceLocal = keyValuePairs.GetValue( "SVFormReference" );
			formReference = formReferenceLocal;

			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "Before GetForm()");

            // These fields must be set before thread.Start, because ThreadedGetForm reads
            // transactionContext and resetEvent as soon as it starts.
            transactionContext = theTransactionContext; // Save off parameter to handle in ThreadedGetForm() since ThreadStart cannot accept parameters
            resetEvent = new System.Threading.ManualResetEvent(false);
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadedGetForm));
            thread.Start(); // Calls ThreadedGetForm();
            // Blocks the request thread until the worker signals, so the extra thread does not
            // make the request return earlier.
            bool complete = resetEvent.WaitOne();

			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "After GetForm()");

            // A failure on the worker thread is rethrown here, so a form that cannot be loaded
            // aborts Initialize before any view is chosen.
            if (exception != null) // Reset because exception was incurred.
                throw exception;

            IForm newForm = form;

			string aid = keyValuePairs.GetValue( "AssignmentId" );

			long id = 0;
			// Convert.ToInt64 throws on a non-numeric AssignmentId; an empty or missing value
			// leaves id at 0, which selects the non-assignment branches.
			if ( aid != null && aid.Length > 0 )
				id = Convert.ToInt64( aid );

			string chosenViewName = null;

			if ( id != 0 ) // Open a form assignment.
			{
			    logger.Info("BRANCH: Assignment ID was non-zero.");
                runningProcess = true;	
			    type=FillOutFormType.Assignment;
			    	
			    if ( timer_logger.IsDebugEnabled )
			   		timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "Before GetActivityDef()");
				// The assignment and its process are attached to the transaction context and
				// linked to each other before the activity definition is looked up by the
				// assignment's internal tag. That definition supplies the view name and the
				// comment requirement.
				using (SVTransactionContextWrapper sdcw = new SVTransactionContextWrapper(theTransactionContext, configurationContext))
				{
					WFContext appliCtx = sdcw.GetContext();

					assignment = WFAssignment.fetch(appliCtx, id, configurationContext.svDT);
					theTransactionContext.Assignment=assignment;
					
					WFProcess process = WFProcess.fetch(appliCtx, assignment.getProcessId(), configurationContext.svDT);
					completedProcess=process.getStatus()== WFProcessState.Completed;
					
					theTransactionContext.Process=process;
					
					assignment.setProcess(process);
					WFActivityDef activityDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
				
				    if ( timer_logger.IsDebugEnabled )
						timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "After GetActivityDef()");
								
					chosenViewName = activityDef.getFormView();
					commentRequirement = (int)activityDef.getCommentRequirement();
				}
			}
			else if ( keyValuePairs.GetValue( "ReferenceId" ) != null
							&& keyValuePairs.GetValue( "ReferenceId" ).Length > 0 ) // Get a version of the form for an existing process or submitting a new process (might not be started).
			{
				logger.Info("BRANCH: Reference ID was non-null.");
				// When the process is running, the ZenteVexProcessStatusView view is used if the
				// form has one for this user, site, web and agent; otherwise the default view is
				// chosen later.
				runningProcess = SVUtility.IsProcessRunning( keyValuePairs.GetValue( "ReferenceId" ),
																configurationContext );
				if ( runningProcess )
				{
					type=FillOutFormType.Status;
					// See if we have a specific process status view in the form.
					FormView fv = newForm.GetViewCollection().GetView( "ZenteVexProcessStatusView", loginName, 
																				theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
					if ( fv != null )
						chosenViewName = fv.Viewname;
					else
						chosenViewName = null;
				}
				else // Send them to the post process view or the pre
				{
					long[] lastProcessData = SVUtility.GetLastProcessData( keyValuePairs.GetValue( "ReferenceId" ),
																				configurationContext );
					// A non-zero first entry of the last process data means a process was
					// submitted for this item earlier but is no longer running.
					if ( lastProcessData != null && lastProcessData.Length > 0 && lastProcessData[0] != 0 ) // They submitted a process but it is not running.
					{
					    // If neither the resubmit view nor the pre-process view exists, chosenViewName
					    // stays null and the default view is chosen further down.
					    if(keyValuePairs.GetValue( "SVState" ) == "Resubmit")
                        {
                            type=FillOutFormType.Resubmit;
                            FormView fv = newForm.GetViewCollection().GetView( "ZenteVexResubmitView", loginName, 
                                                                                        theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
                            if ( fv != null )
                                chosenViewName = fv.Viewname;
                            else
                            {
                                FormView pre_fv = newForm.GetViewCollection().GetView( "ZenteVexPreProcessView", loginName, 
                                                            theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
                                if ( pre_fv != null )
                                    chosenViewName = pre_fv.Viewname;
                            }                            
                        }
                        else
                        {
                            // A finished submission is treated as completed, so the archived check
                            // below is skipped. The post-process view is tried first, then the
                            // process-status view.
                            completedProcess = true;
						    type=FillOutFormType.Post;
						    FormView fv = newForm.GetViewCollection().GetView( "ZenteVexPostProcessView", loginName, 
																				theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
						    if ( fv != null )
							    chosenViewName = fv.Viewname;
						    else
						    {
							    FormView pVwStatus = newForm.GetViewCollection().GetView( "ZenteVexProcessStatusView", loginName, 
																						theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
							    if ( pVwStatus != null )
								    chosenViewName = pVwStatus.Viewname;
							    else
								    chosenViewName = null;
						    }
                        }
					}
					else
					{
						// A process that was never submitted is shown as a new submission (Pre),
						// the same as the new-item branch.
						type=FillOutFormType.Pre;
						FormView fv = null;
						// A requested SVPreferredView takes precedence; ZenteVexPreProcessView is
						// used only when that view is not found.
						if ( keyValuePairs.GetValue( "SVPreferredView" ) != null
								&& keyValuePairs.GetValue( "SVPreferredView" ).Length > 0 )
						{
							fv = newForm.GetViewCollection().GetView( keyValuePairs.GetValue( "SVPreferredView" ),
																		loginName, theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
						}
						if ( fv == null )
							fv = newForm.GetViewCollection().GetView( "ZenteVexPreProcessView", loginName,
																			theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
						if ( fv != null )
							chosenViewName = fv.Viewname;	
					}
				}
			}
			else // They just clicked "New Item".
			{
			    logger.Info("BRANCH: Reference ID and Assignment ID were zero.");
                type=FillOutFormType.Pre;
				FormView fv = null;
				if ( keyValuePairs.GetValue( "SVPreferredView" ) != null
						&& keyValuePairs.GetValue( "SVPreferredView" ).Length > 0 )
				{
					fv = newForm.GetViewCollection().GetView( keyValuePairs.GetValue( "SVPreferredView" ),
																loginName, theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
				}
				if ( fv == null )
					fv = newForm.GetViewCollection().GetView( "ZenteVexPreProcessView", loginName,
																	theWeb.Site.ID, theWeb.ID, false, keyValuePairs.GetValue("CurrentUserAgent") );
				if ( fv != null )
					chosenViewName = fv.Viewname;				
			}

			// Check if process/assignment is already completed.  Then the buttons shouldn't be displayed,
			// similar to 5.x Viewer
            try
            {
			// Resubmit requests and processes already known to be complete skip the archived
			// check. Any failure inside it is logged and ignored, so the page still renders.
			if (completedProcess == false  && keyValuePairs.GetValue( "SVState" ) != "Resubmit")
			{
			    SPSecurity.CodeToRunElevated privilegedHelpDeskCode = null;
                SPListItem item = null;			   
			        
			   logger.Info("Process might be archived. Hide process buttons if completed.");
				if ( ReferenceID != null && ReferenceID.Length > 0 )
				{
					if(privilegedHelpDeskCode == null)
                    {
                        // RunWithElevatedPrivileges does impersonation, which for some reason cannot access the process history list item.
                        privilegedHelpDeskCode = () => { using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                                                                    {
                                                                                        item = SVUtility.GetListItem(ReferenceID, siteWebPair.Web);
                                                                                        // Dispositions 3, 5 and 6 read from the item's
                                                                                        // history XML mark the process as completed. Any
                                                                                        // other value leaves completedProcess as it is.
                                                                                        int disposition = SVUtility.GetDispositionFromHistoryXml(item);

                                                                                        switch(disposition)
                                                                                        {
																							case 3:
                                                                                            case 5:
                                                                                            case 6:
                                                                                            {
                                                                                                // This view doesn't need to see any process buttons, but still need
                                                                                                // to clear the cookie.
                                                                                                completedProcess = true;
                                                                                                break;
                                                                                            }

                                                                                        }
                                                                                    } };
                    }
                    
                    // The delegate runs synchronously, so completedProcess is already updated when
                    // this call returns.
                    SVCoreUtility.RunWithElevatedPrivileges(privilegedHelpDeskCode);                    
				}
			}
            }
            catch(Exception ex)
            {
                logger.Error("Continuing. Error occurred on finding archived check.{0}", ex.Message);
            }

            // A super user may force any view through the ViewName request value; that name is
            // used as given, without the existence check applied in the other branches.
            if (SVUtility.IsSuperUser(theWeb.CurrentUser.LoginName) && keyValuePairs.GetValue("ViewName") != null)
                chosenViewName = keyValuePairs.GetValue("ViewName");
                else
                    if(chosenViewName==null || chosenViewName.Length <=0) {
                        logger.Info("View name was null.  Setting to default.");
                        // The true argument asks the lookup to fall back for the default view; the
                        // returned view's own name replaces the requested one.
                        chosenViewName = newForm.GetDefaultViewName();
                        FormView fv = newForm.GetViewCollection().GetView( chosenViewName, loginName, theWeb.Site.ID, theWeb.ID, true, keyValuePairs.GetValue("CurrentUserAgent") );
                        chosenViewName=fv.Viewname;
                    }else{
                        logger.Info("About to check form view existence.");
                        if ( logger.IsDebugEnabled )
                            logger.Debug("Form View: {0}", chosenViewName);
                        FormView fv = null;
                        // Names ending in ".xsl" (case-insensitive) are looked up directly by
                        // name, without the user, site, web or agent filters.
                        if(chosenViewName.ToString().ToLower().EndsWith(".xsl"))
                            fv = newForm.GetViewCollection().GetView(chosenViewName);
                        else
                            fv = newForm.GetViewCollection().GetView( chosenViewName, loginName, theWeb.Site.ID, theWeb.ID, true, keyValuePairs.GetValue("CurrentUserAgent") );
                        chosenViewName=fv.Viewname;
                    }
			viewName = chosenViewName;

			// The SharePoint list is found by the form's name, so the list title must match it;
			// its GUID then scopes the configuration lookups below.
			SPList sPList = theWeb.Lists[newForm.GetName()];
			listGuid = sPList.ID.ToString();

			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "A");
			InitializeConfiguration( listGuid );
			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "B");

            IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
            SVConfigurationContext configCtx = new SVConfigurationContext(theWeb.Url);
            ZenteVex.Core.IConfiguration configuration = cf.GetConfiguration(configCtx);
            // Each setting is looked up with site, web and list ids, with the second argument as
            // the default when none is configured.
            string formAlignment = configuration.GetValue("FormAlignment", "center",
															theWeb.Site.ID.ToString(), theWeb.ID.ToString(), sPList.ID.ToString());
			formAlignment = formAlignment.ToLower();
			if ( formAlignment == "right"
					|| formAlignment == "left" )
				alignment = formAlignment;

			// Allow for RequestParameter to override setting
			if ( keyValuePairs.GetValue( "FormMargin" ) != null )
			{
				formMargin = SVUtility.IsAffirmative( keyValuePairs.GetValue( "FormMargin" ) );
			}
			else
			{
				formMargin = SVUtility.IsAffirmative( configuration.GetValue( "FormMargin", 
																				"yes",
																				theWeb.Site.ID.ToString(), 
																				theWeb.ID.ToString(), 
																				sPList.ID.ToString() ) );
			}
			
			if ( keyValuePairs.GetValue( "FormSharePointHeader" ) != null )
			{
				formSharePointHeader = SVUtility.IsAffirmative( keyValuePairs.GetValue( "FormSharePointHeader" ) );
			}
			else
			{
				formSharePointHeader = SVUtility.IsAffirmative( configuration.GetValue( "FormSharePointHeader", 
																						"yes",
																						theWeb.Site.ID.ToString(), 
																						theWeb.ID.ToString(), 
																						sPList.ID.ToString() ) );
			}

			formUpdateType = configuration.GetValue( "FormUpdateType", 
														"always",
														theWeb.Site.ID.ToString(), 
														theWeb.ID.ToString(), 
														sPList.ID.ToString() );
			formMsxmlType = configuration.GetValue( "FormMsxmlType", 
														"auto",
														theWeb.Site.ID.ToString(), 
														theWeb.ID.ToString(), 
														sPList.ID.ToString() );
			formInternalDateFormat = configuration.GetValue( "FormInternalDateFormat", 
																"yyyy-MM-dd",
																theWeb.Site.ID.ToString(), 
																theWeb.ID.ToString(), 
																sPList.ID.ToString() );

			autoIncrementFormVersion =  SVUtility.IsAffirmative( configuration.GetValue( "AutoIncrementFormVersion",
																							"no",
																							theWeb.Site.ID.ToString(), 
																							theWeb.ID.ToString(), 
																							sPList.ID.ToString() ) );
			processOwner = configuration.GetValue( "ProcessOwner",
													"",
													theWeb.Site.ID.ToString(), 
													theWeb.ID.ToString(), 
													sPList.ID.ToString() );

			javascriptInclude = configuration.GetValue( "JavascriptInclude",
															"",
															theWeb.Site.ID.ToString(), 
															theWeb.ID.ToString(), 
															sPList.ID.ToString() );

			attachmentControlValidationType = configuration.GetValue( "AttachmentControlValidationType",
															"standard",
															theWeb.Site.ID.ToString(), 
															theWeb.ID.ToString(), 
															sPList.ID.ToString() );
															
			// Default pattern for attachment names: one or more groups of letters, digits,
			// underscores or spaces, each optionally followed by a dot.
			attachmentControlValidationRegExp = configuration.GetValue( "AttachmentControlValidationRegExp",
															"^([a-zA-Z0-9_ ]+\\.?)+$",
															theWeb.Site.ID.ToString(), 
															theWeb.ID.ToString(), 
															sPList.ID.ToString() );
            
			if ( timer_logger.IsDebugEnabled )
				SVTimerManager.Stop();

			if ( timer_logger.IsDebugEnabled )
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(started), "Exiting Initialize()");
			trace_logger.Exiting();
        }

		protected bool FormMargin
		{
			get { return formMargin; }
		}
		
		protected bool FormSharePointHeader
		{
			get { return formSharePointHeader; }
		}

		protected string FormUpdateType
		{
			get { return formUpdateType; }
		}

		protected string FormMsxmlType
		{
			get { return formMsxmlType; }
		}

		protected string FormInternalDateFormat
		{
			get { return formInternalDateFormat; }
		}

        private ZenteVex.Form.IForm SVForm
        {
            get { return form; }
        }

        protected string ViewName
        {
            get { return viewName; }
        }

        protected bool FormProcessingPage
        {
            get { return formProcessingPage; }
        }

        protected int CommentRequirement
        {
            get { return commentRequirement; }
        }

        protected string GetUpdatedXPaths()
        {
            // Returns a script block that pushes each XPath the form reports as updated onto the
            // client-side SVFormUpdatedXPaths array. Each XPath is script-encoded because it is
            // placed inside a single-quoted literal. Requires the form loaded by Initialize.
            StringWriter buffer = new StringWriter();
            buffer.WriteLine("<script language=\"javascript\">");
            foreach(string xpath in SVForm.GetUpdatedXPaths())
            {
                buffer.WriteLine("SVFormUpdatedXPaths.push('" + SPEncode.ScriptEncode(xpath) + "');");
            }
            buffer.WriteLine("</script>");
            buffer.Close();
            return buffer.ToString();
        }

        protected bool IsComposerForm()
        {
            // Depends on both form and viewName from Initialize; the composer flag belongs to the
            // chosen view's form zombie.
            return form.GetFormZombie(viewName).IsComposerForm;
        }
        protected string GetCustomFormJS(string directory)
        {
            // The directory is concatenated directly, so it must end with a path separator. The
            // svexternal.js content is added as it is, while svcustomform.js is wrapped in a
            // script element together with the field-pack declaration. The field packs are
            // therefore emitted only when svcustomform.js exists.
            string javascript = "";
            string file = directory + "svexternal.js";
            if (File.Exists(file))
            {
                javascript += SVUtility.ReadFile(file) + "\n";
            }
			file = directory + "svcustomform.js";
			if (File.Exists(file))
			{
                javascript += "<script language=\"javascript\">\n" + SVUtility.ReadFile(file) + "\n"
                    + GetFieldPackJS() + "\n</script>\n";
			}

            return javascript;
        }

        private string GetFieldPackJS()
        {
            // Field packs are keyed by reference id with a version string as the value; the packs
            // depend on the current view.
            Hashtable fieldPacks = form.GetFormZombie(viewName).GetFieldPacks;
            if (fieldPacks == null || fieldPacks.Count == 0)
                return "";
                
            string bundle = "";
            // Get scope
            SPWeb web_ = SPControl.GetContextWeb(Context);
            // The search scope runs from narrow to wide: web id, then site id, then web
            // application id.
            List<string> scope = new List<string>();
            scope.Add(web_.ID.ToString());
            scope.Add(web_.Site.ID.ToString());
            scope.Add(web_.Site.WebApplication.Id.ToString());
            SVConfigurationContext cfgCtx = new SVConfigurationContext(web_.Url);
			using (ContextWrapper sdcw = SVUtility.GetContextWrapper(cfgCtx))
			{
				WFContext appliCtx = sdcw.GetContext();
            
				// For each field pack, get its definition by specified version number.  If via latest version
				// then the specified version number would be -1.
				foreach (string refId in fieldPacks.Keys)
				{
	                // int.Parse throws if a stored version is not numeric, which stops the whole
	                // field-pack output.
	                int minorVersion = int.Parse((string) fieldPacks[refId]);

					ZenteVex.FieldPack.FieldPack fieldPack = ZenteVex.FieldPack.FieldPack.queryLatestMinorVersion(appliCtx, refId, minorVersion, scope);
					// Packs that cannot be found are skipped; a comma goes before every pack after
					// the first one found.
					if (fieldPack != null)
					{
						if (bundle.Length > 0)
							bundle += ", ";
						bundle += "{ id: '" + fieldPack.getReferenceId() + "', content: '" + safeJSONString(fieldPack.getContent()) + "' }\n";
					}
				}
			}
            
            // Produces, for example, "var $wsFieldPacks = [\n{ id: 'A', content: '...' }\n, { id:
            // 'B', content: '...' }\n\n]\n"; when no pack is found, an empty string is returned.
            if (bundle.Length > 0)
                bundle = "var $wsFieldPacks = [\n" + bundle + "\n]\n";
                
            return bundle;
        }
        
        private static string safeJSONString(string s)
        {
            // Replaces each backslash-quote pair with two backslashes and a quote, and each single
            // quote with two backslashes and a double quote, so that the content placed between
            // single quotes in GetFieldPackJS carries no bare single quote.
            return s.Replace("\\\"", "\\\\\"").Replace("'", "\\\\\"");
        }

        protected string GetCustomFormCSS(string directory)
        {
            // Mirrors GetCustomFormJS: svexternal.css is added as it is, svcustomstyles.css is
            // wrapped in a style element, and files that do not exist add nothing.
            string style = "";
			string file = directory + "svexternal.css";
			if (File.Exists(file))
			{
				style += SVUtility.ReadFile(file) + "\n";
			}
			file = directory + "svcustomstyles.css";
			if (File.Exists(file))
			{
				style += "<style type=\"text/css\">" +  SVUtility.ReadFile(file) + "</style>\n";
			}

            return style;
        }

        protected string GetJavascriptInclude()
        {
            string whatToInclude = "";
            if (javascriptInclude != null && javascriptInclude.Length > 0)
            {
                // Entries are neither trimmed nor filtered, so "a.js, b.js" gives the src " b.js",
                // and an empty entry such as a trailing comma yields a script tag with an empty
                // src.
                string[] includeFiles = javascriptInclude.Split(',');
                for (int i = 0; i < includeFiles.Length; i++)
                {
                    whatToInclude += "<script src=\"" + includeFiles[i] + "\"></script>\n";
                }
            }
            return whatToInclude;
        }
    }
}
