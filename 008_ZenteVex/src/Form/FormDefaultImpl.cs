/*
 * Builds browser script for a form view and writes workflow assignment data into form XML. The
 * script builders read per-view control tables from GetFormZombie, and the Talberen helpers also
 * read the web service definitions of the first entry in processDefs through a transaction context
 * wrapper. UpdateAssignmentControls collects the assignment controls of every view and fetches
 * each task's assignments once. It can rebuild a repeating section with one copy per assignment,
 * then fills actor, email, status, comment and date nodes. Every node it writes has its XPath
 * appended to updatedXPaths, which GetUpdatedXPaths returns. The short UpdateXml overload forwards
 * to a wider overload, passing null for the first and last arguments.
 */
namespace ZenteVex.Form
{
	using System;
	using System.Collections;
	using System.Text;
	using System.Xml;
	using System.Resources;
	using System.Web.Services.Protocols;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;

	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;

	using SVRemotable;

	public partial class FormDefaultImpl :
		IForm
	{
		/// <summary>
		/// Builds browser script that blanks every form field mapped as a Windows password input of
		/// a Talberen web service, so a stored password is not kept in the form. Returns an empty
		/// string when the process defines no web services or nothing matches.
		/// </summary>
		private string GetTalberenWindowsPasswordErasers(string theXml, Hashtable theTalberenControls
			, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();
			
			// One builder collects the script for every control and web service, so the returned
			// string joins all generated statements in the order the controls are enumerated.
			StringBuilder sb = new StringBuilder();
			
			// The wrapper is disposed when the using block ends, so the workflow context taken
			// from it is used only inside this block.
			using(SVTransactionContextWrapper tcw = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
			{
				// Create a new workflow context
				WFContext context = tcw.GetContext();
				
				// Get the process definition for the current process
				WFProcessDef def = this.processDefs[0];
				
				// Get the TalberenWebServiceDataCollection using the process definition and the current workflow context
				TalberenWebServiceDataCollection data = def.getTalberenWebServices(context);
				// With a null or empty collection nothing is appended, and the method returns an
				// empty string.
				if(data != null && data.Count > 0)
				{
					// This will loop through all of the talberen controls that need to have their windows passwords cleared.
					foreach(string name in theTalberenControls.Keys)
					{
						// Cast the hashtable with the current talberen control attributes
						Hashtable controlAttributes = (Hashtable)theTalberenControls[name];
						
						// Initialize an arraylist with a set of talberen web method names
						ArrayList webServices = null;
						// If the webservicenamearray is null the webservice length is 0
						if(controlAttributes["WebServiceNameArray"] == null || ((string)controlAttributes["WebServiceNameArray"]).Length == 0)
						{
							// Create a new ArrayList for the webservice names
							webServices = new ArrayList();
							// If the webservicename in the attribute table is not null and has elements, load it into the webservices arraylist
							if(controlAttributes["WebServiceName"] != null && ((string)controlAttributes["WebServiceName"]).Length > 0)
							{
								webServices.Add((string)controlAttributes["WebServiceName"]);
							}
						}
						else
						{
							// If the array is returned from the serialization method then it will be deserialized
							webServices = (ArrayList)SVUtility.Deserialize(typeof(ArrayList), (string)controlAttributes["WebServiceNameArray"]);
						}
						
						// A non-empty WebServiceNameArray wins and is deserialized. Otherwise the
						// list holds only WebServiceName, or nothing when that is also missing,
						// and then the control adds no script.
						foreach(string webServiceName in webServices)
						{
							// A name with no matching entry in the collection gives null and is
							// skipped.
							TalberenWebServiceData talberenWebServiceData = data.GetDataByName(webServiceName);
							
							if(talberenWebServiceData != null)
							{
								// Create a new collection with the names of the input indices
								ArrayList formFields = new ArrayList();
								
								// Parse the input indexes of the form fields
								foreach(TalberenMappingData input in talberenWebServiceData.InputMappingItems)
								{
									// If the data type is WindowsCreds and the Web Service Field is Windows Password
									if(input.DataType.Equals("WindowsCreds") && input.WebServiceField.Equals("WindowsPassword"))
									{
										// Create a new XmlDocument
										XmlDocument xmlDocument = new XmlDocument();
										// With no resolver, external resources referenced by
										// theXml are not fetched while parsing. The document is
										// parsed again for each matching input.
										xmlDocument.XmlResolver = null;
										// Load the xml string into the xmldocument
										xmlDocument.LoadXml(theXml);
										// Create a new XML namespace manager based on the XmlDocument
										XmlNamespaceManager manager = FormUtility.LoadXmlNamespace(xmlDocument);
										// Create a new XmlNode based on xpath of the current form input;
										XmlNode theXmlNode = xmlDocument.SelectSingleNode("//my:" + input.FormField, manager);
										// When the mapped field is not in the XML, the break
										// leaves the input loop for this web service, so later
										// inputs of that service are not examined.
										if (theXmlNode == null)
										{
											break;
										}
										// Create a string xpath pointing to the current XmlNode
										string xpath = FormUtility.GetXPath(theXmlNode, false);
	
										// If the web service data is repeating add strings
										if(talberenWebServiceData.IsRepeating)
										{
											// Find the index of the last path
											string lastPath = xpath.Substring(xpath.LastIndexOf('/'));
											// And get the parent path
											string parentPath = xpath.Replace(lastPath, "");											
											// Append the following java script to a string builder
											sb.Append(" var AddressXmlNodes = theXmlNode.selectNodes('" + parentPath + "');\n");
											// For a repeating service, the field path is split at
											// its last slash. If GetXPath gives
											// "/my:a/my:row/my:pw", then lastPath is "/my:pw" and
											// parentPath is "/my:a/my:row". The generated loop
											// blanks the field under every parent row. The
											// generated code expects variables named theXmlNode
											// and theNode to exist where it runs.
											sb.Append(" for (var i = 0; i < AddressXmlNodes.length; i++) \n");
											sb.Append(" {");
											sb.Append("var xPath = AddressXmlNodes[i].getXPath();\n ");
											sb.Append(" AddressXmlNodes[i].selectSingleNode(xPath +'");
											sb.Append(lastPath + "').setValue('');");
											sb.Append("}");
										}
										else
										{
											// Append the following javascript to a string builder
											sb.Append("theNode = theXmlNode.selectSingleNode('" + xpath + "'); if (theNode != null) theNode.setValue('');\n");
										}
										// Break out of the loop to go to the next input index
										break;
									}
								}
							}
						}
					}
				}
			}

			trace_logger.Exiting();
			// Empty when no web service input was mapped as a Windows password, or when none of
			// the mapped fields were found.
			return sb.ToString();
		}

		/// <summary>
		/// Returns script that says, for each Talberen lookup control in the view, whether it
		/// needs a file upload. When the view has no Talberen or attachment controls the result
		/// is an empty string, not even the object declarations.
		/// </summary>
		public string GetFileUploadRequiredMap(string theViewName, SVTransactionContext theTransactionContext
			, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();

			string result = "";
	
			// The view's control tables come from its FormZombie. The Talberen controls are keyed
			// by control name, and the attachment controls are a list of attribute tables.
			FormZombie fz = this.GetFormZombie(theViewName);
			Hashtable talberenControls = fz.TalberenLookupControls;
			ArrayList attachmentControls = fz.AttachmentControls;
	
			if (talberenControls != null && attachmentControls != null)
			{
				// The helper always starts with the two object declarations. They are therefore
				// present whenever both collections exist, even if no web service matches.
				result = GetTalberenFileUploadRequired(attachmentControls, talberenControls, theTransactionContext, theConfigurationContext);
			}
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// A Talberen control needs an upload when any input of any of its web services maps to a
		/// field bound to an attachment control.
		/// </summary>
		private string GetTalberenFileUploadRequired(ArrayList theAttachmentControls, Hashtable theTalberenControls
			, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();
			
			StringBuilder sb = new StringBuilder();
			// These declarations come before any lookup, so client script can index both objects
			// even when the process defines no web services.
			sb.AppendLine("var SVTalberenFileUploadRequired = new Object();");
			sb.AppendLine("var SVTalberenFileUploadBindings = new Object();");

			using(SVTransactionContextWrapper tcw = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
			{
				// Create a new workflow context
				WFContext context = tcw.GetContext();
				
				// Get the process definition for the current process
				WFProcessDef def = this.processDefs[0];
				
				// Get the TalberenWebServiceDataCollection using the process definition and the current workflow context
				TalberenWebServiceDataCollection data = def.getTalberenWebServices(context);
				// Without web services, only the two declarations are returned and no control gets
				// an entry.
				if(data != null && data.Count > 0)
				{
					// This will loop through all of the talberen controls to find the ones bound to an attachment control.
					foreach(string name in theTalberenControls.Keys)
					{
						// Cast the hashtable with the current talberen control attributes
						Hashtable controlAttributes = (Hashtable)theTalberenControls[name];
						
						// Reset for each control. Once set, the loops below break, so only the
						// first matching attachment binding is recorded for the control.
						bool isRequired = false;
						
						// Initialize an arraylist with a set of talberen web method names
						ArrayList webServices = null;
						// If the webservicenamearray is null the webservice length is 0
						if(controlAttributes["WebServiceNameArray"] == null || ((string)controlAttributes["WebServiceNameArray"]).Length == 0)
						{
							// Create a new ArrayList for the webservice names
							webServices = new ArrayList();
							// If the webservicename in the attribute table is not null and has elements, load it into the webservices arraylist
							if(controlAttributes["WebServiceName"] != null && ((string)controlAttributes["WebServiceName"]).Length > 0)
							{
								webServices.Add((string)controlAttributes["WebServiceName"]);
							}
						}
						else
						{
							// If the array is returned from the serialization method then it will be deserialized
							webServices = (ArrayList)SVUtility.Deserialize(typeof(ArrayList), (string)controlAttributes["WebServiceNameArray"]);
						}
						
						// webServices is the deserialized name array when present, otherwise the
						// single WebServiceName, or empty. An empty list leaves isRequired false.
						foreach(string webServiceName in webServices)
						{
							TalberenWebServiceData talberenWebServiceData = data.GetDataByName(webServiceName);
	
							if(talberenWebServiceData != null)
							{
								// Create a new collection with the names of the input indices
								ArrayList formFields = new ArrayList();
								
								// Parse the input indexes of the form fields
								foreach(TalberenMappingData input in talberenWebServiceData.InputMappingItems)
								{
									// Each input is compared with every attachment control until
									// one matches.
									for (int i = 0; i < theAttachmentControls.Count; i++)
									{
										Hashtable attachmentConrolAttributes = (Hashtable)theAttachmentControls[i];
										// Every attachment control is read as a table holding an
										// "xd:binding" string.
										string binding = (string)attachmentConrolAttributes["xd:binding"];
										// The match requires a colon before the field name. The
										// binding "my:group/my:Receipt" matches FormField
										// "Receipt" but not FormField "eipt".
										if (binding.EndsWith(":" + input.FormField))
										{
											isRequired = true;
											// Records the attachment binding that made this
											// control require an upload, keyed by the control
											// name.
											sb.AppendLine("SVTalberenFileUploadBindings['" + name + "'] = '" + binding + "';");
											break;
										}
									}
									
									// Stops scanning further inputs of this web service once a
									// match is found.
									if (isRequired)
									{
										break;
									}
								}
							}
							
							if (isRequired)
							{
								// Stops scanning further web services of this control once a match
								// is found.
								break;
							}
						}

						// Every control gets an entry, written from Convert.ToString. A control
						// "Lookup1" with no match yields SVTalberenFileUploadRequired['Lookup1'] =
						// 'False'; so client code compares against the strings 'True' and 'False'.
						sb.AppendLine("SVTalberenFileUploadRequired['" + name + "'] = '" + Convert.ToString(isRequired) + "';");
					}
				}
			}

			trace_logger.Exiting();
			return sb.ToString();
		}

		/// <summary>
		/// Returns the view's prebuilt field change query script unchanged. The "" default is
		/// always overwritten by whatever the FormZombie holds, null included.
		/// </summary>
		public string GetFieldChangeQueries(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.FieldChangeQueryJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Like the other getters here, returns the script already held by the view's FormZombie,
		/// in this case the form validation script.
		/// </summary>
		public string GetFormValidations(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.FormValidationJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the view's prebuilt attachment validation script from its FormZombie.
		/// </summary>
		public string GetAttachmentValidations(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.AttachmentValidationJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the view's prebuilt field change pool script from its FormZombie.
		/// </summary>
		public string GetFieldChangePools(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.FieldChangePoolJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the view's prebuilt calculated field script from its FormZombie.
		/// </summary>
		public string GetCalculatedFields(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.CalculatedFieldJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the view's prebuilt custom validation script from its FormZombie.
		/// </summary>
		public string GetCustomValidations(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.CustomValidationsJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the view's prebuilt action script from its FormZombie.
		/// </summary>
		public string GetActions(string theViewName)
		{
			trace_logger.Entering();
	
			string result = "";
	
			FormZombie fz = this.GetFormZombie(theViewName);
			result = fz.ActionJavascript;
	
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Reads the XPath stored under theFormControlAttribute in the control table h. When that
		/// XPath is present and non-empty, FormUtility sorts the repeating sections it lies in into
		/// the indexed and unindexed lists.
		/// </summary>
		private void UpdateRepeatingSectionsList
				(
						System.Xml.XmlDocument theXmlDocument,
						System.Xml.XmlNamespaceManager theManager,
						FormZombie fz,
						ArrayList theIndexedList,
						ArrayList theUnindexedList,
						Hashtable h,
						string theFormControlAttribute
				)
		{
			string formControl = (string)h[theFormControlAttribute];
			if(formControl != null && formControl.Length > 0)
			{
				FormUtility.UpdateRepeatingSectionsList(theXmlDocument, theManager, fz, theIndexedList, theUnindexedList, formControl);
			}
		}
		
		/// <summary>
		/// Returns true when at least one node was written. When theProcess is null, nothing is
		/// read or changed and the result is false.
		/// </summary>
		public bool UpdateAssignmentControls
			(
				SPWeb				theWeb,
				WFContext			theContext,
				WFProcess			theProcess, 
				XmlDocument			theXmlDocument,
				XmlNamespaceManager	theNamespaceManager
			)
		{
			trace_logger.Entering();
	
			bool	result = false;
	
			if(theProcess != null)
			{
				string referenceId = theProcess.getReferenceId();
	
				// Maps task name to its assignment array, so controls that share a task fetch
				// assignments only once. A null result is stored too, but it reads back the same
				// as a missing entry, so it is fetched again.
				Hashtable h = new Hashtable();
				// controlTable and formTable are parallel lists: entry i of formTable is the
				// FormZombie whose view owns entry i of controlTable. The index counter below
				// keeps them in step.
				ArrayList controlTable = new ArrayList();
				ArrayList formTable = new ArrayList();
	
				FormViewCollection fvc = this.GetViewCollection();
				IEnumerator e = fvc.GetEnumerator();
				logger.Info("About to process all FormZombies.");
				while(e.MoveNext())
				{
					FormView fv = (FormView)e.Current;
					
					if(logger.IsDebugEnabled)
					{
						logger.Debug("Processing View: {0}", fv.Viewname);
					}
					FormZombie fz = this.GetFormZombie(fv.Viewname);
					IList assignmentControls = fz.AssignmentControls;
					foreach(Hashtable ht in assignmentControls)
					{
						logger.Info("Processing an Assignment Control.");
						controlTable.Add(ht);
						formTable.Add(fz);
					}
				}
	
				// Configuration is resolved for this web's URL. Both format values are looked up
				// by site, web and the list GUID from the process reference id, with the shown
				// defaults used when unset.
				IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
				SVConfigurationContext scc = new SVConfigurationContext(theWeb.Url);
				IConfiguration conf = cf.GetConfiguration(scc);
				ReferenceId sri = new ReferenceId(referenceId);
				string internalDateTimeFormat = conf.GetValue("FormInternalDateTimeFormat", "yyyy-MM-dd HH:mm:ss", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), sri.GetListGuid());
				string internalDateFormat = conf.GetValue("FormInternalDateFormat", "yyyy-MM-dd", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), sri.GetListGuid());
				int index = 0;
				
				foreach(Hashtable h1 in controlTable)
				{
					FormZombie fz = (FormZombie)formTable[index++];
					
					// The process due date is written once per control, before any assignment is
					// handled, and it is looked up in the whole document rather than a repeating
					// row.
					string processDueDate = (string)h1["ProcessDueDate"];
					if(processDueDate != null && processDueDate.Length > 0)
					{
						logger.Info("ProcessDueDate XPath was non-null.");
						if(logger.IsDebugEnabled)
						{
							logger.Debug("Process Due Date XPath: {0}", processDueDate);
						}
						XmlNode targetNode = theXmlDocument.SelectSingleNode
						(
							processDueDate,
							theNamespaceManager
						);
						if(targetNode != null)
						{
							logger.Info("Node was non-null.");
							// Formats the process due date with the configured internal pattern,
							// "yyyy-MM-dd HH:mm:ss" by default.
							string duedayte = scc.svDT.GetLocalizedTime(theProcess.getDueDate(), "", internalDateTimeFormat);
							targetNode.InnerText = duedayte;
							result = true;
							updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
						}
					}
					
					string taskName = (string)h1["TaskName"];
					if(logger.IsDebugEnabled)
					{
						logger.Debug("Processing task: {0}", taskName);
					}
					// Checks the per-task cache before asking the process for assignments.
					object[] assignments = (object[])h[taskName];
					if(assignments == null)
					{
						logger.Info("About to retrieve the assignments.");

						WFActivityDef taskDef = theProcess.getDefinition().getActivityDef(taskName);
						if(taskDef != null)
						{
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Task Definition: {0}", taskDef.getName());
							}

							// Assignments are looked up by the task activity's internal tag, not
							// by its display name.
							assignments = theProcess.getAssignmentsInfo(theContext, taskDef.getInternalTag(), false);

							h[taskName] = assignments;
							
							if(logger.IsDebugEnabled && assignments != null)
							{
								logger.Debug("Assignments: {0}", assignments);
								logger.Debug("Assignment Length: {0}", assignments.Length);
							}
						}
					}

					if(assignments != null)
					{
						logger.Info("About to check the Assignment Control for keys.");
						// Continues only if the control maps at least one of the six assignment
						// fields. Otherwise the assignments are not written.
						if
						(
							SVUtility.SafeToString((string)h1["ActorName"]).Length > 0
							||
							SVUtility.SafeToString((string)h1["ActorEmail"]).Length > 0
							||
							SVUtility.SafeToString((string)h1["ActorComment"]).Length > 0
							||
							SVUtility.SafeToString((string)h1["Disposition"]).Length > 0
							||
							SVUtility.SafeToString((string)h1["DueDate"]).Length > 0
							||
							SVUtility.SafeToString((string)h1["CompletionDate"]).Length > 0
						)
						{
							logger.Info("About to verify that all repeating group elements are in the same group.");
							ArrayList repeatingSectionsIndexed = new ArrayList();
							ArrayList repeatingSectionsUnindexed = new ArrayList();

							// Each mapped field XPath adds its repeating section to the indexed or
							// unindexed list, so all six fields can be checked for a shared
							// section.
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"ActorName");
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"ActorEmail");
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"ActorComment");
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"Disposition");
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"DueDate");
							UpdateRepeatingSectionsList(theXmlDocument,theNamespaceManager,fz,repeatingSectionsIndexed,repeatingSectionsUnindexed,h1,"CompletionDate");

							// Compares neighbouring entries, so every unindexed section must be
							// identical. ["/my:a/my:rows", "/my:a/my:rows"] passes, while a
							// different third entry throws. With zero or one entry the loop does
							// not run.
							for(int i = 0, count = repeatingSectionsUnindexed.Count; i < (count - 1); i++)
							{
								if(!Equals(repeatingSectionsUnindexed[i], repeatingSectionsUnindexed[i + 1]))
								{
									throw new Exception(rm.GetString("Form.FormDefaultImpl.InconsistentRepeatingSections"));
								}
							}

							XmlNode repeatingSectionNode = null;
							XmlNode repeatingSectionParentNode = null;
			
							// The first indexed section becomes the template row. Its parent
							// receives one clone of it for each assignment.
							if(repeatingSectionsIndexed.Count > 0)
							{
								logger.Info("About to process repeating sections.");
								string xpath = (string)repeatingSectionsIndexed[0];
					
								repeatingSectionNode = theXmlDocument.SelectSingleNode
								(
									xpath,
									theNamespaceManager
								);
								// If the template XPath matches nothing, repeatingSectionNode
								// stays null and every assignment writes to the absolute field
								// XPaths.
								if(repeatingSectionNode != null)
								{
									repeatingSectionParentNode = repeatingSectionNode.ParentNode;

									// Remove all of the child elements of the repeating section parent node.
									while(repeatingSectionNode.PreviousSibling != null)
									{
										// Removes every sibling of the template, whatever its
										// kind, so the parent holds only the template. The
										// template is then detached, but it stays referenced in
										// repeatingSectionNode as the clone source.
										repeatingSectionNode.PreviousSibling.ParentNode.RemoveChild(repeatingSectionNode.PreviousSibling);
									}
									while(repeatingSectionNode.NextSibling != null)
									{
										repeatingSectionNode.NextSibling.ParentNode.RemoveChild(repeatingSectionNode.NextSibling);
									}
									// Remove the repeating section node (which now has no siblings).
									repeatingSectionNode.ParentNode.RemoveChild(repeatingSectionNode);
								}
							}
					
							logger.Info("About to iterate over the assignments.");
							if(logger.IsDebugEnabled)
							{
								logger.Debug("Assignment Length: {0}", assignments.Length);
							}

							// With a template, each assignment gets a deep clone appended in
							// assignment order. Without one, all assignments write the same nodes,
							// so the last assignment's values remain.
							for(int i = 0; i < assignments.Length; i++)
							{
								XmlNode parentNode = null;
								string internalOmXPath = null;
								string xpath = null;
								if(repeatingSectionNode != null)
								{
									parentNode = repeatingSectionNode.CloneNode(true);
									repeatingSectionParentNode.AppendChild(parentNode);
									// The clone's own XPath is passed with each field XPath to
									// StripLeadingXPath, which gives the path used to select
									// inside that clone.
									internalOmXPath = FormUtility.GetXPath(parentNode, false);
								}
					
								WFAssignment assignment = (WFAssignment)assignments[i];
					
								String actorName = assignment.getActor();
								if(actorName != null && actorName.Length > 0)
								{
									logger.Info("About to process the actor name.");
									if(logger.IsDebugEnabled)
									{
										logger.Debug("Actor name: {0}", actorName);
									}

									string fullName = null;
									string email = null;
									SPUser user = null;
				
									try
									{
										// A failed user lookup is caught below. The actor name
										// then stands in as the full name and no email is written.
										user = theWeb.AllUsers[actorName];
										
										fullName = user.Name;
										
										email = user.Email;
									}
									catch(Exception ex)
									{
										logger.Warn("Exception thrown.  Using actor name as user name and full name.  This could be because '{1}' is no longer a member of the site.  (continuing): {0}", ex.ToString(), actorName);

										fullName = actorName;
										email = null;
									}

									// When the lookup succeeded, a null Name or Email only skips
									// that one field.
									if(fullName != null || email != null)
									{
										logger.Info("SPUser was non-null.");
										if(fullName != null)
										{
											logger.Info("Actor full name was non-null.");
											if(logger.IsDebugEnabled)
											{
												logger.Debug("Actor Full Name: {0}", fullName);
											}
											// The name is written into the current clone when a
											// repeating section exists, otherwise into the node
											// found from the document root.
											xpath = (string)h1["ActorName"];
											if(xpath != null && xpath.Length > 0)
											{
												logger.Info("ActorName XPath was non-null.");
												if(logger.IsDebugEnabled)
												{
													logger.Debug("ActorName XPath: {0}", xpath);
												}
												XmlNode targetNode = null;
												
												if(parentNode != null)
												{
													logger.Info("Target node was non-null.");
													targetNode = parentNode.SelectSingleNode
														(
															FormUtility.StripLeadingXPath(internalOmXPath, xpath),
															theNamespaceManager
														);
												}
												else
												{
													logger.Info("Target node was null.");
													targetNode = theXmlDocument.SelectSingleNode
														(
															xpath,
															theNamespaceManager
														);
												}

												if(targetNode != null)
												{
													logger.Info("Node was non-null. About to set the actor full name");
													targetNode.InnerText = fullName;
													result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
												}
											}
										}
						
										if(email != null)
										{
											logger.Info("Actor full name was non-null.");
											if(logger.IsDebugEnabled)
											{
												logger.Debug("Actor Email: {0}", email);
											}
											// The email uses the same lookup as the name: relative
											// to the clone when one exists, otherwise absolute.
											xpath = (string)h1["ActorEmail"];
											if(xpath != null && xpath.Length > 0)
											{
												logger.Info("ActorEmail XPath was non-null.");
												if(logger.IsDebugEnabled)
												{
													logger.Debug("ActorEmail XPath: {0}", xpath);
												}
												XmlNode targetNode = null;
							
												if(parentNode != null)
												{
													logger.Info("Target node was non-null.");
													targetNode = parentNode.SelectSingleNode
														(
															FormUtility.StripLeadingXPath(internalOmXPath, xpath),
															theNamespaceManager
														);
												}
												else
												{
													logger.Info("Target node was null.");
													targetNode = theXmlDocument.SelectSingleNode
														(
															xpath,
															theNamespaceManager
														);
												}

												if(targetNode != null)
												{
													logger.Info("Node was non-null.");
													targetNode.InnerText = email;
													result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
												}
											}
										}
									}
									else
									{
										logger.Info("Neither full name nor email were set.");
									}
								}
								else
								{
									// A missing actor skips only the name and email. The
									// disposition, comment and date fields below are still written
									// for this assignment.
									logger.Warn("The workflow participant name for the assignment with id '{0}' is null.", assignment.getId().ToString());
								}
					
								// The disposition is looked up the same way as the name and email,
								// relative to the clone when one exists.
								xpath = (string)h1["Disposition"];
								if(xpath != null && xpath.Length > 0)
								{
									logger.Info("Disposition XPath was non-null.");
									if(logger.IsDebugEnabled)
									{
										logger.Debug("Disposition XPath: {0}", xpath);
									}
									XmlNode targetNode = null;
						
									if(parentNode != null)
									{
										logger.Info("Target node was non-null.");
										targetNode = parentNode.SelectSingleNode
											(
												FormUtility.StripLeadingXPath(internalOmXPath, xpath),
												theNamespaceManager
											);
									}
									else
									{
										logger.Info("Target node was null.");
										targetNode = theXmlDocument.SelectSingleNode
											(
												xpath,
												theNamespaceManager
											);
									}

									if(targetNode != null)
									{
										logger.Info("Node was non-null.");
										// The status text is written only for these four states.
										// Any other state clears the field to an empty string,
										// which still counts as an update.
										if
										(
											assignment.getStatus() == WFAssignmentState.Completed
											||
											assignment.getStatus() == WFAssignmentState.Approved
											||
											assignment.getStatus() == WFAssignmentState.Rejected
											||
											assignment.getStatus() == WFAssignmentState.Assigned
										)
										{
											logger.Info("Assignment status was Completed, Rejected, Approved, or Assigned.");
											targetNode.InnerText = assignment.getStatusText();
											if(logger.IsDebugEnabled)
											{
												logger.Debug("Assignment Status: {0}", targetNode.InnerText);
											}
											result = true;
											updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
										}
										else
										{
											logger.Info("Assignment status was NOT Completed, Rejected, Approved, or Assigned.");
											targetNode.InnerText = "";
											result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
										}
									}
								}
					
								// The comment node receives the assignment note, using the same
								// clone-relative or absolute lookup.
								xpath = (string)h1["ActorComment"];
								if(xpath != null && xpath.Length > 0)
								{
									logger.Info("ActorComments XPath was non-null.");
									if(logger.IsDebugEnabled)
									{
										logger.Debug("ActorComments XPath: {0}", xpath);
									}
									XmlNode targetNode = null;
						
									if(parentNode != null)
									{
										logger.Info("Target node was non-null.");
										targetNode = parentNode.SelectSingleNode
											(
												FormUtility.StripLeadingXPath(internalOmXPath, xpath),
												theNamespaceManager
											);
									}
									else
									{
										logger.Info("Target node was null.");
										targetNode = theXmlDocument.SelectSingleNode
											(
												xpath,
												theNamespaceManager
											);
									}

									if(targetNode != null)
									{
										logger.Info("Node was non-null.");
										targetNode.InnerText = assignment.getNote();
										if(logger.IsDebugEnabled)
										{
											logger.Debug("ActorComments: {0}", targetNode.InnerText);
										}
										result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
									}
								}
					
								// The same lookup is used for the due date field of each
								// assignment.
								xpath = (string)h1["DueDate"];
								if(xpath != null && xpath.Length > 0)
								{
									logger.Info("DueDate XPath was non-null.");
									if(logger.IsDebugEnabled)
									{
										logger.Debug("DueDate XPath: {0}", xpath);
									}
									XmlNode targetNode = null;
						
									if(parentNode != null)
									{
										logger.Info("Target node was non-null.");
										targetNode = parentNode.SelectSingleNode
											(
												FormUtility.StripLeadingXPath(internalOmXPath, xpath),
												theNamespaceManager
											);
									}
									else
									{
										logger.Info("Target node was null.");
										targetNode = theXmlDocument.SelectSingleNode
											(
												xpath,
												theNamespaceManager
											);
									}

									if(targetNode != null)
									{
										logger.Info("Node was non-null.");
										// Assignments do not have a due date, so the process due date is used.
										string duedayte = scc.svDT.GetLocalizedTime(theProcess.getDueDate(), "", internalDateTimeFormat);
										targetNode.InnerText = duedayte;
										result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
									}
								}
					
								xpath = (string)h1["CompletionDate"];
								if(xpath != null && xpath.Length > 0)
								{
									logger.Info("CompletionDate XPath was non-null.");
									XmlNode targetNode = null;
						
									if(parentNode != null)
									{
										logger.Info("Target node was non-null.");
										targetNode = parentNode.SelectSingleNode
											(
												FormUtility.StripLeadingXPath(internalOmXPath, xpath),
												theNamespaceManager
											);
									}
									else
									{
										logger.Info("Target node was null.");
										targetNode = theXmlDocument.SelectSingleNode
											(
												xpath,
												theNamespaceManager
											);
									}

									if(targetNode != null)
									{
										logger.Info("Node was non-null.");
										// Unlike the due date fields, this value comes from the
										// assignment's own completion date, in the same internal
										// pattern.
										string duedayte = scc.svDT.GetLocalizedTime(assignment.getCompletedDate(), "", internalDateTimeFormat);
										targetNode.InnerText = duedayte;
										result = true;
										updatedXPaths.Add(FormUtility.GetXPath(targetNode, false));
									}
								}
							}
						}
					}
				}
			}
			
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the field itself rather than a copy, so callers see any XPaths added by later
		/// updates.
		/// </summary>
		public IList GetUpdatedXPaths()
		{
			return this.updatedXPaths;
		}

		public string UpdateXml
			(
				string 					theSiteUrl,
				string 					theXml,
				string					theFormReferenceId,
				string 					theReferenceId,
				string 					theUserName,
				string 					theLoginName,
				string 					theEmail,
				int 					theUserId,
				string 					theViewName,
				long 					theParentProcessId,
				bool 					processAutoRunLookups,
				bool 					isBeginning,
				bool					includeExternalDataSources,
				long					theAssignmentId,
				SVConfigurationContext	theConfigurationContext
			)
		{
			trace_logger.Entering();
			// Passes null as the first and the last argument of the wider overload and returns its
			// result unchanged.
			string result = UpdateXml(null, theSiteUrl, theXml, theFormReferenceId, theReferenceId, theUserName, theLoginName, theEmail, theUserId, theViewName, theParentProcessId, processAutoRunLookups, isBeginning, includeExternalDataSources, theAssignmentId, theConfigurationContext, null);
			trace_logger.Exiting();
			return result;
		}
	}
}
