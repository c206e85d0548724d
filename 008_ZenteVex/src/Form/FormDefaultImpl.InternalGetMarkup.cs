/*
 * Builds the browser-side payload that renders one form view: hidden inputs, XML islands and
 * script blocks, returned together with the final form XML, the rewritten view XSL and a map of
 * hidden-field tokens. For an existing item it checks access, then loads the stored form and
 * attachment XML under elevated privileges; for a new or copied form it reads a template file
 * instead. In both cases the XML is merged into the sample-data document. The workflow process,
 * the assignment and the process definition are then resolved, and the participant, attachment,
 * hierarchy, delegator and history markup is built from them. Finally every piece is HTML- or
 * script-encoded and written out in a fixed order, ending with the calls that register and render
 * the form.
 */
#region Using Directives

using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

#endregion

namespace ZenteVex.Form
{
	public partial class FormDefaultImpl : IForm
	{
		/// <summary>
		/// Produces the markup in one pass whose later steps read locals set by earlier ones, so
		/// the order of the sections matters. theMsxmlVersion 6 selects the view's Document6 XSL,
		/// and any other value selects Document. copyForm drops the item's identity so the result
		/// behaves as a new form. resubmit only zeroes the process ID. A non-null
		/// theAlreadyFormedXml skips UpdateXml and replaces the emitted and returned XML. The
		/// return value carries, in order, the markup, the hidden-field token map, the form XML and
		/// the updated XSL.
		/// </summary>
		private FormGetMarkupReturn InternalGetMarkup(SVTransactionContext theTransactionContext, int theMsxmlVersion, String theFormId, String theFormReferenceId, String theReferenceId, String theLibraryName, String theAssignmentId, String theWebUrl, String theViewName, long theParentProcessId, String theFormUpdateType, String theFormMsxmlType, String theInternalDateFormat, String theAlreadyFormedXml, bool includeExternalDataSources, bool copyForm, bool resubmit, SVConfigurationContext theConfigurationContext, IKeyValuePairCollection theKeyValuePairs)
		{
			trace_logger.Entering();
			
			if(logger.IsDebugEnabled)
      {
  			logger.Debug("Form ID: {0}", new Object[] {theFormId});
	  		logger.Debug("Form Reference ID: {0}", new Object[] {theFormReferenceId});
		  	logger.Debug("Reference ID: {0}", new Object[] {theReferenceId});
			  logger.Debug("Configuration Context: {0}", new Object[] {theConfigurationContext});
			  logger.Debug("Copy Form: {0}", new Object[] {copyForm});
			  logger.Debug("Resubmit: {0}", new Object[] {resubmit});
			  logger.Debug("Web URL: {0}", new Object[] {theWebUrl});
      }

			// Empty strings rather than nulls are the starting values, and later steps test for
			// them. An empty xmlText makes the template file be read, and an empty attachment XML
			// is replaced by an empty Attachments root. Zero process and assignment IDs mean no
			// process or assignment is loaded.
			String theAttachmentXml = "";
			String theWorkflowXml = "";
			String theAttachmentUrlPrefix = "";
			String xmlText = "";
			String theDefaultMarkup = "";
			Guid theSiteId = Guid.Empty;
			Guid theWebId = Guid.Empty;
			long theWorkflowProcessId = 0;
			// This default is kept when there is no reference ID. Otherwise it is replaced by the
			// path for the site's compatibility level. The value prefixes the hierarchy links and
			// the svform.js script source.
			String theLayoutsPath = "/_layouts";
			WFProcess theWorkflowProcess = null;
			WFAssignment theWorkflowAssignment = null;
			String theCopiedXml = null;
			String theUserLoginName = null;
			SPSite theCurrentSite = null;
			SPWeb theCurrentWeb = null;
			
			// Only an existing item (a non-empty reference ID) goes through the access check and
			// the remote load of its stored XML. New forms skip this whole block.
			if(theReferenceId != null && theReferenceId.Length > 0)
			{
				logger.Info("BRANCH: Reference ID is non-null.");
			
				#pragma warning disable 168
				using(SiteWebPair theCurrentSiteWebPair = SVCoreUtility.GetSiteWebPair(theWebUrl))
				#pragma warning restore 168
				{
					SPWeb theCurrentSiteWeb = theCurrentSiteWebPair.Web;
					
					// The layouts path, the login name and the normalized web URL are copied out
					// because the site/web pair is disposed when this using block ends.
					theLayoutsPath = SVCoreUtility.GetLayoutsPath(theCurrentSiteWeb.Site.CompatibilityLevel);
					// theUserLoginName is set only on this path, and the assignment ownership
					// check compares the assignee against it.
					theUserLoginName = theCurrentSiteWeb.CurrentUser.LoginName;
				
					// The web URL is replaced by the web's own Url. Every later GetSiteWebPair
					// call and every generated link is built from this normalized value.
					theWebUrl = theCurrentSiteWeb.Url;
	
	        // If the current user is not privileged on the most recent process for this item, the user must at least be able
	        // to see the item.
				  theWorkflowProcessId = SVUtility.GetLastProcessId(theTransactionContext, theReferenceId, theConfigurationContext);
				  // The privilege check runs only when a last process exists (an ID above zero),
				  // because || short-circuits. Users who are not privileged on that process, or
				  // items with no process, must be able to read the list item under their own
				  // identity. Any exception from that read is logged in full and replaced by the
				  // generic access-denied message, so the caller never sees the underlying cause.
				  if(theWorkflowProcessId <= 0 || !SVUtility.IsUserPrivilegedForProcess(theTransactionContext, theCurrentSiteWeb, theCurrentSiteWeb.CurrentUser.LoginName, theWorkflowProcessId, theConfigurationContext))
				  {
					  logger.Info("BRANCH: User is not privileged.");

					  logger.Info("About to test SharePoint access.");
					  try
					  {
						  SVUtility.GetListItem(theReferenceId, theCurrentSiteWeb);
					  }
					  catch(Exception ex)
					  {
						  logger.Error("Exception thrown: {0}", new Object[] {ex.ToString()});
						  throw new Exception(rm.GetString("Common.AccessDenied"));
					  }
					  logger.Info("Tested SharePoint access.");
				  }
				} // using
				
				// A copy or a resubmit starts without the item's process. With a zero ID, the
				// process fetch below is skipped, the participant loop chooses a process
				// definition from processDefs, and every swimlane gets theNotComplete = false.
				if(copyForm || resubmit)
				{
					logger.Info("BRANCH: Copy form or resubmit is true.");
					theWorkflowProcessId = 0;
				}
				
				logger.Info("About to process remote items.");
				// The anonymous delegate assigns xmlText, theAttachmentXml and
				// theAttachmentUrlPrefix directly. C# closures capture the locals themselves, so
				// these values are visible after the elevated call returns.
				var theCodeToRunElevated = new SPSecurity.CodeToRunElevated(
					delegate() 
					{
						// The web is reopened inside the delegate from the normalized URL because
						// the pair opened by the access check was disposed when its using block
						// ended.
						using(SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWebUrl))
						{
							SPWeb theWeb = theSiteWebPair.Web;

							// Identity logging is diagnostic only. Each lookup has its own empty
							// catch, so a failure to read an identity never stops the load.
							if(logger.IsDebugEnabled)
							{
								try
								{
									logger.Debug("Current Windows Identity: {0}", new Object[] {System.Security.Principal.WindowsIdentity.GetCurrent().Name});
								}
								catch(Exception)
								{
								}
								
								try
								{
									logger.Debug("Current SharePoint Identity: {0}", new Object[] {theWeb.CurrentUser.LoginName});
								}
								catch(Exception)
								{
								}
							}

							logger.Info("About to create RemoteInterfaceFactory.");
							using(RemoteInterfaceFactory theRemoteInterfaceFactory = new RemoteInterfaceFactory())
							{
								// Limit the next two field value calls to the item (by specifying its ID), but get the full
								// value of the field (instead of just the diff).
								logger.Info("About to call GetFieldValues for FormXml.");
								// The one-element list holds the reference ID so the loader
								// returns values for this item only. The same list is reused for
								// both field requests.
								ArrayList theItemIdList = new ArrayList();
								theItemIdList.Add(theReferenceId);
								Object[] theFieldValues = theRemoteInterfaceFactory.Loader.GetFieldValues(theItemIdList, theWeb.Site.ID, theWeb.ID, "FormXml");
								logger.Info("Called GetFieldValues.");

								// The value is taken from element 1 of the result and then from
								// position 1 of that row. A null or empty result leaves xmlText
								// empty, which later sends the method to the template file.
								if(theFieldValues != null && theFieldValues.Length > 0)
								{
									IList theRow = (IList)theFieldValues[1];
									xmlText = (String)theRow[1];
								}
									
								logger.Info("About to call GetFieldValues for AttachmentXml.");
								theFieldValues = theRemoteInterfaceFactory.Loader.GetFieldValues(theItemIdList, theWeb.Site.ID, theWeb.ID, "AttachmentXml");
								logger.Info("Called GetFieldValues.");

								if(theFieldValues != null && theFieldValues.Length > 0)
								{
									IList theRow = (IList)theFieldValues[1];
									theAttachmentXml = (String)theRow[1];
								}

								// Get attachment url prefix.
								try
								{
									// The attachment URL prefix and the validated attachment XML
									// come from the list item read under this identity. If
									// anything in this block throws, only the prefix is fetched
									// through the remote loader, and the attachment XML stays as
									// loaded above, unvalidated.
									logger.Info("About to get the SPListItem.");
									SPListItem theItem = SVUtility.GetListItem(theReferenceId, theWeb);
									logger.Info("Got the SPListItem.");
									
									logger.Info("About to get the attachment URL prefix.");
									theAttachmentUrlPrefix = theItem.Attachments.UrlPrefix;
									logger.Info("Got the attachment URL prefix.");
									
									theAttachmentXml = SVCoreUtility.GetValidatedAttachmentXML(theItem, theAttachmentXml);
								}
								catch(Exception ex)
								{
									logger.Warn("Exception thrown (continuing): {0}", new Object[] {ex.ToString()});
									logger.Info("About to try remote method.");
									theAttachmentUrlPrefix = theRemoteInterfaceFactory.Loader.GetAttachmentUrlPrefix(theWeb.Site.ID, theWeb.ID, theReferenceId);
									logger.Info("Tried remote method.");
								}
								
								if(logger.IsDebugEnabled)
								{
									logger.Debug("Pre-modified attachment URL prefix: {0}", new Object[] {theAttachmentUrlPrefix});
								}
								
								// Test access to the list item with full privileges.
								if(logger.IsDebugEnabled)
								{
									// This nested elevated read only logs the item title at debug
									// level. Its exceptions are logged and ignored, and nothing it
									// does affects the values this method produces.
									logger.Info("About to try with elevated privileges.");
									try
									{
										SPSecurity.CodeToRunElevated theItemCodeToRunElevated = new SPSecurity.CodeToRunElevated(
											delegate() 
											{
												using(SiteWebPair theItemSiteWebPair = SVCoreUtility.GetSiteWebPair(theWebUrl))
												{
													SPWeb theItemWeb = theItemSiteWebPair.Web;

													logger.Info("About to get the SPListItem.");
													SPListItem theElevatedItem = SVUtility.GetListItem(theReferenceId, theItemWeb);
													logger.Info("Got the SPListItem.");
													
													logger.Debug("Title: {0}", new Object[] {theElevatedItem.Title});
												}
											}
										);
										SPSecurity.RunWithElevatedPrivileges(theItemCodeToRunElevated);
										logger.Info("Tried with elevated privileges.");
									}
									catch(Exception ex)
									{
										logger.Info("Exception thrown (continuing): {0}", new Object[] {ex.ToString()});
									}
								}
								
								// The prefix is passed through GetUrlForRequest whichever branch
								// produced it, before it goes into the external form XML.
								theAttachmentUrlPrefix = SVUtility.GetUrlForRequest(theAttachmentUrlPrefix);
							} // using
						} // using
					}
				);
				// Nothing from the remote load is visible to the code below until this call has
				// run the delegate.
				SVCoreUtility.RunWithElevatedPrivileges(theCodeToRunElevated);
				logger.Info("Processed remote items.");
			}

