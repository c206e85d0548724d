/*
 * Runs a form's queries on the server after a field changes and returns the result to a hidden
 * frame. Page_Load loads the form named by SVFormReference and walks the query controls of view
 * SVViewName. Each control triggered by the changed SVPath runs its query as the system account,
 * or an LDAP user-profile lookup, and its values are written into the posted FormXml.
 * GetJavascript then emits script that passes the new XML, the XPaths that differ from the posted
 * XML and the updated XPaths to window.parent. The fields formXml, formXml_Original, updatedXPaths
 * and emptyMessage carry results from Page_Load to GetJavascript, so Page_Load must finish first.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Diagnostics;

using System.Reflection;
using System.ComponentModel;
using System.Resources;

using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.ApplicationPages;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
	/// Performs server side processing for queries
	/// </summary>
	public class QueryRunPage : WorkflowPageBase
	{
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// Serialised result XML set at the end of Page_Load; GetChangedNodeArray parses it again
        /// for the diff.
        /// </summary>
        private string formXml = null;
		/// <summary>
		/// Posted FormXml kept as received for the diff; while it is null, no changed-node script
		/// is produced.
		/// </summary>
		private string formXml_Original = null;
		/// <summary>
		/// Every XPath a query set or cleared during this request, possibly repeated; each one
		/// becomes a push onto the parent's SVFormUpdatedXPaths.
		/// </summary>
		private ArrayList updatedXPaths = new ArrayList();
        /// <summary>
        /// Built in OnInit from the context web URL and passed to GetForm in Page_Load.
        /// </summary>
        private SVConfigurationContext configurationContext = null;
        /// <summary>
        /// Set from a query row's EmptyMessage when a query returns nothing; a later empty query
        /// overwrites an earlier one, and only a non-empty value produces an alert.
        /// </summary>
        private string emptyMessage = null;

		/// <summary>
		/// Gets the javascript used to run the server query.
		/// </summary>
		/// <returns>The javascript string</returns>
		protected string GetJavascript()
		{
			trace_logger.Entering();

			StringWriter sw = new StringWriter();

			// The XML goes inside a single-quoted script literal, so ScriptEncode keeps quotes and
			// line breaks in it from ending the literal.
			sw.WriteLine("var SVNewFormXml = '" + SPEncode.ScriptEncode(formXml) + "';");
			sw.WriteLine("var SVQueryChangedNodes = new Array();");
			// Emits one push statement per changed XPath, so SVQueryChangedNodes is filled before
			// it is passed to the parent on the next line.
			sw.WriteLine(GetChangedNodeArray());
			sw.WriteLine("window.parent.SVFormSetQueryData(SVNewFormXml, SVQueryChangedNodes);");
			// The data is handed over before the parent is told that the SVQueryFrame call is
			// complete.
			sw.WriteLine("window.parent.SVCompleteServerCall('SVQueryFrame');");

			foreach (string s in updatedXPaths)
			{
				sw.WriteLine("window.parent.SVFormUpdatedXPaths.push('" + SPEncode.ScriptEncode(s) + "');");
			}

			if (emptyMessage != null && emptyMessage.Length > 0)
			{
				sw.WriteLine("alert('" + SPEncode.ScriptEncode(emptyMessage) + "');");
			}

			// Removes at most one entry from the parent's SVGlobalHandledNodes array, and only
			// when it has any.
			sw.WriteLine("if (window.parent.SVGlobalHandledNodes.length > 0) window.parent.SVGlobalHandledNodes.pop();");

			// Closing a StringWriter keeps its buffer, so ToString still returns the whole script.
			sw.Close();
			string theReturn = sw.ToString();
			
			if (logger.IsDebugEnabled)
			{
			    logger.Debug("Javascript: {0}", theReturn);
			}
			
			trace_logger.Exiting();
			
			return theReturn;
		}

		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();
			
			if (logger.IsDebugEnabled)
			{
			    // The logger's MDC is only set up when debug output will be written.
			    SVUtility.SetupLoggerMDC(logger);
			}

			try
			{
				IFormSourceFactory theFormSourceFactory = (IFormSourceFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
				IFormSource theFormSource = theFormSourceFactory.GetFormSource(SPControl.GetContextWeb(this.Context).Url);
				string theFormReference = Request["SVFormReference"];
				// Backslashes in the reference become semicolons before the FormIdentifier is
				// built; for example, a\b becomes a;b.
				IForm theForm = theFormSource.GetForm(configurationContext, new FormIdentifier(theFormReference.Replace("\\", ";")), true);
				FormZombie theZombie = theForm.GetFormZombie(Request["SVViewName"]);

				// The path we are changing
				string thePath = Request["SVPath"];
				// A leading slash is added so the EndsWith checks below match whole trailing
				// steps; for example, my:Total becomes /my:Total.
				if (!thePath.StartsWith("/"))
				{
					thePath = "/" + thePath;
				}

				// Form XML we started with
				string theFormXml = Request["FormXml"];
				formXml_Original = theFormXml;
				
				if (logger.IsDebugEnabled)
				{
				    logger.Debug("Form Reference: {0}", theFormReference);
				    logger.Debug("View Name: {0}", Request["SVViewName"]);
				    logger.Debug("Path: {0}", thePath);
				    logger.Debug("Form XML: {0}", theFormXml);
				}

				XmlDocument theXmlDocument = new XmlDocument();
				// The same XML is parsed twice: theXmlDocument receives the query results, while
				// theOriginalXmlDocument stays as posted and is used to find nodes for repeating
				// sections.
				theXmlDocument.LoadXml(theFormXml);

				XmlDocument theOriginalXmlDocument = new XmlDocument();
				theOriginalXmlDocument.LoadXml(theFormXml);

				// This namespace manager is used for every SelectNodes and SelectSingleNode call
				// on the working document.
				XmlNamespaceManager theNamespaceManager = FormUtility.LoadXmlNamespace(theXmlDocument);

				foreach (Hashtable theQueryRow in theZombie.QueryControls)
				{
					SPSecurity.CodeToRunElevated theCode = null;

					// DataSourceConnectionString wins; ConnectionString is used only when the
					// first value is null or empty.
					string theConnectionString = (string) theQueryRow["DataSourceConnectionString"];
					if (theConnectionString == null || theConnectionString.Length == 0)
					{
						theConnectionString = (string) theQueryRow["ConnectionString"];
					}

					// Allow variables in the connection string.
					if (theConnectionString != null && theConnectionString.StartsWith("[%"))
					{
						// Argument substitution is applied only when the connection string starts
						// with [%.
						theConnectionString = SVUtility.ProcessArgumentSubstitutions(theConnectionString, null, false);
					}

					string[] theQueries = new string[0];
					string theQuery = (string) theQueryRow["Query"];

					Hashtable theDatabaseColumnToXPath = new Hashtable();
					string theSetFields = (string) theQueryRow["SetFields"];
					if (theSetFields != null && theSetFields.Length > 0)
					{
						// SetFields holds comma-separated xpath=column pairs, keyed below by
						// column; for example, my:Name=FullName,my:Id=ID maps FullName to my:Name
						// and ID to my:Id. Entries without '=' are ignored, and a repeated column
						// keeps its last XPath.
						string[] theFields = theSetFields.Split(',');
						theFields = SVCoreUtility.TrimStrings(theFields);

						foreach (string s in theFields)
						{
							int theIndex = s.IndexOf("=");
							if (theIndex != -1)
							{
								string theXPath = s.Substring(0, theIndex);
								string theDatabaseColumn = s.Substring(theIndex+1);

								theDatabaseColumnToXPath[theDatabaseColumn] = theXPath;
							}
						}
					}

					// DataSourceType "2" takes the LDAP branch; every other value runs the stored
					// query.
					if ((string) theQueryRow["DataSourceType"] != "2") // Not LDAP
					{
						// RunAt "2" compares the changed path with ChangeField and RunAt "3"
						// compares it with xd:binding; a row with any other RunAt value is not run
						// by this page.
						if (
							((string) theQueryRow["RunAt"] == "2" && ((string) theQueryRow["ChangeField"]).EndsWith(thePath)) ||
							((string) theQueryRow["RunAt"] == "3" && ((string) theQueryRow["xd:binding"]).EndsWith(thePath))
							)
						{
							// A row with an empty or missing Query does nothing.
							if (theQuery != null && theQuery.Length > 0)
							{
								// Run the query
								theCode = delegate()
								{
									SPListItem theListItem = null;

									FormVariablesImpl theFormVariables = new FormVariablesImpl(theListItem, theXmlDocument);

									// replace vars with user values
									//
									if (theConnectionString != null)
									{
										// For http and https sources the query is split into ';'
										// steps. Steps starting with filter use the CAML variant
										// of variable replacement. Each step can expand to several
										// strings, one per repeating-section value, and query m
										// joins the m-th result of every step with ';'.
										if (theConnectionString.ToLower().StartsWith("http://") || theConnectionString.ToLower().StartsWith("https://"))
										{
											string[] theQuerySteps = theQuery.Split(';');
											theQuerySteps = SVCoreUtility.TrimStrings(theQuerySteps);

											ArrayList theReturn = new System.Collections.ArrayList();
												
											for (int n = 0; n < theQuerySteps.Length; n++)
											{
												string[] theStepResults = null;
												if (theQuerySteps[n].StartsWith("filter"))
												{
													theStepResults = FormUtility.ReplaceVariablesUsingRepeatingSectionsForCaml(theQuerySteps[n], theFormVariables, true);
												}
												else
												{
													theStepResults = FormUtility.ReplaceVariablesUsingRepeatingSections(theQuerySteps[n], theFormVariables, true);
												}

												if (theStepResults != null && theStepResults.Length > 0)
												{
													for (int m = 0; m < theStepResults.Length; m++)
													{
														if (theReturn.Count < (m+1))
														{
															theReturn.Add(new StringWriter());
														}
														
														StringWriter theString = (StringWriter) theReturn[m];
														if (theString.ToString().Length > 0)
														{
															theString.Write(";");
														}
														theString.Write(theStepResults[m]);
													}
													
													// A step with fewer results than the queries built
													// so far appends its last result to the rest; for
													// example, step results [a1,a2] then [b] give the
													// queries a1;b and a2;b.
													if (theReturn.Count > theStepResults.Length)
													{
														for (int m = theStepResults.Length; m < theReturn.Count; m++)
														{
															StringWriter theString = (StringWriter) theReturn[m];
															if (theString.ToString().Length > 0)
															{
																theString.Write(";");
															}
															theString.Write(theStepResults[theStepResults.Length - 1]);
														}
													}
												}
											}

											// The writers are turned into the final query strings,
											// one query per collected writer.
											theQueries = new string[theReturn.Count];
											for (int m = 0; m < theReturn.Count; m++)
											{
												((StringWriter) theReturn[m]).Close();
												theQueries[m] = ((StringWriter) theReturn[m]).ToString();
											}
										}
										else
										{
											// Non-http sources replace variables across the whole
											// query at once, which can still yield several
											// queries.
											theQueries = FormUtility.ReplaceVariablesUsingRepeatingSections(theQuery, theFormVariables, true);
										}
									}
									else
									{
										theQueries = FormUtility.ReplaceVariablesUsingRepeatingSections(theQuery, theFormVariables, true);
									}

									// Get all the current variable values (used to figure out insertions)
									// Find out if we are a repeating section
									object[] theCurrentVariableValues = null;
									bool theIsRepeatingSectionFlag = false;
									// The change counts as being in a repeating section when any
									// full XPath known to the variables ends with the changed
									// path. The values at that path are then kept so the edited
									// field can be written back unchanged.
									foreach (string s in theFormVariables.FullXPaths.Keys)
									{
										if (s.EndsWith(thePath))
										{
											theIsRepeatingSectionFlag = true;
											theCurrentVariableValues = theFormVariables.getVariables("/"+thePath);
											break;
										}
									}

									ArrayList theResults = null;

									if (logger.IsDebugEnabled)
									{
									    logger.Debug("About to call DoQuery with: {0}", LogUtility.GetString(theQueries));
									}

									// Pick up the update paths from the database column to xpath map
									//
									ArrayList thePossibleXPaths = null;
									// Picks the first variable whose XPath list has exactly one
									// entry per query, so query i can be tied to instance i. If
									// none matches, the list examined last is kept.
									foreach (string key in theFormVariables.FullXPaths.Keys)
									{
										thePossibleXPaths = (ArrayList) theFormVariables.FullXPaths[key];
										if (thePossibleXPaths != null && thePossibleXPaths.Count == theQueries.Length)
										{
											break;
										}
									}

									ArrayList theRowDatas = null;
									if (theIsRepeatingSectionFlag)
									{
										theRowDatas = new ArrayList();
									}

									for (int index = 0, theLength = theQueries.Length; index < theLength; index++)
									{
										if (logger.IsDebugEnabled)
										{
										    logger.Debug("About to work on query: {0}", theQueries[index]);
										}

										// Make a new copy so we can change it.
										Hashtable theUpdatedHashtable = new Hashtable(theDatabaseColumnToXPath);
										string theLikelyXPath = null;

										// Reset the update paths to the best possible db col -> xpath mappings
										if (thePossibleXPaths != null && thePossibleXPaths.Count > 0)
										{
											// The instance XPath for this query, capped at the
											// last entry; for example, with 3 entries, index 5
											// uses entry 2.
											theLikelyXPath = (string) thePossibleXPaths[Math.Min(index, thePossibleXPaths.Count - 1)];

											foreach (string key in theDatabaseColumnToXPath.Keys)
											{
												string theXPath = (string) theDatabaseColumnToXPath[key];
												if (theXPath != null && theXPath.Length > 0)
												{
													// Leading dots and slashes are removed so the
													// mapping is relative to the instance; for example,
													// ./my:Name becomes my:Name.
													while (theXPath.StartsWith(".") || theXPath.StartsWith("/"))
													{
														theXPath = theXPath.Substring(1);
													}
												}

												XmlNode theNode = null;
												if (theIsRepeatingSectionFlag)
												{
													// For repeating sections the node is looked up in
													// the untouched copy, otherwise in the working
													// document. A found node replaces the mapping with
													// its absolute XPath, while a node that is not found
													// leaves the mapping as it was.
													theNode = FormUtility.FindNode(theOriginalXmlDocument, theLikelyXPath, theXPath);
												}
												else
												{
													theNode = FormUtility.FindNode(theXmlDocument, theLikelyXPath, theXPath);
												}

												if (theNode != null)
												{
													string theNewXPath = FormUtility.GetXPath(theNode, true);
													theUpdatedHashtable[key] = theNewXPath;
												}
											}
										}

										// Queries run one at a time, each as a single-element
										// array.
										string[] theNewQuery = new string[]{theQueries[index]};
										if (!theIsRepeatingSectionFlag)
										{
											// Outside repeating sections a query failure reaches
											// the outer catch, and the collected rows restart for
											// every query.
											theResults = QueryHelper.DoQuery(theConnectionString, theNewQuery);
											theRowDatas = new ArrayList();
										}
										else
										{
											// Inside a repeating section a failed query is logged
											// and treated as returning no rows.
											try
											{
												// Run the query
												theResults = QueryHelper.DoQuery(theConnectionString, theNewQuery);
											}
											catch (Exception e)
											{
											    logger.Error("Exception thrown: {0}", e.ToString());
												// Nothing was returned by the query.
												theResults = new ArrayList();
											}

											// Got no results back
											if (theResults.Count == 0)
											{
												ArrayList theRowData = new ArrayList();

												// Insert null values
												foreach (string key in theUpdatedHashtable.Keys)
												{
													string theXPath = (string) theUpdatedHashtable[key];
													if (theXPath != null && theXPath.Length > 0)
													{
														// Always update the current node
														if (theXPath.EndsWith(thePath) && index < theCurrentVariableValues.Length && theCurrentVariableValues[index] != null)
														{
															theRowData.Add(new string[]{theXPath, (string) theCurrentVariableValues[index]});
														}
														else
														{
															theRowData.Add(new string[]{theXPath, ""});
														}

														updatedXPaths.Add(theXPath);
													}
												}

												theRowDatas.Add(theRowData);
											}
										}

										// Process the query results (each row of results)
										foreach (Hashtable theQueryRowResult in theResults)
										{
											ArrayList theRowData = new ArrayList();
											foreach (string key in theQueryRowResult.Keys)
											{
												string theXPath = (string) theUpdatedHashtable[key];
												if (theXPath != null && theXPath.Length > 0)
												{
													// Always update the current node
													if (theIsRepeatingSectionFlag && theXPath.EndsWith(thePath) && index < theCurrentVariableValues.Length && theCurrentVariableValues[index] != null)
													{
														theRowData.Add(new string[]{theXPath, (string) theCurrentVariableValues[index]});
													}
													else if (theQueryRowResult[key] != null)
													{
														theRowData.Add(new string[]{theXPath, theQueryRowResult[key].ToString()});
													}

													updatedXPaths.Add(theXPath);
												}
											}

											theRowDatas.Add(theRowData);
										}

										// Outside repeating sections each query's rows are written
										// at once; repeating-section rows are collected across all
										// queries and inserted once after the loop.
										if (!theIsRepeatingSectionFlag)
										{
											if (theRowDatas.Count == 0)
											{
												// Run the empty code
												bool theClearWhenEmptyFlag = ((string) theQueryRow["ClearWhenEmpty"] == "-1");

												// empty all ok to update XPaths
												if (theClearWhenEmptyFlag)
												{
													foreach (string key in theDatabaseColumnToXPath.Keys)
													{
														string theXPath = (string) theUpdatedHashtable[key];
														XmlNodeList theNodes = theXmlDocument.SelectNodes(theXPath,theNamespaceManager);
														if (theNodes != null && theNodes.Count > 0)
														{
															updatedXPaths.Add(theXPath);
															foreach (XmlNode n in theNodes)
															{
																n.InnerText = "";
															}
														}
													}
												}

												emptyMessage = SVUtility.SafeToString((string) theQueryRow["EmptyMessage"]);
											}
											else
											{
												// Insert the form values
												bool theInsertAfterFlag  = ((string) theQueryRow["Append"] != "-1");
												FormUtility.InsertFormValues(theXmlDocument, theNamespaceManager, theZombie, theRowDatas, theInsertAfterFlag);
											}
										}
									}

									if (theIsRepeatingSectionFlag)
									{
										// Insert the form values
										bool theInsertAfterFlag  = ((string) theQueryRow["Append"] != "-1");
										FormUtility.InsertFormValues(theXmlDocument, theNamespaceManager, theZombie, theRowDatas, theInsertAfterFlag);

										// Here the empty message depends only on the results of
										// the last query run.
										if (theResults.Count == 0)
										{
											emptyMessage = SVUtility.SafeToString((string) theQueryRow["EmptyMessage"]);
										}
									}
								};

								// Run as the System Account
								SVCoreUtility.RunWithElevatedPrivileges(theCode);
							}
						}
					}
					else // LDAP
					{
						if (
							((string) theQueryRow["RunAt"] == "2" && ((string) theQueryRow["ChangeField"]).EndsWith(thePath)) ||
							((string) theQueryRow["RunAt"] == "3" && ((string) theQueryRow["xd:binding"]).EndsWith(thePath))
							)
						{
							// The LDAP branch needs both UserProfileNameField and PortalRoot. The
							// user name is read from the form node that the first field selects,
							// and the lookup is skipped when that node is missing or empty.
							string theUserProfileNameField = (string) theQueryRow["UserProfileNameField"];
							string thePortalRoot = (string) theQueryRow["PortalRoot"];

							if (theUserProfileNameField != null && theUserProfileNameField.Length > 0 && thePortalRoot != null && thePortalRoot.Length > 0)
							{
								XmlNode theNode = theXmlDocument.SelectSingleNode(theUserProfileNameField,theNamespaceManager);
								if (theNode != null && theNode.InnerText != null && theNode.InnerText.Length > 0)
								{
									string theUser = theNode.InnerText;

									try
									{
										logger.Info("About to get the SVPortalSupport assembly.");
										// The profile retriever is reached by reflection, so its
										// assembly and type are resolved only at run time.
										Assembly asm = Assembly.LoadWithPartialName("SVPortalSupport");
										logger.Info("Got the SVPortalSupport assembly.");
										
										logger.Info("About to get the UserProfileRetriever type.");
										Type theUserProfileRetrieverType = asm.GetType("ZenteVex.SharePoint.Portal.Impl.UserProfileRetriever");
										logger.Info("Got the UserProfileRetriever type.");
										
										logger.Info("About to get the GetAttribute method.");
										MethodInfo theUserRetrieverMethod = theUserProfileRetrieverType.GetMethod("GetAttribute");
										logger.Info("Got the GetAttribute method.");
										
										logger.Info("About to create an instance.");
										Object theInstance = Activator.CreateInstance(theUserProfileRetrieverType, false);
										logger.Info("Created an instance.");

										foreach (string key in theDatabaseColumnToXPath.Keys)
										{
											string theXPath = (string) theDatabaseColumnToXPath[key];

											logger.Info("About to invoke the method on the instance.");
											// GetAttribute is called with the portal root, the
											// user name and the mapped column as the attribute
											// name. The result is written to the mapped XPath as
											// given, without stripping leading characters.
											string theReturn = (string) theUserRetrieverMethod.Invoke(theInstance, new string[]{thePortalRoot, theUser, key});
											logger.Info("Invoked the method on the instance.");
											
											if (logger.IsDebugEnabled)
											{
											    logger.Debug("Value returned: {0}", theReturn);
											}
											
											theNode = theXmlDocument.SelectSingleNode(theXPath,theNamespaceManager);
											if (theNode != null)
											{
												theNode.InnerText = SVUtility.SafeToString(theReturn);
											}
										}
									}
									catch (Exception e)
									{
										// Any failure is logged as a warning, and values already
										// written stay in the document.
										logger.Warn("Exception thrown (continuing): {0}", e.ToString());
									}
								}
							}
						}
					}
				}

				// Store the results in the page.
				formXml = SVUtility.GetString(theXmlDocument);
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				// Failures are logged and rethrown, so formXml stays unset.
				throw e;
			}
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Emits one SVQueryChangedNodes.push statement for each line returned by GetChangedNodes.
		/// When nothing changed, the split yields one empty string, so a push of an empty string is
		/// still emitted.
		/// </summary>
		private string GetChangedNodeArray()
		{
			string theReturn = "";
			
			if (formXml_Original != null)
			{
				XmlDocument theOriginalXmlDocument = new XmlDocument();
				theOriginalXmlDocument.LoadXml(formXml_Original);
				
				XmlDocument theCurrentXmlDocument = new XmlDocument();
				theCurrentXmlDocument.LoadXml(formXml);
				
				string theChangedNodeXPaths = GetChangedNodes(theOriginalXmlDocument, theCurrentXmlDocument);
				
				foreach (string s in theChangedNodeXPaths.Split('\n'))
				{
					theReturn += "SVQueryChangedNodes.push('" + s + "')\n";
				}
			}
			
			return theReturn;
		}
		
		/// <summary>
		/// Compares element children recursively. Each new element pairs with the first unmatched
		/// old sibling of the same name. Deeper differences report their own XPaths, and otherwise
		/// a differing InnerText reports the new child's XPath. For example, old
		/// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;b&gt;2&lt;/b&gt;&lt;/a&gt; against new
		/// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;b&gt;3&lt;/b&gt;&lt;/a&gt; reports only the second b.
		/// Unpaired elements are not reported, and the newline-separated result is trimmed.
		/// </summary>
		private string GetChangedNodes(XmlNode theOldNode, XmlNode theNewNode)
		{
			XmlNodeList theOldChildren = theOldNode.ChildNodes;
			XmlNodeList theNewChildren = theNewNode.ChildNodes;

			StringBuilder theResultBuffer = new StringBuilder();
			// Recording matched old children stops one old node from pairing with two new ones.
			ArrayList theMatchedOldChildren = new ArrayList();

			// Look for changed/added nodes
			foreach (XmlNode theNewChild in theNewChildren)
			{
				if (theNewChild.NodeType == XmlNodeType.Element)
				{
					string s;
					
					// Find the matching child
					foreach (XmlNode theOldChild in theOldChildren)
					{
						if (theOldChild.NodeType == XmlNodeType.Element && theOldChild.Name == theNewChild.Name && !theMatchedOldChildren.Contains(theOldChild))
						{
							theMatchedOldChildren.Add(theOldChild);
							s = GetChangedNodes(theOldChild, theNewChild);
							if (String.IsNullOrEmpty(s))
							{
								if (theOldChild.InnerText != theNewChild.InnerText)
								{
									theResultBuffer.Append(FormUtility.GetXPath(theNewChild, false) + "\n");
								}
							}
							else
							{
								theResultBuffer.Append(s + "\n");
							}

							break;
						}
					}
				}
			}

			return theResultBuffer.ToString().Trim();
		}

		#region Override Methods

		/// <summary>
		/// Raises the <see cref="E:System.Web.UI.Control.Init"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			// The configuration context is built during init, before Page_Load reads it.
			configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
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
