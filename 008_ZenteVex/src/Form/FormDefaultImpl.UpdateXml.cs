/*
 * Fills one form instance's XML from many sources by editing a single parsed document. Every step
 * shares that document, its namespace manager, the updated flag and the class's updatedXPaths
 * list, which collects the paths of changed fields. The site, web and workflow context exist only
 * inside their using blocks, so every step that needs them runs there. The steps run in a fixed
 * order: participants, request keys, fixed-name fields, manifest dates, current-user controls,
 * external data, form names, parent data and assignments, then lookups, queries, web services,
 * user maps and clean-up. Earlier steps fill fields that later lookups, name templates and web
 * service inputs read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.SVWebServiceExtension;
using ZenteVex.WorkFlow;
using ZenteVex.SVRemotable;
using Thinktecture.Tools.Web.Services.DynamicProxy;

namespace ZenteVex.Form
{
	public partial class FormDefaultImpl : IForm
	{
		#region IForm Members

		/// <summary>
		/// Fills defaults, workflow data, lookups, queries, web service results and user mappings
		/// into the form XML, and returns it re-serialized only when something changed. Otherwise
		/// the input string is returned exactly as given. The isBeginning flag selects the "at
		/// start" or "at end" variant of each control, and processAutoRunLookups gates every step
		/// from the lookups onwards, including user maps, comment clearing and blank-row removal.
		/// </summary>
		public string UpdateXml(SVTransactionContext theTransactionContext, string theSiteUrl, string theXml, string theFormReferenceId, string theReferenceId, string theUserName, string theLoginName, string theEmail, int theUserId, string theViewName, long theParentProcessId, bool processAutoRunLookups, bool isBeginning, bool includeExternalDataSources, long theAssignmentId, SVConfigurationContext theConfigurationContext, IKeyValuePairCollection keys)
		{
			// Paired with Exiting just before the return; an exception anywhere in between means
			// Exiting is not called.
			trace_logger.Entering();

			#region LOGGING
			// The whole input XML is logged at debug level, so large forms produce long entries.
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Site URL: {0}", theSiteUrl);
				logger.Debug("XML: {0}", theXml);
				logger.Debug("Form Reference ID: {0}", theFormReferenceId);
				logger.Debug("Reference ID: {0}", theReferenceId);
				logger.Debug("User Name: {0}", theUserName);
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Email: {0}", theEmail);
				logger.Debug("User Id: {0}", theUserId);
				logger.Debug("View Name: {0}", theViewName);
				logger.Debug("Parent Process ID: {0}", theParentProcessId);
				logger.Debug("Process Autorun Lookups: {0}", processAutoRunLookups);
				logger.Debug("Is Beginning: {0}", isBeginning);
				logger.Debug("Include External Data Sources: {0}", includeExternalDataSources);
				logger.Debug("Assignment ID: {0}", theAssignmentId);
			} 
			#endregion

			XmlDocument theXmlDocument = new XmlDocument();
			// With no resolver, loading the form XML cannot fetch external DTDs or entities.
			theXmlDocument.XmlResolver = null;
			// Malformed XML throws here, before any site, web or workflow context is opened.
			theXmlDocument.LoadXml(theXml);
			// This manager is reused for every later select. The xd, dfs and d prefixes are added
			// to it further down, so selects that use them must stay after those additions.
			XmlNamespaceManager theNamespaceManager = FormUtility.LoadXmlNamespace(theXmlDocument);
			// Set by any step that changes the document. At the end it alone decides whether the
			// document is serialized again.
			bool updated = false;

			// The parent XML is filled only in the parent-process branch and later feeds the data
			// exchange controls.
			string theParentXml = null;
			// siteUrl is not reassigned in this method. It goes into the manifest lookup and the
			// form URL as an empty segment.
			string siteUrl = String.Empty;
			// The initial value is overwritten from the site's compatibility level before any use.
			string layoutsFolderName = "/_layouts";
			SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteUrl);
			WFProcess parentProcess = null;

			// Disposing the pair at the end of this block closes the site and web, so nothing
			// after the block may use theSite or theWeb.
			using (siteWebPair)
			{
				var theSite = siteWebPair.Site;
				var theWeb = siteWebPair.Web;

				layoutsFolderName = SVCoreUtility.GetLayoutsPath(theSite.CompatibilityLevel);

				// The wrapper supplies the workflow context for every fetch below and is disposed
				// before the XML is serialized.
				using (SVTransactionContextWrapper c = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
				{
					WFContext context = c.GetContext();
					WFProcessDef currProcessDef = null;
					parentProcess = null;
					theParentXml = null;
					// Stays 0 unless a process matches the reference id. A value of 0 blocks
					// participant resolution and makes the web service step fall back to
					// processDefs[0].
					long processId = 0;

					// A non-empty reference id takes precedence. The parent process id is then
					// ignored and no parent XML is read.
					if (theReferenceId != null && theReferenceId.Length > 0)
					{
						// Single quotes are doubled so a reference id containing a quote still
						// yields a valid literal in the query clause.
						string clause = "ReferenceId = '" + theReferenceId.Replace("'", "''") + "'";
						// Only the first matching process is used, even when the query returns
						// several.
						Object[] processes = WFProcess.QueryAll(context, clause, theConfigurationContext.svDT);

						if (processes != null && processes.Length > 0)
						{
							parentProcess = (WFProcess)processes[0];
							processId = parentProcess.getId();
						}

						// The two lists run in parallel: entry i in each comes from the same regex
						// match.
						ArrayList performerXPaths = new ArrayList();
						ArrayList performerAttributeNames = new ArrayList();
						// Group 1 is the full element name used as the XPath, for example
						// "my:ZenteVexWorkflowParticipantDataApprover". Group 2 is the optional
						// prefix, "my:". Group 3 is the suffix, "Approver", which is used to build
						// the attribute name.
						string pattern = @"<(([\w]+:)?ZenteVexWorkflowParticipantData([\w]*))";
						Regex r = new Regex(pattern);
						// The pattern is matched against the raw text, not the parsed document, so
						// every occurrence in the string counts.
						Match m = r.Match(theXml);
						string attributePrefix = null;
						while (m.Success)
						{
							performerXPaths.Add(m.Groups[1].Value);
							// Only the first match's prefix is kept, so every participant element
							// is expected to share one namespace prefix.
							if (attributePrefix == null)
								attributePrefix = m.Groups[2].Value;
							performerAttributeNames.Add(m.Groups[3].Value);
							m = m.NextMatch();
						}
						// Participant names can only be resolved against an existing process.
						// Without a process id these elements are left untouched.
						if (performerXPaths.Count > 0 && processId != 0)
						{
							// updated is set as soon as participant elements exist, before any
							// node has been found.
							updated = true;
							for (int i = 0, n = performerXPaths.Count; i < n; i++)
							{
								string performerXPath = (string)performerXPaths[i];
								string performerAttributeName = (string)performerAttributeNames[i];
								// Only the first element with this name is filled; further copies
								// of the same element stay as they are.
								XmlNode participantNode = theXmlDocument.SelectSingleNode("//" + performerXPath, theNamespaceManager);
								if (participantNode != null)
								{
									// For prefix "my:" and suffix "Approver" the attribute read is
									// "my:NameApprover". It holds the performer name that is
									// looked up within this process.
									string performerRootName = participantNode.Attributes[attributePrefix + "Name" + performerAttributeName].Value;
									// The query is scoped to the found process, so a name used
									// only in other processes does not match.
									object[] query = ZenteVex.WorkFlow.WFPerformer.queryByPerformerName(context, performerRootName, processId);
									StringWriter outputWriter = new StringWriter();

									// Several performers with the same name are joined as "A, B".
									// If there is no match, the field is set to an empty string.
									for (int j = 0; j < query.Length; j++)
									{
										WFPerformer resultPerformer = (WFPerformer)query[j];
										if (j > 0)
										{
											outputWriter.Write(", ");
										}
										outputWriter.Write(resultPerformer.FullName);
									}

									outputWriter.Flush();
									outputWriter.Close();

									// The element's text is replaced whole. Setting InnerText also
									// removes any child elements it had.
									participantNode.InnerText = outputWriter.ToString();
									updatedXPaths.Add(FormUtility.GetXPath(participantNode, false));
								}
							}
						}

						// The workflow comment field is cleared whenever the form is opened for an
						// existing reference, so an earlier comment is not carried into the next
						// step.
						XmlNode commentNode = theXmlDocument.SelectSingleNode("//my:ZenteVexCommentControl", theNamespaceManager);
						// This clearing runs on every call with a reference id, at the start and
						// at the end alike.
						if (commentNode != null)
						{
							commentNode.InnerText = "";
							updated = true;
							updatedXPaths.Add(FormUtility.GetXPath(commentNode, false));
						}
					}
					else if (theParentProcessId > 0)
					{
						// Used only to read the parent's definition and its ParentFormXml
						// variable; parentProcess itself stays null on this path.
						WFProcess theParentProcess = WFProcess.fetch(context, theParentProcessId, theConfigurationContext.svDT);

						if (theParentProcess != null)
						{
							// Both reads run with elevated privileges. A missing parent process
							// leaves theParentXml null, and the data exchange step is then
							// skipped.
							SVCoreUtility.RunWithElevatedPrivileges(delegate ()
							{
								currProcessDef = WFProcessDef.fetch(context, theParentProcess.getDefinitionId(), theConfigurationContext.svDT);
								theParentXml = SVUtility.GetProcessVariableWithSubstitution(context, theParentProcess, currProcessDef, "ParentFormXml");
							});
						}
					}

					// Resubmit forces the current-user controls to overwrite values that are
					// already filled, instead of only filling empty ones.
					bool refresh = false;

					// Without keys, refresh stays false and no request values are written.
					if (keys != null)
					{
						if (keys.GetValue("SVState") != null)
						{
							// Only the exact value "Resubmit" turns refresh on; case and spacing
							// must match.
							refresh = keys.GetValue("SVState").Equals("Resubmit");
						}

						//filter out keys that are not in .aspx form
						Dictionary<string, object> dictFilterKeys = new Dictionary<string, object>();
						// The dictionary serves as a set of names that are never written into the
						// form, so only its keys matter.
						dictFilterKeys.Add("PluginName", null);
						dictFilterKeys.Add("ReferenceId", null);
						dictFilterKeys.Add("AssignmentId", null);
						dictFilterKeys.Add("FormXml", null);
						dictFilterKeys.Add("Source", null);
						dictFilterKeys.Add("SVFormReference", null);
						dictFilterKeys.Add("SVLibraryName", null);
						dictFilterKeys.Add("nocache", null);

						foreach (string key in keys.GetKeys())
						{
							//to avoid filtered out keys (key can't be found at .aspx form)
							if (!dictFilterKeys.ContainsKey(key))
							{
								try
								{
									// Any other key is written into the first my: element with the
									// same name. A key that is not a valid XPath name only logs
									// and is skipped.
									XmlNode aNode = theXmlDocument.SelectSingleNode("//my:" + key, theNamespaceManager);
									if (aNode != null)
									{
										// The request value replaces the field's text even when
										// the field already has a value.
										aNode.InnerText = keys.GetValue(key);

										updated = true;
										updatedXPaths.Add(FormUtility.GetXPath(aNode, false));
									}
								}
								catch (Exception e)
								{
									logger.Info("Exception thrown (continuing): {0}", e.ToString());
								}
							}
						}
					}

					// Only an empty field gets the default; a name that is already set is kept.
					XmlNode formNameNode = theXmlDocument.SelectSingleNode("//my:ZenteVexFormName", theNamespaceManager);
					if (formNameNode != null)
					{
						if (formNameNode.InnerText == null || formNameNode.InnerText.Length == 0)
						{
							// The default name is the form name plus the current local time in the
							// general "G" format, for example "Invoice 3/14/2024 9:05:00 AM".
							formNameNode.InnerText = name + " " + DateTime.Now.ToString("G");
							updated = true;
							updatedXPaths.Add(FormUtility.GetXPath(formNameNode, false));
						}
					}

					// Unlike the current-user controls further down, these fixed-name fields are
					// never refreshed once filled.
					XmlNode currentUserNameNode = theXmlDocument.SelectSingleNode("//my:ZenteVexCurrentUserName", theNamespaceManager);
					if (currentUserNameNode != null)
					{
						if (currentUserNameNode.InnerText == null || currentUserNameNode.InnerText.Length == 0)
						{
							currentUserNameNode.InnerText = theUserName;
							updated = true;
							updatedXPaths.Add(FormUtility.GetXPath(currentUserNameNode, false));
						}
					}

					XmlNode currentUserEmailNode = theXmlDocument.SelectSingleNode("//my:ZenteVexCurrentUserEmail", theNamespaceManager);
					if (currentUserEmailNode != null)
					{
						if (currentUserEmailNode.InnerText == null || currentUserEmailNode.InnerText.Length == 0)
						{
							currentUserEmailNode.InnerText = theEmail;
							updated = true;
							updatedXPaths.Add(FormUtility.GetXPath(currentUserEmailNode, false));
						}
					}

					// The manifest is read with elevated privileges, and the call also sets
					// formIdentifiers through its out parameter.
					string formManifestXml = null;
					SVCoreUtility.RunWithElevatedPrivileges(delegate ()
					{
						formManifestXml = SVUtility.GetManifest(theSite.CompatibilityLevel, theWeb, siteUrl, layoutsFolderName, name, signatureXml, out formIdentifiers);
					});

					XmlDocument manifest = new XmlDocument();
					// Manifest text that is not well-formed XML throws here and ends the whole
					// update.
					manifest.LoadXml(formManifestXml);

					// The manifest has its own namespace manager; its xsf selects must not use the
					// form's manager.
					XmlNamespaceManager formManifestXmlNamespaceManager = FormUtility.LoadXmlNamespace(manifest);
					// The configuration is resolved for this call's configuration context. It is
					// reused by the date formats, external files, web services and blank-row
					// clean-up.
					IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
					IConfiguration configuration = configurationFactory.GetConfiguration(theConfigurationContext);
					// The reference id is wrapped to supply a list id for configuration lookups
					// scoped to site, web and list.
					ReferenceId id = new ReferenceId(theReferenceId);
					// Both formats are configurable per site, web and list. The defaults give
					// values like "2024-03-14 09:05:00" and "2024-03-14".
					string dateTimeFormat = configuration.GetValue("FormInternalDateTimeFormat", "yyyy-MM-dd HH:mm:ss", theSite.ID.ToString(), theWeb.ID.ToString(), id.GetListGuid());
					string dateFormat = configuration.GetValue("FormInternalDateFormat", "yyyy-MM-dd", theSite.ID.ToString(), theWeb.ID.ToString(), id.GetListGuid());

					// One timestamp is used for all Today() and Now() fields, so they agree within
					// a single call.
					DateTime currentDate = DateTime.Now;

					// The same variable holds first the Today() fields and then the Now() fields.
					XmlNodeList calculatedFields;

					// Fields whose manifest expression is xdDate:Today() or xdDate:Now() are
					// filled only when empty, so a stored date is never moved forward. These
					// fields are not added to updatedXPaths.
					calculatedFields = manifest.SelectNodes("//xsf:calculatedField[@expression='xdDate:Today()']", formManifestXmlNamespaceManager);

					foreach (XmlNode calculatedField in calculatedFields)
					{
						// The target attribute is an XPath into the form. It is evaluated with the
						// form's namespace manager, not the manifest's.
						string targetXPath = calculatedField.Attributes["target"].Value;
						XmlNode targetNode = theXmlDocument.SelectSingleNode(targetXPath, theNamespaceManager);
						if (targetNode != null)
						{
							if (targetNode.InnerText == null || targetNode.InnerText.Length == 0)
							{
								// Today() fields use the date format and Now() fields the
								// date-time format, both read from the configuration above.
								targetNode.InnerText = currentDate.ToString(dateFormat);
								updated = true;
							}
						}
					}

					calculatedFields = manifest.SelectNodes("//xsf:calculatedField[@expression='xdDate:Now()']", formManifestXmlNamespaceManager);

					foreach (XmlNode calculatedField in calculatedFields)
					{
						string targetXPath = calculatedField.Attributes["target"].Value;
						XmlNode targetNode = theXmlDocument.SelectSingleNode(targetXPath, theNamespaceManager);
						if (targetNode != null)
						{
							if (targetNode.InnerText == null || targetNode.InnerText.Length == 0)
							{
								targetNode.InnerText = currentDate.ToString(dateTimeFormat);
								updated = true;
							}
						}
					}

					// Control definitions for the requested view. The same object drives the
					// current-user, form name, data exchange, lookup, query, web service, user,
					// comment and blank-row steps.
					FormZombie fz = GetFormZombie(theViewName);
					logger.Info("About to process the Current User Controls.");
					// Each entry is a table of one control's settings, keyed by setting name and
					// holding XPaths for the fields it fills.
					ArrayList currentUserControls = fz.CurrentUserControls;
					if (currentUserControls.Count > 0)
					{
						foreach (Hashtable currentUserHashtable in currentUserControls)
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("About to process the Current User Control bound to '{0}'.", (string)currentUserHashtable["xd:binding"]);
							}
							// A control refreshes on every call unless its Autorefresh is exactly
							// "0". A missing value therefore also means refresh.
							bool refreshControl = (refresh || ((string)currentUserHashtable["Autorefresh"]) != "0");
							// Each of the following keys is optional, and a missing or empty XPath
							// skips that field.
							string thePath = (string)currentUserHashtable["UserName"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("UserName XPath: {0}", thePath);
							}

							if ((thePath != null) && (thePath.Length > 0))
							{
								logger.Info("About to select the node.");
								XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
								if (thisNode != null)
								{
									logger.Info("Found the UserName node.");
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Refresh: {0}", refreshControl);
										logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
										if (thisNode.InnerText != null)
										{
											logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
										}
									}

									// The field is written when the control refreshes or when it
									// is empty; otherwise the value already there stays.
									if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
									{
										logger.Info("About to set the UserName value.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("UserName: {0}", theUserName);
										}
										thisNode.InnerText = theUserName;
										updated = true;
										updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
									}
								}
							}

							// The login name is written as given, including any domain part.
							thePath = (string)currentUserHashtable["LoginName"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("LoginName XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									logger.Info("About to select the node.");
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									if (thisNode != null)
									{
										logger.Info("Found the LoginName node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											logger.Info("About to set the LoginName value.");
											if (logger.IsDebugEnabled)
											{
												logger.Debug("LoginName: {0}", theLoginName);
											}
											thisNode.InnerText = theLoginName;
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
										}
									}
								}
							}
							thePath = (string)currentUserHashtable["UserNameOnly"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("UserNameOnly XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									logger.Info("About to select the node.");
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									if (thisNode != null)
									{
										logger.Info("Found the UserNameOnly node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											int idx = theLoginName.IndexOf("\\");
											if (idx != -1)
											{
												string theUserNameOnly = theLoginName.Substring(idx + 1);
												logger.Info("About to set the UserNameOnly value.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug("UserNameOnly: {0}", theUserNameOnly);
												}
												thisNode.InnerText = theUserNameOnly;
												updated = true;
												updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
											}
										}
									}
								}
							}
							thePath = (string)currentUserHashtable["UserId"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("UserId XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									logger.Info("About to select the node.");
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									if (thisNode != null)
									{
										logger.Info("Found the UserId node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											// The numeric user id is written as text, so 42
											// becomes "42".
											thisNode.InnerText = theUserId.ToString();
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
										}
									}
								}
							}

							thePath = (string)currentUserHashtable["CurrentDate"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("CurrentDate XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									logger.Info("About to select the node.");
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									if (thisNode != null)
									{
										logger.Info("Found the CurrentDate node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											// This uses the date-time format rather than the date
											// format, and a fresh clock reading rather than
											// currentDate.
											string theDate = DateTime.Now.ToString(dateTimeFormat);
											logger.Info("About to set the CurrentDate value.");
											if (logger.IsDebugEnabled)
											{
												logger.Debug("CurrentDate: {0}", theDate);
											}
											thisNode.InnerText = theDate;
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
										}
									}
								}
							}

							thePath = (string)currentUserHashtable["EMail"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("EMail XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									logger.Info("About to select the node.");
									if (thisNode != null)
									{
										logger.Info("Found the EMail node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											logger.Info("About to set the EMail value.");
											if (logger.IsDebugEnabled)
											{
												logger.Debug("EMail: {0}", theEmail);
											}
											thisNode.InnerText = theEmail;
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
										}
									}
								}
							}

							// Reset for every control, so a description read for one control is
							// never reused by another.
							string taskName = null;
							string taskDescription = null;

							thePath = (string)currentUserHashtable["TaskName"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("Task Name XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									logger.Info("About to select the node.");
									if (thisNode != null)
									{
										logger.Info("Found the Task Name node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null && logger.IsDebugEnabled)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											// Task name and description come from the activity
											// definition, so they need a real assignment. With an
											// id of 0 the fields stay as they are.
											if (theAssignmentId > 0)
											{
												logger.Info("About to get the WFActivityDef.");
												WFActivityDef activityDef = null;

												// If the transaction already holds this very
												// assignment, its definition is taken from memory
												// instead of being fetched again.
												if (theTransactionContext != null && theTransactionContext.Assignment != null &&
													theTransactionContext.Assignment.getId() == theAssignmentId && theTransactionContext.Assignment.getProcess() != null)
												{
													// The definition is found on the in-memory process
													// by the assignment's internal tag.
													activityDef = theTransactionContext.Assignment.getProcess().getDefinition().getActivityDef(theTransactionContext.Assignment.getInternalTag());
												}
												else
													activityDef = SVUtility.GetActivityDef(context, theAssignmentId, theConfigurationContext.svDT);

												// The description is read together with the name and
												// kept for the TaskDescription field below.
												taskName = activityDef.getName();
												taskDescription = activityDef.getDesc();
												logger.Info("About to set the Task Name value.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug("Task Name: {0}", taskName);
												}
												thisNode.InnerText = taskName;
												updated = true;
												updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
											}
											else
											{
												logger.Info("The assignment id was 0.  No definition retrieved.");
											}
										}
									}
								}
							}

							// The description field is handled after the name field, so it can
							// reuse the description captured there.
							thePath = (string)currentUserHashtable["TaskDescription"];

							if (logger.IsDebugEnabled)
							{
								logger.Debug("Task Description XPath: {0}", thePath);
							}

							if (thePath != null)
							{
								if (thePath.Length > 0)
								{
									XmlNode thisNode = theXmlDocument.SelectSingleNode(thePath, theNamespaceManager);
									logger.Info("About to select the node.");
									if (thisNode != null)
									{
										logger.Info("Found the Task Description node.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Refresh: {0}", refreshControl);
											logger.Debug("Node.InnerText: {0}", thisNode.InnerText);
											if (thisNode.InnerText != null && logger.IsDebugEnabled)
											{
												logger.Debug("Node.InnerText.Length: {0}", thisNode.InnerText.Length);
											}
										}

										if (refreshControl || thisNode.InnerText == null || thisNode.InnerText.Length == 0)
										{
											// The description captured with the task name is
											// reused. A second fetch happens only when the name
											// field did not need updating.
											if (taskDescription == null)
											{
												if (theAssignmentId > 0)
												{
													logger.Info("About to get the WFActivityDef.");
													WFActivityDef activityDef = SVUtility.GetActivityDef(context, theAssignmentId, theConfigurationContext.svDT);
													taskDescription = activityDef.getDesc();
												}
												else
												{
													logger.Info("The assignment id was 0.  No definition retrieved.");
												}
											}

											// A null description, for example with an assignment
											// id of 0, leaves the field as it is.
											if (taskDescription != null)
											{
												logger.Info("About to set the Task Description value.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug("Task Description: {0}", taskDescription);
												}
												thisNode.InnerText = taskDescription;
												updated = true;
												updatedXPaths.Add(FormUtility.GetXPath(thisNode, false));
											}
										}
									}
								}
							}
						}
					}

					// When this is false, external files and data connections are not touched, and
					// the AddNamespace calls for xd, dfs and d below do not run.
					if (includeExternalDataSources)
					{
						// Each xmlFileAdapter in the manifest names a file whose XML is loaded
						// into the form's matching data connection.
						XmlNodeList fileAdapterNodes = manifest.SelectNodes("//xsf:dataObject/xsf:query/xsf:xmlFileAdapter", formManifestXmlNamespaceManager);

						foreach (XmlNode fileAdapterNode in fileAdapterNodes)
						{
							string dataObjectName = null;
							// The data object name is taken from the adapter itself or, failing
							// that, from the element two levels up.
							if (fileAdapterNode.Attributes != null && fileAdapterNode.Attributes["name"] != null)
							{
								dataObjectName = fileAdapterNode.Attributes["name"].Value;
							}
							if (dataObjectName == null && fileAdapterNode.ParentNode != null && fileAdapterNode.ParentNode.ParentNode != null && fileAdapterNode.ParentNode.ParentNode.Attributes != null)
							{
								dataObjectName = fileAdapterNode.ParentNode.ParentNode.Attributes["name"].Value;
							}
							// Adapters without a name or without a fileUrl are skipped.
							if (dataObjectName != null && fileAdapterNode.Attributes["fileUrl"] != null)
							{
								string fileUrl = fileAdapterNode.Attributes["fileUrl"].Value;
								// The xd:DataConnection nodes can only be matched when the form
								// declares the xd prefix.
								if (theXml.IndexOf("xmlns:xd=") != -1)
								{
									// The data connection is matched by its Name attribute, and
									// only the first match is refreshed.
									XmlNode dataConnectionNode = theXmlDocument.SelectSingleNode("//xd:DataConnection[@Name='" + dataObjectName + "']", theNamespaceManager);
									if (dataConnectionNode != null)
									{
										// The first child of the data connection is the data root;
										// a connection with no child is skipped.
										XmlNode dataRootNode = dataConnectionNode.FirstChild;
										if (dataRootNode != null)
										{
											// Previous data is removed child by child until the
											// xd:SchemaInfo node is reached. SchemaInfo and
											// everything after it are kept, and the new rows are
											// appended after them.
											while (dataRootNode.FirstChild != null)
											{
												if (dataRootNode.FirstChild.Name == "xd:SchemaInfo")
												{
													break;
												}
												// The first child is read again after each removal,
												// because the remaining children move forward.
												dataRootNode.RemoveChild(dataRootNode.FirstChild);
											}

											string externalXml = null;
											// A value of the form "C:\..." is read as an absolute
											// file path, an http(s) value is fetched, and anything
											// else is resolved against the form directory.
											if (fileUrl[1] == ':' && fileUrl[2] == '\\')
											{
												logger.Info("Path looks like a file name.");
												externalXml = SVUtility.ReadFile(fileUrl);
											}
											else if (fileUrl.ToLower().StartsWith("http"))
											{
												logger.Info("Path looks like a URL.");
												// The impersonation user and domain default to empty
												// strings; the password comes from GetPValue.
												string impersonationUserName = configuration.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
												string impersonationPassword = configuration.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
												string impersonationDomain = configuration.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");
												logger.Info("About to create the Web request.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug("URL: {0}", fileUrl);
												}
												HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fileUrl);
												logger.Info("About to set the credentials to the ZenteVex admin.");
												// Remote files are fetched with the configured
												// impersonation account, not the current user's
												// credentials.
												request.Credentials = new NetworkCredential(impersonationUserName, impersonationPassword, impersonationDomain);
												logger.Info("About to get the response.");
												// GetResponse throws a WebException for a failed
												// request, which ends the whole update.
												HttpWebResponse response = (HttpWebResponse)request.GetResponse();
												logger.Info("About to extract the string.");
												using (Stream responseStream = response.GetResponseStream())
												{
													// The body is read to its end and decoded as
													// UTF-8 unless a byte order mark says otherwise.
													using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8, true))
													{
														externalXml = reader.ReadToEnd();
													}
												}
											}
											else
											{
												logger.Info("Path looks like a relative path.");
												// The form directory and fileUrl are joined by plain
												// concatenation, so directory needs its trailing
												// separator for the path to resolve.
												externalXml = SVUtility.ReadFile(directory + fileUrl);
											}

											if (logger.IsDebugEnabled)
											{
												logger.Debug("External XML: {0}", externalXml);
											}

											XmlDocument externalDocument = new XmlDocument();
											externalDocument.XmlResolver = null;
											// Text that is not well-formed XML throws here. With
											// the resolver set to null, no external entity can be
											// fetched.
											externalDocument.LoadXml(externalXml);
											// The external document's root element is dropped, and
											// only its children are imported under the data
											// connection node.
											foreach (XmlNode externalNode in externalDocument.DocumentElement.ChildNodes)
											{
												// Nodes are imported deep into the form document,
												// because a node from another document cannot be
												// appended directly.
												XmlNode importedNode = dataRootNode.OwnerDocument.ImportNode(externalNode, true);
												dataRootNode.AppendChild(importedNode);
												updated = true;
												// The same data root path is added once for every
												// imported child.
												updatedXPaths.Add(FormUtility.GetXPath(dataRootNode, false));
											}
										}
									}
								}
							}
						}

						logger.Info("About to get the data from database and Web Service data sources.");
						// xd is bound to its fixed namespace before all data connections are
						// selected. dfs and d are added right after the select, so they serve the
						// retrievals and every later select.
						theNamespaceManager.AddNamespace("xd", "http://schemas.microsoft.com/office/infopath/2003");
						XmlNodeList dataConnectionNodes = theXmlDocument.SelectNodes("//xd:DataConnection", theNamespaceManager);
						theNamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
						theNamespaceManager.AddNamespace("d", "http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields");

						foreach (XmlNode theNode in dataConnectionNodes)
						{
							// Each data connection is matched to the manifest's dataObject of the
							// same name.
							string dataConnectionName = theNode.Attributes["Name"].Value;
							if (logger.IsDebugEnabled)
							{
								logger.Debug("About to get the data object node for '{0}'.", dataConnectionName);
							}
							XmlNode dataObjectNode = manifest.SelectSingleNode("//xsf:dataObject[@name='" + dataConnectionName + "']", formManifestXmlNamespaceManager);
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Got the data object node: '{0}'.", dataObjectNode);
							}
							// Only data objects marked initOnLoad are retrieved here. Others are
							// left for the form to query later.
							if (dataObjectNode != null && SVUtility.IsAffirmative(dataObjectNode.Attributes["initOnLoad"].Value))
							{
								logger.Info("Data Object is non-null and 'init on load' is true.");
								// A connection without a configured data object is skipped.
								var theDataObject = formDataObjects.GetDataObject(dataConnectionName);
								if (theDataObject != null)
								{
									SVCoreUtility.RunWithElevatedPrivileges(delegate ()
									{
										// RetrieveDataObject writes its results into the data
										// connection node. This step sets neither updated nor
										// updatedXPaths.
										RetrieveDataObject(theDataObject, theNode);
									});
									if (logger.IsDebugEnabled)
									{
										int retrievalLength = SVUtility.GetString(theNode).Length;
										logger.Debug("Retrieval length: {0}", retrievalLength);
										// A result above 20000 characters is only warned about,
										// and only when debug logging is on.
										if (retrievalLength > 20000)
										{
											logger.Warn("The retrieved length is long and can result in degraded form performance.  Consider whether the initOnLoad needs to be set for the data source '{0}'.", dataConnectionName);
										}
									}
								}
							}
						}
						logger.Info("Got the data from database and Web Service data sources.");
					}

					logger.Info("About to get the current form.");
					// The current form is looked up by the form reference id through the web's
					// form source. Its identifier feeds form name versions and lookups.
					IFormSourceFactory formSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
					IFormSource formSource = formSourceFactory.GetFormSource(theWeb.Url);
					IForm currentForm = formSource.GetForm(theTransactionContext, theConfigurationContext, new FormIdentifier(theFormReferenceId));
					logger.Info("Got the current form.");

					logger.Info("About to process the Form Name Controls.");
					// Form name controls run regardless of processAutoRunLookups.
					foreach (Hashtable formNameHashtable in fz.FormNameControls)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Form Name Control Hashtable: {0}", LogUtility.GetString(formNameHashtable));
						}
						string fieldXPath = (string)formNameHashtable["FieldName"];
						// RunAt "0" runs the control at the beginning and "1" at the end; any
						// other value never runs it.
						string runAt = (string)formNameHashtable["RunAt"];
						// "-1" means on, so the name is rebuilt even when the field already has a
						// value.
						bool forceTitleUpdate = (string)formNameHashtable["ForceTitleUpdate"] == "-1";
						// An empty RunAt is treated as "0", which means the control runs when the
						// form begins.
						if (runAt == null || runAt.Length == 0)
						{
							runAt = "0";
						}
						if (fieldXPath != null && fieldXPath.Length > 0)
						{
							// A field XPath that matches nothing skips the name, version and
							// default steps for this control, but the URL and process fields below
							// still run.
							XmlNode formNameFieldNode = theXmlDocument.SelectSingleNode(fieldXPath, theNamespaceManager);
							if (formNameFieldNode != null)
							{
								// An existing name is kept unless ForceTitleUpdate is on.
								if (formNameFieldNode.InnerText == null || formNameFieldNode.InnerText.Length == 0 || forceTitleUpdate)
								{
									if ((runAt == "0" && isBeginning) || (runAt == "1" && !isBeginning))
									{
										logger.Info("About to get the form identifier.");
										// The identifier is requested only when a name is actually
										// going to be built.
										FormIdentifier formIdentifier = currentForm.GetFormIdentifier();
										logger.Info("Got the form identifier.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Form Identifier: {0}", formIdentifier);
										}
										// A version of "0" means the form has no definition
										// version, so the version field is left unset.
										if (formIdentifier.Version != "0")
										{
											logger.Info("Version is non-null.");
											// fieldXPath is reused for each field path from here
											// on, so it no longer holds the name field's path.
											fieldXPath = (string)formNameHashtable["FormDefinitionVersion"];
											if (fieldXPath != null && fieldXPath.Length > 0)
											{
												logger.Info("FormDefinitionVersion XPath is non-null.");
												if (logger.IsDebugEnabled)
												{
													logger.Debug("FormDefinitionVersion XPath: {0}", fieldXPath);
												}
												XmlNode versionNode = theXmlDocument.SelectSingleNode(fieldXPath, theNamespaceManager);
												if (versionNode != null)
												{
													logger.Info("FormDefinitionVersion node is non-null.");
													if (versionNode.InnerText == null || versionNode.InnerText.Length == 0)
													{
														logger.Info("About to update the node.");
														// The version is written only into an empty field.
														versionNode.InnerText = formIdentifier.Version;
														updated = true;
														updatedXPaths.Add(FormUtility.GetXPath(versionNode, false));
													}
												}
											}
										}

										// Starts empty, so a control without a template falls
										// through to the default name below.
										string theFormNameResult = "";
										string templateName = (string)formNameHashtable["TemplateName"];
										if (templateName != null && templateName.Length > 0)
										{
											logger.Info("Template name is non-null.");
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Template Name: {0}", templateName);
											}
											// The template is a comma list. Each part is either a
											// field XPath, where a bare name gets a "//" prefix,
											// or a template token. For "my:Customer, Date" the
											// customer field's text is followed by the generated
											// text for the Date token, unless a Date element
											// exists, in which case its text is used.
											string[] theNameComponents = templateName.Split(',');
											// Trimming lets entries be written with spaces after
											// the commas.
											theNameComponents = SVCoreUtility.TrimStrings(theNameComponents);
											for (int i = 0; i < theNameComponents.Length; i++)
											{
												logger.Info("About to consider a name component.");
												string nameComponent = theNameComponents[i];
												if (logger.IsDebugEnabled)
												{
													logger.Debug("Form Name Component: {0}", nameComponent);
												}
												// A bare name such as "my:Customer" is searched
												// anywhere in the document as "//my:Customer".
												if (!nameComponent.StartsWith("/"))
												{
													nameComponent = "//" + nameComponent;
												}
												XmlNode componentNode = null;
												try
												{
													logger.Info("About to get the node.");
													componentNode = theXmlDocument.SelectSingleNode(nameComponent, theNamespaceManager);
													logger.Info("Got the node.");
												}
												catch (Exception e)
												{
													// An invalid XPath counts as no match, so the part
													// is then treated as a template token.
													logger.Debug("Exception thrown (continuing): {0}", e.ToString());
													componentNode = null;
												}
												if (componentNode != null)
												{
													// Parts are joined with no separator: for "my:First,
													// my:Last" with texts "Ann" and "Lee", the result is
													// "AnnLee".
													theFormNameResult += componentNode.InnerText;
												}
												else if (!theNameComponents[i].StartsWith("/"))
												{
													logger.Info("About to generate a name template.");
													SVCoreUtility.RunWithElevatedPrivileges(delegate ()
													{
														// The token passed is the trimmed original part,
														// without the added "//".
														theFormNameResult += GenerateNameTemplate(theWeb, theNameComponents[i]);
													});
													logger.Info("Generated a name template.");
												}
												else
												{
													// A part that starts with "/" is taken as a path
													// only, and a path that matches nothing adds no
													// text.
													logger.Warn("The form name component '{0}' looks like XPath, but did not resolve to a field.  Skipping name template generation for this field.", nameComponent);
												}
											}
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Form Name: {0}", theFormNameResult);
											}
											// The result is written even when empty; the fallback
											// below then overwrites it.
											formNameFieldNode.InnerText = theFormNameResult;
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(formNameFieldNode, false));
										}
										// An empty result, whether from no template or from parts
										// that all resolved to nothing, falls back to the name and
										// timestamp default.
										if (theFormNameResult == null || theFormNameResult.Length == 0)
										{
											logger.Info("Form Name result is null  Updating to default.");
											formNameFieldNode.InnerText = name + " " + DateTime.Now.ToString("G");
											updated = true;
											updatedXPaths.Add(FormUtility.GetXPath(formNameFieldNode, false));
										}
									}
								}
							}
						}

						// The URL field is filled for every control when a reference id is
						// present, independent of RunAt and of the name field.
						if (theReferenceId != null && theReferenceId.Length > 0)
						{
							logger.Info("Reference ID is non-null.  About to process URL field in form name control.");
							fieldXPath = (string)formNameHashtable["UrlFieldName"];
							if (fieldXPath != null && fieldXPath.Length > 0)
							{
								logger.Info("XPath is non-null.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("XPath: {0}", fieldXPath);
								}
								logger.Info("About to select the node.");
								XmlNode urlNode = theXmlDocument.SelectSingleNode(fieldXPath, theNamespaceManager);
								logger.Info("Selected the node.");
								if (urlNode != null)
								{
									logger.Info("Node is non-null.");
									if (urlNode.InnerText == null || urlNode.InnerText.Length == 0)
									{
										logger.Info("Inner text is null.  About to set value.");
										// The URL is the web URL, the layouts folder, siteUrl and
										// "/fr.sv.aspx?rid=" followed by the reference id as
										// given.
										string formUrl = theWeb.Url + layoutsFolderName + siteUrl + "/fr.sv.aspx?rid=" + theReferenceId;
										urlNode.InnerText = formUrl;
										updated = true;
										updatedXPaths.Add(FormUtility.GetXPath(urlNode, false));
										if (logger.IsDebugEnabled)
										{
											logger.Debug("URL: {0}", formUrl);
										}
									}
								}
							}
						}

						// parentProcess is only set on the reference id path, so these fields stay
						// unfilled when a form starts from a parent process id.
						if (parentProcess != null)
						{
							logger.Info("Process is non-null.  About to process the name and version attributes in the Form Name Control.");
							WFProcessDef processDefinition = parentProcess.getDefinition();
							fieldXPath = (string)formNameHashtable["ProcessDefinitionName"];
							if (fieldXPath != null && fieldXPath.Length > 0)
							{
								logger.Info("ProcessDefinitionName XPath is non-null.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("ProcessDefinitionName XPath: {0}", fieldXPath);
								}
								XmlNode definitionNameNode = theXmlDocument.SelectSingleNode(fieldXPath, theNamespaceManager);
								if (definitionNameNode != null)
								{
									logger.Info("ProcessDefinitionName node is non-null.");
									if (definitionNameNode.InnerText == null || definitionNameNode.InnerText.Length == 0)
									{
										logger.Info("Node inner text is empty.");
										// The definition name and version are filled only when
										// empty, and they are not added to updatedXPaths.
										definitionNameNode.InnerText = processDefinition.getName();
										updated = true;
									}
								}
							}
							fieldXPath = (string)formNameHashtable["ProcessDefinitionVersion"];
							if (fieldXPath != null && fieldXPath.Length > 0)
							{
								logger.Info("ProcessDefinitionVersion XPath is non-null.");
								if (logger.IsDebugEnabled)
								{
									logger.Debug("ProcessDefinitionVersion XPath: {0}", fieldXPath);
								}
								XmlNode definitionVersionNode = theXmlDocument.SelectSingleNode(fieldXPath, theNamespaceManager);
								if (definitionVersionNode != null)
								{
									logger.Info("ProcessDefinitionVersion node is non-null.");
									if (definitionVersionNode.InnerText == null || definitionVersionNode.InnerText.Length == 0)
									{
										definitionVersionNode.InnerText = processDefinition.getVersion().ToString();
										updated = true;
									}
								}
							}
						}
					}
					logger.Info("Processed the Form Name Controls.");

					logger.Info("About to process the form data exchange controls.");
					// Data exchange runs only when a parent's form XML was read, which requires a
					// parent process id and no reference id.
					if (theParentXml != null)
					{
						foreach (Hashtable dataExchangeHashtable in fz.FormDataExchangeControls)
						{
							logger.Debug("About to process pull '{0}'.", (string)dataExchangeHashtable["Pull"]);
							// The parent XML is parsed again for each pull, so each field map runs
							// against an unmodified copy of the parent.
							XmlDocument parentDocument = new XmlDocument();
							parentDocument.XmlResolver = null;
							parentDocument.LoadXml(theParentXml);
							XmlNamespaceManager parentNamespaceManager = FormUtility.LoadXmlNamespace(parentDocument);
							// The field map for this pull is built from the parent document and
							// the view's controls.
							FormFieldMap fieldMap = FormUtility.GetFormFieldMap(parentDocument, parentNamespaceManager, (string)dataExchangeHashtable["Pull"], fz);
							// Mapped values are copied from the parent into the form document in
							// place.
							FormUtility.CopyXml(parentDocument, parentNamespaceManager, theXmlDocument, theNamespaceManager, fieldMap);
							foreach (string sourceField in fieldMap.SourceToDestinationHashtable.Keys)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("About to add destination mapped to: {0}", sourceField);
									logger.Debug("Destination field: {0}", fieldMap.SourceToDestinationHashtable[sourceField].ToString());
								}
								// Destination fields are reported as "//name" paths, matching
								// every occurrence of the name.
								updatedXPaths.Add("//" + fieldMap.SourceToDestinationHashtable[sourceField].ToString());
							}
							// updated is set for each pull, whether or not any field was mapped.
							updated = true;
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Processed pull '{0}'.", (string)dataExchangeHashtable["Pull"]);
								logger.Debug("XML after CopyXml: {0}", SVUtility.GetString(theXmlDocument));
							}
						}
					}
					logger.Info("Processed the form data exchange controls.");

					// The call comes first in the expression so it always runs. Putting "updated
					// ||" first would skip it once updated is already true.
					updated = UpdateAssignmentControls(theWeb, context, parentProcess, theXmlDocument, theNamespaceManager) || updated;

					// Everything from here to the blank-row removal needs processAutoRunLookups.
					// Form names, data exchange and assignment controls above run regardless.
					if (processAutoRunLookups)
					{
						Hashtable lookupControls = fz.LookupControls;
						// The identifier string is computed once and passed to every lookup.
						string theFormIdentifierString = currentForm.GetFormIdentifier().GetStringIdentifier();
						ArrayList lookupControlList = new ArrayList();
						foreach (string bindingKey in lookupControls.Keys)
						{
							// Each lookup control's settings are stored under its binding key.
							Hashtable lookupHashtable = (Hashtable)lookupControls[bindingKey];
							// The binding key is stored in the control's table so it travels with
							// the entry after sorting.
							lookupHashtable["SVBindingKey"] = bindingKey;
							lookupControlList.Add(lookupHashtable);
						}
						// The list is sorted so lookups run in a fixed order. A later lookup can
						// then read fields written by an earlier one.
						lookupControlList.Sort(new OrdinalComparer());

						foreach (Hashtable lookupHashtable in lookupControlList)
						{
							string theKey = (string)lookupHashtable["SVBindingKey"];
							// As elsewhere, "-1" means on, so a control can run at the start, at
							// the end or at both.
							if (((string)lookupHashtable["AutoRunAtStart"] == "-1" && isBeginning) || ((string)lookupHashtable["AutoRunAtEnd"] == "-1" && !isBeginning))
							{
								string searchKeyField = (string)lookupHashtable["SearchKeyField"];
								string relativeSearchKeyField = SVUtility.SafeToString(searchKeyField);
								// A leading "//" is removed so the key can first be searched
								// relative to the lookup node. The full path is the fallback.
								if (relativeSearchKeyField.IndexOf("//") == 0)
								{
									relativeSearchKeyField = relativeSearchKeyField.Substring(2);
								}
								XmlNodeList lookupNodes;
								// A binding key that starts with "/" is used as an XPath as it
								// stands; any other key is matched anywhere with "//".
								if (theKey.StartsWith("/"))
								{
									lookupNodes = theXmlDocument.SelectNodes(theKey, theNamespaceManager);
								}
								else
								{
									lookupNodes = theXmlDocument.SelectNodes("//" + theKey, theNamespaceManager);
								}
								foreach (XmlNode lookupNode in lookupNodes)
								{
									// Null when the lookup node is outside any repeating section.
									// This decides below between inserting rows and writing values
									// in place.
									string repeatingSection = FormUtility.GetRepeatingSection(lookupNode, fz);
									FormUtility.GetXPath(lookupNode, true);
									string theSearchKey = "";
									if (relativeSearchKeyField.Length > 0)
									{
										// The search key is looked for near the lookup node first,
										// then by the configured path over the whole document.
										XmlNode searchKeyNode = FormUtility.FindNode(lookupNode, theNamespaceManager, relativeSearchKeyField);
										if (searchKeyNode == null)
										{
											searchKeyNode = theXmlDocument.SelectSingleNode(searchKeyField, theNamespaceManager);
										}
										if (searchKeyNode != null)
										{
											// An attribute's value is read through Value, and an
											// element's value through InnerText.
											if (searchKeyNode.NodeType == XmlNodeType.Attribute)
											{
												theSearchKey = searchKeyNode.Value;
											}
											else
											{
												theSearchKey = searchKeyNode.InnerText;
											}
										}
									}
									// A data source name without a configured data object skips
									// the lookup, but the node still counts as updated below.
									var theDataObject = formDataObjects.GetDataObject((string)lookupHashtable["DataSourceName"]);
									if (theDataObject != null)
									{
										// The lookup receives the search key, the form identifier
										// and the binding key; a null result writes nothing.
										var theLookupInfo = GetLookupInfo(theDataObject, theSearchKey, theFormIdentifierString, theKey);
										if (theLookupInfo != null)
										{
											// The field array is rewritten in place, so after this
											// loop theLookupInfo.fields holds concrete node paths.
											string[] lookupFields = theLookupInfo.fields;
											for (int fieldIndex = 0; fieldIndex < lookupFields.Length; fieldIndex++)
											{
												// Each result field is turned into the concrete
												// XPath of the node found relative to this lookup
												// node, so the values land in the same row.
												lookupFields[fieldIndex] = FormUtility.StripStartingSlashes(lookupFields[fieldIndex]);
												// A field with no node near the lookup node keeps
												// its stripped relative path.
												XmlNode fieldNode = FormUtility.FindNode(lookupNode, theNamespaceManager, lookupFields[fieldIndex]);
												if (fieldNode != null)
												{
													lookupFields[fieldIndex] = FormUtility.GetXPath(fieldNode, true);
												}
											}
											// Outside a repeating section, rows are inserted
											// through InsertFormValues. Inside one, the values
											// overwrite the already-resolved target nodes in
											// place.
											bool shouldInsertRows = repeatingSection == null;
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Should Insert Rows: {0}", shouldInsertRows);
											}
											ArrayList lookupRows = theLookupInfo.rows;
											if (lookupRows != null && lookupRows.Count > 0)
											{
												ArrayList formValues = new ArrayList();
												for (int rowIndex = 0; rowIndex < lookupRows.Count; rowIndex++)
												{
													ArrayList rowValues = new ArrayList();
													// Each row is an array of column values in field
													// order.
													string[] rowData = (string[])lookupRows[rowIndex];
													// Only as many columns as both the row and the field
													// list have are mapped. With 5 values and 3 fields,
													// the last 2 values are dropped.
													for (int columnCount = Math.Min(rowData.Length, lookupFields.Length), columnIndex = 0; columnIndex < columnCount; columnIndex++)
													{
														string fieldXPathValue = lookupFields[columnIndex];
														// Each value is paired with its target path as
														// {xpath, value}.
														rowValues.Add(new string[] { fieldXPathValue, SVUtility.SafeToString(rowData[columnIndex]) });
													}
													formValues.Add(rowValues);
												}
												if (shouldInsertRows)
												{
													// InsertFormValues receives all rows at once and
													// places them in the form.
													FormUtility.InsertFormValues(theXmlDocument, theNamespaceManager, fz, formValues);
												}
												else
												{
													foreach (ArrayList rowValues in formValues)
													{
														foreach (string[] fieldValue in rowValues)
														{
															string targetXPath = fieldValue[0];
															string targetValue = fieldValue[1];
															// Paths that match nothing are skipped. Attributes
															// take the value through Value, and elements through
															// InnerText.
															XmlNode targetNode = theXmlDocument.SelectSingleNode(targetXPath, theNamespaceManager);
															if (targetNode != null)
															{
																if (targetNode.NodeType == XmlNodeType.Attribute)
																{
																	targetNode.Value = targetValue;
																}
																else
																{
																	targetNode.InnerText = targetValue;
																}
															}
														}
													}
												}
												// The reported paths come from the rows in both
												// cases, whether the rows were inserted or written
												// in place.
												foreach (ArrayList rowValues in formValues)
												{
													foreach (string[] fieldValue in rowValues)
													{
														// Row indexes are removed, so the reported paths
														// cover every row of that field.
														string updatedXPath = FormUtility.StripIndexes(fieldValue[0]);
														if (!updatedXPath.StartsWith("/"))
														{
															updatedXPath = "//" + updatedXPath;
														}
														updatedXPaths.Add(updatedXPath);
													}
												}
											}
										}
									}
									// Updated is set for every matched lookup node, even when the
									// lookup returns no rows.
									updated = true;
								}
							}
						}
					}

					logger.Info("About to process autorun Query Controls.");
					// Query controls use the same flag as lookups and run after them, so they can
					// read fields the lookups filled.
					if (processAutoRunLookups)
					{
						foreach (Hashtable h in fz.QueryControls)
						{
							// RunAt follows the same rule as the form name controls: "0" runs at
							// the start and "1" at the end.
							if (((string)h["RunAt"] == "0" && isBeginning) || ((string)h["RunAt"] == "1" && !isBeginning))
							{
								if (h["SetFields"] != null)
								{
									logger.Info("SetFields in NON-NULL.");
									// Maps each database column, or profile attribute name, to the
									// XPath of the form field it fills.
									Hashtable theDatabaseColumnToXPath = new Hashtable();
									string setFields = (string)h["SetFields"];
									if (logger.IsDebugEnabled)
									{
										logger.Debug("SetFields: {0}", setFields);
									}
									// Pairs are split at commas and trimmed before each is split
									// at its equals sign.
									string[] setFieldPairs = setFields.Split(',');
									setFieldPairs = SVCoreUtility.TrimStrings(setFieldPairs);
									foreach (string setFieldPair in setFieldPairs)
									{
										// Each pair is split at the first "=", so "my:City = CITY"
										// maps column CITY to my:City. Pairs without "=" are
										// ignored, and a repeated column keeps its last XPath.
										int equalsIndex = setFieldPair.IndexOf("=");
										if (equalsIndex != -1)
										{
											string setFieldXPath = setFieldPair.Substring(0, equalsIndex).Trim();
											string databaseColumn = setFieldPair.Substring(equalsIndex + 1).Trim();
											theDatabaseColumnToXPath[databaseColumn] = setFieldXPath;
										}
									}
									if (logger.IsDebugEnabled)
									{
										logger.Debug("DataSourceType: {0}", h["DataSourceType"]);
									}
									// Data source type "2" reads user profile attributes through
									// SVPortalSupport, which is loaded by reflection so this
									// assembly has no compile-time reference to it. Any failure
									// there is logged and the form continues.
									if ((string)h["DataSourceType"] == "2")
									{
										// Both the field that holds the profile user name and the
										// portal root must be set, and the named field must
										// contain text.
										string userProfileNameField = (string)h["UserProfileNameField"];
										string portalRoot = (string)h["PortalRoot"];
										if (userProfileNameField != null && userProfileNameField.Length > 0 && portalRoot != null && portalRoot.Length > 0)
										{
											XmlNode profileNode = theXmlDocument.SelectSingleNode(userProfileNameField, theNamespaceManager);
											if (profileNode != null && profileNode.InnerText != null && profileNode.InnerText.Length > 0)
											{
												string profileUserName = profileNode.InnerText;
												try
												{
													logger.Info("About to get the SVPortalSupport assembly.");
													// The assembly is loaded by partial name each time a
													// profile query runs.
													Assembly portalAssembly = Assembly.LoadWithPartialName("SVPortalSupport");
													logger.Info("Got the SVPortalSupport assembly.");
													logger.Info("About to get the UserProfileRetriever type.");
													Type retrieverType = portalAssembly.GetType("ZenteVex.SharePoint.Portal.Impl.UserProfileRetriever");
													logger.Info("Got the UserProfileRetriever type.");
													logger.Info("About to get the GetAttribute method.");
													MethodInfo getAttributeMethod = retrieverType.GetMethod("GetAttribute");
													logger.Info("Got the GetAttribute method.");
													logger.Info("About to create an instance.");
													// The retriever is created through its public
													// parameterless constructor.
													object retriever = Activator.CreateInstance(retrieverType, false);
													logger.Info("Created an instance.");
													foreach (string databaseColumn in theDatabaseColumnToXPath.Keys)
													{
														string targetXPath = (string)theDatabaseColumnToXPath[databaseColumn];
														logger.Info("About to invoke the method on the instance.");
														// Each mapped column is read as a profile attribute
														// of that user under the portal root, with one
														// reflective call per column.
														string attributeValue = (string)getAttributeMethod.Invoke(retriever, new object[] { portalRoot, profileUserName, databaseColumn });
														logger.Info("Invoked the method on the instance.");
														if (logger.IsDebugEnabled)
														{
															logger.Debug("Value returned: {0}", attributeValue);
														}
														// The profile node variable is reused for the
														// target, and a target that matches nothing is
														// skipped. These writes set neither updated nor
														// updatedXPaths.
														profileNode = theXmlDocument.SelectSingleNode(targetXPath, theNamespaceManager);
														if (profileNode != null)
														{
															profileNode.InnerText = SVUtility.SafeToString(attributeValue);
														}
													}
												}
												catch (Exception e)
												{
													logger.Warn("Exception thrown (continuing): {0}", e.ToString());
												}
											}
										}
									}
									else
									{
										// The data source connection string takes precedence, and
										// the plain connection string is the fallback.
										string theConnectionString = (string)h["DataSourceConnectionString"];
										if (theConnectionString == null || theConnectionString.Length == 0)
										{
											theConnectionString = (string)h["ConnectionString"];
										}
										if (theConnectionString != null && theConnectionString.Length > 0)
										{
											// A connection string that starts with "[%" is a
											// placeholder that is substituted before use.
											if (theConnectionString.StartsWith("[%"))
											{
												theConnectionString = SVUtility.ProcessArgumentSubstitutions(theConnectionString, null, false);
											}
											// An empty query array is passed to RunQueryControl
											// together with the single query text.
											string[] theQueries = new string[0];
											string theQuery = (string)h["Query"];
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Query: {0}", theQuery);
											}
											if (theQuery != null && theQuery.Length > 0)
											{
												SVCoreUtility.RunWithElevatedPrivileges(delegate ()
												{
													// The query runs with elevated privileges and writes
													// its results through the column-to-XPath map.
													RunQueryControl(h, theConnectionString, theQuery, theQueries, theDatabaseColumnToXPath, theXmlDocument, theNamespaceManager);
												});
											}
										}
										else
										{
											// A control without a usable connection string only
											// logs a warning, and the form continues.
											logger.Warn("Neither the data source name nor the connection string was configured correctly in the Query Control in view '" + theViewName + "'.");
										}
									}
								}
							}
						}
					}
					logger.Info("Processed autorun Query Controls.");

					logger.Info("About to process autorun Fabrikam Web service controls.");
					if (processAutoRunLookups)
					{
						// Web service controls run in their stored order, so a later call can read
						// a field that an earlier call filled.
						ArrayList webServiceControls = fz.TalberenLookupControlsOrderedArray;
						// Declared outside the loop, so the definition is resolved at most once
						// per call.
						WFProcessDef processDef = null;
						foreach (Hashtable webServiceHashtable in webServiceControls)
						{
							// Only the exact string "True" enables a control, and only when the
							// form begins.
							if ((string)webServiceHashtable["RunWhenFormLoads"] == "True")
							{
								if (isBeginning)
								{
									// The process definition is resolved once and shared by all
									// web service controls. When there is no process, the first
									// entry of processDefs is used.
									if (processDef == null)
									{
										if (processId != 0)
										{
											// parentProcess is fetched again here, replacing the
											// object found by reference id.
											parentProcess = WFProcess.fetch(context, processId, theConfigurationContext.svDT);
											processDef = WFProcessDef.fetch(context, parentProcess.getDefinitionId(), theConfigurationContext.svDT);
										}
										else
										{
											processDef = processDefs[0];
										}
									}
									// The services published on the process definition are looked
									// up by name below. Without any, the control does nothing.
									TalberenWebServiceDataCollection webServices = processDef.getTalberenWebServices(context);
									if (webServices != null && webServices.Count > 0)
									{
										ArrayList webServiceNames = null;
										// A serialized name list takes precedence. Otherwise the
										// single WebServiceName is used, and an empty name gives
										// an empty list.
										if (webServiceHashtable["WebServiceNameArray"] == null || ((string)webServiceHashtable["WebServiceNameArray"]).Length == 0)
										{
											webServiceNames = new ArrayList();
											if (webServiceHashtable["WebServiceName"] != null && ((string)webServiceHashtable["WebServiceName"]).Length > 0)
											{
												webServiceNames.Add((string)webServiceHashtable["WebServiceName"]);
											}
										}
										else
										{
											webServiceNames = (ArrayList)SVUtility.Deserialize(typeof(ArrayList), (string)webServiceHashtable["WebServiceNameArray"]);
										}
										// Generated proxy assemblies are cached per list under
										// TempDirectory\ws\<list id>.
										string listId = theWeb.Lists[name].ID.ToString();
										// TempDirectory must be configured. The ws folder and the
										// per-list folder are created on first use.
										string webServiceDirectory = configuration.GetValue("TempDirectory");
										webServiceDirectory = Path.Combine(webServiceDirectory, "ws");
										if (!Directory.Exists(webServiceDirectory))
										{
											Directory.CreateDirectory(webServiceDirectory);
										}
										string assemblyDirectory = Path.Combine(webServiceDirectory, listId);
										if (!Directory.Exists(assemblyDirectory))
										{
											Directory.CreateDirectory(assemblyDirectory);
										}
										// The process timestamp read from the database drives both
										// the cache name and the staleness check.
										string processTimeStamp = WFProcessHelper.GetProcessTimeStampFromDB(context, listId, processDef.getName());
										// clearCache stays false when the process has no stored
										// timestamp.
										bool clearCache = false;
										// Names that match no published service are skipped.
										foreach (string webServiceName in webServiceNames)
										{
											var theData = webServices.GetDataByName(webServiceName);
											if (theData != null)
											{
												// The cache is only checked for staleness when the
												// process has a stored timestamp.
												if (!string.IsNullOrEmpty(processTimeStamp))
												{
													clearCache = SVUtility.ShouldClearCache(context, listId, processDef.getName(), theData, assemblyDirectory, processTimeStamp);
												}
												// The WSDL stored with the service; for third-party
												// services it is replaced below.
												string wsdl = theData.Wsdl;
												if (logger.IsDebugEnabled)
												{
													logger.Debug("wsdl: {0}", wsdl);
												}
												// A separate namespace manager built from the form
												// document; the AddNamespace calls made earlier on
												// theNamespaceManager do not apply to it.
												XmlNamespaceManager webServiceNamespaceManager = FormUtility.LoadXmlNamespace(theXmlDocument);
												if (theData.IsThirdPartyWSDL)
												{
													// For a third-party service, the WSDL location comes
													// from GetWSDLLocation, which also receives the
													// clear-cache flag.
													wsdl = SVUtility.GetWSDLLocation(context, theData, listId, processDef.getName(), assemblyDirectory, clearCache);
												}
												string cacheAssemblyName = string.Empty;
												// Convert.ToDateTime parses the stored timestamp
												// using the current culture.
												DateTime timeStamp = Convert.ToDateTime(processTimeStamp);
												// The cache name is the process timestamp written as
												// HHmmssddMMyyyy. For 14 March 2024 09:05:07 it is
												// "09050714032024".
												cacheAssemblyName = timeStamp.ToString("HHmmssddMMyyyy");
												if (clearCache)
												{
													string clearCacheResult = DynamicWebServiceProxy.ClearCache(wsdl, assemblyDirectory);
													logger.Error("Error occured while clearing cache: " + clearCacheResult);
												}
												string webServiceUserName = theData.Username;
												string webServicePassword = theData.Password;
												string webServiceDomain = theData.Domain;
												// Bypass is on by default. It adds the SOAP
												// extension and calls the service with elevated
												// privileges.
												bool bypassDoubleHopSecurity = SVUtility.IsAffirmative(configuration.GetValue("BypassDoubleHopSecurity", "true"));
												// A new proxy is built for every service name.
												DynamicWebServiceProxy wsp = new DynamicWebServiceProxy();
												// Proxy assemblies are named by the process
												// timestamp, so a new timestamp gives a new assembly
												// name.
												wsp.CacheAssemblyName = cacheAssemblyName;
												int timeout = 500000;
												// An unparsable timeout falls back to 500000 ms.
												if (!int.TryParse(configuration.GetValue("WebServiceProxyTimeout", "500000"), out timeout))
												{
													timeout = 500000;
												}
												wsp.ProxyModifier = new ProxyModifierRunResponseImpl();
												// Generated assemblies go to the per-list folder
												// created above.
												wsp.AssemblyTemporaryPath = assemblyDirectory;
												NetworkCredential webServiceCredential = null;
												// Explicit credentials need a service without
												// Windows authentication, a non-empty user name and
												// a non-null password; an empty password is allowed.
												if (!theData.IsWindowsAuthentication && webServiceUserName != null && webServiceUserName.Length > 0 && webServicePassword != null)
												{
													logger.Info("About to set credentials.");
													if (logger.IsDebugEnabled)
													{
														logger.Debug("Username: {0}", webServiceUserName);
														if (!string.IsNullOrEmpty(webServiceDomain))
														{
															logger.Debug("Domain: {0}", webServiceDomain);
														}
													}
													webServiceCredential = new NetworkCredential(webServiceUserName, webServicePassword, webServiceDomain);
													wsp.WsdlCredentials = webServiceCredential;
													// Explicit service credentials turn the bypass off,
													// so the call runs with those credentials and
													// without the extension.
													bypassDoubleHopSecurity = false;
												}
												else
												{
													// Otherwise the WSDL is fetched with the default
													// network credentials of the current security
													// context.
													wsp.WsdlCredentials = (NetworkCredential)CredentialCache.DefaultNetworkCredentials;
												}
												// Third-party WSDLs never receive the extension.
												if (bypassDoubleHopSecurity && !theData.IsThirdPartyWSDL)
												{
													wsp.WebServiceExtensionType = typeof(SVWebServcSoapExt);
												}
												else
												{
													wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
												}
												wsp.Wsdl = wsdl;
												wsp.Timeout = timeout;
												// A third-party service calls its configured
												// operation. Other services call RunWithSAPCreds or
												// Run, depending on the SAP credentials option.
												if (theData.IsThirdPartyWSDL)
												{
													wsp.MethodName = theData.OperationName;
												}
												else if (theData.UseSAPCredentials)
												{
													wsp.MethodName = "RunWithSAPCreds";
												}
												else
												{
													wsp.MethodName = "Run";
												}
												// The method info is read after MethodName is set.
												// Its parameter list decides how many values are
												// added to the proxy, one per parameter.
												MethodInfo configuredMethod = wsp.ConfiguredMethodInfo;
												ParameterInfo[] webServiceParameters = configuredMethod.GetParameters();
												// The call uses the same credentials as the WSDL
												// download.
												if (webServiceCredential != null)
												{
													wsp.Credentials = webServiceCredential;
												}
												else
												{
													wsp.Credentials = CredentialCache.DefaultNetworkCredentials;
												}

												// A repeating service runs once for each row of its
												// group; a non-repeating one runs once against the
												// whole form.
												if (theData.IsRepeating)
												{
													// The group is matched by name anywhere in the form,
													// and a missing group skips the service.
													XmlNode groupNode = theXmlDocument.SelectSingleNode("//my:" + theData.GroupName, webServiceNamespaceManager);
													if (groupNode != null)
													{
														logger.Info("BRANCH: Node with Web Service Group name is not null.");
														if (logger.IsDebugEnabled)
														{
															logger.Debug("Web Service Group Name: {0}", theData.GroupName);
														}
														// The first child of the group element gives the row
														// XPath. The call runs per row only when that path
														// is a known repeating section.
														string repeatingRootXPath = FormUtility.GetXPath(groupNode.FirstChild, false);
														if (!string.IsNullOrEmpty(repeatingRootXPath) && fz.RepeatingSections.Contains(repeatingRootXPath))
														{
															logger.Info("BRANCH: Web Service Group is Repeating.");
															if (logger.IsDebugEnabled)
															{
																logger.Debug("Xpath of repeating Web Service root node: {0}", repeatingRootXPath);
															}
															// Rows are selected over the whole document by the
															// section's XPath.
															XPathNodeIterator sectionIterator = theXmlDocument.CreateNavigator().Select(repeatingRootXPath, webServiceNamespaceManager);
															int intRepeatingSectionCounter = 0;
															// The counter is 1-based and identifies the current
															// row when attachments are looked up.
															while (sectionIterator.MoveNext())
															{
																intRepeatingSectionCounter++;
																logger.Info("BRANCH: Entering in Web Service while loop for repeating section.");
																XPathNavigator sectionNavigator = sectionIterator.Current;
																// Rows without child nodes are skipped, but they are
																// still counted.
																if (sectionNavigator.HasChildren)
																{
																	XmlNode sectionNode = ((IHasXmlNode)sectionNavigator).GetNode();
																	bool allowRun = true;
																	// The _allowRun field is searched anywhere under the
																	// row; without it, the row always runs.
																	XmlNode allowRunNode = sectionNode.SelectSingleNode(".//my:" + theData.GroupName + "_allowRun", webServiceNamespaceManager);
																	if (allowRunNode != null)
																	{
																		// An _allowRun field with an empty value stops the
																		// row. A value that is not "true" or "false" throws
																		// at the conversion.
																		allowRun = allowRunNode.InnerText != string.Empty ? Convert.ToBoolean(allowRunNode.InnerText) : false;
																	}
																	if (allowRun)
																	{
																		foreach (ParameterInfo parameter in webServiceParameters)
																		{
																			// Attachments are fetched again for every parameter
																			// of every row, using the 1-based row counter.
																			FileContent theAttachments = null;
																			if (theReferenceId != null && theReferenceId.Length > 0)
																			{
																				logger.Info("GetSharePointImpersonator");
																				SVCoreUtility.RunWithElevatedPrivileges(delegate ()
																				{
																					theAttachments = GetAttachments(theWeb, theReferenceId, theData, intRepeatingSectionCounter);
																				});
																			}
																			// Parameters are added in declaration order, which
																			// is the order in which the call receives them.
																			Type parameterType = parameter.ParameterType;
																			// Out parameters are filled by the call, so only a
																			// null placeholder is passed.
																			if (parameter.IsOut)
																			{
																				wsp.AddParameter(null);
																			}
																			else
																			{
																				// A by-ref parameter is composed from its element
																				// type.
																				if (parameterType.IsByRef)
																				{
																					parameterType = parameterType.GetElementType();
																				}
																				string parameterTypeName = parameterType.Name;
																				bool isEnum = parameterType.IsEnum;
																				bool isArray = parameterType.IsArray;
																				if (isArray)
																				{
																					// For arrays, the element type name decides which
																					// composer is used.
																					parameterTypeName = parameterType.GetElementType().Name;
																				}
																				// Non-basic, non-enum types are built from the
																				// mappings for this row. Basic types and enums are
																				// read directly from the mapped fields.
																				if (!SVCoreUtility.IsBasicType(parameterTypeName) && !isEnum)
																				{
																					object parameterInstance = wsp.CreateInstance(parameterTypeName);
																					ArrayList composeErrors = new ArrayList();
																					// The composer reads the mapped fields only inside
																					// this row's node.
																					XmlToObjectComposer composer = new XmlToObjectComposer(sectionNode, parameterInstance, theData.InputMappingItems, composeErrors, theAttachments, new InstanceFactoryThinktectureImpl(wsp), webServiceNamespaceManager);
																					if (!isArray)
																					{
																						composer.Compose(parameterTypeName);
																						wsp.AddParameter(parameterInstance);
																					}
																					else
																					{
																						object arrayParameter = composer.ComposeArrayParameters(parameterTypeName);
																						wsp.AddParameter(arrayParameter);
																					}
																					// For non-third-party services, SAP and Windows
																					// credential objects must carry non-empty user and
																					// password values. A null or empty value aborts the
																					// whole update with an exception.
																					if (!theData.IsThirdPartyWSDL && parameterTypeName.Equals("SAPCreds"))
																					{
																						// The credential check runs after the value has
																						// already been added as a parameter. The exception
																						// it throws ends the whole update, not just this
																						// row.
																						ReflectionWrapper sapCredentials = new ReflectionWrapper(parameterInstance);
																						if (sapCredentials.GetObjectValue("SAPPassword") == null || sapCredentials.GetObjectValue("SAPUser") == null)
																						{
																							throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty) + "\" option checked.");
																						}
																						if (sapCredentials.GetObjectValue("SAPPassword") != null && sapCredentials.GetObjectValue("SAPUser") != null && (((string)sapCredentials.GetObjectValue("SAPPassword")).Length < 1 || ((string)sapCredentials.GetObjectValue("SAPUser")).Length < 1))
																						{
																							throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty) + "\" option checked.");
																						}
																					}
																					else if (!theData.IsThirdPartyWSDL && parameterTypeName.Equals("WindowsCreds"))
																					{
																						ReflectionWrapper windowsCredentials = new ReflectionWrapper(parameterInstance);
																						if (windowsCredentials.GetObjectValue("WindowsUserName") == null || windowsCredentials.GetObjectValue("WindowsPassword") == null)
																						{
																							if (logger.IsDebugEnabled)
																							{
																								logger.Info("Windows credentials object is null.");
																							}
																							throw new Exception("Windows Username or Windows Password fields cannot be empty");
																						}
																						if (windowsCredentials.GetObjectValue("WindowsUserName") != null && windowsCredentials.GetObjectValue("WindowsPassword") != null && (((string)windowsCredentials.GetObjectValue("WindowsUserName")).Length < 1 || ((string)windowsCredentials.GetObjectValue("WindowsPassword")).Length < 1))
																						{
																							if (logger.IsDebugEnabled)
																							{
																								logger.Info("Windows credentials not entered by user.");
																							}
																							throw new Exception("Windows Username and Windows Password fields cannot be empty.");
																						}
																					}
																				}
																				else
																				{
																					string parameterName = parameter.Name;
																					// Basic and enum parameters are read from the row by
																					// the parameter's name.
																					BasicInputTypesComposer basicComposer = new BasicInputTypesComposer(parameter, sectionNode, theAttachments, theData.InputMappingItems, isEnum, webServiceNamespaceManager);
																					object userInput = basicComposer.GetUserInput(parameterName, parameterType, isArray);
																					wsp.AddParameter(userInput);
																				}
																			}
																		}

																		logger.Info("Going to process input header fields.");
																		// Every public field on the proxy instance is
																		// treated as a SOAP header and filled from the
																		// mappings before the call.
																		FieldInfo[] headerFields = wsp.Instance.GetType().GetFields();
																		foreach (FieldInfo headerField in headerFields)
																		{
																			string headerTypeName = headerField.FieldType.Name;
																			// Each header field's type is instantiated from the
																			// proxy assembly and filled from the same input
																			// mappings.
																			object headerInstance = wsp.CreateInstance(headerTypeName);
																			ArrayList headerErrors = new ArrayList();
																			XmlToObjectComposer headerComposer = new XmlToObjectComposer(sectionNode, headerInstance, theData.InputMappingItems, headerErrors, (FileContent)null, new InstanceFactoryThinktectureImpl(wsp), webServiceNamespaceManager);
																			headerComposer.Compose(headerTypeName);
																			headerField.SetValue(wsp.Instance, headerInstance);
																		}
																		logger.Info("Processed input headers");

																		object theWebServiceReturn = null;
																		if (bypassDoubleHopSecurity)
																		{
																			try
																			{
																				// With bypass on, the call runs with elevated
																				// privileges and with the SOAP extension attached
																				// earlier.
																				SVCoreUtility.RunWithElevatedPrivileges(delegate ()
																				{
																					theWebServiceReturn = wsp.InvokeCall();
																				});
																			}
																			finally
																			{
																				// The extension is removed after the call, whether
																				// the call succeeded or threw.
																				if (!theData.IsThirdPartyWSDL)
																				{
																					wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
																				}
																			}
																		}
																		else
																		{
																			theWebServiceReturn = wsp.InvokeCall();
																		}

																		// Results are written back into the same row through
																		// the output mappings.
																		ObjectToXmlComposer outputComposer = new ObjectToXmlComposer(theWebServiceReturn, sectionNode, theData.OutputMappingItems, webServiceNamespaceManager);
																		outputComposer.Compose();
																		// ComposeOutRef writes the out and ref parameter
																		// values into the row.
																		SVUtility.ComposeOutRef(theData, sectionNode, wsp, webServiceNamespaceManager);
																		logger.Info("Going to process output header fields.");
																		foreach (FieldInfo headerField in headerFields)
																		{
																			// Header values are read back after the call, so
																			// values the service set are written to the row.
																			object headerValue = wsp.Instance.GetType().GetField(headerField.Name).GetValue(wsp.Instance);
																			TalberenMappingDataCollection headerMappings = new TalberenMappingDataCollection();
																			foreach (TalberenMappingData mapping in theData.OutputMappingItems)
																			{
																				// Header output uses only the mappings whose data
																				// type equals that header's type name.
																				if (mapping.DataType.Equals(headerField.FieldType.Name))
																				{
																					headerMappings.Add(mapping);
																				}
																			}
																			ObjectToXmlComposer headerOutputComposer = new ObjectToXmlComposer(headerValue, sectionNode, headerMappings, webServiceNamespaceManager);
																			headerOutputComposer.Compose();
																		}
																		logger.Info("Processed output headers");
																		// For repeating rows, only the paths reported by the
																		// output composer are added.
																		updatedXPaths.AddRange(outputComposer.UpdatedXPaths);
																		updated = true;
																	}
																}
															}
														}
													}
												}
												else
												{
													// In the non-repeating case, inputs and outputs are
													// composed against the whole document instead of a
													// row.
													foreach (ParameterInfo parameter in webServiceParameters)
													{
														// The non-repeating branch mirrors the per-row code,
														// with theXmlDocument as the source and no row
														// counter for attachments.
														FileContent theAttachments = null;
														if (theReferenceId != null && theReferenceId.Length > 0)
														{
															logger.Info("GetSharePointImpersonator");
															SVCoreUtility.RunWithElevatedPrivileges(delegate ()
															{
																theAttachments = GetAttachments(theWeb, theReferenceId, theData);
															});
														}
														Type parameterType = parameter.ParameterType;
														if (parameter.IsOut)
														{
															wsp.AddParameter(null);
														}
														else
														{
															if (parameterType.IsByRef)
															{
																parameterType = parameterType.GetElementType();
															}
															string parameterTypeName = parameterType.Name;
															bool isEnum = parameterType.IsEnum;
															bool isArray = parameterType.IsArray;
															if (isArray)
															{
																parameterTypeName = parameterType.GetElementType().Name;
															}
															if (!SVCoreUtility.IsBasicType(parameterTypeName) && !isEnum)
															{
																object parameterInstance = wsp.CreateInstance(parameterTypeName);
																ArrayList composeErrors = new ArrayList();
																// This composer is built without a namespace
																// manager.
																XmlToObjectComposer composer = new XmlToObjectComposer(theXmlDocument, parameterInstance, theData.InputMappingItems, composeErrors, theAttachments, new InstanceFactoryThinktectureImpl(wsp));
																if (!isArray)
																{
																	composer.Compose(parameterTypeName);
																	wsp.AddParameter(parameterInstance);
																}
																else
																{
																	object arrayParameter = composer.ComposeArrayParameters(parameterTypeName);
																	wsp.AddParameter(arrayParameter);
																}
																if (!theData.IsThirdPartyWSDL && parameterTypeName.Equals("SAPCreds"))
																{
																	ReflectionWrapper sapCredentials = new ReflectionWrapper(parameterInstance);
																	if (sapCredentials.GetObjectValue("SAPPassword") == null || sapCredentials.GetObjectValue("SAPUser") == null)
																	{
																		throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty) + "\" option checked.");
																	}
																	if (sapCredentials.GetObjectValue("SAPPassword") != null && sapCredentials.GetObjectValue("SAPUser") != null && (((string)sapCredentials.GetObjectValue("SAPPassword")).Length < 1 || ((string)sapCredentials.GetObjectValue("SAPUser")).Length < 1))
																	{
																		throw new Exception("SAP Username and SAP Password fields cannot be empty. \nThe web service '" + webServiceName + "' has been published with \"" + (rm != null ? rm.GetString("UseSAPCredentials") : string.Empty) + "\" option checked.");
																	}
																}
																else if (!theData.IsThirdPartyWSDL && parameterTypeName.Equals("WindowsCreds"))
																{
																	ReflectionWrapper windowsCredentials = new ReflectionWrapper(parameterInstance);
																	if (windowsCredentials.GetObjectValue("WindowsUserName") == null || windowsCredentials.GetObjectValue("WindowsPassword") == null)
																	{
																		if (logger.IsDebugEnabled)
																		{
																			logger.Info("Windows credentials object is null.");
																		}
																		throw new Exception("Windows Username or Windows Password fields cannot be empty");
																	}
																	if (windowsCredentials.GetObjectValue("WindowsUserName") != null && windowsCredentials.GetObjectValue("WindowsPassword") != null && (((string)windowsCredentials.GetObjectValue("WindowsUserName")).Length < 1 || ((string)windowsCredentials.GetObjectValue("WindowsPassword")).Length < 1))
																	{
																		if (logger.IsDebugEnabled)
																		{
																			logger.Info("Windows credentials not entered by user.");
																		}
																		throw new Exception("Windows Username and Windows Password fields cannot be empty.");
																	}
																}
															}
															else
															{
																string parameterName = parameter.Name;
																BasicInputTypesComposer basicComposer = new BasicInputTypesComposer(parameter, theXmlDocument, theAttachments, theData.InputMappingItems, isEnum, webServiceNamespaceManager);
																object userInput = basicComposer.GetUserInput(parameterName, parameterType, isArray);
																wsp.AddParameter(userInput);
															}
														}
													}

													// The header fields are read once here and reused
													// when the outputs are written below.
													FieldInfo[] headerFields = wsp.Instance.GetType().GetFields();
													logger.Info("Going to process input header fields");
													foreach (FieldInfo headerField in headerFields)
													{
														string headerTypeName = headerField.FieldType.Name;
														object headerInstance = wsp.CreateInstance(headerTypeName);
														ArrayList headerErrors = new ArrayList();
														XmlToObjectComposer headerComposer = new XmlToObjectComposer(theXmlDocument, headerInstance, theData.InputMappingItems, headerErrors, (FileContent)null, new InstanceFactoryThinktectureImpl(wsp));
														headerComposer.Compose(headerTypeName);
														headerField.SetValue(wsp.Instance, headerInstance);
													}
													logger.Info("Processed input header fields");

													object theWebServiceReturn = null;
													if (bypassDoubleHopSecurity)
													{
														try
														{
															SVCoreUtility.RunWithElevatedPrivileges(delegate ()
															{
																theWebServiceReturn = wsp.InvokeCall();
															});
														}
														finally
														{
															if (!theData.IsThirdPartyWSDL)
															{
																wsp.RemoveWebServiceExtenstionType = typeof(SVWebServcSoapExt);
															}
														}
													}
													else
													{
														theWebServiceReturn = wsp.InvokeCall();
													}

													// When the service returns nothing, no outputs are
													// composed and the form is not marked as changed.
													if (theWebServiceReturn != null)
													{
														ObjectToXmlComposer outputComposer = new ObjectToXmlComposer(theWebServiceReturn, theXmlDocument, theData.OutputMappingItems);
														outputComposer.Compose();
														SVUtility.ComposeOutRef(theData, theXmlDocument, wsp);
														logger.Info("Going to process output header fields");
														foreach (FieldInfo headerField in headerFields)
														{
															object headerValue = wsp.Instance.GetType().GetField(headerField.Name).GetValue(wsp.Instance);
															TalberenMappingDataCollection headerMappings = new TalberenMappingDataCollection();
															foreach (TalberenMappingData mapping in theData.OutputMappingItems)
															{
																if (mapping.DataType.Equals(headerField.FieldType.Name))
																{
																	headerMappings.Add(mapping);
																}
															}
															ObjectToXmlComposer headerOutputComposer = new ObjectToXmlComposer(headerValue, theXmlDocument, headerMappings);
															headerOutputComposer.Compose();
														}
														logger.Info("Processed output headers");
														// Every output mapping's form field is reported as
														// "//my:" plus its name, whether or not the composer
														// changed it.
														foreach (TalberenMappingData mapping in theData.OutputMappingItems)
														{
															updatedXPaths.Add("//my:" + mapping.FormField);
														}
														updated = true;
													}
												}
											}
										}
									}
								}
							}
						}

						// SharePoint Users controls are filled only when the form begins.
						if (isBeginning)
						{
							logger.Info("About to process SharePoint Users Controls.");
							// The controls are read outside the delegate and handed to
							// ProcessSharePointUsersControls, which runs with elevated privileges.
							var theSharePointUsersControls = fz.SharePointUsersControls;
							SVCoreUtility.RunWithElevatedPrivileges(delegate ()
							{
								ProcessSharePointUsersControls(theWeb, theSharePointUsersControls, theXmlDocument, theNamespaceManager);
							});
							logger.Info("Processed SharePoint Users Controls.");
						}

						logger.Info("About to process SharePoint User Map Controls.");
						// User map controls run at both stages, unlike the SharePoint Users
						// controls above.
						foreach (Hashtable userMapHashtable in fz.SharePointUserMapControls)
						{
							string sourceXPath = (string)userMapHashtable["SourceXPath"];
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Source XPath: {0}", sourceXPath);
							}
							if (sourceXPath != null && sourceXPath.Length > 0)
							{
								// Every source node is processed, so a repeating source fills one
								// user per row.
								XmlNodeList sourceNodes = theXmlDocument.SelectNodes(sourceXPath, theNamespaceManager);
								if (sourceNodes != null && sourceNodes.Count > 0)
								{
									// These target paths are reduced below to their last step and
									// then found relative to each source node.
									string loginNameXPath = (string)userMapHashtable["LoginNameXPath"];
									string fullNameXPath = (string)userMapHashtable["FullNameXPath"];
									string emailXPath = (string)userMapHashtable["EmailXPath"];
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Login Name XPath: {0}", loginNameXPath);
										logger.Debug("Full Name XPath: {0}", fullNameXPath);
										logger.Debug("Email XPath: {0}", emailXPath);
									}
									if (loginNameXPath != null)
									{
										// Only the last path step is kept. The target is then
										// found relative to each source node, so each row maps
										// into its own fields.
										int slashIndex = loginNameXPath.LastIndexOf("/");
										if (slashIndex != -1)
										{
											loginNameXPath = loginNameXPath.Substring(slashIndex + 1);
										}
									}
									if (fullNameXPath != null)
									{
										int slashIndex = fullNameXPath.LastIndexOf("/");
										if (slashIndex != -1)
										{
											fullNameXPath = fullNameXPath.Substring(slashIndex + 1);
										}
									}
									if (emailXPath != null)
									{
										int slashIndex = emailXPath.LastIndexOf("/");
										if (slashIndex != -1)
										{
											emailXPath = emailXPath.Substring(slashIndex + 1);
										}
									}
									// The web's user collection is read once per control and
									// searched for each source node.
									SVUserCollection users = SVUtility.GetUserCollection(theWeb);
									ISVUser user = null;
									foreach (XmlNode sourceNode in sourceNodes)
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Source Node Contents: {0}", sourceNode.InnerText);
										}
										// The way the user is found depends on the text. A
										// backslash means a DOMAIN\login, "@" means an email, and
										// anything else is treated as a full name.
										if (sourceNode.InnerText.IndexOf("\\") != -1)
										{
											logger.Info("Retrieving based on user name.");
											// A source text with no match leaves user null, and
											// its target fields stay unchanged.
											user = users.GetByUserName(sourceNode.InnerText);
										}
										else if (sourceNode.InnerText.IndexOf("@") != -1)
										{
											logger.Info("Retrieving based on email.");
											// "@" is checked only when there is no backslash, so
											// "DOMAIN\a@b" is searched as a login.
											user = users.GetByEmail(sourceNode.InnerText);
										}
										else
										{
											logger.Info("Retrieving based on full name.");
											user = users.GetByFullName(sourceNode.InnerText);
										}
										if (user != null)
										{
											logger.Info("Retrieved user was non-null.");
											if (logger.IsDebugEnabled)
											{
												logger.Debug("Full Name: {0}", user.Name);
												logger.Debug("Email: {0}", user.Email);
												logger.Debug("Login Name: {0}", user.LoginName);
											}
											if (loginNameXPath != null && loginNameXPath.Length > 0)
											{
												XmlNode loginNameNode = FormUtility.FindNode(sourceNode, theNamespaceManager, loginNameXPath);
												// Only empty targets are filled, so values the user
												// typed are never overwritten.
												if (loginNameNode != null && loginNameNode.InnerText.Length == 0)
												{
													logger.Info("Got the login name node.");
													loginNameNode.InnerText = user.LoginName;
													updatedXPaths.Add(FormUtility.GetXPath(loginNameNode, false));
													updated = true;
												}
											}
											if (fullNameXPath != null && fullNameXPath.Length > 0)
											{
												XmlNode fullNameNode = FormUtility.FindNode(sourceNode, theNamespaceManager, fullNameXPath);
												if (fullNameNode != null && fullNameNode.InnerText.Length == 0)
												{
													logger.Info("Got the full name node.");
													fullNameNode.InnerText = user.Name;
													updatedXPaths.Add(FormUtility.GetXPath(fullNameNode, false));
													updated = true;
												}
											}
											if (emailXPath != null && emailXPath.Length > 0)
											{
												XmlNode emailNode = FormUtility.FindNode(sourceNode, theNamespaceManager, emailXPath);
												if (emailNode != null && emailNode.InnerText.Length == 0)
												{
													logger.Info("Got the email name node.");
													emailNode.InnerText = user.Email;
													updatedXPaths.Add(FormUtility.GetXPath(emailNode, false));
													updated = true;
												}
											}
										}
									}
								}
							}
						}
						logger.Info("Processed SharePoint User Map Controls.");

						logger.Info("About to process clearing of comment controls.");
						// Comment controls run at both stages, and each one has separate settings
						// for the start and the end.
						foreach (Hashtable commentHashtable in fz.CommentControls)
						{
							// Any value other than "0", including a missing one, clears the
							// comment at that stage.
							if ((!((string)commentHashtable["AutoClearAtBegin"] == "0") && isBeginning) || (!((string)commentHashtable["AutoClearAtEnd"] == "0") && !isBeginning))
							{
								string commentXPath = (string)commentHashtable["CommentXPath"];
								if (commentXPath != null && commentXPath.Length > 0)
								{
									XmlNode commentControlNode = theXmlDocument.SelectSingleNode(commentXPath, theNamespaceManager);
									// Empty comments are skipped, so they neither set updated nor
									// add a path.
									if (commentControlNode != null && commentControlNode.InnerText != null && commentControlNode.InnerText.Length > 0)
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Clearing comment node at '{0}'.", commentXPath);
										}
										commentControlNode.InnerText = "";
										updated = true;
										updatedXPaths.Add(FormUtility.GetXPath(commentControlNode, false));
									}
								}
							}
						}
						logger.Info("Processed clearing of comment controls.");

						// Blank-row removal is on unless the setting for this site, web and list
						// says otherwise.
						if (SVUtility.IsAffirmative(configuration.GetValue("AutoDeleteBlankRepeatingFormAreas", "true", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), id.GetListGuid())))
						{
							ArrayList repeatingSections = fz.RepeatingSections;
							for (int i = 0; i < repeatingSections.Count; i++)
							{
								// Sections are handled one at a time, in their stored order.
								string sectionXPath = (string)repeatingSections[i];
								// A section whose parent path is also a repeating section is
								// cleaned inside each parent instance. Otherwise it is cleaned
								// across the whole document.
								int lastSlashIndex = sectionXPath.LastIndexOf("/");
								if (lastSlashIndex != -1)
								{
									// For "/my:root/my:Items/my:Item/my:Sub" the parent path is
									// "/my:root/my:Items/my:Item", and it is matched against the
									// list by exact string.
									string parentSectionXPath = sectionXPath.Substring(0, lastSlashIndex);
									if (repeatingSections.Contains(parentSectionXPath))
									{
										XPathNodeIterator parentIterator = theXmlDocument.CreateNavigator().Select(parentSectionXPath, theNamespaceManager);
										while (parentIterator.MoveNext())
										{
											XPathNavigator parentNavigator = parentIterator.Current;
											XmlNode parentSectionNode = ((IHasXmlNode)parentNavigator).GetNode();
											// The child step, for example "my:Sub", is selected
											// relative to each parent row.
											string childXPath = sectionXPath.Substring(lastSlashIndex + 1);
											// A distribution row with no name and no address, but
											// with both email and FedEx flags set, has all its
											// children blanked. This lets the blank-row pass below
											// remove it.
											XmlNode distributionNode = parentSectionNode.SelectSingleNode(childXPath + "[not(normalize-space(my:DistributionName)) and not(normalize-space(my:DistributionEmailAddress)) and normalize-space(my:DistributionEmail) and normalize-space(my:DistributionFedEx)]", theNamespaceManager);
											// Only the first matching distribution row in each
											// parent is blanked, because a single node is
											// selected.
											if (distributionNode != null)
											{
												foreach (XmlNode distributionChild in distributionNode.ChildNodes)
												{
													distributionChild.InnerText = "";
													if (!updated)
													{
														updated = true;
													}
												}
											}
											// When every row is blank, the position filter keeps
											// the last row and removes the others, so the section
											// still has one row. For example, 3 blank rows become
											// 1.
											bool hasNonBlankRows = parentSectionNode.SelectNodes(childXPath + "[normalize-space()]", theNamespaceManager).Count > 0;
											// Rows whose text is empty after whitespace is trimmed
											// are the candidates for removal.
											childXPath += "[not(normalize-space())]";
											if (!hasNonBlankRows)
											{
												childXPath += "[position()>0 and position()<last()]";
											}
											foreach (XmlNode blankNode in parentSectionNode.SelectNodes(childXPath, theNamespaceManager))
											{
												// Removing blank rows sets updated, so the cleaned
												// document is serialized.
												blankNode.ParentNode.RemoveChild(blankNode);
												if (!updated)
												{
													updated = true;
												}
											}
										}
										continue;
									}
								}
								// A top-level section gets the same distribution rule over the
								// whole document, and again only the first matching row is
								// blanked.
								XmlNode topDistributionNode = theXmlDocument.SelectSingleNode(sectionXPath + "[not(normalize-space(my:DistributionName)) and not(normalize-space(my:DistributionEmailAddress)) and normalize-space(my:DistributionEmail) and normalize-space(my:DistributionFedEx)]", theNamespaceManager);
								if (topDistributionNode != null)
								{
									foreach (XmlNode distributionChild in topDistributionNode.ChildNodes)
									{
										distributionChild.InnerText = "";
										if (!updated)
										{
											updated = true;
										}
									}
								}
								// Whether any row has text decides whether all blank rows are
								// removed or the last one stays.
								bool hasNonBlankSections = theXmlDocument.SelectNodes(sectionXPath + "[normalize-space()]", theNamespaceManager).Count > 0;
								sectionXPath += "[not(normalize-space())]";
								if (!hasNonBlankSections)
								{
									sectionXPath += "[position()>0 and position()<last()]";
								}
								foreach (XmlNode blankNode in theXmlDocument.SelectNodes(sectionXPath, theNamespaceManager))
								{
									blankNode.ParentNode.RemoveChild(blankNode);
									if (!updated)
									{
										updated = true;
									}
								}
							}
						}
					}
				}
			}

			// The XML is serialized again only if something changed, so an untouched form comes
			// back as the exact input string.
			if (updated)
			{
				// The whole document is serialized with GetString and replaces the input string.
				theXml = SVUtility.GetString(theXmlDocument);
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Updated XML: {0}", theXml);
			}

			trace_logger.Exiting();

			// Returns either the unchanged input or the re-serialized document.
			return theXml;
		}
		#endregion

	}
}