			// A copy keeps the stored XML aside and clears xmlText so the template is loaded next.
			// It also clears the reference ID, so the workflow XML is requested without an item,
			// the hierarchy cases are skipped and SVReferenceId is written empty.
			if(copyForm)
			{
				theCopiedXml = xmlText;
				xmlText = null;
				theReferenceId = null;
			}

			String theCurrentUserLoginName = null;
			String theUserFullName = null;
			String theUserEmailAddress = null;
			String theProcessDO = null;
			String theAssignmentProcessId = String.Empty;
			int theUserId = 0;
		
			logger.Info("About to get current environment.");
			
			#pragma warning disable 168
			// The user's name, email, numeric ID and the site and web GUIDs are taken from the web
			// at theWebUrl. UpdateXml, the participant markup and the configuration lookups read
			// them later.
			using(SiteWebPair theCurrentSiteWebPair = SVCoreUtility.GetSiteWebPair(theWebUrl))
			#pragma warning restore 168
			{
				theCurrentSite = theCurrentSiteWebPair.Site;
				theCurrentWeb = theCurrentSiteWebPair.Web;

				theCurrentUserLoginName = theCurrentWeb.CurrentUser.LoginName;
				theUserFullName = theCurrentWeb.CurrentUser.Name;
				theUserEmailAddress = theCurrentWeb.CurrentUser.Email;
				theUserId = theCurrentWeb.CurrentUser.ID;
				theWebId = theCurrentWeb.ID;
				theSiteId = theCurrentSite.ID;
			} // using
			
			logger.Info("Got current environment.");

			// When nothing was loaded for the item (a new form, a copy, or an empty stored value),
			// the form starts from the template file in the form directory.
			if(xmlText == null || xmlText.Length == 0)
			{
				logger.Info("BRANCH: XML is null.");

				// Read the XML from the local storage.
				var theCodeToRunElevated = new SPSecurity.CodeToRunElevated(
					delegate() { StreamReader sr = File.OpenText(directory + templateFile); xmlText = sr.ReadToEnd(); sr.Close(); }
				);
				SVCoreUtility.RunWithElevatedPrivileges(theCodeToRunElevated);
			}

			// Merge the form XML into the sample data from local storage.
			XmlDocument theBaseXmlDocument = new XmlDocument();
			// The parsed form XML is passed as both of the first two arguments, and the
			// sample-data document is the one serialized afterwards. From here on, xmlText is the
			// text of that sample document rather than the text that was loaded.
			theBaseXmlDocument.LoadXml(xmlText);
			XmlDocument theSampleDataDocument = new XmlDocument();
			String theSampleXmlText = "";
			var theCodeToRunElevated2 = new SPSecurity.CodeToRunElevated(
				delegate() { StreamReader sr = File.OpenText(directory + sampleDataFile); theSampleXmlText = sr.ReadToEnd(); sr.Close(); }
			);
			SVCoreUtility.RunWithElevatedPrivileges(theCodeToRunElevated2);
			theSampleDataDocument.LoadXml(theSampleXmlText);
			CopyXmlDocument(theBaseXmlDocument, theBaseXmlDocument, theSampleDataDocument);
			xmlText = SVUtility.GetString(theSampleDataDocument);
			
			// An empty Attachments root stands in for missing attachment XML, so the later LoadXml
			// calls on it always receive a document.
			if(theAttachmentXml == null || theAttachmentXml.Length == 0)
			{
				theAttachmentXml = "<?xml version=\"1.0\"?><Attachments></Attachments>";
			}
			
			// If no view matches theViewName, theXsl stays an empty string.
			FormView theFormView = formViewCollection.GetView(theViewName);			
			String theXsl = "";
			if(theFormView != null)
			{
				if(theMsxmlVersion == 6)
				{
					theXsl = theFormView.Document6.OuterXml;
				}
				else
				{
					theXsl = theFormView.Document.OuterXml;
				}
			}

			// theProcessControlScripts and theProcessControlNames are filled in step, one entry
			// per swimlane control. The map gets at most one entry, keyed by the final process
			// definition ID, at the end of the participant loop.
			ArrayList theProcessControlScripts = new ArrayList();
			ArrayList theProcessControlNames = new ArrayList();
			Hashtable theProcessIdToProcessControlScriptsMap = new Hashtable();

			// Define the process definition as a variable.
			String theProcessDefinitionId = null;
			WFProcessDef theProcessDefinition = null;

			// Get the metadata and read the sections.
			FormZombie theFormZombie = GetFormZombie(theViewName);

			// Merge the copied form into the sample data, then clear it.
			if(copyForm && theCopiedXml != null)
			{
				XmlDocument theCopiedXmlDocument = new XmlDocument();
				theCopiedXmlDocument.LoadXml(theCopiedXml);
				CopyXmlDocument(theCopiedXmlDocument, theCopiedXmlDocument, theSampleDataDocument);
				ClearForm(theSampleDataDocument);
				xmlText = SVUtility.GetString(theSampleDataDocument);
			}

			// A null assignment ID or "0" yields 0, which means no assignment. Any other string
			// goes through Convert.ToInt64, which throws on non-numeric text.
			long theAssignmentIdValue = 0;
			if(theAssignmentId != null && theAssignmentId != "0")
			{
				theAssignmentIdValue = Convert.ToInt64(theAssignmentId);
			}

