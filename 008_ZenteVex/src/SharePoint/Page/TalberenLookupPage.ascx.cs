/*
 * Serves a form's lookup request: it reads the form, view, field, event name, form XML and library
 * from the request, then finds the first released process definition for that library. It runs
 * each configured web service in order against the form XML. For each service it builds a dynamic
 * proxy from the WSDL, maps form data into call parameters and proxy header fields, invokes the
 * call, and merges the response back into formXml, collecting the XPaths it updated. When
 * progressive response is on, UpdateForm pushes the merged XML to the client after every call
 * through the flush controller. GetJavascript later builds the final script from the fields that
 * Page_Load leaves behind. A failure is caught and stored in the exception field, and that script
 * reports it as an alert instead of rethrowing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Reflection;
using System.Threading;
using System.Net;
using System.IO;
using System.Runtime.Remoting.Messaging;

using ZenteVex.Form;

using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

using ZenteVex.SVRemotable;

using Thinktecture.Tools.Web.Services.DynamicProxy;

using System.ServiceModel;

using ZenteVex.SVWebServiceExtension;

using ZenteVex.WorkFlow;
using RaltaFen.DataAccessLayer;

using System.Text;


using ZenteVex.Core;
using SPESC = Microsoft.SharePoint.Utilities.SPEncode;
using SPUser = Microsoft.SharePoint.SPUser;


using System.IO.Compression;

namespace ZenteVex.SharePoint.Page
{
	
	/// <summary>
	/// User control for the lookup frame. Page_Load does all server work and fills the instance
	/// fields; GetJavascript and UpdateForm turn those fields into script for the parent window.
	/// </summary>
	public class TalberenLookupPage : WorkflowPageBase
	{
		/// <summary>
		/// General logger. Its IsDebugEnabled flag also gates the verbose XML and script dumps,
		/// which have password tags masked first.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Logger for method entry and exit tracing only.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Resources from the executing assembly. They supply the "UseSAPCredentials" label quoted
        /// in the SAP credential error messages.
        /// </summary>
        private static System.Resources.ResourceManager rm = new
		System.Resources.ResourceManager
		("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly ());
		
		/// <summary>
		/// Current form XML: first the raw SVXml posted by the client, then replaced after each web
		/// service call by the merged result.
		/// </summary>
		string formXml;
		/// <summary>
		/// Unmodified copy of the posted XML, kept so GetChangedNodeArray can diff it against the
		/// merged formXml.
		/// </summary>
		string formXml_Original;
		/// <summary>
		/// XPaths reported as updated by each output composer, added in call order across all
		/// services.
		/// </summary>
		ArrayList updatedXPaths = new ArrayList();
		/// <summary>
		/// Built in OnInit from the context web URL and used by Page_Load to load the form.
		/// </summary>
		SVConfigurationContext configurationContext;
		
		/// <summary>
		/// When non-empty, GetJavascript shows it as an alert after a successful run.
		/// </summary>
		string emptyMessage = null;
		/// <summary>
		/// Set by Page_Load's catch block. When non-null, GetJavascript emits an error alert
		/// instead of the form data.
		/// </summary>
		Exception exception = null;
		
		/// <summary>
		/// Assigned by the using statement in Page_Load. UpdateForm flushes through it only when it
		/// is non-null.
		/// </summary>
		HttpFlushControllerImpl theFlushController;
		
		
		#region Java Script Updation Section
		
		/// <summary>
		/// Builds the final script for the parent window from the state Page_Load left behind. The
		/// ScriptEncode calls escape every embedded value into a single-quoted JavaScript string
		/// literal.
		/// </summary>
		protected string GetJavascript()
		{
			trace_logger.Entering();
			System.IO.StringWriter javascriptWriter = new System.IO.StringWriter();

            // The overlay is hidden first so it is gone whichever branch follows. UpdateForm shows
            // it again during progressive updates.
            javascriptWriter.WriteLine("window.parent.SVHideOverlay();");
			// Declared so later script can tell whether an alert was raised in this response.
			javascriptWriter.WriteLine("var SVWSLookupAlertShown = false;");
			
			// On success the merged XML and changed nodes go to the parent. On failure only the
			// error alert is emitted, and no form data is sent.
			if (exception == null)
			{
				// An empty or missing formXml means nothing should be pushed, so
				// SVFormSetQueryData is skipped but the call is still completed.
				if ((formXml != null) && (formXml.Length > 0))
				{
					javascriptWriter.WriteLine("var SVNewFormXml = '" + SPESC.ScriptEncode(formXml) + "';");
					javascriptWriter.WriteLine("var SVQueryChangedNodes = new Array();");
					// Emits one SVQueryChangedNodes.push line for each changed XPath, which fills
					// the array declared just above.
					javascriptWriter.WriteLine(GetChangedNodeArray());
					javascriptWriter.WriteLine("window.parent.SVFormSetQueryData(SVNewFormXml, SVQueryChangedNodes);");
				}
				
				// Tells the parent the query frame's server call is finished. It is emitted even
				// when no XML was returned.
				javascriptWriter.WriteLine("window.parent.SVCompleteServerCall('SVQueryFrame');");
				
				// Each XPath collected from the output composers is appended to the parent's
				// SVFormUpdatedXPaths list, in the order the services ran.
				foreach (string theXPath in updatedXPaths)
				{
					javascriptWriter.WriteLine("window.parent.SVFormUpdatedXPaths.push('" + SPESC.ScriptEncode(theXPath) + "');");
				}
				
				if ((emptyMessage != null) && (emptyMessage.Length > 0))
				{
					javascriptWriter.WriteLine("alert('" + SPESC.ScriptEncode(emptyMessage) + "');");
					javascriptWriter.WriteLine("SVWSLookupAlertShown = true;");
				}
			}
			else
			{
				// Gathers the message of the caught exception and of every inner exception, one
				// per line. Example: a wrapper holding an inner exception with "timeout" gives two
				// lines, the outer message followed by "timeout".
				System.IO.StringWriter exceptionWriter = new System.IO.StringWriter();

				for (Exception ex = exception; ex != null; ex = ex.InnerException)
				{
					exceptionWriter.WriteLine(ex.Message);
				}

				exceptionWriter.Close();
				
				javascriptWriter.WriteLine("alert('" + SPESC.ScriptEncode(exceptionWriter.ToString()) + "');");
				javascriptWriter.WriteLine("SVWSLookupAlertShown = true;");
			}
			
			// These three cleanup lines run on both paths: they re-enable the parent's buttons,
			// clear its update history and drop the last handled node if one exists.
			javascriptWriter.WriteLine("window.parent.EnableButtons();");
			javascriptWriter.WriteLine("window.parent.SVFormSetQueryDataUpdateHistory = '';");
			javascriptWriter.WriteLine("if (window.parent.SVGlobalHandledNodes.length > 0) window.parent.SVGlobalHandledNodes.pop();");
			
			javascriptWriter.Close();

			string javascript = javascriptWriter.ToString();
			
			// WindowsPassword and my:SAPPassword tag contents are masked before the script is
			// logged, because the script embeds the whole form XML.
			if (logger.IsDebugEnabled)
			{
				string message = SVLogUtility.HidePasswordInTag(javascript, "WindowsPassword");
				message = SVLogUtility.HidePasswordInTag(message, "my:SAPPassword");
				logger.Debug(@"Javascript: {0}", message);
			}
			
			trace_logger.Exiting();
			return javascript;
		}
		
		/// <summary>
		/// Pushes an intermediate update to the client while Page_Load is still running. It is
		/// called after each web service when progressive response is on, so the user sees results
		/// before all calls finish.
		/// </summary>
		protected void UpdateForm()
		{
			trace_logger.Entering();
			System.IO.StringWriter javascriptWriter = new System.IO.StringWriter();
			
			// Nothing is built when an error is pending or formXml is empty, so the flush below
			// then sends an empty script block.
			if (exception == null && (formXml != null) && (formXml.Length > 0))
			{
				javascriptWriter.WriteLine("var SVNewFormXml = '" + SPESC.ScriptEncode(formXml) + "';");
				javascriptWriter.WriteLine("var SVQueryChangedNodes = new Array();");
				javascriptWriter.WriteLine(GetChangedNodeArray());
				// After the data is applied, the buttons are toggled and the overlay is shown
				// again with 'Processing...', since more calls may follow. GetJavascript hides it
				// at the end.
				javascriptWriter.WriteLine("window.parent.SVFormSetQueryData(SVNewFormXml, SVQueryChangedNodes);" +
				                          "window.parent.SVFormInternalEnableDisableAllButtons(true);" +
				                          "window.parent.SVShowOverlay('Processing...');");
			}
			
			string javascript = javascriptWriter.ToString();
			if (logger.IsDebugEnabled)
			{
				string message = SVLogUtility.HidePasswordInTag(javascript, "WindowsPassword");
				message = SVLogUtility.HidePasswordInTag(message, "my:SAPPassword");
				logger.Debug(@"Javascript: {0}", message);
			}
			//force a flush to the client if we have valid instance of controller
			if (theFlushController != null)			    
			{
				// The script is wrapped in a script tag so the browser runs it as soon as the
				// flushed chunk arrives.
				this.theFlushController.FlushResponse(String.Format (@"<script type=""text/javascript"">{0}</script>", javascript)); 
			}
			
			trace_logger.Exiting();
		}
		
		#endregion Java Script Updation Section
		


		/// <summary>
		/// Runs the whole lookup. Its steps, in order: load the form and view, fetch the list item,
		/// decide which services to run, find the process definition and its service data, prepare
		/// the temp folders and configuration, then call each service inside the flush controller's
		/// scope. Any exception ends processing and is stored for GetJavascript.
		/// </summary>
		void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();
			
			if (logger.IsDebugEnabled)
			{
				SVUtility.SetupLoggerMDC(logger);
			}
			
			try
			{
				SPWeb theWeb = SPControl.GetContextWeb(this.Context);
				
				// The form source implementation comes from InstanceFactory and is keyed by the
				// web URL.
				ZenteVex.Form.IFormSourceFactory formSourceFactory = (ZenteVex.Form.IFormSourceFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Form.IFormSourceFactory));
				ZenteVex.Form.IFormSource formSource = formSourceFactory.GetFormSource(theWeb.Url);
				string formReference = Request["SVFormReference"];

				// Backslashes in the posted form reference are replaced with semicolons before the
				// identifier is built.
				ZenteVex.Form.IForm theForm = formSource.GetForm(configurationContext, new FormIdentifier(formReference.Replace(@"\", ";")), true);
				
				string theReferenceId = Request["ReferenceID"];
				SPListItem theListItem = null;
				
				logger.Info("GetSharePointImpersonator");
				// The list item named by ReferenceID is read inside
				// SVCoreUtility.RunWithElevatedPrivileges through a fresh site and web pair, which
				// is disposed by the using block. theListItem stays null if nothing is found, and
				// later attachment loading is then skipped.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					logger.Info("GetSiteWebPair1");
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
					{
						logger.Info("GetListItem");
						theListItem = SVUtility.GetListItem(theReferenceId, swp.Web);
					}
				});
				
				string viewName = Request["SVViewName"];
				// The view's FormZombie holds the lookup control settings, keyed by field, and the
				// repeating section XPaths used below.
				FormZombie theFormZombie = theForm.GetFormZombie(viewName);

				string fieldName = Request["SVField"];
				formXml = Request["SVXml"];
				// The posted XML is saved before any merge so the changed-node diff has a
				// baseline.
				formXml_Original = formXml;

				string eventType = Request["SVEventName"];
				bool isFieldChangeEvent = false;

				ArrayList webServicesToRunInOrder = new ArrayList();
				// For a FieldChange event the service list is rebuilt from every auto-run rule
				// that shares the triggering control's AutoRunField, not just from the triggering
				// control.
				if ((eventType != null) && eventType.Equals("FieldChange"))
				{
					isFieldChangeEvent = true;
					Hashtable lookupData = (Hashtable) theFormZombie.TalberenLookupControls[fieldName];
					// The triggering control's AutoRunField identifies the field that changed. It
					// is compared as a string against every rule.
					string fieldWhichChanged = lookupData["AutoRunField"].ToString();

					// get all the lookup controls sorted. 
					ArrayList allWinLookupControls = theFormZombie.TalberenLookupControlsOrderedArray;

					// Rules are visited in the order of TalberenLookupControlsOrderedArray, and
					// each rule's service names keep their own order. Example: rules R1 (auto-run
					// on my:Country, [WS1, WS2]) and R2 (auto-run on my:City, [WS3]) with
					// my:Country changed give [WS1, WS2].
					foreach (Hashtable rule in allWinLookupControls)
					{
						// only look at the rule which are configured to "autorun" and AFAIK
						// 1) firstly window lookup control has to support fieldchange event
						// 2) then rule's auto run field must be same as what has been changed
						bool runWhenFieldChanges = Convert.ToBoolean(rule["RunWhenFieldChanges"]);
						if (runWhenFieldChanges && rule["AutoRunField"].ToString().Equals(fieldWhichChanged))
						{
							// WebServiceNameArray is stored as a serialized ArrayList string and
							// is deserialized here.
							ArrayList webServiceNameArray = (ArrayList)SVUtility.Deserialize(typeof(System.Collections.ArrayList), (String) rule["WebServiceNameArray"]);
							for (int i = 0; i < webServiceNameArray.Count; i++)
							{
								webServicesToRunInOrder.Add(webServiceNameArray[i].ToString());
							}
						}
					}
					if (logger.IsDebugEnabled)
					{
						logger.Info(string.Format("Field Change event called on changing field {0}", fieldWhichChanged));
						logger.Info("Following webservices will be called in order \n");
						foreach (string wsCalled in webServicesToRunInOrder)
						{
							logger.Info(string.Format("{0} \n", wsCalled));
						}
					}

				}


				string libraryName = Request["SVLibraryName"];

				if (logger.IsDebugEnabled)
				{
					logger.Debug(@"Form Reference: {0}", formReference);
					logger.Debug(@"View Name: {0}", Request["SVViewName"]);
					logger.Debug(@"Binding: {0}", fieldName);

					string debugXml = SVLogUtility.HidePasswordInTag(formXml, "WindowsPassword");
					debugXml = SVLogUtility.HidePasswordInTag(debugXml, "my:SAPPassword");
					logger.Debug(@"Form XML: {0}", debugXml);
					logger.Debug(@"Form Library: {0}", libraryName);
				}
	            // A second configuration context is built from the current SPWeb. It drives the
	            // workflow context and the global and scoped configuration reads below.
	            SVConfigurationContext configContext = new SVConfigurationContext(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(System.Web.HttpContext.Current));
	            ContextWrapper wrapper = SVUtility.GetContextWrapper(configContext);
				
				// The wrapper owns the workflow context and is disposed when all service calls are
				// done.
				using (wrapper)
				{
					WFContext context = wrapper.GetContext();
					
					Hashtable colValues = new Hashtable();
					// Only process definitions in the Released state and bound to this library
					// match the query.
					colValues["@Status"] = ((int)WFDefinitionState.Released).ToString();
					colValues["@DocOrForm"] = libraryName;
				
					object[] tmpList = WFProcessDef.Query(context, colValues, configContext.svDT);

					if (tmpList != null && tmpList.Length > 0)
					{
						logger.Info("BRANCH: Retrieved process definition(s).");
						// Only the first matching definition is used when several are returned.
						WFProcessDef theProcessDef = (WFProcessDef)tmpList[0];

						TalberenWebServiceDataCollection data = theProcessDef.getTalberenWebServices(context);
						
						// Without service data for the process, nothing runs and the page returns
						// with formXml unchanged.
						if ((data != null) && (data.Count > 0))
						{
							logger.Info("BRANCH: Retrieved Talberen Web Services.");
							
							Hashtable hashtableTalberenLookupControl = (Hashtable) theFormZombie.TalberenLookupControls[fieldName];
							
							// A field with no lookup control entry in this view runs nothing.
							if (hashtableTalberenLookupControl != null)
							{
								logger.Info("BRANCH: Hashtable is non-null.");
								System.Collections.ArrayList arrayWebServiceName = null;
								
								// A missing or empty WebServiceNameArray falls back to the single
								// WebServiceName. If that is empty too, the list stays empty and
								// no call is made.
								if (hashtableTalberenLookupControl["WebServiceNameArray"] == null || ((string) hashtableTalberenLookupControl["WebServiceNameArray"]).Length == 0)
								{
									logger.Info("BRANCH: WebServiceNameArray is null.");
									arrayWebServiceName = new System.Collections.ArrayList();
									if (hashtableTalberenLookupControl["WebServiceName"] != null && ((string) hashtableTalberenLookupControl["WebServiceName"]).Length > 0)
									{
										arrayWebServiceName.Add((string) hashtableTalberenLookupControl["WebServiceName"]);
									}
								}
								else
								{
									arrayWebServiceName = (System.Collections.ArrayList) SVUtility.Deserialize(typeof(System.Collections.ArrayList), (string) hashtableTalberenLookupControl["WebServiceNameArray"]);
								}
								
								// For field-change events the auto-run list built earlier replaces
								// the control's own list.
								if (isFieldChangeEvent) {
									arrayWebServiceName = webServicesToRunInOrder;
								}
								
								// Generated proxy assemblies and cached WSDL are kept under
								// TempDirectory\ws\<list id>, with both folders created on demand.
								IGlobalConfiguration gconfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configContext);
								string tempDir = gconfig.GetValue(@"TempDirectory");
								tempDir = Path.Combine(tempDir, "ws");
								if(!Directory.Exists(tempDir)){
	                                Directory.CreateDirectory(tempDir);
								}
								
								// The library's list ID names the per-library folder and scopes
								// configuration and cache lookups.
								string folderId = theWeb.Lists[libraryName].ID.ToString();
								
								string upLoadLocation = Path.Combine(tempDir, folderId.ToString());
								if (!Directory.Exists(upLoadLocation))
								{
									Directory.CreateDirectory(upLoadLocation);
								}
								IConfigurationFactory tmpConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
								IConfiguration config = tmpConfigurationFactory.GetConfiguration(configContext);
								
								// Progressive response defaults to on and is read at site, web and
								// list scope.
								bool doProgressiveResponse = SVUtility.IsAffirmative(config.GetValue("WebServiceProgressiveResponse",
								                                                                    "true",
								                                                                    theWeb.Site.ID.ToString(),
	                                                                                                theWeb.ID.ToString(),
								                                                                    folderId));
								
								// The process creation timestamp drives both the cache clearing
								// check and the cached proxy assembly name.
								string processCreationTimestampStr = WFProcessHelper.GetProcessTimeStampFromDB(context, folderId, theProcessDef.getName());

								//Clear any cache's that are flagged to only clear when a new version of the workflow is published.
								bool clearCache = false;

								// The flush controller lives only for the service loop. UpdateForm
								// writes through it while it is open.
								using (theFlushController = new HttpFlushControllerImpl ())
								{
								theFlushController.StartPinging ();
	                            // Services run one after another. Each one reloads xmldoc from the
	                            // latest formXml, so it sees the results merged by the services
	                            // before it.
	                            foreach (string webServiceName in arrayWebServiceName)
								{
									// Double-hop bypass defaults to on. It is re-read for each
									// service because explicit credentials below switch it off for
									// that service.
									bool bypassdoublehopsecurity = SVUtility.IsAffirmative(gconfig.GetValue("BypassDoubleHopSecurity", "true"));

										if (logger.IsDebugEnabled)
										{
											logger.Debug(@"Web Service Name: {0}", webServiceName);
										}

									// A name with no matching service data is skipped without
									// error.
									TalberenWebServiceData webServiceData = data.GetDataByName(webServiceName);

										if (webServiceData != null)
										{
											// clearCache is recomputed only when a timestamp
											// exists. Otherwise it keeps the value from the
											// previous service, starting from false.
											if (!String.IsNullOrEmpty(processCreationTimestampStr))
											clearCache = SVUtility.ShouldClearCache(context,
											folderId,
											theProcessDef.getName(),
											webServiceData,
											upLoadLocation,
											processCreationTimestampStr);

											logger.Info("BRANCH: Web Service data is non-null.");

											string wsdl = webServiceData.Wsdl;
											
	                                    logger.Info("Not a webservice in legacy SVP Mode");
	                                    // Third-party services get their WSDL location from
	                                    // SVUtility.GetWSDLLocation, which also receives the
	                                    // clearCache flag.
	                                    if (webServiceData.IsThirdPartyWSDL)
									{
												wsdl = SVUtility.GetWSDLLocation(context, webServiceData, folderId, theProcessDef.getName(), upLoadLocation, clearCache);
									}

											string assemblyName = string.Empty;
											// The cached proxy assembly name is the process
											// timestamp in HHmmssddMMyyyy form. For example, a
											// time of 14:05:09 gives "140509" followed by the day,
											// month and four-digit year, so a republished process
											// gets a new name.
											DateTime assemblyDateTime = Convert.ToDateTime(processCreationTimestampStr);
											assemblyName = assemblyDateTime.ToString("HHmmssddMMyyyy");

											// When clearing is required, the proxy's cached
											// assembly for this WSDL and folder is cleared before
											// the proxy is built.
											if (clearCache)
											{
												string retStr = DynamicWebServiceProxy.ClearCache(wsdl, upLoadLocation);
												logger.Error("Error occured while clearing cache: " + retStr);

											}

											if (logger.IsDebugEnabled)
											{
												logger.Debug(@"wsdl: {0}", wsdl);
											}

											// Build the web service.
											XmlDocument xmldoc = new XmlDocument();
											// Reparsed for every service so that each call works
											// on the latest merged XML.
											xmldoc.LoadXml (formXml);

											XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(xmldoc);

											int proxyTimeout = 500000;
											// A missing or unparsable WebServiceProxyTimeout falls
											// back to 500000.
											if (!int.TryParse(gconfig.GetValue(@"WebServiceProxyTimeout", "500000"), out proxyTimeout))
											{
												proxyTimeout = 500000;
											}
											
											String username = webServiceData.Username;
											String password = webServiceData.Password;
											string domain = webServiceData.Domain;

											DynamicWebServiceProxy wsp = new DynamicWebServiceProxy ();
											wsp.CacheAssemblyName = assemblyName.ToString();
											// The proxy is configured with its cache name,
											// response modifier and assembly folder before Wsdl is
											// set.
											wsp.ProxyModifier = new ProxyModifierRunResponseImpl ();
											wsp.AssemblyTemporaryPath = upLoadLocation;
											
											NetworkCredential wsNetworkCredential = null;
	                                        // Explicit credentials are used only for
	                                        // non-Windows-authentication services that have a
	                                        // non-empty username and a non-null password. They are
	                                        // applied to both the WSDL fetch and the call.
	                                        if (!webServiceData.IsWindowsAuthentication && username != null && username.Length > 0 && password != null)
											{
												logger.Info(@"About to set credentials.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug(@"Username: {0}", username);
													if (!String.IsNullOrEmpty(domain))
													{
														logger.Debug(@"Domain: {0}", domain);	
													}
												}
												// With explicit credentials set, the double-hop
												// bypass is turned off for this service.
												wsNetworkCredential = new NetworkCredential(username, password, domain);
												wsp.WsdlCredentials = wsNetworkCredential;
												// For LookupColumn(s) we need this feature to switch off.
												bypassdoublehopsecurity = false;
											}
											else
											{
												// Otherwise the WSDL is fetched with the process's
												// default network credentials.
												wsp.WsdlCredentials = CredentialCache.DefaultNetworkCredentials;
											}

											// The SVWebServcSoapExt extension is attached only
											// when the bypass is on and the WSDL is not
											// third-party. In every other case it is removed from
											// the proxy.
											if (bypassdoublehopsecurity && (!webServiceData.IsThirdPartyWSDL))

											{
												wsp.WebServiceExtensionType = typeof(SVWebServcSoapExt);
											}
											else
											{
												wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
											}

											wsp.Wsdl = wsdl;
											wsp.Timeout = proxyTimeout;
											
											// Third-party services call the operation configured
											// in the service data. The other services expose fixed
											// Run and RunWithSAPCreds entry points, chosen by
											// UseSAPCredentials.
											if (webServiceData.IsThirdPartyWSDL)
											{
											wsp.MethodName = webServiceData.OperationName;
											}
											else
											{
												if (webServiceData.UseSAPCredentials)
												{
													wsp.MethodName = @"RunWithSAPCreds";
												}
												else
												{
													wsp.MethodName = @"Run";
												}
											}
											
											// The configured method's parameters set the order in
											// which AddParameter values must be supplied below.
											MethodInfo pi = wsp.ConfiguredMethodInfo;

											ParameterInfo[] parms = (ParameterInfo[])pi.GetParameters();

											if (wsNetworkCredential != null)
											{
												wsp.Credentials = wsNetworkCredential;
											}
											else
											{
												wsp.Credentials = CredentialCache.DefaultNetworkCredentials;
											}

											// Check to see if the web service data has repeating values.
											// If it does, then allow the user to select them before the include
											// the result in the populate UI.
											if (webServiceData.IsRepeating)
											{
												// Get the group name.  The Repeating check above will have ensured that this value is set.
												XmlNode groupNode = xmldoc.SelectSingleNode(@"//my:" + webServiceData.GroupName, nsmgr);
												
												// A group node that is absent from the form XML
												// means this service does nothing.
												if (groupNode != null)
												{
													logger.Info("BRANCH: Node with Web Service Group name is not null.");
													if (logger.IsDebugEnabled)
													{
														logger.Debug(@"Web Service Group Name: {0}", webServiceData.GroupName);
													}
													
													// The row XPath comes from the group's first child.
													// Composer forms add a /my:Repeating_Content step to
													// reach the row elements.
													String xpath = FormUtility.GetXPath(groupNode.FirstChild, false);
													
													if (theFormZombie.IsComposerForm)
													{
														xpath += @"/my:Repeating_Content";
													}
													
													// The call proceeds only if this XPath is one of the
													// view's known repeating sections.
													if (((xpath != null) && (xpath.Length > 0)) && theFormZombie.RepeatingSections.Contains(xpath))
													{
														int intRepeatingSectionCounter = 0;
														logger.Info("BRANCH: Web Service Group is Repeating.");

														if (logger.IsDebugEnabled)
														{
															logger.Debug(@"Xpath of repeating Web Service root node: {0}", xpath);
														}

														// Selects every row instance of the repeating
														// section in document order.
														XPathNodeIterator xpni = xmldoc.CreateNavigator().Select(xpath, nsmgr);
														
														while (xpni.MoveNext())
														{
															// The 1-based row number is passed to FileContent so
															// attachments are taken for this specific row
															// instance.
															++intRepeatingSectionCounter; //Instance Id of repeating section in the form
															logger.Info("BRANCH: Entering in Web Service while loop for repeating section.");

															XPathNavigator tmpNavigator = xpni.Current;

															// Only rows whose navigator has attributes are
															// processed. Other rows are skipped without a call.
															if (tmpNavigator.HasAttributes)
															{
																XmlNode xmlWslookupNode = ((System.Xml.IHasXmlNode)tmpNavigator).GetNode();
																bool isLookupRequired = true;
																// A per-row <GroupName>_allowRun flag gates the
																// call. A missing node means run. Empty text means
																// skip. Any other text goes through
																// Convert.ToBoolean, so non-boolean text throws and
																// ends processing through the outer catch.
																XmlNode xmlRunNode = xmlWslookupNode.SelectSingleNode(@".//my:" + webServiceData.GroupName + "_allowRun", nsmgr);

																if (xmlRunNode != null)
																{
																	isLookupRequired = (xmlRunNode.InnerText != string.Empty ? Convert.ToBoolean(xmlRunNode.InnerText) : false);
																}

																if (isLookupRequired)
																{
																	// Use the GetSharePointImpersonator call to retrieve the current item.  This must be done
																	// while elevated as the current user may not have proper permissions.
																	SPSecurity.CodeToRunElevated theCode = null;
																	object theWebServiceReturn = null;
																	
																	// One value is added per method parameter, in
																	// declaration order, so the proxy's argument list
																	// lines up with the signature.
																	foreach (ParameterInfo parm in parms)
																	{
																		FileContent theAttachments = null;

																		logger.Info("GetSharePointImpersonator");
																		// Attachments for this row are loaded with elevated
																		// rights, and only when a list item was found.
																		// Otherwise theAttachments stays null.
																		SVCoreUtility.RunWithElevatedPrivileges(delegate() {
																			if (theListItem != null)
																			{
																				theAttachments = new FileContent(theListItem, webServiceData, intRepeatingSectionCounter);
																			}
																		});

																		Type tmpType = parm.ParameterType;

																		// Out parameters receive a null placeholder so the
																		// positions of later arguments stay correct.
																		if (parm.IsOut)
																		{
																			wsp.AddParameter(null);
																		}
																		else
																		{
																			// By-ref parameters are unwrapped to their element
																			// type. Arrays are classified by their element type
																			// name.
																			if (tmpType.IsByRef)
																			{
																				tmpType = tmpType.GetElementType();
																			}

																			String paramType = tmpType.Name;
																			bool isEnum = tmpType.IsEnum;
																			bool isArray = tmpType.IsArray;

																			if (isArray)
																			{
																				paramType = tmpType.GetElementType().Name;
																			}

																			// Complex, non-enum types are instantiated by name
																			// from the proxy and filled from this row's XML
																			// through the input mappings. Complex arrays are
																			// built in one step by ComposeArrayParameters.
																			if (!SVCoreUtility.IsBasicType(paramType) && !isEnum)
																			{
																				object paramData = wsp.CreateInstance(paramType);
																				ArrayList attsToBeSent = new ArrayList();
																				ArrayList outAtts = wsp.OutParameters;
																				bool hasValidation = webServiceData.Validate;
																				bool hasSAP = webServiceData.UseSAPCredentials;
																				XmlToObjectComposer composer = new XmlToObjectComposer(xmlWslookupNode, paramData, webServiceData.InputMappingItems, attsToBeSent, theAttachments, new InstanceFactoryThinktectureImpl (wsp), nsmgr);

																				if (!isArray)
																				{
																					composer.Compose(paramType);
																					wsp.AddParameter(paramData);
																				}
																				else
																				{
																					object arrayObj = composer.ComposeArrayParameters (paramType);
																					wsp.AddParameter (arrayObj);
																				}

																				// For the built-in services, a SAPCreds parameter
																				// with a null or empty SAPUser or SAPPassword stops
																				// the lookup with an error naming the service.
																				if ((!webServiceData.IsThirdPartyWSDL) && paramType.Equals("SAPCreds"))
																				{
																					ReflectionWrapper r = new ReflectionWrapper(paramData);
																					if (r.GetObjectValue("SAPPassword") == null || r.GetObjectValue("SAPUser") == null)
																					{
																						throw new Exception(@"SAP Username and SAP Password fields cannot be empty. " + "\n" +
																						                    @"The web service '" + webServiceName + @"' has been published with """ +
																						                    (rm != null ? rm.GetString("UseSAPCredentials") : String.Empty)
																						                    + @""" option checked.");
																					}
																					
																					if (r.GetObjectValue("SAPPassword") != null && r.GetObjectValue("SAPUser") != null && ((((string)r.GetObjectValue("SAPPassword")).Length < 1) || (((string)r.GetObjectValue("SAPUser")).Length < 1)))
																					{
																						throw new Exception(@"SAP Username and SAP Password fields cannot be empty. " + "\n" +
																						                    @"The web service '" + webServiceName + @"' has been published with """ +
																						                    (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty)
																						                    + @""" option checked.");
																					}
																				}
																				// Windows Authentication changes
																				else if ((!webServiceData.IsThirdPartyWSDL) && paramType.Equals("WindowsCreds"))
																				{
																					// A WindowsCreds parameter with a null or empty user
																					// name or password also stops the lookup.
																					ReflectionWrapper r_windowscreds = new ReflectionWrapper(paramData);
																					if (r_windowscreds.GetObjectValue("WindowsUserName") == null || r_windowscreds.GetObjectValue("WindowsPassword") == null)
																					{
																						if (logger.IsDebugEnabled)
																						{
																							logger.Info(@"Windows credentials object is null.");
																						}

																						throw new Exception(@"Windows Username or Windows Password fields cannot be empty");
																					}
																					
																					if (r_windowscreds.GetObjectValue("WindowsUserName") != null && r_windowscreds.GetObjectValue("WindowsPassword") != null && ((((string)r_windowscreds.GetObjectValue("WindowsUserName")).Length < 1) || (((string)r_windowscreds.GetObjectValue("WindowsPassword")).Length < 1)))
																					{
																						if (logger.IsDebugEnabled)
																						{
																							logger.Info(@"Windows credentials not entered by user.");
																						}

																						throw new Exception(@"Windows Username and Windows Password fields cannot be empty.");
																					}
																				}
																			}
																			else
																			{
																				// Basic types and enums are read from the row node
																				// by parameter name through BasicInputTypesComposer.
																				String localParamName = parm.Name;
																				
																				BasicInputTypesComposer tmpComposer = new BasicInputTypesComposer(parm, xmlWslookupNode, theAttachments, webServiceData.InputMappingItems, isEnum, nsmgr);
																				object paramType1 = tmpComposer.GetUserInput(localParamName, tmpType, isArray);
																				wsp.AddParameter(paramType1);
																			}
																		}
																	}

																	logger.Info(@"Going to process input header fields.");

																	// Every public field on the proxy instance is
																	// treated as a header object. Each one is created by
																	// type name, filled from the row XML and set on the
																	// instance before the call.
																	FieldInfo[] dynSVPORequestFields = ((object) wsp.Instance).GetType().GetFields();

																	// Set SVP Headers
																	foreach (FieldInfo dynSVPORequestField in dynSVPORequestFields)
																	{
																		String paramType = dynSVPORequestField.FieldType.Name;
																		object paramData = wsp.CreateInstance(paramType);
																		
																		ArrayList attsToBeSent = new ArrayList();
																		
	                                                                    XmlToObjectComposer composer = new XmlToObjectComposer(xmlWslookupNode, paramData, webServiceData.InputMappingItems, attsToBeSent, null, new InstanceFactoryThinktectureImpl(wsp), nsmgr);

																		composer.Compose(paramType);
																		dynSVPORequestField.SetValue(((object) wsp.Instance), paramData);
																	}

																	logger.Info(@"Processed input headers");

																	theWebServiceReturn = null;
																	
																	// With the bypass on, the call runs through
																	// SVCoreUtility.RunWithElevatedPrivileges. The
																	// finally block then detaches the SOAP extension
																	// from non-third-party proxies, even if the call
																	// throws.
																	if (bypassdoublehopsecurity)
																	{
																		try
																		{
																			if (theCode == null)
																			{
																				theCode = delegate()
	                                                                            {
	                                                                                theWebServiceReturn = wsp.InvokeCall();

																				};
																			}
																			SVCoreUtility.RunWithElevatedPrivileges(theCode);
																		}
																		finally
																		{
																			if (!webServiceData.IsThirdPartyWSDL)
																			{
																				wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
																			}
																		}
																	}
																	else
																	{
																		theWebServiceReturn = wsp.InvokeCall();
																	}

																	// The return value is written into the current row
																	// node using the output mappings, which records the
																	// XPaths it updates.
																	ObjectToXmlComposer outComposer = new ObjectToXmlComposer(theWebServiceReturn, xmlWslookupNode, webServiceData.OutputMappingItems, nsmgr);

																	outComposer.Compose();

																	SVUtility.ComposeOutRef(webServiceData, xmlWslookupNode, wsp, nsmgr);

																	// Start Process Output Headers, Fields will be processed
																	logger.Info(@"Going to process output header fields.");
																	
																	// After the call, each header field is read back
																	// from the proxy instance. Only the output mappings
																	// whose DataType equals the field's type name are
																	// applied to it.
																	foreach (FieldInfo anSVPORequestField in dynSVPORequestFields)
																	{
																		object anSVPORequestFieldInstance = ((object) wsp.Instance).GetType().GetField(anSVPORequestField.Name).GetValue(((object) wsp.Instance));
																		TalberenMappingDataCollection outputValidData = new TalberenMappingDataCollection();

																		foreach (TalberenMappingData md in webServiceData.OutputMappingItems)
																		{
																			if (md.DataType.Equals(anSVPORequestField.FieldType.Name))
																			{
																				outputValidData.Add(md);
																			}
																		}
																		ObjectToXmlComposer outComposerTemp = new ObjectToXmlComposer(anSVPORequestFieldInstance, xmlWslookupNode, outputValidData, nsmgr);
																		outComposerTemp.Compose();
																	}

																	logger.Info(@"Processed output headers");
																	//Process output headers ends here

																	formXml = SVUtility.GetString(xmldoc);

																// Each row's merged XML and updated XPaths are kept,
																// and with progressive response the merged XML is
																// pushed after every row.
																updatedXPaths.AddRange(outComposer.UpdatedXPaths);

																if (doProgressiveResponse)
																{
																	UpdateForm();
																}
															}
														}
													}
												}
											}
										}
										else
										{
											// Non-repeating path: the same parameter, header and
											// call steps as for rows, but the composers work on
											// the whole xmldoc, and attachments are loaded without
											// a row number.
											SPSecurity.CodeToRunElevated theCode = null;
											object theWebServiceReturn = null;

											foreach (ParameterInfo parm in parms)
											{
												SPSecurity.CodeToRunElevated theAttachmentsCode = null;
												FileContent theAttachments = null;

												// Attachments are loaded elevated only when the list
												// item exists. theAttachments stays null otherwise.
												if(theListItem != null)
												{
													logger.Info("Listitem not null and GetSharePointImpersonator called.");
													if(theAttachmentsCode == null)
													{
														theAttachmentsCode = delegate()
														{
															theAttachments = new FileContent(theListItem, webServiceData);
														};
													}
													SVCoreUtility.RunWithElevatedPrivileges(theAttachmentsCode);
												}
												
												Type tmpType = parm.ParameterType;

												// Out parameters get a null placeholder to keep
												// later arguments in their positions.
												if (parm.IsOut)
												{
													wsp.AddParameter(null);
												}
												else
												{
													if (tmpType.IsByRef)
													{
														tmpType = tmpType.GetElementType();
													}
													
													String paramType = tmpType.Name;
													bool isEnum = tmpType.IsEnum;
													bool isArray = tmpType.IsArray;

													if (isArray)
													{
														paramType = tmpType.GetElementType().Name;
													}
													
													// Complex types and arrays of them are composed from
													// the whole document. The SAP and Windows credential
													// checks below match the repeating path.
													if (!SVCoreUtility.IsBasicType(paramType) && !isEnum)
													{
														object paramData = wsp.CreateInstance(paramType);
														ArrayList attsToBeSent = new ArrayList();
														ArrayList outAtts = wsp.OutParameters;
														bool hasValidation = webServiceData.Validate;
														bool hasSAP = webServiceData.UseSAPCredentials;
														XmlToObjectComposer xmlComposer = new XmlToObjectComposer(xmldoc, paramData, webServiceData.InputMappingItems, attsToBeSent, theAttachments, new InstanceFactoryThinktectureImpl (wsp));
														
														if (!isArray)
														{
															xmlComposer.Compose(paramType);
															wsp.AddParameter(paramData);
														}
														else
														{
															object arrayObj = xmlComposer.ComposeArrayParameters (paramType);
															wsp.AddParameter (arrayObj);
														}

														if ((!webServiceData.IsThirdPartyWSDL) && paramType.Equals("SAPCreds"))
														{
															ReflectionWrapper r = new ReflectionWrapper(paramData);
															
															if (r.GetObjectValue("SAPPassword") == null || r.GetObjectValue("SAPUser") == null)
															{
																throw new Exception(@"SAP Username and SAP Password fields cannot be empty. " + "\n" +
																                    @"The web service '" + webServiceName + @"' has been published" +
																                    @" with """ +
																                    (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty)
																                    + @""" option checked.");

															}
															
															if (r.GetObjectValue("SAPPassword") != null && r.GetObjectValue("SAPUser") != null && ((((string)r.GetObjectValue("SAPPassword")).Length < 1) || (((string)r.GetObjectValue("SAPUser")).Length < 1)))
															{
																throw new Exception(@"SAP Username and SAP Password fields cannot be empty. " + "\n" +
																                    @"The web service '" + webServiceName + @"' has been published" +
																                    @" with """ +
																                    (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty)
																                    + @""" option checked.");
															}
														}
														// Windows Authentication changes
														else if ((!webServiceData.IsThirdPartyWSDL) && paramType.Equals("WindowsCreds"))
														{
															ReflectionWrapper r_windowscreds = new ReflectionWrapper(paramData);
															
															if (r_windowscreds.GetObjectValue("WindowsUserName") == null || r_windowscreds.GetObjectValue("WindowsPassword") == null)
															{
																if (logger.IsDebugEnabled)
																{
																	logger.Info(@"Windows credentials object is null.");
																}

																throw new Exception(@"Windows Username or Windows Password fields cannot be empty");
															}
															
															if (r_windowscreds.GetObjectValue("WindowsUserName") != null && r_windowscreds.GetObjectValue("WindowsPassword") != null && ((((string)r_windowscreds.GetObjectValue("WindowsUserName")).Length < 1) || (((string)r_windowscreds.GetObjectValue("WindowsPassword")).Length < 1)))
															{
																if (logger.IsDebugEnabled)
																{
																	logger.Info(@"Windows credentials not entered by user.");
																}
																throw new Exception(@"Windows Username and Windows Password fields cannot be empty.");
															}
														}
													}
													else
													{
														// Basic and enum parameters are read from the whole
														// document by parameter name.
														String localParamName = parm.Name;

														BasicInputTypesComposer tmpComposer = new BasicInputTypesComposer(parm, xmldoc, theAttachments, webServiceData.InputMappingItems, isEnum, nsmgr);
														object paramType1 = tmpComposer.GetUserInput(localParamName, tmpType, isArray);
														wsp.AddParameter(paramType1);
													}
												}
											}
											
											logger.Info(@"Going to process input headers");

											// Header objects are built from the document and set
											// on each public field of the proxy instance before
											// the call.
											FieldInfo[] dynSVPORequestFields = ((object) wsp.Instance).GetType().GetFields();

											// Set SVP Headers
											foreach (FieldInfo dynSVPORequestField in dynSVPORequestFields)
											{
												String paramType = dynSVPORequestField.FieldType.Name;
												object paramData = wsp.CreateInstance(paramType);
												ArrayList attsToBeSent = new ArrayList();
												
												XmlToObjectComposer composer = new XmlToObjectComposer(xmldoc, paramData, webServiceData.InputMappingItems, attsToBeSent, null, new InstanceFactoryThinktectureImpl (wsp));
												composer.Compose(paramType);
												dynSVPORequestField.SetValue(((object) wsp.Instance), paramData);
											}

											logger.Info(@"Processed input headers");

											logger.Error("About to call web service now.");
											
											theWebServiceReturn = null;

											// The bypass path runs the call elevated and always
											// detaches the SOAP extension afterwards for built-in
											// services.
											if (bypassdoublehopsecurity)
											{
												try
												{
													if (theCode == null)
													{
														theCode = delegate()
														{
															theWebServiceReturn = wsp.InvokeCall();
														};
													}
													SVCoreUtility.RunWithElevatedPrivileges(theCode);
												}
												finally
												{
													if (!webServiceData.IsThirdPartyWSDL) {
														wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
													}
												}
											}
											else
											{
												theWebServiceReturn = wsp.InvokeCall();
											}

											logger.Error("Got the response of web service now.");
											// The response is merged into xmldoc through the
											// output mappings. The merged document becomes the new
											// formXml.
											ObjectToXmlComposer outComposer = new ObjectToXmlComposer(theWebServiceReturn, xmldoc, webServiceData.OutputMappingItems);
											outComposer.Compose();

											SVUtility.ComposeOutRef(webServiceData, xmldoc, wsp);

											// Start Process Output Headers, Fields will be processed
											logger.Info(@"Going to process output headers");
											
											// Header fields are read back after the call and
											// merged using only the output mappings of their type.
											foreach (FieldInfo anSVPORequestField in dynSVPORequestFields)
											{
												object anSVPORequestInstanceField = ((object) wsp.Instance).GetType().GetField(anSVPORequestField.Name).GetValue(((object) wsp.Instance));
												TalberenMappingDataCollection outputValidData = new TalberenMappingDataCollection();

												foreach (TalberenMappingData md in webServiceData.OutputMappingItems)
												{
													if (md.DataType.Equals(anSVPORequestField.FieldType.Name))
													{
														outputValidData.Add(md);
													}
												}
												ObjectToXmlComposer outComposerTemp = new ObjectToXmlComposer(anSVPORequestInstanceField, xmldoc, outputValidData);
												outComposerTemp.Compose();
											}
											
											logger.Info(@"Processed output headers");

											//Process output headers ends here
											
											formXml = SVUtility.GetString(outComposer.Document);
											string mergedXmlForLog = SVLogUtility.HidePasswordInTag(formXml, "WindowsPassword");
											mergedXmlForLog = SVLogUtility.HidePasswordInTag(mergedXmlForLog, "my:SAPPassword");
											logger.Error("FormXML after response merge: {0}", mergedXmlForLog);

											updatedXPaths.AddRange(outComposer.UpdatedXPaths);

											// With progressive response, the merged XML is pushed
											// now instead of waiting for the final script.
											if (doProgressiveResponse)
											{
												logger.Error("About to push response Async.");
												UpdateForm();
											}
										}
									}
								}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// The exception is stored rather than rethrown, so the page still renders and
				// GetJavascript reports every message in its inner chain.
				logger.Error(@"Exception thrown: {0}", e.ToString());
				exception = e;
			}
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Retrieve the changed nodes from the XML sent by the client
		/// </summary>
		/// <returns></returns>
		private string GetChangedNodeArray()
		{
			// Returns script lines that push each changed XPath. When there is no original XML it
			// returns an empty string, and the SVQueryChangedNodes array stays empty.
			string nodeArray = "";
			if (formXml_Original != null)
			{
				XmlDocument xdocOrig = new XmlDocument();
				xdocOrig.LoadXml(formXml_Original);

				XmlDocument xdocNew = new XmlDocument();
				// Both documents are parsed again from their strings, so a formXml that is not
				// well-formed throws here.
				xdocNew.LoadXml(formXml);

				string changedNodes = this.GetChangedNodes(xdocOrig, xdocNew);
				// GetChangedNodes returns XPaths separated by newlines. An empty result splits
				// into one empty string, so a single empty entry is pushed.
				string[] cnA = changedNodes.Split('\n');
				for (int i = 0; i < cnA.Length; i++)
				{
					nodeArray += "SVQueryChangedNodes.push(\'" + SPESC.ScriptEncode(cnA[i]) + "\')\n";
				}
			}
			return nodeArray;
		}
		
		/// <summary>
		/// Recursively determines which nodes are different
		/// </summary>
		/// <param name="theOldNode"></param>
		/// <param name="theNewNode"></param>
		/// <returns></returns>
		private string GetChangedNodes(System.Xml.XmlNode theOldNode, System.Xml.XmlNode theNewNode)
		{
			// Pairs the element children of the two nodes by name and collects the XPaths of
			// changed leaves. It returns a trimmed, newline-separated string, or an empty string
			// when nothing differs.
			XmlNodeList oldChildren = theOldNode.ChildNodes;
			XmlNodeList newChildren = theNewNode.ChildNodes;
			
			System.Text.StringBuilder changedNodeArray = new System.Text.StringBuilder();
			
			XmlNode newNode;
			
			XmlNode oldNode;
			string childResult;
			// Old children already paired are recorded, so repeated sibling names pair up in
			// document order. The second new my:row matches the second old my:row, not the first
			// again.
			List<XmlNode> matchedOldNodes = new List<XmlNode>();
			foreach (XmlNode newNode_loopVariable in newChildren)
			{
				newNode = newNode_loopVariable;
				// Only element children are compared. Text nodes count only through InnerText at
				// the parent level.
				if (newNode.NodeType == XmlNodeType.Element)
				{
					foreach (XmlNode oldNode_loopVariable in oldChildren)
					{
						oldNode = oldNode_loopVariable;
						if (oldNode.NodeType == XmlNodeType.Element && oldNode.Name == newNode.Name && !matchedOldNodes.Contains(oldNode))
						{
							matchedOldNodes.Add(oldNode);
							// Recursion happens first. A node's own XPath is reported only when
							// none of its descendants reported a change.
							childResult = this.GetChangedNodes(oldNode, newNode);
							if (string.IsNullOrEmpty(childResult))
							{
								// Example: old <my:a><my:b>1</my:b></my:a> and new
								// <my:a><my:b>2</my:b></my:a>. The children of b are text only, so
								// the recursion returns empty. InnerText "1" differs from "2", so
								// b's XPath is added and passed up through a. A new child with no
								// old match is not reported itself, but it changes its parent's
								// InnerText.
								if (oldNode.InnerText != newNode.InnerText)
								{
									changedNodeArray.Append(FormUtility.GetXPath(newNode, false) + '\n');
								}
							}
							else
							{
								changedNodeArray.Append(childResult + '\n');
							}
							// Each new element pairs with at most one old element, and the search
							// stops at the first unmatched old element with the same name.
							break;
						}
					}
				}
			}
			
			// Trimming removes the trailing newline, so callers can split without getting a final
			// empty entry.
			return changedNodeArray.ToString().Trim();
		}

		
		/// <summary>
		/// Hooks up Page_Load and builds configurationContext before base initialization, so the
		/// context exists before the Load event.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
			base.OnInit(e);
		}
		
		#region Web Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
