namespace ZenteVex.Form
{
	using System;
	using System.Collections;
	using System.DirectoryServices;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Xml;
	using ZenteVex.SharePoint;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.SVCore;
	using StructureMap;
	
	public partial class FormProcessorInfoPathImpl : IFormProcessor
	{	
		#region Private Methods

		/// <summary>
		/// Processes the form using multiple ZenteVex controls.  These controls where available as of ZenteVex 4.0.
		/// 
		/// Add update to v 4.2 for query control to use database webservice.
		/// </summary>
		private void ProcessZenteVexCustomControls(int theMsxmlVersion, FormView theView, XmlDocument theManifest)
		{
			// Entry is traced on every call, but the timer only starts when its logger has debug
			// enabled, and the stop at the end checks the same flag so the two stay paired.
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
			}

			//
			// Get the document
			//
			bool needsSaving = true;

			// logging information.
			if (logger.IsDebugEnabled)
			{
				logger.Debug("MSXML Version: {0}", theMsxmlVersion);
				logger.Debug("View Name: {0}", theView.Viewname);
			}

			// The raw view text is handled as a string first, because the first placeholder swaps
			// work on the XSL source before it is parsed.
			string xml = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));

			string replaceString;
			string replaceWithString;

			//
			// Replace the process controls.
			//
			replaceString = "<xsl:template match=\"my:ZenteVexProcessControl\"";
			replaceWithString = "<span id=\"svcontrolcontainer\"></span>";

			// Each call turns the template for one named control into an empty span with a fixed
			// id, which script in the form looks up by that id.
			xml = ZenteVexControlReplace(xml, replaceString, replaceWithString);

			//
			// Replace the attachment control.
			//
			replaceString = "<xsl:template match=\"my:ZenteVexAttachmentControl\"";
			replaceWithString = "<span id=\"svattachmentcontainer\"></span>";

			xml = ZenteVexControlReplace(xml, replaceString, replaceWithString);

			//
			// Replace the process selection control.
			//
			replaceString = "<xsl:template match=\"my:ZenteVexProcessSelectionControl\"";
			replaceWithString = "<span id=\"svprocessselectioncontainer\"></span>";

			xml = ZenteVexControlReplace(xml, replaceString, replaceWithString);

			//
			// Replace the comment control.
			//
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xml);
			XmlNamespaceManager nsManager = FormUtility.LoadXmlNamespace(xmlDoc);
			XmlNode node = xmlDoc.SelectSingleNode(@"//*[@xd:binding='my:ZenteVexCommentControl']", nsManager);
			if (node != null)
			{
				XmlAttribute nameAttribute = xmlDoc.CreateAttribute("name");
				nameAttribute.Value = "SVComments";
				node.Attributes.Append(nameAttribute);

				XmlAttribute idAttribute = xmlDoc.CreateAttribute("id");
				idAttribute.Value = "SVComments";
				node.Attributes.Append(idAttribute);

				// An MSXML version of 6 stores the changed document in Document6; any other
				// version stores it in Document.
				if (theMsxmlVersion == 6)
				{
					theView.Document6 = xmlDoc;
				}
				else
				{
					theView.Document = xmlDoc;
				}
				xml = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
			}

			//
			// Process Form Name Control.
			//
			node = xmlDoc.SelectSingleNode(@"//*[@xd:binding='my:ZenteVexFormName']", nsManager);
			if (node != null)
			{
				XmlAttribute idAttribute = xmlDoc.CreateAttribute("name");
				idAttribute.Value = "SVFormName";
				node.Attributes.Append(idAttribute);
				
				idAttribute = xmlDoc.CreateAttribute("id");
				idAttribute.Value = "SVFormName";
				node.Attributes.Append(idAttribute);

				if (theMsxmlVersion == 6)
				{
					theView.Document6 = xmlDoc;
				}
				else
				{
					theView.Document = xmlDoc;
				}
				xml = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
			}

			//
			// Process Workflow Participant Controls.
			//
			xmlDoc = new XmlDocument();
			xmlDoc.Load(directory + templateFile);

			replaceString = "<xsl:template match=\"my:ZenteVexWorkflowParticipantControl";
			// For each participant template, everything from the end of its opening tag up to its
			// closing </xsl:template> is replaced with a span that is named after the control's
			// configured name.
			int index = xml.IndexOf(replaceString);
			while (index != -1)
			{
				// The value of the match attribute starts 21 characters after the template start,
				// just past the opening quote, because the literal text <xsl:template match=" is
				// 21 characters long.
				int nextIndex = xml.IndexOf("\"", index + 23);
				if (nextIndex != -1)
				{
					string valueMatch = xml.Substring(index + 21, nextIndex - (index + 21));
					// The first 37 characters of the match value are
					// my:ZenteVexWorkflowParticipantControl, so valueAppend is only the suffix
					// after it. For example, a match of my:ZenteVexWorkflowParticipantControl2
					// gives the suffix 2, and the name is then read from the attribute my:Name2.
					string valueAppend = valueMatch.Substring(37);
					int startIndex = xml.IndexOf(">", index);
					if (startIndex != -1)
					{
						StringWriter participantWriter = new StringWriter();
						participantWriter.Write(xml.Substring(0, startIndex + 1));
						index = xml.IndexOf(@"</xsl:template>", startIndex);
						if (index != -1)
						{
							nsManager = FormUtility.LoadXmlNamespace(xmlDoc);
							node = xmlDoc.SelectSingleNode("//" + valueMatch, nsManager);
							if (node != null)
							{
								XmlAttribute idAttribute = node.Attributes["my:Name" + valueAppend];
								if (idAttribute != null)
								{
									// The span id is svworkflowparticipant_ followed by the
									// lower-cased identifier of that name. The tagging step
									// further down builds the same marker from the swimlane, so
									// the two must stay in step.
									participantWriter.Write(@"<span id=""svworkflowparticipant_" + SVUtility.GetIdentifier(idAttribute.Value).ToLower() + @"""></span>");
									participantWriter.Flush();
									// The search resumes at the end of the new span, so text that
									// was already replaced is not matched again.
									startIndex = participantWriter.ToString().Length;
									participantWriter.Write(xml.Substring(index));
									participantWriter.Flush();
									xml = participantWriter.ToString();
									needsSaving = true;

									index = xml.IndexOf(replaceString, startIndex);									
								}
								else
								{
									index = xml.IndexOf(replaceString, index);
								}
							}
							else
							{
								index = xml.IndexOf(replaceString, index);
							}
						}
					}
				}
			}

			//
			// Load the xml into the xmldocument.
			//
			xmlDoc.LoadXml(xml);
			nsManager = FormUtility.LoadXmlNamespace(xmlDoc);

			
			// Current User Control
			// 
			logger.Info("About to process Current User Controls.");
			currentUserControls = new ArrayList();
			// Current User Control
			replaceString = "7e727713-6520-4870-be28-3efcf87106d9"; // Unique Identifier for this control.
			// Each ProcessCustomControl call collects the settings of every control with the given
			// identifier into a list of hashtables. The first array names plain settings and the
			// second names field-bound settings. Afterwards the control objects are removed or
			// replaced.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[1] { "Autorefresh" }, 
				new string[8] { "UserName", "LoginName", "UserId", "EMail", "CurrentDate", "UserNameOnly", "TaskName", "TaskDescription" },
				myPrefix, currentUserControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Current User Controls.");


			// Form Name Control.
			// 
			logger.Info("About to process Form Name Controls.");
			formNameControls = new ArrayList();
			// Form Name Control.
			replaceString = "e847430b-82cd-4881-b1c7-1bddcfd603f1"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[3] { "TemplateName", "RunAt", "ForceTitleUpdate"},
				new string[6] { "FieldName", "UrlFieldName", "FieldDescription", "ProcessDefinitionName", "ProcessDefinitionVersion", "FormDefinitionVersion"},
				myPrefix, formNameControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Form Name Controls.");

			// Assignment Control
			// 
			logger.Info("About to process Assignment Controls.");
			assignmentControls = new ArrayList();
			replaceString = "1fad7d73-12a1-4585-bbf9-55c3100c29a1"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[1] {"TaskName"}, 
				new string[7] { "ActorName", "ActorEmail", "Disposition", "ActorComment", "DueDate", "CompletionDate", "ProcessDueDate" },
				myPrefix, assignmentControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Assignment Controls.");
			
			// Workflow Participant Control
			// 
			logger.Info("About to process Workflow Participant Controls.");
			workflowParticipantControls = new ArrayList();
			// Workflow Participant Control
			replaceString = "04a9296b-e40b-4e09-836a-4fe85c674f9a"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[9] { "SwimLane", "ProcessDefinitionName", "AllowNone", "UseAt", "DisplayType", "DeferLoading", 
				                "ReassignSwimLane", "SwimlaneBehavior", "CommaSeparated"},
				new string[5] { "XPathField", "LoginName", "FullName", "Email", "Pool"},
	           	myPrefix, workflowParticipantControls);

			// Check to see if we are using an internally defined swimlane.
			foreach (Hashtable control in workflowParticipantControls)
			{
				// A UseAt other than -1 means a system-defined swimlane is used, so the swimlane
				// behavior is forced to 0.
				if ((string)control["UseAt"] != "-1")
				{
					logger.Info("BRANCH: System control is used.");

					logger.Info("Setting swimlane behavior to None.");
					control["SwimlaneBehavior"] = "0";
				}
			}

			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			ProcessWorkflowParticipantControls(workflowParticipantControls);
			logger.Info("Processed Workflow Participant Controls.");

			//
			// Get the control placeholder block, however we also need to remove the 
			// comment control, assignment control and process control names before 
			// they are loaded.
			//
			// Process Control.
			//
			logger.Info("About to process Process Controls.");

			// Each include flag is true by default. Only an explicit "0" on the first process
			// control turns it off. When no process control exists, all flags stay true.
			includeComments = true;
			includeAssignments = true;
			includeProcesses = true;
			includeAttachments = true;

			replaceString = "ddb6e2ec-9889-4d20-9f7e-e43921619240"; // Unique Identifier for this control.
			// Create a place holder for the controls.
			XmlNode replacementNode = xmlDoc.CreateElement("span");
			XmlAttribute containerIdAttribute = xmlDoc.CreateAttribute("id");
			containerIdAttribute.Value = "svcontrolcontainer";
			replacementNode.Attributes.Append(containerIdAttribute);

			// Pull the details from the control.
			ArrayList details = new ArrayList();
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[4] {"IncludeComment", "IncludeAssignments", "IncludeProcesses", "IncludeAttachments"}, 					
				null,
				myPrefix, details);

			// Check for values.
			if (details.Count > 0)
			{
				Hashtable detail = (Hashtable)details[0];
				if ((string)detail["IncludeComment"] == "0")
				{
					logger.Info("Include Comments is false.");
					includeComments = false;
				}

				if ((string)detail["IncludeAssignments"] == "0")
				{
					logger.Info("Include Assignments is false.");
					includeAssignments = false;
				}

				if ((string)detail["IncludeProcesses"] == "0")
				{
					logger.Info("Include Processes is false.");
					includeProcesses = false;
				}

				if ((string)detail["IncludeProcesses"] == "0")
				{
					logger.Info("Include Processes is false.");
					includeProcesses = false;
				}

				if ((string)detail["IncludeAttachments"] == "0")
				{
					logger.Info("Include Attachments is false.");
					includeAttachments = false;
				}
			}

			// Save the place holder, remove the controls.
			ReplaceCustomControlObjects(xmlDoc, nsManager, replaceString, replacementNode, null, null);
			logger.Info("Processed Process Controls.");

			
			// Attachment Control
			// 
			logger.Info("About to process Attachment Controls.");
			attachmentControls = new ArrayList();
			replaceString = "6606da2d-bf4a-44fd-8dc5-30419cad4022"; // Unique Identifier for this control.
			// Create a place holder for the controls.
			replacementNode = xmlDoc.CreateElement("span");

			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[12] { "AllowUpload", "AllowReplacement", "AllowDeletion", "HideExisting", "RequireReview", "Minimum", "Maximum", "Message", "IncludeInline", "InlineWidth", "InlineHeight", "Target" },
				null,
				myPrefix, attachmentControls);

			// Save the place holder, remove the controls.
			ReplaceCustomControlObjects(xmlDoc, nsManager, replaceString, replacementNode, null, null);

			// Attachment validation script is built from the settings gathered just above, so it
			// must run after those settings are collected.
			ProcessAttachmentValidationJavascript(attachmentControls);

			logger.Info("Processed Attachment Controls.");

			// Process Lookup Control 4.2/4.3
			// 
			logger.Info("About to process Lookup Controls.");
			ProcessLookupControls(xmlDoc, nsManager, theView, myPrefix, theManifest);
			logger.Info("Processed Lookup Controls.");

			// Process Talberen F4 Help
			// 
			ProcessTalberenF4Help(xmlDoc, nsManager, theView, myPrefix, theManifest);

			// Process Talberen Web Service Control 4.2/4.3
			// 
			logger.Info("About to process Talberen Web Service Controls.");
			ProcessTalberenWebServiceControls(xmlDoc, nsManager, theView, myPrefix, theManifest);
			logger.Info("Processed Talberen Web Service Controls.");

			// Process Talberen Webservice Lookup Control
			// 
			logger.Info("About to Process Talberen Webservice Lookup Controls.");
			ProcessTalberenWebServiceLookupControls(xmlDoc, nsManager, theView, myPrefix, theManifest);
			logger.Info("Processed Talberen Webservice Lookup Controls.");


			// Process View Info Control.
			// 
			logger.Info("About to process View Info Controls.");

			// Remove the control.
			replaceString = "b2f90dda-f8b7-4cb1-8b37-84bcc121b79b"; // Unique Identifier for this control.
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed View Info Controls.");
			

			// Process History Control.
			// 
			logger.Info("About to process History Controls.");

			historyControls = new ArrayList();
			replaceString = "b6cc729b-5a30-43db-931e-289d50f55e1b"; // Unique Identifier for this control.
			// Create a place holder for the controls.
			replacementNode = xmlDoc.CreateElement("span");

			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[8] {"HistoryType", "GraphicType", "HighlightActiveTask", "HistoryInTooltips", "HistoryInLightBox", "GraphicWidth", "GraphicHeight", "ImageUrl"},
				null,
				myPrefix, historyControls);

			// Save the place holder, remove the controls.
			ReplaceCustomControlObjects(xmlDoc, nsManager, replaceString, replacementNode, historyControls, new ZenteVex.Form.CustomControlObjectReplacementModifierHistoryImpl());
			logger.Info("Processed Form Hierarchy Controls.");

			// Process Hierarchy Control.
			// 
			logger.Info("About to process Form Hierarchy Controls.");

			formHierarchyControls = new ArrayList();
			replaceString = "8bfba442-5af0-4487-836a-a400b9c749c9"; // Unique Identifier for this control.
			// Create a place holder for the controls.
			replacementNode = xmlDoc.CreateElement("span");

			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[4] {"InheritanceLabel", "FormName", "ShowParent", "NewWindow"},
				null,
				myPrefix, formHierarchyControls);

			// Save the place holder, remove the controls.
			ReplaceCustomControlObjects(xmlDoc, nsManager, replaceString, replacementNode, null, null);
			logger.Info("Processed Form Hierarchy Controls.");

			// Process Form Data Exchange Control.
			// 
			logger.Info("About to process Form Data Exchange Controls.");
			formDataExchangeControls = new ArrayList();
			replaceString = "334099cb-c4a0-451a-b3bf-0ea681742bf9"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[2] { "Push", "Pull" }, 
				null,
				myPrefix, formDataExchangeControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Form Data Exchange Controls.");
						
			// Process sharePoint Users Control.
			// 
			logger.Info("About to process SharePoint Users Controls.");
			sharePointUsersControls = new ArrayList();
			replaceString = "d7cf1a5f-5926-479a-af31-ba0fdcf38a9e"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[2] { "Site", "SiteGroups" }, 
				new string[4] { "LoginName", "FullName", "Email", "GroupName" },
				myPrefix, sharePointUsersControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed SharePoint Users Controls.");

			// Process sharePoint User Map Control.
			// 
			logger.Info("About to process SharePoint User Map Controls.");
			sharePointUserMapControls = new ArrayList();
			replaceString = "01a5f39c-4425-4fc8-8016-ae228997823b"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[0] { }, 
				new string[4] { "LoginNameXPath", "FullNameXPath", "EmailXPath", "SourceXPath" },
				myPrefix, sharePointUserMapControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed SharePoint User Map Controls.");

			// Process Url Control.
			// 
			logger.Info("About to process Url Controls.");
			urlControls = new ArrayList();
			// Url Control.
			replaceString = "8afb5479-fefb-482e-8419-bbeb6881d068"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[2] { "NewWindow", "ShowInline" }, 
				new string[3] { "Link", "Text", "Result" },
				myPrefix, urlControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Url Controls.");

			// Process Form Completion Delegration Control.
			// 
			logger.Info("About to process Form Completion Delegation Controls.");
			formCompletionDelegationControls= new ArrayList();
			replaceString = "e0b3455c-f10f-403f-bd92-116f49d77972"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[1] { "UseAt" }, 
				new string[1] { "XPathLocation" },
				myPrefix, formCompletionDelegationControls);
			// Only the first delegation control decides. A missing UseAt or a UseAt of "0" gives a
			// system placeholder span. Any other value just removes the control, because a form
			// field is used instead. When there are no delegation controls, nothing is removed
			// here.
			if (formCompletionDelegationControls.Count > 0)
			{
				logger.Info("BRANCH: Form Completion Delegation Controls number more than 0.");
				Hashtable control = (Hashtable)formCompletionDelegationControls[0];
				// The cast to string means UseAt must hold a string or be null.
				if (control["UseAt"] == null || (string)control["UseAt"] == "0")
				{
					logger.Info("BRANCH: System Control is to be used.");
					replacementNode = xmlDoc.CreateElement("span");
					containerIdAttribute = xmlDoc.CreateAttribute("id");
					containerIdAttribute.Value = "svformcompletiondelegateplaceholder";
					replacementNode.Attributes.Append(containerIdAttribute);
					ReplaceCustomControlObjects(xmlDoc, nsManager, replaceString, replacementNode, null, null);
				}
				else
				{
					logger.Info("BRANCH: Form field is to be used.");
					RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
				}
			}
			logger.Info("Processed Form Completion Delegation Controls.");

			// Comment Control.
			// 
			logger.Info("About to process Form Comment Controls.");
			commentControls = new ArrayList();
			replaceString = "490a56f4-19f0-480e-a5a0-858755288bca"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[2] { "AutoClearAtBegin", "AutoClearAtEnd" }, 
				new string[1] { "CommentXPath" },
				myPrefix, commentControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Form Comment Controls.");

			// Form Validation Control.
			// 
			logger.Info("About to process Form Validation Controls.");
			formValidationControls = new ArrayList();
			replaceString = "9ee2ac61-87c8-4e83-9808-a33465aafad9"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[15] { "RegExp0", "RegExp1", "RegExp2", "RegExpMessage0", "RegExpMessage1", "RegExpMessage2", "Comparison0", "Comparison1", "Comparison2", "ComparisonMessage0", "ComparisonMessage1", "ComparisonMessage2", "Assembly", "Class", "Ordinal" }, 
				new string[9] { "Field0", "Field1", "Field2", "Field10", "Field11", "Field12", "Field20", "Field21", "Field22" },
				myPrefix, formValidationControls);
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);

			// The validation controls are sorted by Ordinal before script is produced, so the
			// rules apply in their configured order.
			formValidationControls.Sort(new OrdinalComparer());
			ProcessFormValidationControls(formValidationControls);
			logger.Info("Processed Form Validation Controls.");

			// Process the query control.
			//
			logger.Info("About to process Query Controls.");
			queryControls = new ArrayList();
			replaceString = "33a212aa-f5f1-4097-a9db-6ae9e265b03f"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[13] { "DataSourceType", "DataSource", "ConnectionString", "Query", "Ordinal", "RunAt", "SetFields", "UserId", "Password", "PortalRoot", "Append", "ClearWhenEmpty", "EmptyMessage" }, 
				new string[2] { "UserProfileNameField", "ChangeField" },
				myPrefix, queryControls);

			// Process Queries
			foreach (Hashtable query in queryControls)
			{
				// Process query on load
				if (query["SetFields"] != null)
				{
					// SetFields is rewritten with the form prefix before the queries are sorted or
					// written out.
					string processedText = ProcessFieldSetValues((string)query["SetFields"], myPrefix);
					query["SetFields"] = processedText;
				}

				//
				// Processing the datasource if present and a datasource is defined <!-- Revision of ZenteVex v5.0 -->
				//

				if (query["DataSource"] != null && ((string)query["DataSource"]).Length > 0)
				{
					// The DataSource name is matched against xsf:dataObject in the manifest. When
					// that data object has an adoAdapter with a non-empty connectionString, the
					// string is stored as DataSourceConnectionString next to the query's own
					// settings.
					XmlNamespaceManager ns = FormUtility.LoadXmlNamespace(theManifest);
					//
					// STEP 1: Select the datasource Node in the SVLibrary form document (.xsn equivalent). <!-- Revision of ZenteVex v5.0 -->
					//
					XmlNode dataSource = theManifest.SelectSingleNode("//xsf:dataObject[@name='" + (string)query["DataSource"] + "']", ns);
					if (dataSource != null)
					{
						//
						// STEP 2: Select the adoAdapter node inside the datasource. <!-- Revision of ZenteVex v5.0 -->
						//
						XmlNode adoAdapter = dataSource.SelectSingleNode("xsf:query/xsf:adoAdapter", ns);
						if (adoAdapter != null && adoAdapter.Attributes["connectionString"] != null && adoAdapter.Attributes["connectionString"].Value != null)
						{
							string connectionString = adoAdapter.Attributes["connectionString"].Value;
							if (connectionString != null && connectionString.Length > 0)
							{
								//
								// STEP 3: Get the conncetion string mentioned inside the adoAdapter of this datasource. <!-- Revision of ZenteVex v5.0 -->
								//
								query["DataSourceConnectionString"] = connectionString;
							}
						}
					}
				}
			}

			// Sort all the queries by ordinal position.
			queryControls.Sort(new OrdinalComparer());

			// Generate the code for the field changes.
			StringWriter writer = new StringWriter();
			writer.WriteLine("var SVFormInternalFieldChangeQueries =");
			writer.WriteLine("[");
			bool wroteOut = false;
			Hashtable addedQueryPaths = new Hashtable();
			foreach (Hashtable query in queryControls)
			{
				// Only queries with a RunAt of "2" become field-change entries. Each ChangeField
				// is written once, even when several queries watch the same field. The first query
				// in ordinal order supplies the controlBinding.
				if ((string)query["RunAt"] == "2") // QueryRunAtOnFieldChange.
				{
					string field = (string)query["ChangeField"];
					if (field != null && field.Length > 0 && addedQueryPaths[field] == null)
					{
						// Mark as added.
						addedQueryPaths[field] = 1;

						// Two leading slashes are dropped. For example, //my:Amount is written as
						// path 'my:Amount'.
						if (field.StartsWith("//"))
						{
							field = field.Substring(2);
						}
						// A comma is written before every entry except the first, so the array has
						// no trailing comma. With no entries, the result is an empty array.
						if (wroteOut)
						{
							writer.WriteLine(",");
						}
						writer.Write("\t{ path: '" + field + "', controlBinding: '" + (string)query["xd:binding"] + "' }");
						wroteOut = true;
					}
				}
			}
			writer.WriteLine("");
			writer.WriteLine("];");
			writer.Close();
			// The generated script is kept in a field for later output, not written into the view.
			fieldChangeQueryJavascript = writer.ToString();

			// replaceString still holds the query control's identifier here, so the query controls
			// are removed only after their settings were fully read.
			RemoveCustomControlObjects(xmlDoc, nsManager, replaceString);
			logger.Info("Processed Query Controls.");

			// Process the button control.
			//
			logger.Info("About to process Button Controls.");
			ArrayList customControls = new ArrayList();
			replaceString = "d1f2c171-1545-45b6-aa04-c21809b55da3"; // Unique Identifier for this control.
			ProcessCustomControl(xmlDoc, nsManager, replaceString, 
				new string[3] { "ButtonLabel", "SubmitType", "SetActions" }, 
				null,
				myPrefix, customControls);
			// The same list is kept in buttonList, because form validation and prefix handling
			// read the button settings later.
			buttonList = customControls; // Used in Form Validation and Prefix Handling.

			foreach (Hashtable control in customControls)
			{
				// Replace the control with a button.
				string temp = "";
				if (control["SetActions"] != null)
				{
					temp += control["SetActions"].ToString();
				}
				if (control["xd:binding"] != null)
				{
					temp += control["xd:binding"].ToString();
				}
				if (control["ButtonLabel"] != null)
				{
					temp += control["ButtonLabel"].ToString();
				}
				if (control["SubmitType"] != null)
				{
					temp += control["SubmitType"].ToString();
				}
					
				// Get unique identifier for this.
				string buttonUniqueIdentifier = SVUtility.GetUniqueIdentifier(temp);
				control["ButtonId"] = buttonUniqueIdentifier;

				string buttonLabel = SVUtility.SafeToString((string)control["ButtonLabel"]);
				string submitType = SVUtility.SafeToString((string)control["SubmitType"]);
				string setActions = SVUtility.SafeToString((string)control["SetActions"]);

				ArrayList fieldChanges = new ArrayList();
				if (setActions != null && setActions.Length > 0)
				{
					// SetActions is a comma-separated list of key=value pairs. An entry with no
					// "=", or one that starts with "=", is skipped.
					foreach (string entry in setActions.Split(new char[] { ',' }))
					{
						int equalIndex = entry.IndexOf("=");
						if (equalIndex > 0)
						{
							string key = entry.Substring(0, equalIndex);
							string setValue = entry.Substring(equalIndex + 1);

							// Validate and assign expression.
							//
							// "Results" are supported inside quotes, and match against the following rules used for SP2007 and InfoPath formulas:
							//
							// "us:_x0038_100" First character must be ASCII ([A-Z] and [a-z]) or _ and not 3 letters "XML", characters may be upper and lower ASCII, _, and digits.
							//                 Characters that are not allowed are demarked by _xNNNN_ where x is literas and NNNN is the hexidcemail character code.
							if (submitType != "6" && submitType != "7")
							{
								if (!key.StartsWith("/"))
								{
									if (key.IndexOf(":") == -1)
									{
										key = myPrefix + ":" + key;
									}
									key = "//" + key;
								}
						
								// A value in quotes is a literal: the quotes are removed and no
								// path is built. The closing quote is only removed when it is
								// present.
								if (setValue.StartsWith("\""))
								{
									setValue = setValue.Substring(1);
									if (setValue.EndsWith("\""))
									{
										setValue = setValue.Substring(0, setValue.Length - 1);
									}
								}
								else if (!setValue.StartsWith("/"))
								{
									if (setValue.IndexOf(":") == -1)
									{
										setValue = myPrefix + ":" + setValue;
									}
									setValue = "//" + setValue;
								}
							}
							
							// Keys and values are stored in turn, so the list always has an even
							// length and the script reads them in pairs.
							fieldChanges.Add(key);
							fieldChanges.Add(setValue);
						}
					}
				}

				// Create button.
				XmlNode buttonNode = xmlDoc.CreateElement("input");

				XmlAttribute attribute = xmlDoc.CreateAttribute("type");
				attribute.Value = "button";
				buttonNode.Attributes.Append(attribute);

				attribute = xmlDoc.CreateAttribute("onclick");
				StringWriter actionWriter = new StringWriter();
				// The result has the form
				// SVFormDoSetActionsAndSubmit(submitType,'buttonId','key1','value1',...). Each key
				// and value is script-encoded, because it sits inside single quotes.
				actionWriter.Write("javascript:SVFormDoSetActionsAndSubmit(");
				actionWriter.Write(submitType);
				actionWriter.Write(",'");
				actionWriter.Write(buttonUniqueIdentifier);
				actionWriter.Write("'");
				for (int i = 0; i < fieldChanges.Count; i++)
				{
					actionWriter.Write(",'");
					actionWriter.Write(SVUtility.ScriptEncode((string)fieldChanges[i]));
					actionWriter.Write("'");
				}
				actionWriter.Write(");");
				actionWriter.Close();
				attribute.Value = actionWriter.ToString();
				buttonNode.Attributes.Append(attribute);

				attribute = xmlDoc.CreateAttribute("onmousedown");
				attribute.Value = "javascript:SVFormInternalOnMouseDown(this)";
				buttonNode.Attributes.Append(attribute);

				attribute = xmlDoc.CreateAttribute("id");
				// The element id is SVCC_ followed by the label.
				attribute.Value = "SVCC_" + buttonLabel;
				buttonNode.Attributes.Append(attribute);

				attribute = xmlDoc.CreateAttribute("value");
				attribute.Value = buttonLabel;
				buttonNode.Attributes.Append(attribute);

				// The button replaces the element bound to this control's binding.
				ReplaceCustomControlObject(xmlDoc, nsManager, (string)control["xd:binding"], buttonNode);
			}
			logger.Info("Processed Button Controls.");

			//
			// Update comment control.
			//
			for (int i = 0; i < commentControls.Count; i++)
			{
				Hashtable control = (Hashtable)commentControls[i];
				string commentXPath = (string)control["CommentXPath"];
				if (commentXPath != null)
				{
					// The comment XPath is reduced to the bare binding. For example, //my:Comments
					// and /my:fields/my:Comments both become my:Comments, which then matches
					// @xd:binding.
					if (commentXPath.StartsWith("//"))
					{
						commentXPath = commentXPath.Substring(2);
					}
					else if (commentXPath.StartsWith("/"))
					{
						int temp2 = commentXPath.LastIndexOf("/");
						if (temp2 != -1)
						{
							commentXPath = commentXPath.Substring(temp2 + 1);
						}
					}
					XmlNode commentNode = xmlDoc.SelectSingleNode(@"//*[@xd:binding='" + commentXPath + @"']", nsManager);
					if (commentNode != null)
					{
						// An existing name attribute is overwritten, so the comment field is
						// always named SVComments whether or not the name was there before.
						XmlAttribute idAttribute = commentNode.Attributes["name"];
						if (idAttribute == null)
						{
							idAttribute = xmlDoc.CreateAttribute("name");
							commentNode.Attributes.Append(idAttribute);
						}

						idAttribute.Value = "SVComments";
					}
				}
			}

			// Write out the view.
			xml = SVUtility.GetString(xmlDoc);

			//
			// Tag Workflow input elements with an span so that the OPA input type is not obscured and ZenteVex is able to completely
			// manipulate the display.
			//
			for (int i = 0; i < workflowParticipantControls.Count; i++)
			{
				Hashtable control = (Hashtable)workflowParticipantControls[i];
				string xpathField = (string)control["XPathField"];
				string swimLane = (string)control["SwimLane"];
				string processDefinitionName = (string)control["ProcessDefinitionName"];
				
				// A UseAt of "-1" leaves the input untouched. Tagging also needs a non-empty XPath
				// field, swimlane and process definition name.
				if ((string)control["UseAt"] == "-1")
				{
					// Not processed.
				}
				else if (xpathField != null && xpathField.Length > 0 && swimLane != null && swimLane.Length > 0 && processDefinitionName != null && processDefinitionName.Length > 0)
				{
					// Remove prefix.
					index = xpathField.LastIndexOf("/");
					if (index != -1)
					{
						xpathField = xpathField.Substring(index + 1);
					}
					string startTagMarker = @"<span id=""svworkflowparticipant_" + SVUtility.GetIdentifier(swimLane).ToLower() + @"""";

					replaceString = @"xd:binding=""" + xpathField + @"""";
					index = xml.IndexOf(replaceString);
					if (index != -1)
					{
						// backStep is the start of the tag that carries the binding. That tag must
						// be an <input> with a matching </input>. Otherwise the view is rejected
						// with a message that names the view and the field.
						int backStep = xml.Substring(0, index).LastIndexOf("<");
						index = xml.IndexOf("</input>", index);
						if (index == -1 || xml.Substring(backStep).StartsWith("<input") == false)
						{
							string msg = string.Format(rm.GetString("Form.FormDefaultImpl.InvalidWorkflowParticipantControl"), theView.Viewname, xpathField);
							throw new Exception(msg);
						}
						// Six characters, the length of <input, are swapped for the span marker,
						// so the input's attributes move onto the span. The eight-character
						// </input> is then swapped for </span>.
						xml = xml.Substring(0, backStep) + startTagMarker + xml.Substring(backStep + 6);
						index = xml.IndexOf("</input>", backStep);
						xml = xml.Substring(0, index) + "</span>" + xml.Substring(index + 8);

						// Remove the binding index.
						index = xml.IndexOf(replaceString);
						xml = xml.Substring(0, index) + xml.Substring(index + replaceString.Length);

						// Check to see if the text box fomat is specified, and remove if found.
						// We need this to prevent OPA from Marking the span with the class tag, removing
						// our uniqueid and functinoality.
						replaceString = @"class=""xdTextBox""";
						// The search starts at backStep, so the first xdTextBox class after the
						// tag is removed.
						index = xml.IndexOf(replaceString, backStep);
						if (index != -1)
						{
							xml = xml.Substring(0, index) + xml.Substring(index + replaceString.Length);
						}

						needsSaving = true;
					}
				}
			}

			if (needsSaving)
			{
				// The view file is rewritten and theView is updated, which keeps the file and
				// theView in step.
				SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), xml);
				theView.Update();
			}

			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}

			trace_logger.Exiting();
		}

		#endregion

	}
}