			// This wrapper's workflow context serves the workflow XML, the process and assignment
			// lookups, the performer queries and the participant markup. All of them must run
			// before the using block closes.
			using(SVTransactionContextWrapper theTransactionContextWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
			{
				WFContext theWFContext = theTransactionContextWrapper.GetContext();

				// For a new or copied form, theReferenceId is null here, so the workflow XML is
				// requested without an item.
				IWorkflowXmlDataSource theWorkflowXmlDataSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
				theWorkflowXml = theWorkflowXmlDataSource.GetXml(theWFContext, theReferenceId, null, null, WorkflowXmlDataSourceReturnType.All, theConfigurationContext.svDT);

				ArrayList theIncompleteParticipants = new ArrayList();
				// The process already held by the transaction context is reused when its ID
				// matches, which avoids a second fetch. Its definition and the list of incomplete
				// participants drive the swimlane markup.
				if(theWorkflowProcessId != 0)
				{
					logger.Info("Process ID is non-zero.");
					if(theTransactionContext != null && theTransactionContext.Assignment != null && theTransactionContext.Assignment.getProcess() != null && theTransactionContext.Assignment.getProcess().getId() == theWorkflowProcessId)
					{
						theWorkflowProcess = theTransactionContext.Assignment.getProcess();
					}
					else
					{
						theWorkflowProcess = WFProcess.fetch(theWFContext, theWorkflowProcessId, theConfigurationContext.svDT);
					}
					theProcessDefinition = theWorkflowProcess.getDefinition();
					theIncompleteParticipants = SVUtility.GetIncompleteWorkflowParticipants(theWFContext, theWorkflowProcess);
				}

				// The assignment comes from the transaction context when its ID matches, or else
				// is fetched. Its actor must equal the current login name, compared
				// case-insensitively through ToLower, unless the user is a super user. Otherwise
				// access is denied.
				if(theAssignmentIdValue > 0)
				{
					// Get the assignment.
					if(theTransactionContext != null && theTransactionContext.Assignment != null && theTransactionContext.Assignment.getId() == theAssignmentIdValue)
					{
						theWorkflowAssignment = theTransactionContext.Assignment;
					}
					else
					{
						theWorkflowAssignment = WFAssignment.fetch(theWFContext, theAssignmentIdValue, theConfigurationContext.svDT);
					}

					// Ensure ownership.
					if(theWorkflowAssignment.getActor().ToLower() != theUserLoginName.ToLower() && !SVUtility.IsSuperUser(theUserLoginName))
					{
						logger.Warn("Assignee and current user are not the same.  About to throw an exception.");
						throw new Exception(rm.GetString("Common.AccessDenied"));
					}

					// Get the WFActivityDef.
					WFActivityDef theActivityDef = null;
					// The activity definition comes from the assignment's own process definition,
					// looked up by the assignment's internal tag, when that process is loaded.
					// Otherwise it is looked up by assignment ID. Its performer becomes
					// theProcessDO, and the assignment's process ID is kept as a string for
					// swimlane reassignment.
					if(theWorkflowAssignment.getProcess() != null)
					{
						theActivityDef = theWorkflowAssignment.getProcess().getDefinition().getActivityDef(theWorkflowAssignment.getInternalTag());
					}
					else
					{
						theActivityDef = SVUtility.GetActivityDef(theWFContext, theAssignmentIdValue, theConfigurationContext.svDT);
					}
					theProcessDO = theActivityDef.getPerformer();
					theAssignmentProcessId = theWorkflowAssignment.getProcessId().ToString();
				}

				ArrayList theFormWorkflowParticipantControls = theFormZombie.WorkflowParticipantControls;
				int theParticipantControlCount = 0;

				// Get the participants markup for each requested swimlane.
				logger.Info("About to process the Workflow Participant Controls.");
				// The control flags are strings compared with "-1" and "0". Here any UseAt other
				// than "-1", including a missing key, enables the control. Further down, AllowNone
				// is true unless it is "0", while DeferLoading and ReassignSwimLane are true only
				// when they are "-1".
				foreach(Hashtable theControl in theFormWorkflowParticipantControls)
				{
					if((String)theControl["UseAt"] != "-1")
					{
						logger.Info("BRANCH: UseAt is true, so form values will be used.");
					
						String theFormProcessDefinitionName = (String)theControl["ProcessDefinitionName"];
						
						// Without a process, the definition is taken from processDefs by matching
						// the control's name, falling back to the first entry only while none has
						// been chosen yet. A later control whose name matches can therefore
						// replace it. theProcessDefinitionId, however, keeps the value from the
						// first enabled control. An empty processDefs throws
						// NoProcessDefinitionsException.
						if(theWorkflowProcessId == 0)
						{
							if(processDefs != null && processDefs.Length > 0)
							{
								for(int theProcessDefIndex=0; theProcessDefIndex<processDefs.Length; theProcessDefIndex++)
								{
									if(processDefs[theProcessDefIndex].getName() == theFormProcessDefinitionName)
									{
										theProcessDefinition = processDefs[theProcessDefIndex];
										break;
									}
								}
								if(theProcessDefinition == null)
								{
									theProcessDefinition = processDefs[0];
								}
							}
							else
							{
								throw new NoProcessDefinitionsException(rm.GetString("Form.FormDefaultImpl.NoProcessDefinitions"));
							}
						}
						if(theProcessDefinitionId == null)
						{
							theProcessDefinitionId = theProcessDefinition.getId().ToString();
						}
						
						String theSwimLane = (String)theControl["SwimLane"];
						if(theSwimLane != null && theSwimLane.Length > 0)
						{
							logger.Info("Swimlane was non-null.  About to process.");
							
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Swimlane: {0}", new Object[] {theSwimLane});
							}
							
							// The swimlane name goes in as a query parameter. The process
							// definition ID is a number appended to the SQL text.
							Hashtable theQueryParameters = new Hashtable();
							theQueryParameters["@SwimLane"] = theSwimLane;
							Object[] theWFPerformerDefs = ZenteVex.WorkFlow.WFPerformerDef.Query(theWFContext, "select * from WFPERFORMERDEF where name = @SwimLane and procdefid = " + theProcessDefinition.getId(), theQueryParameters);
							
							// Ensure that the lookup works against the right process definition.
							for(int theWFPerformerDefsIndex=0; theWFPerformerDefsIndex<theWFPerformerDefs.Length; theWFPerformerDefsIndex++)
							{
								// Each performer definition returned by the query is tied to the
								// chosen definition object, so the markup generator resolves it
								// against that definition.
								WFPerformerDef theWFPerformerDef = (WFPerformerDef)theWFPerformerDefs[theWFPerformerDefsIndex];
								theWFPerformerDef.setProcessDef(theProcessDefinition);
							}
							
							bool theAllowNone = (String)theControl["AllowNone"] != "0";
							bool theDeferLoadingData = (String)theControl["DeferLoading"] == "-1";
							
							bool theReassignSwimLane = (String)theControl["ReassignSwimLane"] == "-1";
							// When the swimlane is to be reassigned and an assignment supplied a
							// process ID, the swimlane's existing performer data for that process
							// is deleted before the markup is built.
							if(theReassignSwimLane && !String.IsNullOrEmpty(theAssignmentProcessId))
							{
								WFPerformerDef.Delete(theWFContext, theSwimLane, theAssignmentProcessId);
							}
							
							// process these values
							String theSwimLaneBinding = (String)theControl["xd:binding"];
							String theDisplayType = (String)theControl["DisplayType"];
							int theSwimLaneDisplayType = 0;
							// An empty display type or behavior becomes 0. Any other value goes
							// through Convert.ToInt32, which throws on non-numeric text.
							if(theDisplayType != null && theDisplayType.Length > 0)
							{
								theSwimLaneDisplayType = Convert.ToInt32(theDisplayType);
							}
							String theSwimLaneBehavior = (String)theControl["SwimlaneBehavior"];
							int theSwimLaneBehaviorInt = 0;
							if(theSwimLaneBehavior != null && theSwimLaneBehavior.Length > 0)
							{
								theSwimLaneBehaviorInt = Convert.ToInt32(theSwimLaneBehavior);
							}
							
							// Not complete tells whether the swimlane has no incomplete participants.
							bool theNotComplete = true;
							// theNotComplete ends true only for an existing item with a process
							// where no incomplete participant belongs to this swimlane. Example:
							// if the incomplete list holds "Approver" and the swimlane is
							// "Approver", the result is false; for swimlane "Reviewer" it stays
							// true.
							if(theReferenceId != null && theReferenceId.Length > 0 && theWorkflowProcessId != 0)
							{
								logger.Info("Reference ID is non-null and a process exists.");
								
								// Check if there are any incomplete participants belonging to
								// this swimlane.
								logger.Info("About to process the incomplete list.");
								foreach(WFPerformerDef theWFPerformerDef in theIncompleteParticipants)
								{
									if(theWFPerformerDef.getName() == theSwimLane)
									{
										theNotComplete = false;
										break;
									}
								}
								logger.Info("Processed the incomplete list.");
							}
							else
							{
								logger.Info("Complete will be set to false.");
								theNotComplete = false;
							}
							
							// The performer information is fetched for the current process ID (0
							// for a new form). The first entry named after the swimlane supplies
							// the actor list. If no entry matches, null is passed on.
							PerformerInfo[] thePerformerInfos = PerformerInfoFactory.GetPerformerInfos(theWorkflowProcessId, theConfigurationContext);
							IList thePerformerInfoList = null;
							for(int theIndex=0; theIndex<thePerformerInfos.Length; theIndex++)
							{
								PerformerInfo thePerformerInfo = thePerformerInfos[theIndex];
								if(thePerformerInfo.PerformerDefName == theSwimLane)
								{
									thePerformerInfoList = thePerformerInfo.ActorInfos;
									break;
								}
							}
							
							// Now add the requested markup.
							String[] theMarkup = GetPerformerDefMarkup(theTransactionContext, theSwimLane, theWFPerformerDefs, theProcessDefinition, theSiteId, theWebId, theCurrentUserLoginName, theReferenceId, xmlText, theAllowNone, theDeferLoadingData, theReassignSwimLane, theSwimLaneDisplayType, theSwimLaneBehaviorInt, theNotComplete, thePerformerInfoList, theWorkflowProcess, theWorkflowAssignment, theProcessDO, theSwimLane, theSwimLaneBinding, ref theParticipantControlCount, new Hashtable(), theConfigurationContext.svDT, theWFContext);
							// The markup result has three elements. Element 0 is a script function
							// name that is later called as name(). Element 1 is a control name
							// pushed into SVFormWorkflowParticipantSpans. Element 2 is appended to
							// the script text written at the start of the main script block.
							// theParticipantControlCount is passed by ref, so it carries across
							// swimlanes.
							theProcessControlScripts.Add(theMarkup[0]);
							theProcessControlNames.Add(theMarkup[1]);
							theDefaultMarkup += theMarkup[2];
						}
					}
				}
				logger.Info("Processed the Workflow Participant Controls.");
				
				// The entry is removed before it is added because Hashtable.Add throws on a
				// duplicate key.
				if(theProcessDefinition != null)
				{
					if(theProcessIdToProcessControlScriptsMap[theProcessDefinition.getId()] != null)
					{
						theProcessIdToProcessControlScriptsMap.Remove(theProcessDefinition.getId());
					}
					theProcessIdToProcessControlScriptsMap.Add(theProcessDefinition.getId(), theProcessControlScripts);
				}
			} // using
			
			// The configuration read here also supplies the process control XSL name and the two
			// flags written into the page script.
			IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);
			// The fallback path is used only when configuration has no ZenteVexConfigDirectory
			// entry. All attachment and process-control XSL files are read from this directory.
			String theConfigurationDirectory = theConfiguration.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
			
			// Attachment markup.
			Hashtable theAttachmentXslMap = new Hashtable();
			String theNodeMap = "";
			bool theAllowUploads = true;
			// Each attachment control gets one of four localized XSL files, chosen by two flags:
			// AllowUpload ("0" turns uploads off) and IncludeInline (only a present value other
			// than "0" turns it on). The chosen XSL is stored under the control's index.
			if(theFormZombie.AttachmentControls.Count > 0)
			{
				for(int theAttachmentControlsIndex=0; theAttachmentControlsIndex<theFormZombie.AttachmentControls.Count; theAttachmentControlsIndex++)
				{
					Hashtable theAttachmentControl = (Hashtable)theFormZombie.AttachmentControls[theAttachmentControlsIndex];
					theAllowUploads = (String)theAttachmentControl["AllowUpload"] != "0";
					String theTarget = SVUtility.SafeToString(theAttachmentControl["Target"]);
					bool theIncludeInline = false;
					if(theAttachmentControl["IncludeInline"] != null)
					{
						theIncludeInline = (String)theAttachmentControl["IncludeInline"] != "0";
					}
					
					String theAttachmentHtml = null;
					// Build the HTML, replacing the tokens w/ the values as necessary.
					if(theAllowUploads)
					{
						if(theIncludeInline)
						{
							theAttachmentHtml = SVUtility.ReadFile(SVUtility.MakePath(theConfigurationDirectory, SVUtility.GetUICultureFilename("ZenteVexAttachmentControlIncludeInline.xsl")));
							
							// The inline size tokens become attributes, or vanish when the value
							// is empty. Example: InlineWidth "300" turns $svwidth into
							// width="300", while an empty InlineHeight removes $svheight.
							String theInlineWidth = SVUtility.SafeToString((String)theAttachmentControl["InlineWidth"]);
							String theInlineHeight = SVUtility.SafeToString((String)theAttachmentControl["InlineHeight"]);
							
							if(theInlineWidth.Length > 0)
							{
								theInlineWidth = "width=\"" + theInlineWidth + "\"";
							}
							if(theInlineHeight.Length > 0)
							{
								theInlineHeight = "height=\"" + theInlineHeight + "\"";
							}
							
							theAttachmentHtml = theAttachmentHtml.Replace("$svwidth", theInlineWidth);
							theAttachmentHtml = theAttachmentHtml.Replace("$svheight", theInlineHeight);
						}
						else
						{
							theAttachmentHtml = SVUtility.ReadFile(SVUtility.MakePath(theConfigurationDirectory, SVUtility.GetUICultureFilename("ZenteVexAttachmentControl.xsl")));
						}
					}
					else
					{
						if(theIncludeInline)
						{
							// This is the same inline size substitution as in the upload branch,
							// applied to the no-upload inline XSL.
							theAttachmentHtml = SVUtility.ReadFile(SVUtility.MakePath(theConfigurationDirectory, SVUtility.GetUICultureFilename("ZenteVexAttachmentControlNoUploadIncludeInline.xsl")));

							String theInlineWidth = SVUtility.SafeToString((String)theAttachmentControl["InlineWidth"]);
							String theInlineHeight = SVUtility.SafeToString((String)theAttachmentControl["InlineHeight"]);
							
							if(theInlineWidth.Length > 0)
							{
								theInlineWidth = "width=\"" + theInlineWidth + "\"";
							}
							if(theInlineHeight.Length > 0)
							{
								theInlineHeight = "height=\"" + theInlineHeight + "\"";
							}
							
							theAttachmentHtml = theAttachmentHtml.Replace("$svwidth", theInlineWidth);
							theAttachmentHtml = theAttachmentHtml.Replace("$svheight", theInlineHeight);
						}
						else
						{
							theAttachmentHtml = SVUtility.ReadFile(SVUtility.MakePath(theConfigurationDirectory, SVUtility.GetUICultureFilename("ZenteVexAttachmentControlNoUpload.xsl")));
						}
					}
					
					// The svtarget token becomes the control's Target value, or is removed when
					// the target is empty.
					if(theTarget.Length > 0)
					{
						theAttachmentHtml = theAttachmentHtml.Replace("svtarget", theTarget);
					}
					else
					{
						theAttachmentHtml = theAttachmentHtml.Replace("svtarget", "");
					}
					
					// Place the markup in a hashtable so that it is made available to the client.
					theAttachmentXslMap[theAttachmentControlsIndex.ToString()] = theAttachmentHtml;

					// The key is the control's position as a string, and the same key names the
					// hidden input _attachmentxsl_<index> in the output.
					String theAttachmentBinding = (String)theAttachmentControl["xd:binding"];

					// Create a map of attachment bindings to attachment indexes, so that existing
					// attachment XML is maintained when saving.
					XmlDocument theAttachmentXmlDocument = new XmlDocument();
					// The attachment XML is parsed again for each control. Every Attachment node
					// with this control's binding adds binding=index, so binding my:files with
					// Index 0 and 2 adds "my:files=0,my:files=2,", trailing comma included.
					theAttachmentXmlDocument.LoadXml(theAttachmentXml);
					XmlNodeList theAttachmentNodes = theAttachmentXmlDocument.SelectNodes("//Attachment[@Binding='" + theAttachmentBinding + "']");
					foreach(XmlNode theAttachmentNode in theAttachmentNodes)
					{
						String theAttachmentNodeIndex = theAttachmentNode.Attributes["Index"].Value;
						theNodeMap += theAttachmentBinding + "=" + theAttachmentNodeIndex + ",";
					}
				}
			}
			
