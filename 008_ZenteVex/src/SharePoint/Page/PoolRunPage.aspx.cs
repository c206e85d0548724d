/*
 * Builds, for a form and a comma-separated list of control bindings from the request, the script
 * that loads each binding's workflow participant control into the parent window. OnInit creates
 * the configuration context. Page_Load then matches each binding to a participant control of the
 * requested form view, resolves the control's process definition and swimlane performer
 * definitions, and collects the script and function name from the form's performer markup into
 * fields. GetJavascript reads those fields, so it only has content after Page_Load has run. It
 * emits script that injects the collected code into the parent document, triggers a refresh there
 * and tells the parent the server call is finished.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Reflection;
	using System.Collections;
	using System.IO;
	
	using ZenteVex.Core;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.Form;
	

	/// <summary>
	/// Builds the script that loads the workflow participant controls of a form.
	/// </summary>
	public class PoolRunPage : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		
		/// <summary>
		/// Starts as "0" and is overwritten by every binding that resolves to a process definition,
		/// so the last resolved binding wins. It is written unquoted into the parent loader call.
		/// </summary>
		private string processDefId = "0";
		/// <summary>
		/// Holds the last non-empty swimlane name seen in Page_Load.
		/// </summary>
		private string swimLane = "";
		/// <summary>
		/// One script per binding that produced markup, taken from element 2 of the markup. It
		/// stays null if Page_Load never reaches its assignment, and then GetJavascript emits only
		/// the array declaration.
		/// </summary>
		private string[] javascripts;
		private string frameName;
		/// <summary>
		/// Raw request value; only the exact string "true" selects the single-function refresh
		/// branch.
		/// </summary>
		private string refreshSingle;
		/// <summary>
		/// Parallel to javascripts: element 0 of the same markup call, added in the same loop pass.
		/// </summary>
		private string[] functionNames;
		/// <summary>
		/// Created in OnInit from the context web URL; Page_Load uses it for the context wrapper
		/// and passes its svDT to the markup call.
		/// </summary>
		private SVConfigurationContext configurationContext;

		protected string GetJavascript() {
			trace_logger.Entering();
			
			StringWriter theBuffer = new StringWriter();

			// Declared even when there are no scripts, so the emitted code is always valid on its
			// own.
			theBuffer.WriteLine("var theLines = new Array();");
			if(javascripts != null) {
				for(int i = 0; i < javascripts.Length; i++) {
					String theScript = javascripts[i];
				
					// Each line is script-encoded into its own string literal so quotes and line
					// breaks cannot end the literal early. The join at the end restores the text;
					// for example, "a();" and "b();" become two push calls that are joined back
					// into "a();\nb();".
					StringReader theReader = new StringReader(theScript);
					string theLine = null;
        
					while((theLine = theReader.ReadLine()) != null) {
						theBuffer.Write("theLines.push(\"");
						theBuffer.Write(SPEncode.ScriptEncode(theLine));
						theBuffer.Write("\");");
						theBuffer.WriteLine();
					}
				}
			
				// Appending a script element to the parent's head runs the collected code in the
				// parent window's context, not in this frame.
				theBuffer.WriteLine("var theScriptElement = window.parent.document.createElement(\"script\");");
				theBuffer.WriteLine("theScriptElement.type = \"text/javascript\";");
				theBuffer.WriteLine("theScriptElement.text = theLines.join(\"\\n\");");
				theBuffer.WriteLine("window.parent.document.getElementsByTagName(\"head\")[0].appendChild(theScriptElement);");
				
				swimLane = SVUtility.GetIdentifier(swimLane);
				// In single mode only the first function name is called, and only if one was
				// collected. Otherwise the parent loader gets processDefId, which is "0" when no
				// binding resolved.
				if (refreshSingle == "true") {
					if (functionNames != null && functionNames.Length > 0) {
						theBuffer.WriteLine("try { if(window.parent." + functionNames[0] + " != null) { window.parent." + functionNames[0] + "(); } } catch(e) { alert(e.message); }");
					}
				} else {
					theBuffer.WriteLine("try { if(window.parent.SVFormLoadWorkflowParticipantsControl != null) { window.parent.SVFormLoadWorkflowParticipantsControl(" + processDefId + "); } } catch(e) { alert(e.message); }");
				}
				// The frame name comes from the request and is script-encoded because it sits
				// inside a single-quoted literal.
				theBuffer.WriteLine("window.parent.SVCompleteServerCall('" + SPEncode.ScriptEncode(frameName) + "');");
				theBuffer.WriteLine("window.parent.SVFormPoolQueryActive = false;");

			}
			// Closing a StringWriter keeps its text, so ToString still returns everything written.
			theBuffer.Close();
			
			String theJavascript = theBuffer.ToString();
			if(logger.IsDebugEnabled) logger.Debug("Javascript: {0}", theJavascript);
			
			trace_logger.Exiting();
			
			return theJavascript;
		}
		
		/// <summary>
		/// The page load handler.  This happens when the page
		/// is being rendered.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="ev">Event arguments.</param>
		private void Page_Load(object sender, EventArgs ev) {
			trace_logger.Entering();
			
			if(logger.IsDebugEnabled) {
				SVUtility.SetupLoggerMDC(logger);
			}
			
			try {
				// The wrapper is disposed once all bindings have been processed or an exception
				// leaves the block.
				using(ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(configurationContext)) {
					SPWeb theWeb = SPControl.GetContextWeb(this.Context);
					WFContext theContext = theContextWrapper.GetContext();
					// Scopes the workflow context to the current web by its ID.
					theContext.setContainer(theWeb.ID.ToString());

					IFormSourceFactory theFactory = (ZenteVex.Form.IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
					IFormSource theFormSource = theFactory.GetFormSource(theWeb.Url);

					String theFormReference = Request["SVFormReference"];
					String viewName = Request["SVViewName"];
					String theReferenceId = Request["SVReferenceId"]; // will be "" for new workflow starts
					String formXml = Request["FormXml"]; // will be "" for new workflow starts
					this.frameName = Request["SVFrameName"];
					this.refreshSingle = Request["SVRefreshSingle"];

					IForm theForm = (IForm)theFormSource.GetForm(theContext, new FormIdentifier(theFormReference), true);
					String templateName = theForm.GetName();
					
					// The view's participant controls are Hashtables keyed by attribute names such
					// as "xd:binding", "SwimLane" and "ProcessDefinitionName".
					FormZombie theFormZombie = (FormZombie)theForm.GetFormZombie(viewName);
					ArrayList theWorkflowParticipantControls = theFormZombie.WorkflowParticipantControls;

					Hashtable theControl = null;
					String theBindings = Request["SVBinding"];
					
					if(logger.IsDebugEnabled) {
						logger.Debug("Form Reference: {0}", theFormReference);
						logger.Debug("View Name: {0}", viewName);
						logger.Debug("Reference ID: {0}", theReferenceId);
						logger.Debug("Form XML: {0}", formXml);
						logger.Debug("Frame Name: {0}", frameName);
						logger.Debug("Refresh Single: {0}", refreshSingle);
						logger.Debug("Bindings String: {0}", theBindings);
					}

					// If SVBinding is absent, theBindings is null and Split throws. That exception
					// is logged and rethrown below. Each comma-separated entry is handled
					// independently.
					String[] theBindingArray = theBindings.Split(new char[] { ',' });
					System.Collections.ArrayList theJavascriptArrayList = new System.Collections.ArrayList();
					System.Collections.ArrayList theFunctionNameArrayList = new System.Collections.ArrayList();
					
					logger.Info("About to process the bindings.");
		
					for(int c = 0; c < theBindingArray.Length; c++) {
						String theBinding = theBindingArray[c];
						if(logger.IsDebugEnabled) logger.Debug("Processing binding: {0}", theBinding);
						
						theControl = null;
						// Linear search: the first control whose binding matches exactly is used.
						foreach(Hashtable theHashtable in theWorkflowParticipantControls) {
							if(theBinding.Equals((String)theHashtable["xd:binding"])) {
								logger.Info("Found the control with the required binding.");
								theControl = theHashtable;
								break;
							}
						}
						
						// Bindings with no matching control, or with an empty swimlane, are
						// skipped without a warning.
						if(theControl == null) continue;
		
						logger.Info("Control was non-null.  About to process the control.");
		
						String theSwimLaneName = (String)theControl["SwimLane"];
						if(logger.IsDebugEnabled) logger.Debug("Swimlane: {0}", theSwimLaneName);
						if(theSwimLaneName == null || theSwimLaneName.Length <= 0) continue;
		
		
						logger.Info("Swimlane was non-null.  About to process the swimlane.");
						
						swimLane = theSwimLaneName;
						String theProcessDefinitionName = (String)theControl["ProcessDefinitionName"];
						if(logger.IsDebugEnabled) logger.Debug("Process Definition Name: {0}", theProcessDefinitionName);
						
						logger.Info("About to query the process definitions.");
						// The definitions are queried again for every binding, with the web URL
						// and template name as arguments.
						WFProcessDef[] theProcessDefs = SVUtility.GetProcessDefs(theContext, theWeb.Url, templateName);
						logger.Info("Queried the process definitions.");
		
						if(theProcessDefs == null || theProcessDefs.Length <= 0) {
							logger.Warn("No processes were found in the query.");
							continue;
						}
						logger.Info("Process definitions were non-null and non-zero length.");
						
						ZenteVex.WorkFlow.WFProcessDef theProcessDef = null;
						logger.Info("About to search the processes.");
						for(int i = 0; i < theProcessDefs.Length; i++) {
							if(logger.IsDebugEnabled) logger.Debug("Checking process definition with name: {0}", theProcessDefs[i].getName());
							// Exact, case-sensitive name match; the first definition with that
							// name is used.
							if(theProcessDefinitionName == theProcessDefs[i].getName()) {
								logger.Info("Found the process.  About to break.");
								theProcessDef = theProcessDefs[i];
								break;
							}
						}
						logger.Info("Searched the processes.");
		
						if(theProcessDef == null) {
							logger.Warn("The process '{0}' was not found.  Please correct the process name in your Workflow Participant Control with binding '{1}'.", theProcessDefinitionName, theBinding);
							continue;
						}
						logger.Info("Process definition was non-null.");
						
						long procDefID = theProcessDef.getId();
						processDefId = theProcessDef.getId().ToString();
		
						logger.Info("About to query the swimlane from the process definition.");
						Hashtable theParams = new Hashtable();
						theParams["@SwimLane"] = theSwimLaneName;
						theParams["@ProcDefId"] = procDefID;
						// The query is parameterised by swimlane name and process definition ID,
						// so only performers of this process's lane are returned.
						object[] thePerformerDefs = ZenteVex.WorkFlow.WFPerformerDef.Query(theContext,
							"select * from WFPERFORMERDEF where name = @SwimLane and procdefid = @ProcDefId", theParams);
						logger.Info("Queried the swimlane from the process definition.");
		
						if(thePerformerDefs == null || thePerformerDefs.Length <= 0) {
							logger.Warn("The swimlane '{0}' was not found.  Please correct the swimlane name in your Workflow Participant Control with binding '{1}'.", theSwimLaneName, theBinding);
							continue;
						}
						logger.Info("Swimlanes were non-null with non-zero length.");
						for(int i = 0; i < thePerformerDefs.Length; i++) {
							ZenteVex.WorkFlow.WFPerformerDef thePerformerDef = (ZenteVex.WorkFlow.WFPerformerDef)thePerformerDefs[i];
							// Each performer definition gets its process definition attached
							// before the markup is generated.
							thePerformerDef.setProcessDef(theProcessDef);
						}
		
						
						// Only the exact value "0" disables "none". A missing attribute gives
						// null, which is not equal to "0", so "none" is allowed.
						bool allowNone = !"0".Equals((String)theControl["AllowNone"]);
						if(logger.IsDebugEnabled) logger.Debug("Allow None: {0}", allowNone);
						int theDisplayType = 0;
						// A missing or empty value leaves 0. A non-numeric value makes
						// Convert.ToInt32 throw, which aborts the whole page through the catch
						// below.
						if(theControl["DisplayType"] != null && ((String)theControl["DisplayType"]).Length > 0) {
							theDisplayType = Convert.ToInt32((String)theControl["DisplayType"]);
						}
						int theBehavior = 0;
						if(theControl["SwimlaneBehavior"] != null && ((String)theControl["SwimlaneBehavior"]).Length > 0) {
							theBehavior = Convert.ToInt32((String)theControl["SwimlaneBehavior"]);
						}
						if(logger.IsDebugEnabled) {
							logger.Debug("Display Type: {0}", theDisplayType);
							logger.Debug("Swimlane Behavior: {0}", theBehavior);
						}
		
						// Filled by reference by the markup call; the result is not read
						// afterwards.
						int theMaxPerformers = 0;
						logger.Info("About to get the swimlane markup.");
						String[] theMarkup = theForm.GetPerformerDefMarkup(null, theSwimLaneName, thePerformerDefs, theProcessDef,
							theWeb.Site.ID, theWeb.ID, ((SPPrincipal)theWeb.CurrentUser).LoginName, theReferenceId, formXml, allowNone, false, false, theDisplayType, theBehavior, false, new ArrayList(), null, null, null, null, theBinding, ref theMaxPerformers, new Hashtable(), this.configurationContext.svDT, theContext);
						logger.Info("Got the swimlane markup.");
						// Both values are added in the same pass, so the script and function name
						// lists stay index-aligned.
						theJavascriptArrayList.Add(theMarkup[2]);
						theFunctionNameArrayList.Add(theMarkup[0]);
						if(logger.IsDebugEnabled) {
							logger.Debug("Javascript: {0}", theMarkup[2]);
							logger.Debug("Function Names: {0}", theMarkup[0]);
						}
					}
					logger.Info("Processed the bindings.");
					
					// The fields are assigned only after every binding is processed; an exception
					// before this point leaves them null.
					this.javascripts = (String[])theJavascriptArrayList.ToArray(typeof(string));
					this.functionNames = (String[])theFunctionNameArrayList.ToArray(typeof(string));
				}
			} catch (Exception theException) {
				logger.Error("Exception thrown: {0}", theException.ToString());
				throw theException;
			}
			
			trace_logger.Exiting();
		}
		
		#region Web Form Designer generated code

			/// <summary>
			/// Initializes the control.
			/// </summary>
			/// <param name="e">Arguments for the initialization event.</param>
			override protected void OnInit(EventArgs e) {
				//
				// CODEGEN: This call is required by the ASP.NET Web Form Designer.
				//
				InitializeComponent();
				
				// Set before base.OnInit, so it exists by the time the Load handler registered by
				// InitializeComponent runs.
				this.configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
				
				base.OnInit(e);
			}
		
			/// <summary>
			/// Required method for Designer support - do not modify
			/// the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent() {
				this.Load += new System.EventHandler(this.Page_Load);
			}
		#endregion
	}
}