			// Render the process control markup.
			String theProcessControlXslFilename = SVUtility.GetUICultureFilename(theConfiguration.GetValue("ProcessControlXsl", "ZenteVexProcessControl.xsl"));
			// The process control XSL file name can be overridden in configuration and is
			// localized, like the attachment files, then read from the configuration directory.
			String theProcessControlHtml = SVUtility.ReadFile(SVUtility.MakePath(theConfigurationDirectory, theProcessControlXslFilename));

			String theManifestXml = "";
			// The manifest is read from the form directory under elevation and is written later,
			// unencoded, inside an XML island.
			var theCodeToRunElevated3 = new SPSecurity.CodeToRunElevated(
				delegate() { theManifestXml = SVUtility.ReadFile(SVUtility.MakePath(directory, "manifest.xsf")); }
			);
			SVCoreUtility.RunWithElevatedPrivileges(theCodeToRunElevated3);
						
			// Ensure that the allow deletions and hide existing properties are on the attachments.
			if(theFormZombie.AttachmentControls.Count > 0)
			{
				// Attachment nodes are marked AllowDeletion="1" or HideExisting="1" when their
				// control's flag is exactly "-1". The attachment XML is serialized again only when
				// attachment controls exist.
				XmlDocument theAttachmentXmlDocument = new XmlDocument();
				theAttachmentXmlDocument.LoadXml(theAttachmentXml);
				
				for(int theAttachmentControlIndex=0; theAttachmentControlIndex<theFormZombie.AttachmentControls.Count; theAttachmentControlIndex++)
				{
					Hashtable theAttachmentControl = (Hashtable)theFormZombie.AttachmentControls[theAttachmentControlIndex];
					bool theAllowAttachmentDeletions = (String)theAttachmentControl["AllowDeletion"] == "-1";
					if(theAllowAttachmentDeletions)
					{
						String theBinding = (String)theAttachmentControl["xd:binding"];
						XmlNodeList theAttachmentNodes = theAttachmentXmlDocument.SelectNodes("//Attachment[@Binding='" + theBinding + "']");
						foreach(XmlNode theAttachmentNode in theAttachmentNodes)
						{
							XmlAttribute theAttachmentDeletionAttribute = theAttachmentXmlDocument.CreateAttribute("AllowDeletion");
							theAttachmentDeletionAttribute.Value = "1";
							theAttachmentNode.Attributes.Append(theAttachmentDeletionAttribute);
						}
					}
				
					bool theHideExisting = (String)theAttachmentControl["HideExisting"] == "-1";
					if(theHideExisting)
					{
						String theBinding = (String)theAttachmentControl["xd:binding"];
						XmlNodeList theAttachmentNodes = theAttachmentXmlDocument.SelectNodes("//Attachment[@Binding='" + theBinding + "']");
						foreach(XmlNode theAttachmentNode in theAttachmentNodes)
						{
							XmlAttribute theHideExistingAttribute = theAttachmentXmlDocument.CreateAttribute("HideExisting");
							theHideExistingAttribute.Value = "1";
							theAttachmentNode.Attributes.Append(theHideExistingAttribute);
						}
					}
				}
				
				theAttachmentXml = SVUtility.GetString(theAttachmentXmlDocument);
			}
			
			// The external form XML combines the attachment XML, the URL prefix, the workflow XML
			// and the process ID, and is emitted as its own hidden input.
			String theExternalFormXml = FormUtility.GetExternalFormXml(theAttachmentXml, theAttachmentUrlPrefix, theWorkflowXml, theWorkflowProcessId);

			// UpdateXml runs only without pre-formed XML. Its output is what the hierarchy lookups
			// and the hidden-field tokens work on.
			if(theAlreadyFormedXml == null)
			{
				xmlText = UpdateXml(theTransactionContext, theWebUrl, xmlText, theFormReferenceId, theReferenceId, theUserFullName, theCurrentUserLoginName, theUserEmailAddress, theUserId, theViewName, theParentProcessId, true, true, includeExternalDataSources, theAssignmentIdValue, theConfigurationContext, theKeyValuePairs);
			}
			
			// Build the related forms/related form hierarchy.
			XmlDocument theXslDocument = new XmlDocument();
			// Every edit below (delegator select, hierarchy links) goes into this parsed view XSL,
			// which is serialized once afterwards.
			theXslDocument.LoadXml(theXsl);
			System.Xml.XmlNamespaceManager theNamespaceManager = FormUtility.LoadXmlNamespace(theXslDocument);
			
			// Add the form completion delegator markup in all cases.
			String theDelegatorJavascript = "";
			XmlNode theSpanNode = theXslDocument.SelectSingleNode("//span[@id='svformcompletiondelegateplaceholder']", theNamespaceManager);
			if(theSpanNode != null)
			{
				// Add the SELECT.
				SPWeb theWeb = SPControl.GetContextWeb(HttpContext.Current);
				// The login name is read from the request's context web before the delegate runs.
				// The delegate reopens the web by site and web ID and uses it only to list users.
				String theCurrentLoginName = theWeb.CurrentUser.LoginName;
				var theCodeToRunElevated0 = new SPSecurity.CodeToRunElevated(
					delegate()
					{
						ArrayList theUsers = new ArrayList();
						using(SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
						{
							SPWeb theLocalWeb = theSiteWebPair.Web;

							// Users come from the web's user list and from every group, domain
							// groups excluded. Keying by login name collapses a user found in
							// several places into a single option.
							Hashtable theUserMap = new Hashtable();
							foreach(SPUser theUser in theLocalWeb.Users)
							{
								if(!theUser.IsDomainGroup)
								{
									theUserMap[theUser.LoginName] = theUser;
								}
							}
							
							SPGroupCollection theGroups = theLocalWeb.Groups;
							foreach(SPGroup theGroup in theGroups)
							{
								foreach(SPUser theUser in theGroup.Users)
								{
									if(!theUser.IsDomainGroup)
									{
										theUserMap[theUser.LoginName] = theUser;
									}
								}
							}

							// Build the sorted list of users.
							theUsers.AddRange(theUserMap.Values);
							theUsers.Sort(new UserComparer());
						}

						// The select is built inside the delegate because it needs the sorted
						// users. It is appended directly into the XSL placeholder span.
						XmlNode theSelectNode = theXslDocument.CreateElement("select");
						XmlAttribute theAttribute0 = theXslDocument.CreateAttribute("name");
						theAttribute0.Value = "SVFormCompletionDelegator";
						theSelectNode.Attributes.Append(theAttribute0);
						XmlAttribute theAttribute1 = theXslDocument.CreateAttribute("id");
						theAttribute1.Value = "SVFormCompletionDelegator";
						theSelectNode.Attributes.Append(theAttribute1);
						XmlAttribute theAttribute2 = theXslDocument.CreateAttribute("onchange");
						theAttribute2.Value = "javascript:SVOnChangeDelegator(this);";
						theSelectNode.Attributes.Append(theAttribute2);

						foreach(SPUser theUser in theUsers)
						{
							XmlNode theOptionNode = theXslDocument.CreateElement("option");
							XmlAttribute theAttribute3 = theXslDocument.CreateAttribute("value");
							theAttribute3.Value = theUser.LoginName;
							theOptionNode.Attributes.Append(theAttribute3);
							// Only the option whose login name equals the requesting user's is
							// marked selected.
							if(theCurrentLoginName == theUser.LoginName)
							{
								// Pre-select the current user.
								theAttribute3 = theXslDocument.CreateAttribute("selected");
								theAttribute3.Value = "selected";
								theOptionNode.Attributes.Append(theAttribute3);
							}
							theOptionNode.InnerText = theUser.Name;
							theSelectNode.AppendChild(theOptionNode);
						}
						
						theSpanNode.AppendChild(theSelectNode);
						
						// The generated handler swaps validators. Choosing another user saves
						// SVValidators into SVValidatorsSave and replaces it with an empty array.
						// Choosing the current user again restores the saved set. The login name
						// is script-encoded before it is embedded.
						theDelegatorJavascript = "\r\n<script language=\"javascript\">\r\nfunction SVOnChangeDelegator(select)\r\n{\r\n  var theSelectedDelegator = select.options[select.options.selectedIndex].value;\r\n  if(theSelectedDelegator == \"" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theCurrentLoginName ?? String.Empty) + "\")\r\n  {\r\n    if(SVValidatorsSave != null)\r\n    {\r\n      SVValidators = SVValidatorsSave;\r\n      SVValidatorsSave = null;\r\n    }\r\n  }\r\n  else\r\n  {\r\n    if(SVValidatorsSave == null)\r\n    {\r\n      SVValidatorsSave = SVValidators;\r\n      SVValidators = new Array();\r\n    }\r\n  }\r\n}\r\n</script>\r\n";
					}
				);
				SVCoreUtility.RunWithElevatedPrivileges(theCodeToRunElevated0);
			}
			
			// This gives us a better representation of the form, when it is saved, than simply updating the form.
			XmlDocument theUpdatedFormXmlDocument = new XmlDocument();
			// The final form XML is parsed once here, with its namespace manager. The hierarchy
			// lookups read bound fields from it, and the hidden-field step rewrites its nodes.
			theUpdatedFormXmlDocument.LoadXml(xmlText);
			System.Xml.XmlNamespaceManager theFormXmlNamespaceManager = FormUtility.LoadXmlNamespace(theUpdatedFormXmlDocument);
			ArrayList theHierarchyControls = theFormZombie.FormHierarchyControls;
			IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
			IFormSource theFormSource = theFormSourceFactory.GetFormSource(theWebUrl);
			// Each span carrying this fixed id has an index attribute that selects its entry in
			// FormHierarchyControls. A missing index attribute or an out-of-range index throws.
			XmlNodeList theHierarchySpanNodes = theXslDocument.SelectNodes("//span[@id='8bfba442-5af0-4487-836a-a400b9c749c9']", theNamespaceManager);
			foreach(XmlNode theHierarchySpanNode in theHierarchySpanNodes)
			{
				logger.Info("Processing form hierarchy span.");
				int theHierarchyIndex = Convert.ToInt32(theHierarchySpanNode.Attributes["index"].Value);
				if(logger.IsDebugEnabled)
				{
					logger.Debug("Index: {0}", new Object[] {theHierarchyIndex});
				}
				Hashtable theHierarchyControl = (Hashtable)theHierarchyControls[theHierarchyIndex];
				if(logger.IsDebugEnabled)
				{
					logger.Debug("Form Hashtable:");
					foreach(Object theKey in theHierarchyControl.Keys)
					{
						logger.Debug("{0}: {1}", new Object[] {theKey, theHierarchyControl[theKey]});
					}
				}

				// Both case 1 and case 2 use the theLink and theLink name values.
				String theLink = null;
				ArrayList theChildLinks = new ArrayList();
				String theLinkName = null;
				String theImageUrl = null;
				String theInheritanceLabel = (String)theHierarchyControl["InheritanceLabel"];
				bool theNewWindow = (String)theHierarchyControl["NewWindow"] != "0";
				// A missing ShowParent or NewWindow key counts as true, because a null string is
				// not equal to "0".
				if((String)theHierarchyControl["ShowParent"] != "0")
				{
					logger.Info("ShowParent is true.");

					WFProcess theReferencedWorkflowProcess = null;

					//
					// Case 1:
					// If ShowParent is true, find the parent workflow for the reference id
					// in context, and make a link to the parent form.
					//
					if(theReferenceId != null && theReferenceId.Length > 0)
					{
						logger.Info("The reference id is valid.");
						
						// The item's first process gives the parent process ID, which overwrites
						// the parameter. The parent definition's Context2 and Context are used as
						// the site and web IDs, in the same order as the site and web IDs at the
						// delegator lookup. The link opens the parent form with the child binding
						// as SVChildFieldXPath.
						using(ContextWrapper theTransactionContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
						{
							WFContext theWFContext = theTransactionContextWrapper.GetContext();
							
							// Attempt to get the parent process id.
							Object[] theReferencedWorkflowProcesses = WFProcess.QueryByReferenceId(theWFContext, theReferenceId, theConfigurationContext.svDT);
							if(theReferencedWorkflowProcesses != null && theReferencedWorkflowProcesses.Length > 0)
							{
								logger.Info("The reference id is associated with a process.");
								theReferencedWorkflowProcess = (WFProcess)theReferencedWorkflowProcesses[0];
								theParentProcessId = theReferencedWorkflowProcess.getParentProcessId();
								if(theParentProcessId != 0)
								{
									logger.Info("The parent process id is valid.");
									
									if(logger.IsDebugEnabled)
									{
										logger.Debug("Parent Process Id: {0}", new Object[] {theParentProcessId});
									}

									WFProcess theParentWorkflowProcess = WFProcess.fetch(theWFContext, theParentProcessId, theConfigurationContext.svDT);
									if(theParentWorkflowProcess != null)
									{
										logger.Info("The parent process id was used to retrieve a parent process.");
										
										String theParentReferenceId = theParentWorkflowProcess.getReferenceId();
										if(logger.IsDebugEnabled)
										{
											logger.Debug("Parent reference id: {0}", new Object[] {theParentReferenceId});
										}
										
										FormInfo theParentProcessInfo = FormUtility.GetFormInfo(theParentWorkflowProcess.getDefinition().getContext2(), theParentWorkflowProcess.getDefinition().getContext(), theParentWorkflowProcess.getReferenceId());
									
										#pragma warning disable 168
										using(SiteWebPair theCurrentParentSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(theParentWorkflowProcess.getDefinition().getContext2()), new Guid(theParentWorkflowProcess.getDefinition().getContext())))
										#pragma warning restore 168
										{
											SPWeb theCurrentParentWeb = theCurrentParentSiteWebPair.Web;
											String theUserLoginName0 = theCurrentParentWeb.CurrentUser.LoginName;
											Object[] theWFAssignments = WFAssignment.QueryByReferenceIdAndActor(theWFContext, theParentReferenceId, theUserLoginName0, theConfigurationContext.svDT);

											theLink = theWebUrl + theLayoutsPath + "/fill_out_form.zentevex.aspx?SVFormReference=" + theParentProcessInfo.Id.GetStringIdentifier() + "&SVLibraryName=" + SPEncode.UrlEncode(theParentProcessInfo.Name) + "&ReferenceId=" + theParentReferenceId + "&ListName=" + SPEncode.UrlEncode(theParentProcessInfo.Name) + "&SVChildFieldXPath=" + theHierarchyControl["xd:binding"] + "&Source=" + SPEncode.UrlEncode(theWebUrl);

											// An assignment held by the current user on the parent
											// item shows the running-process image and passes the
											// first assignment's ID. Otherwise the
											// completed-process image is shown and the parent form
											// opens read-only.
											if(theWFAssignments != null && theWFAssignments.Length > 0)
											{
												theImageUrl = "zentevex_running_process.gif";

												// Pass in the assignment id.
												theLink += "&AssignmentId=" + ((WFAssignment)theWFAssignments[0]).getId();
											}
											else
											{
												theImageUrl = "zentevex_completed_process.gif";
												
												// Make this form read-only.
												theLink += "&SVReadOnly=1";
											}

											// Every generated hierarchy link goes through
											// AddNoCacheArgument after its query string is
											// complete.
											theLink = SVUtility.AddNoCacheArgument(theLink);
											
											theLinkName = theParentWorkflowProcess.getName();
										} // using
									}
								}
							}
						} // using
					}
				}
				else
				{
					logger.Info("ShowParent is false.");

					//
					// Case 2:
					// If ShowParent is false, and the bound field holds a reference id, link to the
					// form of that reference id (its workflow form, or the saved form).
					// Otherwise, link to a new form as dictated by the form name, passing along the
					// current process.
					//
					String theFormName = (String)theHierarchyControl["FormName"];
					
					if(logger.IsDebugEnabled)
					{
						logger.Debug("FormName: {0}", new Object[] {theFormName});
					}
					
					if(theFormName != null && theFormName.Length > 0)
					{
						if(theReferenceId != null && theReferenceId.Length > 0)
						{
							logger.Info("The reference id is valid.");

							using(ContextWrapper theTransactionContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
							{
								WFContext theWFContext = theTransactionContextWrapper.GetContext();

								// Case 2 requires a binding, and a missing or empty one throws the
								// formatted binding error naming the form. The bound node must
								// exist in the updated form XML, because its InnerText is read
								// without a null check.
								if(theHierarchyControl["xd:binding"] == null || ((String)theHierarchyControl["xd:binding"]).Length == 0)
								{
									String theExceptionMessage = String.Format(rm.GetString("Form.FormDefaultImpl.BindingError"), theFormName);
									throw new Exception(theExceptionMessage);
								}
							
								String theXPathMod = (String)theHierarchyControl["xd:binding"];
								
								XmlNode theFormReferenceIdNode = theUpdatedFormXmlDocument.SelectSingleNode("//" + theXPathMod, theFormXmlNamespaceManager);
								String theFieldReferenceId = theFormReferenceIdNode.InnerText;
								if(theFieldReferenceId != null && theFieldReferenceId.Length > 0)
								{
									// Single quotes in the field's reference ID are doubled before
									// the ID is embedded in the query filter.
									Object[] theWFProcesses0 = WFProcess.QueryAll(theWFContext, "ReferenceId = '" + theFieldReferenceId.Replace("'", "''") + "'", theConfigurationContext.svDT);
									if(theWFProcesses0 != null && theWFProcesses0.Length > 0)
									{
										WFProcess thePreviousWorkflowProcess = (WFProcess)theWFProcesses0[0];

										#pragma warning disable 168
										using(SiteWebPair theCurrentParentSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(thePreviousWorkflowProcess.getDefinition().getContext2()), new Guid(thePreviousWorkflowProcess.getDefinition().getContext())))
										#pragma warning restore 168
										{
											SPWeb theCurrentParentWeb = theCurrentParentSiteWebPair.Web;
											
											String theUserLoginName0 = theCurrentParentWeb.CurrentUser.LoginName;
											Object[] theWFAssignments = WFAssignment.QueryByReferenceIdAndActor(theWFContext, thePreviousWorkflowProcess.getReferenceId(), theUserLoginName0, theConfigurationContext.svDT);
											
											FormInfo theFormInfo = FormUtility.GetFormInfo(thePreviousWorkflowProcess.getDefinition().getContext2(), thePreviousWorkflowProcess.getDefinition().getContext(), thePreviousWorkflowProcess.getReferenceId());

											String theFormLink = theWebUrl + theLayoutsPath + "/fill_out_form.zentevex.aspx?SVFormReference=" + theFormInfo.Id.GetStringIdentifier() + "&SVLibraryName=" + SPEncode.UrlEncode(theFormInfo.Name) + "&ReferenceId=" + thePreviousWorkflowProcess.getReferenceId() + "&ListName=" + SPEncode.UrlEncode(theFormInfo.Name) + "&SVInheritanceLabel=" + theInheritanceLabel + "&Source=" + SPEncode.UrlEncode(theWebUrl);

											// With no assignment for the current user, the image
											// reflects the process state: completed for Completed,
											// running for any other state. The form opens
											// read-only in both cases.
											if(theWFAssignments != null && theWFAssignments.Length > 0)
											{
												theImageUrl = "zentevex_running_process.gif";
												
												// Pass in the assignment id.
												theFormLink += "&AssignmentId=" + ((WFAssignment)theWFAssignments[0]).getId();
											}
											else
											{
												// Check the state for complete.
												WFProcessState theProcessState = thePreviousWorkflowProcess.getStatus();
												if(theProcessState == WFProcessState.Completed)
												{
													theImageUrl = "zentevex_completed_process.gif";
												}
												else
												{
													theImageUrl = "zentevex_running_process.gif";
												}

												// Make this form read-only.
												theFormLink += "&SVReadOnly=1";
											}

											theFormLink = SVUtility.AddNoCacheArgument(theFormLink);
											
											theLinkName = thePreviousWorkflowProcess.getName();
											
											// This branch fills theChildLinks and leaves theLink
											// null. The link is therefore drawn by the child-link
											// loop, after a line break, instead of as the main
											// anchor.
											theChildLinks.Add(new Object[] {thePreviousWorkflowProcess.getName(), theFormLink});
										} // using
									} 
									else
									{
										// In the event that the form already exists in the SharePoint library, link to the saved form.
										WFProcess theReferenceWorkflowProcess = (WFProcess)WFProcess.QueryByReferenceId(theWFContext, theReferenceId, theConfigurationContext.svDT)[0];
										
										#pragma warning disable 168
										// When no process has the field's reference ID, the site
										// and web come from the current item's first process, and
										// the saved-form link points at the field's reference ID.
										using(SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(theReferenceWorkflowProcess.getDefinition().getContext2()), new Guid(theReferenceWorkflowProcess.getDefinition().getContext())))
										#pragma warning restore 168
										{
											SPSite theSite = theSiteWebPair.Site;
											SPWeb theWeb = theSiteWebPair.Web;

											FormInfo theFormInfo = FormUtility.GetFormInfo(theSite.ID.ToString(), theWeb.ID.ToString(), theFieldReferenceId);
											String theSavedFormLink = theWebUrl + theLayoutsPath + "/fill_out_form.zentevex.aspx?SVFormReference=" + theFormInfo.Id.GetStringIdentifier() + "&SVLibraryName=" + SPEncode.UrlEncode(theFormInfo.Name) + "&ReferenceId=" + theFieldReferenceId + "&ListName=" + SPEncode.UrlEncode(theFormInfo.Name) + "&SVInheritanceLabel=" + theInheritanceLabel + "&Source=" + SPEncode.UrlEncode(theWebUrl);
											theImageUrl = "zentevex_saved_form.gif";
											theLinkName = "Saved Form";

											theSavedFormLink = SVUtility.AddNoCacheArgument(theSavedFormLink);
											
											theChildLinks.Add(new Object[] {"Saved Form", theSavedFormLink});
										} // using
									}
								}
								else
								{
									// An empty bound field offers a new child form. The current
									// item's process ID is passed as SVParentProcessId so the new
									// form can link back to it.
									Object[] theWFProcesses1 = WFProcess.QueryByReferenceId(theWFContext, theReferenceId, theConfigurationContext.svDT);
									WFProcess theWorkflowProcess2 = (WFProcess)theWFProcesses1[0];
									
									logger.Info("About to get the form '{0}'.", new Object[] {theFormName});
									IForm theForm = theFormSource.GetForm(theConfigurationContext, theFormName);
									logger.Info("Got the form.");
									FormIdentifier theFormIdentifier = theForm.GetFormIdentifier();
									theLink = theWebUrl + theLayoutsPath + "/fill_out_form.zentevex.aspx?SVFormReference=" + theFormIdentifier.GetStringIdentifier() + "&SVParentProcessId=" + theWorkflowProcess2.getId() + "&SVInheritanceLabel=" + theInheritanceLabel + "&SVLibraryName=" + SPEncode.UrlEncode(theFormName) + "&SVChildFieldXPath=" + theHierarchyControl["xd:binding"] + "&Source=" + SPEncode.UrlEncode(theWebUrl);
									
									theLink = SVUtility.AddNoCacheArgument(theLink);
									
									theLinkName = "New " + theFormName;
									theImageUrl = "zentevex_new_form_large.png";
								}
							} // using
						}
					}
				}
				
				// The main anchor is added only when both the link and its name are non-empty.
				// Image sources always use the fixed /_layouts/images/ path, not theLayoutsPath.
				if(theLink != null && theLink.Length > 0 && theLinkName != null && theLinkName.Length > 0)
				{
					logger.Info("Both the link and form name are valid.");
					
					if(logger.IsDebugEnabled)
					{
						logger.Debug("New Link: {0}", new Object[] {theLink});
					}
				
					logger.Info("About to create the link to a new sub-form.");
					XmlNode theAnchorNode = theXslDocument.CreateElement("a");
					XmlAttribute theAttribute0 = theXslDocument.CreateAttribute("href");
					theAttribute0.Value = theLink;
					theAnchorNode.Attributes.Append(theAttribute0);
					
					if(theNewWindow)
					{
						theAttribute0 = theXslDocument.CreateAttribute("target");
						theAttribute0.Value = "_blank";
						theAnchorNode.Attributes.Append(theAttribute0);
					}
					
					XmlNode theImageNode = theXslDocument.CreateElement("img");
					XmlAttribute theAttribute1 = theXslDocument.CreateAttribute("alt");
					theAttribute1.Value = theLinkName;
					theImageNode.Attributes.Append(theAttribute1);
					XmlAttribute theAttribute2 = theXslDocument.CreateAttribute("src");
					theAttribute2.Value = "/_layouts/images/" + theImageUrl;
					theImageNode.Attributes.Append(theAttribute2);
					XmlAttribute theAttribute3 = theXslDocument.CreateAttribute("border");
					theAttribute3.Value = "0";
					theImageNode.Attributes.Append(theAttribute3);
					
					theAnchorNode.AppendChild(theImageNode);
					
					theHierarchySpanNode.AppendChild(theAnchorNode);
				}
				
				// Each child link is preceded by a br element and reuses the span's shared image
				// and link name. The alt attribute is left out only when the name is null.
				if(theChildLinks.Count > 0)
				{
					logger.Info("Child links exist.");
					
					foreach(Object[] theChildLink in theChildLinks)
					{
						String theChildLinkTarget = (String)theChildLink[1];
						
						XmlNode theBreakNode = theXslDocument.CreateElement("br");
						theHierarchySpanNode.AppendChild(theBreakNode);
						
						XmlNode theOtherAnchorNode = theXslDocument.CreateElement("a");
						XmlAttribute theOtherAttribute0 = theXslDocument.CreateAttribute("href");
						theOtherAttribute0.Value = theChildLinkTarget;
						theOtherAnchorNode.Attributes.Append(theOtherAttribute0);
						
						if(theNewWindow)
						{
							theOtherAttribute0 = theXslDocument.CreateAttribute("target");
							theOtherAttribute0.Value = "_blank";
							theOtherAnchorNode.Attributes.Append(theOtherAttribute0);
						}
						
						XmlNode theOtherImageNode = theXslDocument.CreateElement("img");
						if(theLinkName != null)
						{
							XmlAttribute theOtherAttribute1 = theXslDocument.CreateAttribute("alt");
							theOtherAttribute1.Value = theLinkName;
							theOtherImageNode.Attributes.Append(theOtherAttribute1);
						}
						XmlAttribute theOtherAttribute2 = theXslDocument.CreateAttribute("src");
						theOtherAttribute2.Value = "/_layouts/images/" + theImageUrl;
						theOtherImageNode.Attributes.Append(theOtherAttribute2);
						XmlAttribute theOtherAttribute3 = theXslDocument.CreateAttribute("border");
						theOtherAttribute3.Value = "0";
						theOtherImageNode.Attributes.Append(theOtherAttribute3);
						
						theOtherAnchorNode.AppendChild(theOtherImageNode);
						
						theHierarchySpanNode.AppendChild(theOtherAnchorNode);
					}
				}
			}

			// A required field is kept only if the view has a control for it. Trace for
			// "my:a/my:b/my:c": the loop first tests "my:b/my:c", then "my:c", then tests "my:c"
			// again as the final pass. So the full path is tested only when it has no slash. This
			// first search does not check whether the control is editable.
			ArrayList theNonBlankFields = new ArrayList();
			foreach(String theFormNonBlankField in theFormZombie.NonBlankFields)
			{
				String theFieldBinding = theFormNonBlankField;
				
				bool theFoundFlag = false;
				
				// Strip off the leading elements until a binding is found.
				while(theFieldBinding.Length > 0)
				{
					bool theFinalFlag = false;
					int theIndexOfSlash = theFieldBinding.IndexOf("/");
					if(theIndexOfSlash != -1)
					{
						theFieldBinding = theFieldBinding.Substring(theIndexOfSlash + 1);
					}
					else
					{
						theFinalFlag = true;
					}
					
					XmlNodeList theNodes = theXslDocument.SelectNodes("//*[@xd:binding='" + theFieldBinding + "']", theNamespaceManager);
					if(theNodes.Count > 0)
					{
						theFoundFlag = true;
					}
					
					if(theFoundFlag || theFinalFlag)
					{
						break;
					}
				}
				
				// Didn't find the specific xpath, now check for the last element.
				if(!theFoundFlag)
				{
					// The fallback matches any element whose binding ends with the last path
					// segment, using the substring and string-length idiom. It counts only an
					// editable match: xd:disableEditing missing, or "no" or "false" in any case.
					theFieldBinding = theFormNonBlankField;
					if(theFieldBinding.LastIndexOf("/") != -1)
					{
						theFieldBinding = theFieldBinding.Substring(theFieldBinding.LastIndexOf("/") + 1);
					}
					XmlNodeList theNodes = theXslDocument.SelectNodes("//*[substring(@xd:binding, string-length(@xd:binding) - string-length('" + theFieldBinding + "') + 1) = '" + theFieldBinding + "']", theNamespaceManager);
					if(theNodes.Count > 0)
					{
						foreach(XmlNode theNode in theNodes)
						{
							if(theNode.Attributes["xd:disableEditing"] == null || theNode.Attributes["xd:disableEditing"].Value.ToLower() == "no" || theNode.Attributes["xd:disableEditing"].Value.ToLower() == "false")
							{
								theFoundFlag = true;
								break;
							}
						}
					}
				}
				
				if(theFoundFlag)
				{
					theNonBlankFields.Add(theFormNonBlankField);
				}
			}

			// This serialized XSL includes the delegator select and the hierarchy links. It feeds
			// the Auto hidden-field scan, the emitted _xsl input and the return value.
			String theUpdatedXsl = SVUtility.GetString(theXslDocument);

			String theNonBlankList = String.Join(",", (String[])theNonBlankFields.ToArray(typeof(String)));

			Hashtable theFieldTokenMap = new Hashtable();
			// Example: MyPrefix "my" gives "my:". Hidden field names are stored without it and get
			// it added back for the XPath lookup.
			String theMyPrefix = theFormZombie.MyPrefix + ":";
			
			// Replace the values of the fields hidden for the assignment with tokens.
			if(theAssignmentIdValue > 0)
			{
				// An assignment's activity selects which field values are replaced by tokens. Auto
				// takes every form element not referenced in the XSL. List takes the
				// comma-separated names, trimmed and without the prefix, so " my:salary , bonus"
				// becomes salary and bonus. None changes nothing.
				WFActivityDef theActivityDef = null;
				if(theTransactionContext != null && theTransactionContext.Assignment != null && theTransactionContext.Assignment.getProcess() != null && Convert.ToInt64(theAssignmentId) == theTransactionContext.Assignment.getId())
				{
					theActivityDef = theTransactionContext.Assignment.getProcess().getDefinition().getActivityDef(theTransactionContext.Assignment.getInternalTag());
				}
				else
				{
					theActivityDef = SVUtility.GetActivityDef(theTransactionContext, Convert.ToInt64(theAssignmentId), theConfigurationContext);
				}
				
				ArrayList theFieldsHint = new ArrayList();
				switch(theActivityDef.getHiddenFieldType())
				{
					// Auto
					case WFHiddenFieldType.Auto:
						// Retrieve an ArrayList of fields referenced in the XSL.
						ArrayList theReferencedFields = GetReferencedFields(theFormZombie.MyPrefix, theUpdatedXsl);
						
						// Add all fields.
						Hashtable theWrittenFields = new Hashtable();
						// The hashtable works as a set. Example: elements a, b and c with only b
						// referenced in the XSL leave a and c as the fields to hide.
						for(int theFieldIndex=0, theFieldsLength=theFormZombie.Elements.Length; theFieldIndex<theFieldsLength; theFieldIndex++)
						{
							theWrittenFields[theFormZombie.Elements[theFieldIndex].ToString()] = 1;
						}
						
						// Eliminate referenced fields.
						for(int theFieldIndex=0, theFieldsLength=theReferencedFields.Count; theFieldIndex<theFieldsLength; theFieldIndex++)
						{
							theWrittenFields.Remove(theReferencedFields[theFieldIndex].ToString());
						}
						
						theFieldsHint.AddRange(theWrittenFields.Keys);

						break;
					// Custom
					case WFHiddenFieldType.List:
						if(theActivityDef.getHiddenFields().Length > 0)
						{
							String[] theHiddenFieldNames = theActivityDef.getHiddenFields().Split(',');
							theHiddenFieldNames = SVCoreUtility.TrimStrings(theHiddenFieldNames);
							for(int theIndex=0, theLength=theHiddenFieldNames.Length; theIndex<theLength; theIndex++)
							{
								theHiddenFieldNames[theIndex] = theHiddenFieldNames[theIndex].Trim();
								if(theHiddenFieldNames[theIndex].StartsWith(theMyPrefix))
								{
									theHiddenFieldNames[theIndex] = theHiddenFieldNames[theIndex].Substring(theMyPrefix.Length);
								}
							}
							theFieldsHint.AddRange(theHiddenFieldNames);
						}

						break;
					// None
					case WFHiddenFieldType.None:
						// Do nothing, as nothing needs to be replaced.
						break;
				}
				
				if(theFieldsHint.Count > 0)
				{
					System.Xml.XmlNamespaceManager theXmlNamespaceManager = theFormXmlNamespaceManager;
					for(int theIndex=0, theLength=theFieldsHint.Count; theIndex<theLength; theIndex++)
					{
						// Each matching node gets its own token, the hidden-field prefix plus a
						// new GUID in "N" format (32 hex digits). The original text is kept in
						// theFieldTokenMap, which goes back to the caller, so only tokens reach
						// the page.
						XmlNodeList theNodes = theUpdatedFormXmlDocument.SelectNodes("//" + theMyPrefix + theFieldsHint[theIndex].ToString(), theXmlNamespaceManager);
						if(theNodes != null && theNodes.Count > 0)
						{
							for(int theNodesIndex=0, theNodesLength=theNodes.Count; theNodesIndex<theNodesLength; theNodesIndex++)
							{
								XmlNode theNode = theNodes[theNodesIndex];
								
								String theToken = Core.Constants.HIDDEN_FIELD_PREFIX + Guid.NewGuid().ToString("N");
								String theTextValue = SVUtility.SafeToString(theNode.InnerText);
								
								theFieldTokenMap[theToken] = theTextValue;
								
								theNode.InnerText = theToken;
							}
						}
					}
					
					// Update the XML.
					xmlText = SVUtility.GetString(theUpdatedFormXmlDocument);
				}
			}

			// Add the form XML text and attachment XML in hidden fields to the output.
			String theHtmlValue = null;
			StringWriter theStringWriter = new StringWriter();
			// The HTML-encoded form ID is computed once and used in every hidden input's name and
			// id, so all of this form's inputs share the prefix.
			String theFormIdAttribute = SPEncode.HtmlEncode(theFormId ?? String.Empty);
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"SVFormId\" id=\"SVFormId\" value=\"" + theFormIdAttribute + "\">");

			// Use the initial loaded xmlText here ...
			if(theAlreadyFormedXml != null)
			{
				// Pre-formed XML replaces xmlText here, so the emitted and returned XML is the
				// caller's. The token map built above is still returned.
				xmlText = theAlreadyFormedXml;
			}
			
			// The request's server encoder is used when there is an HttpContext, and SPEncode
			// otherwise. The same choice is repeated for each encoded value below.
			if(HttpContext.Current != null)
			{
				theHtmlValue = HttpContext.Current.Server.HtmlEncode(xmlText);
			}
			else
			{
				theHtmlValue = SPEncode.HtmlEncode(xmlText);
			}
            theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_xml\" id=\"" + theFormIdAttribute + "_xml\" value=\"" + theHtmlValue + "\">");

			if(HttpContext.Current != null)
			{
				theHtmlValue = HttpContext.Current.Server.HtmlEncode(theUpdatedXsl);
			}
			else
			{
				theHtmlValue = SPEncode.HtmlEncode(theUpdatedXsl);
			}
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_xsl\" id=\"" + theFormIdAttribute + "_xsl\" value=\"" + theHtmlValue + "\">");
			
			// && binds tighter than ||, so the condition is: a chosen definition exists, or
			// processDefs is non-empty. The hidden ID falls back to the first entry of
			// processDefs.
			if(theProcessDefinition != null || processDefs != null && processDefs.Length > 0)
			{
				long theSelectedProcessDefinitionId = theProcessDefinition != null ? theProcessDefinition.getId() : processDefs[0].getId();
				theStringWriter.WriteLine("<input type=\"hidden\" name=\"wsProcessDefinitionId\" id=\"wsProcessDefinitionId\" value=\"" + theSelectedProcessDefinitionId + "\">");
			}

			if(HttpContext.Current != null)
			{
				theHtmlValue = HttpContext.Current.Server.HtmlEncode(theExternalFormXml);
			}
			else
			{
				theHtmlValue = SPEncode.HtmlEncode(theExternalFormXml);
			}
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_externalformxml\" id=\"" + theFormIdAttribute + "_externalformxml\" value=\"" + theHtmlValue + "\">");
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_attachmentnodemap\" id=\"" + theFormIdAttribute + "_attachmentnodemap\" value=\"" + SPEncode.HtmlEncode(theNodeMap) + "\">");
			// Each attachment control's XSL is written under its index key. The iteration order is
			// the hashtable's, not the order of the controls.
			foreach(String theAttachmentXslKey in theAttachmentXslMap.Keys)
			{
				if(HttpContext.Current != null)
				{
					theHtmlValue = HttpContext.Current.Server.HtmlEncode((String)theAttachmentXslMap[theAttachmentXslKey]);
				}
				else
				{
					theHtmlValue = SPEncode.HtmlEncode((String)theAttachmentXslMap[theAttachmentXslKey]);
				}
				theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_attachmentxsl_" + theAttachmentXslKey.ToString() + "\" id=\"" + theFormIdAttribute + "_attachmentxsl_" + theAttachmentXslKey.ToString() + "\" value=\"" + theHtmlValue + "\">");
			}
			if(HttpContext.Current != null)
			{
				theHtmlValue = HttpContext.Current.Server.HtmlEncode(theProcessControlHtml);
			}
			else
			{
				theHtmlValue = SPEncode.HtmlEncode(theProcessControlHtml);
			}
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_processxsl\" id=\"" + theFormIdAttribute + "_processxsl\" value=\"" + theHtmlValue + "\">");
			if(HttpContext.Current != null)
			{
				theHtmlValue = HttpContext.Current.Server.HtmlEncode(theNonBlankList);
			}
			else
			{
				theHtmlValue = SPEncode.HtmlEncode(theNonBlankList);
			}
			theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFormIdAttribute + "_nonblanks\" id=\"" + theFormIdAttribute + "_nonblanks\" value=\"" + theHtmlValue + "\">");
			
			StringWriter theMarkupScriptWriter = new StringWriter();
			using(SVTransactionContextWrapper theTransactionContextWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
			{
				WFContext theWFContext = theTransactionContextWrapper.GetContext();

				// Add the history controls.
				if(theFormZombie.HistoryControls != null && theFormZombie.HistoryControls.Count > 0)
				{
					// History markup is produced only when a process was loaded. The field name is
					// derived from the binding, and the generators' JavaScript goes into a
					// separate writer that is placed before all other output.
					if(theWorkflowProcess != null)
					{
						WFProcess theCurrentProcess = theWorkflowProcess;
						IHistoryMarkupGeneratorFactory theHistoryMarkupGeneratorFactory = (IHistoryMarkupGeneratorFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IHistoryMarkupGeneratorFactory));
						foreach(Hashtable theHistoryControl in theFormZombie.HistoryControls)
						{
							String theTargetField = (String)theHistoryControl["xd:binding"];
							String theFieldName = "history_" + SVUtility.MakeIdentifier(theTargetField) + "_markup";

							IHistoryMarkupGenerator theMarkupGenerator = theHistoryMarkupGeneratorFactory.CreateGenerator(theConfigurationContext, theHistoryControl);
							HistoryMarkupGeneratorResults theResults = theMarkupGenerator.GetMarkup(theWFContext, theCurrentProcess);
							
							String theJavascript = theResults.Javascript;
							if(theJavascript != null && theJavascript.Length > 0)
							{
								theMarkupScriptWriter.Write(theResults.Javascript);
							}
							
							String theHtmlOutput = theResults.Html;
							if(HttpContext.Current != null)
							{
								theHtmlValue = HttpContext.Current.Server.HtmlEncode(theHtmlOutput);
							}
							else
							{
								theHtmlValue = SPEncode.HtmlEncode(theHtmlOutput);
							}
							theStringWriter.WriteLine("<input type=\"hidden\" name=\"" + theFieldName + "\" id=\"" + theFieldName + "\" value=\"" + theHtmlValue + "\">");
						}
					}
				}
			} // using

			// A StringWriter's text remains available through ToString after Close, which the
			// final concatenation relies on.
			theMarkupScriptWriter.Close();
			
			// The manifest goes into the island unencoded. The empty XML islands and the span are
			// written empty.
			theStringWriter.WriteLine("<xml style=\"display: none\" id=\"" + theFormIdAttribute + "_manifestnode\">" + theManifestXml + "</xml>");

			theStringWriter.WriteLine("<xml style=\"display: none\" id=\"" + theFormIdAttribute + "_scxmlnode\"></xml>");
			theStringWriter.WriteLine("<xml style=\"display: none\" id=\"" + theFormIdAttribute + "_scxslnode\"></xml>");
			theStringWriter.WriteLine("<span id=\"" + theFormIdAttribute + "_span\"></span>");
			// The script path includes the UI culture's LCID, and the revision goes in the query
			// string.
			theStringWriter.WriteLine("<script language=\"javascript\" src=\"" + theLayoutsPath + "/" + Thread.CurrentThread.CurrentUICulture.LCID + "/svform.js?v=" + SVUtility.GetRevision() + "\"></script>");
			theStringWriter.WriteLine("<script language=\"javascript\">SVMyPrefix = '" + theFormZombie.MyPrefix + "';</script>");
			// The update type is written only when it is not "always", and the MSXML type only
			// when it is not "auto". A null skips either one.
			if(theFormUpdateType != null && theFormUpdateType != "always")
			{
				theStringWriter.WriteLine("<script language=\"javascript\">SVFormUpdateType = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theFormUpdateType) + "';</script>");
			}
			if(theFormMsxmlType != null && theFormMsxmlType != "auto")
			{
				theStringWriter.WriteLine("<script language=\"javascript\">SVFormMsxmlType = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theFormMsxmlType) + "';</script>");
			}
			if(theInternalDateFormat != null)
			{
				theStringWriter.WriteLine("<script language=\"javascript\">SVFormInternalDateFormat = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theInternalDateFormat) + "';</script>");
			}
			
			// Everything up to and including the last ";" is kept and the current version is
			// appended. Example: "x;y;3" becomes "x;y;" plus GetVersion(). Without a ";",
			// LastIndexOf returns -1, Substring(0, 0) yields "", and only the version remains.
			String theTargetReferenceIdForAssignee = theFormReferenceId.Substring(0, theFormReferenceId.LastIndexOf(";")+1) + GetVersion();
			// Both flags are looked up for the item's site, web and list. Tooltips default to
			// false and validate-on-reject to true. SVFormInit is wrapped in try/catch so its
			// errors are swallowed.
			theStringWriter.WriteLine("\r\n<script language=\"javascript\">\r\nSVFormReference = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theTargetReferenceIdForAssignee) + "';\r\nSVViewName = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theViewName) + "';\r\nSVReferenceId = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theReferenceId ?? String.Empty) + "';\r\nSVLibraryName = '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theLibraryName) + "';\r\nSVFormDropdownTooltips = " + (SVUtility.IsAffirmative(theConfiguration.GetValue("DropdownTooltipsEnabled", "false", theSiteId.ToString(), theWebId.ToString(), new ReferenceId(theReferenceId).GetListGuid())) ? "true" : "false") + ";\r\nSVValidateOnReject = " + (SVUtility.IsAffirmative(theConfiguration.GetValue("ValidateOnReject", "true", theSiteId.ToString(), theWebId.ToString(), new ReferenceId(theReferenceId).GetListGuid())) ? "true" : "false") + ";\r\ntry { SVFormInit(); } catch(e) {}\r\n</script>\r\n");
			theStringWriter.WriteLine(theDelegatorJavascript);
			
			String theFormIdScript = "\r\n<script language=\"javascript\">\r\nfunction SVFormGetFormID()\r\n{\r\n  return '" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theFormId ?? String.Empty) + "';\r\n}\r\n</script>\r\n";
			theStringWriter.WriteLine(theFormIdScript);
			
			theStringWriter.WriteLine("<script language=\"javascript\">");
			theStringWriter.WriteLine(theDefaultMarkup);
			theStringWriter.WriteLine("SVFormWorkflowParticipantSpans = new Array();");
			foreach(String processControlName in theProcessControlNames)
			{
				theStringWriter.WriteLine("SVFormWorkflowParticipantSpans.push('" + processControlName + "');");
			}
			// The loader function is written only if some process has at least one participant
			// script. Example output: if(theProcessDefinitionId == 12) { fnA(); fnB(); }.
			bool theWriteFlag = false;
			foreach(long theProcessId in theProcessIdToProcessControlScriptsMap.Keys)
			{
				ArrayList theScriptList = (ArrayList)theProcessIdToProcessControlScriptsMap[theProcessId];
				if(theScriptList.Count > 0)
				{
					theWriteFlag = true;
					break;
				}
			}
			if(theWriteFlag)
			{
				theStringWriter.WriteLine("function SVFormLoadWorkflowParticipantsControl(theProcessDefinitionId) {");
				foreach(long theProcessId in theProcessIdToProcessControlScriptsMap.Keys)
				{
					ArrayList theScriptList = (ArrayList)theProcessIdToProcessControlScriptsMap[theProcessId];
					theStringWriter.WriteLine("if(theProcessDefinitionId == " + theProcessId + ") {");
					foreach(String theScript in theScriptList)
					{
						theStringWriter.WriteLine(theScript + "();");
					}
					theStringWriter.WriteLine("}");
				}
				theStringWriter.WriteLine("}");
			}
			
			// With more than one process definition, the selector is a select whose first option
			// is preselected. Otherwise it is the first definition's name plus a hidden input.
			// Definition names are written into the script as they are.
			theStringWriter.WriteLine("function SVFormLoadProcessSelectionControl() {");
			if(processDefs.Length > 1)
			{
				theStringWriter.WriteLine("var html = \"<select id=\\\"ProcessDefinitionId\\\" name=\\\"ProcessDefinitionId\\\" onchange=\\\"javascript:SVOnChangeProcessDef(this);\\\">\";");
				for(int theIndex = 0; theIndex<processDefs.Length; theIndex++)
				{
					WFProcessDef theProcessDef = processDefs[theIndex];
					theStringWriter.Write("html += \"<option ");
					if(theIndex == 0)
					{
						theStringWriter.Write("selected ");
					}
					theStringWriter.Write("value=\\\"" + theProcessDef.getId() + "\\\">");
					theStringWriter.WriteLine(theProcessDef.getName() + "</option>\";");
				}
				theStringWriter.WriteLine("html += \"</select>\";");
			}
			else
			{
				theStringWriter.WriteLine("var html = \"<span class=\\\"sv-text\\\">" + processDefs[0].getName() + "</span>\";");
				theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"ProcessDefinitionId\\\" name=\\\"ProcessDefinitionId\\\" value=\\\"" + processDefs[0].getId() + "\\\">\";");
			}
			theStringWriter.WriteLine("if(document.getElementById(\"svprocessselectioncontainer\") != null) {");
			theStringWriter.WriteLine("document.getElementById(\"svprocessselectioncontainer\").innerHTML = html;");
			theStringWriter.WriteLine("}");
			theStringWriter.WriteLine("}");
			// SVForms is created only if missing, so several forms on one page collect in one
			// array before SVFormRenderForms renders them all.
			theStringWriter.WriteLine("if(typeof(SVForms) == \"undefined\" || SVForms == null) { SVForms = new Array(); }");
			theStringWriter.WriteLine("SVForms.push('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(theFormId ?? String.Empty) + "');");
			theStringWriter.WriteLine("SVFormRenderForms(SVForms);");
			// The participant loader is called only when an enabled participant control chose a
			// definition, and its errors are caught in the page.
			if(theProcessDefinitionId != null)
			{
				theStringWriter.WriteLine("try { SVFormLoadWorkflowParticipantsControl(" + theProcessDefinitionId + "); } catch(e) {}");
			}

			// Each currency field maps to a character-class string. Example: field my:amount with
			// delimiter "," writes "my:amount" : "/[,]/g".
			if(theFormZombie.CurrencyInfo.Count > 0)
			{
				theStringWriter.Write("var SVFormatRemoval = {");
				bool theFlag = false;
				foreach(String theField in theFormZombie.CurrencyInfo.Keys)
				{
					String theDelimiter = (String)theFormZombie.CurrencyInfo[theField];
					if(theFlag)
					{
						theStringWriter.Write(",");
					}
					theStringWriter.Write("\"");
					theStringWriter.Write(theField);
					theStringWriter.Write("\" : \"/[");
					theStringWriter.Write(theDelimiter);
					theStringWriter.Write("]/g\"");
					theFlag = true;
				}
				theStringWriter.WriteLine("};");
			}

			theStringWriter.WriteLine("</script>");
			
			theStringWriter.Close();
			
			// The history JavaScript comes first, followed by all the hidden inputs and script
			// blocks.
			String theAdditionalMarkup = theMarkupScriptWriter.ToString() + theStringWriter.ToString();
			
			if(logger.IsDebugEnabled)
			{
				// Only the main writer's text is logged, with password values masked.
				logger.Debug("Script: {0}", new Object[] {SVLogUtility.SearchAndHidePasswords(theStringWriter.ToString(), ";Persist Security Info", "Password=", "Password=XXXXXX")});
			}
			
			trace_logger.Exiting();
			// The XML returned is the text last assigned to xmlText: tokenized if fields were
			// hidden, or the caller's pre-formed XML when one was given.
			return new FormGetMarkupReturn(theAdditionalMarkup, theFieldTokenMap, xmlText, theUpdatedXsl);
		}
	}
}
