/*
 * Publishes a workflow process definition uploaded by a designer, and lists the sites and lists
 * that the designer can target. The upload method first checks that the request's web matches the
 * given GUID and that the user has publish permission. It then applies search/replace pairs from
 * configuration to the design XML and loads the result as a new process definition through one
 * shared WFContext. Next it copies actor groups from the previous version and registers list event
 * receivers for auto-launch and auto-attached documents. It returns the new version. The catch and
 * finally blocks roll back any open transaction and close the context's connection on every path.
 */
using System;
using System.Xml;
using System.Web.Services;
using System.Data;

using System.Xml.Serialization;
using System.Data.OleDb;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;

using ZenteVex.WorkFlow;

namespace WFServices
{
	public partial class WFServices :  System.Web.Services.WebService
	{
		/// <summary>
		/// Returns the new definition's version as a string and its ID through the out parameter.
		/// Any failure is logged and rethrown, so on a normal return both values come from the
		/// definition just loaded. The steps must run in order: validate, rewrite the XML, query
		/// the old version, load the new one, copy the actor groups, then register receivers.
		/// </summary>
		private string uploadProcessDefinition_internal(string siteGuid, string webGuid, string listName, string procName, XmlNode node, string theWorkflowGraphicPackage, out long solutionPublishedProcessDefinitionID)
		{
			trace_logger.Entering();

			// Filled with the target list's GUID inside the impersonated block. It is read only
			// after success, to record caching details for workflows that contain web services.
			String theListSpecificIDForCaching = String.Empty;
			bool webserviceFlag = false;
			#region LogDebug
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Site Guid: {0}", siteGuid);
				logger.Debug("Web Guid: {0}", webGuid);
				logger.Debug("List Name: {0}", listName);
				logger.Debug("Process Name: {0}", procName);
				logger.Debug("Workflow Graphic Package: {0}", theWorkflowGraphicPackage);
			}
			#endregion
			// The -1 is only a starting value; every path that reaches the return has replaced it
			// with procDef.getVersion().
			int returnVersion = -1;

			// Created before the try so that the catch and finally blocks can still reach its
			// transaction and connection.
			ZenteVex.WorkFlow.WFContext context = new ZenteVex.WorkFlow.WFContext();

			try
			{
				{
							// Access the site.
							logger.Info("About to get the current site.");
							// The web that serves this request; its ID, URL and site collection ID
							// are reused below and inside the elevated delegate.
							SPWeb site = SPControl.GetContextWeb(Context);
							logger.Info("Got the current site.");

							// Check that the incoming web GUID is valid.
							logger.Info("About to check the GUIDs.");
							// Compares against Guid.ToString(), which gives lowercase hyphenated
							// digits without braces, so the caller must send webGuid in exactly
							// that form or the call fails here.
							if (site.ID.ToString() != webGuid) throw new ZenteVex.WorkFlow.WFException("WFWorkflow - Site GUID mismatched");
							logger.Info("Checked the GUIDs.");

							// Check that the current user has publish permission.
							logger.Info("About to check the permissions.");
							// Checked before any database or list change, so a user without
							// publish rights changes nothing.
							if (HasPublishPermission() == false) throw new ZenteVex.WorkFlow.WFException("WFWorkflow - Insufficient access right");
							logger.Info("Checked the permissions.");

							// Retrieve the start-of-URL for the site.
							logger.Info("About to get the site URL.");
							// Server-relative URL handed to the design loader together with the
							// graphic package.
							String siteNewUrl = site.ServerRelativeUrl;
							logger.Info("Got the site URL.");

							// Connection string for inner instance.
							logger.Info("About to set the connection string.");
							context.setSqlConnection(this.sqlconnection);
							logger.Info("Set the connection string.");

							// Now process the incoming workflow package.
							// search and replace
							logger.Info("About to process workflow replacements.");
							String workflowInnerText;
							String workflowReplace;
							String workflowSearch;
							ZenteVex.Core.IConfigurationFactory configurationFactory;
							SVConfigurationContext configurationContext;
							ZenteVex.Core.IConfiguration theGlobalConfiguration;
							int count;
							// Taken as text so the configured substitutions apply to the raw
							// markup before it is parsed again.
							workflowInnerText = ZenteVex.SharePoint.Impl.SVUtility.GetString(node, true);
							// Configuration and the target list are read under the SharePoint
							// impersonator, which ends when the using block disposes it.
							using (ZenteVex.SharePoint.Impl.SVUtility.GetSharePointImpersonator())
							{
								using (SiteWebPair pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(new Guid(siteGuid), new Guid(webGuid)))
								{
									SPSite siteCollection = pair.Site;
									SPWeb web = pair.Web;
									// The list is looked up by its title; a name that does not
									// exist makes the indexer throw, which ends the upload through
									// the catch block.
									SPList list = web.Lists[listName];

									configurationFactory = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
									configurationContext = new SVConfigurationContext(web.Url);
									theGlobalConfiguration = configurationFactory.GetConfiguration(configurationContext);
									// Values are resolved for this site collection, web and list.
									// The unnumbered pair is applied first, then the numbered
									// pairs in order.
									workflowSearch = theGlobalConfiguration.GetValue("WorkflowSearch", "", siteCollection.ID, web.ID, list.ID);
									if (!String.IsNullOrEmpty(workflowSearch))
									{
										workflowReplace = theGlobalConfiguration.GetValue("WorkflowReplace", "", siteCollection.ID, web.ID, list.ID);
										// An empty replacement skips the pair, so configuration
										// cannot use it to delete text.
										if (!String.IsNullOrEmpty(workflowReplace))
											workflowInnerText = workflowInnerText.Replace(workflowSearch, workflowReplace);
									}
									// Numbered pairs start at 0 and stop at the first missing
									// search key. For example, with WorkflowSearch0 and
									// WorkflowSearch1 set and WorkflowSearch2 empty,
									// WorkflowSearch3 is never read. Each replace works on the
									// output of the one before it, so their order matters.
									count = 0;
									workflowSearch = theGlobalConfiguration.GetValue("WorkflowSearch" + Convert.ToString(count), "", siteCollection.ID, web.ID, list.ID);
									while (!String.IsNullOrEmpty(workflowSearch))
									{
										workflowReplace = theGlobalConfiguration.GetValue("WorkflowReplace" + Convert.ToString(count), "", siteCollection.ID, web.ID, list.ID);
										if (!String.IsNullOrEmpty(workflowReplace))
											workflowInnerText = workflowInnerText.Replace(workflowSearch, workflowReplace);
										count++;
										workflowSearch = theGlobalConfiguration.GetValue("WorkflowSearch" + Convert.ToString(count), "", siteCollection.ID, web.ID, list.ID);
									}

									// Read the list's unique GUID
									theListSpecificIDForCaching = list.ID.ToString();
								}
							}
							XmlDocument workflowDoc = new XmlDocument();
							// A null resolver keeps external entities and DTDs from being fetched
							// while loading. Preserving whitespace keeps the rewritten text
							// byte-for-byte apart from the substitutions.
							workflowDoc.XmlResolver = null;
							workflowDoc.PreserveWhitespace = true;
							workflowDoc.LoadXml(workflowInnerText);
							logger.Info("Processed workflow replacements.");
							// Find the WebService tag in the workflow
							webserviceFlag = HasWebservices(workflowDoc);

							// The parsed document is serialized again as UTF-8 into memory for the
							// design loader.
							System.IO.MemoryStream stream = new System.IO.MemoryStream();
							System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.UTF8);
							logger.Info("About to write the XML.");
							workflowDoc.WriteTo(writer);
							writer.Flush();
							// Rewinds the stream after writing; without this the loader would
							// start reading at the end and see no data.
							stream.Position = 0;
							logger.Info("Wrote the XML.");

							// The web GUID is set as the context's container before any query or
							// load.
							context.setContainer(webGuid);

							ZenteVex.WorkFlow.WFActorGroup[] actorGroups = null;
							ZenteVex.WorkFlow.WFProcessDef procDef;

							// Opening the database connection tests internal connection settings.  Do this under the standard DBA service account.
							logger.Info("About to open the database connection.");
							// Only the open runs under the database impersonator; the queries that
							// follow reuse the opened connection.
							using (ZenteVex.SVCore.SVCoreUtility.GetDatabaseImpersonator(configuration))
								context.openConnection();
							logger.Info("Opened the database connection.");

							// Get the current version, if there is one.
							// Collect actor group info for later.
							logger.Info("About to query the process definition's current version.");
							// Queried before the new design is loaded so that the actor groups of
							// the current version can be captured. It is null on a first upload,
							// in which case no groups are copied.
							ZenteVex.WorkFlow.WFProcessDef procDefCurrent = ZenteVex.WorkFlow.WFProcessDef.queryCurrentVersion(context, listName, procName, WFDefinitionType.Process, svDT);
							logger.Info("Queried the process definition's current version.");
							if (procDefCurrent != null)
							{
								actorGroups = ZenteVex.WorkFlow.WFActorGroup.queryByProcessId(context, procDefCurrent.getId());
							}

							// Load workflow from the design XML.
							logger.Info("About to load the process design.");
							// Builds and stores the new definition from the stream; its ID and
							// version become the method's results.
							procDef = ZenteVex.WorkFlow.WFXML.loadFromDesignXML(context, stream, null, siteNewUrl, theWorkflowGraphicPackage, svDT);
							logger.Info("Loaded the process design.");
							logger.Info("About to close the database connection.");
							// Closed here and reopened below only when actor groups have to be
							// copied; the finally block closes it again if it is still open.
							context.closeConnection();
							logger.Info("Closed the database connection.");
							// Runs only when a previous version existed. Each captured group is
							// re-created with the same group name, role and login but linked to
							// the new definition's ID.
							if (procDefCurrent != null)
							{
								logger.Info("About to process the actor group.");
								if (context.getConn() == null)
								{
									using (ZenteVex.SVCore.SVCoreUtility.GetDatabaseImpersonator(configuration))
										context.openConnection();
								}

								if (context.getTransaction() != null)
								{
									context.beginTransaction();
								}
								if (actorGroups != null && actorGroups.Length > 0)
								{
									foreach (WFActorGroup group in actorGroups)
									{
										WFActorGroup newGroup = new WFActorGroup(procDef.getId(), group.GroupName, group.RoleName, group.ActorLogin);
										newGroup.store(context);
									}
								}
								// The copied groups are committed together; if a store call
								// throws, the catch block rolls back whatever transaction the
								// context holds.
								context.commitTransaction();
								logger.Info("Processed the actor group.");
							}

							// Handle auto launch
							logger.Info("About to process the AutoLaunch parameter.");
							// Receivers on the target list are touched only when at least one
							// auto-launch flag is on.
							if (procDef.isAutoLaunchOnCreate() == true || procDef.isAutoLaunchOnEdit() == true || procDef.isAutoLaunchOnCheckIn() == true)
							{
								logger.Info("AutoLaunch is not default.");
								// The delegate reopens the site and web by ID, so that the list is
								// changed through objects opened in the elevated context rather
								// than through the caller's web.
								SPSecurity.CodeToRunElevated _hPartThree = new SPSecurity.CodeToRunElevated(
									delegate()
									{
										using (SiteWebPair siteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(site.Site.ID, site.ID))
										{
											SPSite runSite = siteWebPair.Site;
											SPWeb theWeb = siteWebPair.Web;
											SPList theList = theWeb.Lists[listName];

											logger.Info("About to install the event receiver(s).");
											Boolean theOnCreateIsActive = procDef.isAutoLaunchOnCreate();
											Boolean theOnEditIsActive = procDef.isAutoLaunchOnEdit();
											Boolean theOnCheckInIsActive = procDef.isAutoLaunchOnCheckIn();
											// The ItemUpdating receiver follows the same edit flag
											// as ItemUpdated.
											Boolean theOnEqualsIsActive = procDef.isAutoLaunchOnEdit();
											// The email receiver is wanted whenever the list's
											// base template equals SVConstants.SPLISTTYPE_DOCEX,
											// whatever the design's flags.
											Boolean theOnEmailIsActive = (theList.BaseTemplate == (SPListTemplateType)SVConstants.SPLISTTYPE_DOCEX);
											// Turns a flag off for each matching receiver already
											// registered, so a re-upload adds only the missing
											// receivers. For example, if the list already has the
											// listener for ItemAdded, only edit, updating and
											// check-in receivers are added when those flags are
											// set. A receiver matches when its assembly name
											// contains the library name and its class is the list
											// listener or the email handler.
											foreach (SPEventReceiverDefinition receiverDefinition in theList.EventReceivers)
											{
												if (logger.IsDebugEnabled)
												{
													logger.Debug("Considering assembly: {0}", receiverDefinition.Assembly);
												}
												if (receiverDefinition.Assembly.IndexOf("ZenteVex") != -1)
												{
													logger.Info("Found an already registered ZenteVex assembly.");
													if (logger.IsDebugEnabled)
													{
														logger.Debug("Assembly: {0}", receiverDefinition.Assembly);
														logger.Debug("Class: {0}", receiverDefinition.Class);
													}
													if (receiverDefinition.Class == "ZenteVex.SharePoint.Impl.SharePointListListener" || receiverDefinition.Class == "ZenteVex.SharePoint.Impl.EmailHandler")
													{
														logger.Info("The class is the SharePointListListener.  About to compute exclusions.");
														// Every case only moves on to the next receiver;
														// ItemDeleted and unlisted types leave all flags
														// unchanged.
														switch (receiverDefinition.Type)
														{
															case SPEventReceiverType.ItemDeleted:
																continue;
															case SPEventReceiverType.ItemAdded:
																logger.Info("Receiver type is ItemAdded.");
																theOnCreateIsActive = false;
																continue;
															case SPEventReceiverType.ItemUpdated:
																logger.Info("Receiver type is ItemUpdated.");
																theOnEditIsActive = false;
																continue;
															case SPEventReceiverType.ItemUpdating:
																logger.Info("Receiver type is ItemUpdating.");
																theOnEqualsIsActive = false;
																continue;
															case SPEventReceiverType.ItemCheckedIn:
																logger.Info("Receiver type is ItemCheckedIn.");
																theOnCheckInIsActive = false;
																continue;
															case SPEventReceiverType.EmailReceived:
																logger.Info("Receiver type is EmailReceived.");
																theOnEmailIsActive = false;
																continue;
															default:
																continue;
														}
													}
												}
											}
											// Each missing receiver gets a fixed sequence number:
											// email 2000, added 2001, checked in 2002, updating
											// 2003, updated 2004. Update() persists each one
											// before the next is added.
											if (theOnCreateIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for ItemAdded.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "Talberen Document Added";
												def.Type = SPEventReceiverType.ItemAdded;
												def.SequenceNumber = 2001;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.SharePointListListener";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for ItemAdded.");
											}
											if (theOnEditIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for ItemUpdated.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "Talberen Document Updated";
												def.Type = SPEventReceiverType.ItemUpdated;
												def.SequenceNumber = 2004;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.SharePointListListener";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for ItemUpdated.");
											}
											if (theOnEqualsIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for ItemUpdating.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "Talberen Document Updating";
												def.Type = SPEventReceiverType.ItemUpdating;
												def.SequenceNumber = 2003;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.SharePointListListener";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for ItemUpdating.");
											}
											if (theOnCheckInIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for CheckedIn.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "Talberen Document Checked In";
												def.Type = SPEventReceiverType.ItemCheckedIn;
												def.SequenceNumber = 2002;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.SharePointListListener";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for CheckedIn.");
											}
											if (theOnEmailIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for EmailReceived.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "Talberen Email Received";
												def.Type = SPEventReceiverType.EmailReceived;
												def.SequenceNumber = 2000;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.EmailHandler";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for EmailReceived.");
											}
											logger.Info("Installed the event receiver(s).");
										}
									});
								// Runs the delegate with elevated rights; an exception inside it
								// reaches the outer catch block.
								ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(_hPartThree);
							}
							logger.Info("Processed the AutoLaunch parameter.");

							// Handle auto attached document, if present
							logger.Info("About to process the AutoAttachedDocument parameter.");
							// An empty or missing auto-attached site falls back to the request's
							// web URL.
							String theAutoAttachedDocumentSite = procDef.GetAutoAttachedDocumentSite();
							if (theAutoAttachedDocumentSite == null || theAutoAttachedDocumentSite.Length == 0) theAutoAttachedDocumentSite = site.Url;
							// Nothing is registered unless the definition names an auto-attached
							// list.
							if (procDef.GetAutoAttachedDocumentList() != null && procDef.GetAutoAttachedDocumentList().Length > 0)
							{
								logger.Info("AutoAttachedDocument is on.");
								SPSecurity.CodeToRunElevated _hPartFour = new SPSecurity.CodeToRunElevated(
									delegate()
									{
										// Unlike the auto-launch block, this one opens the site by
										// URL, since the auto-attached list may be in another web.
										using (SiteWebPair siteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(theAutoAttachedDocumentSite))
										{
											SPSite runSite = siteWebPair.Site;
											SPWeb theWeb = siteWebPair.Web;
											SPList theList = theWeb.Lists[procDef.GetAutoAttachedDocumentList()];

											Boolean theOnCreateIsActive = true;

											logger.Info("About to install the event receiver.");
											// Stops at the first ItemAdded receiver of the
											// auto-attached listener class. If none is found,
											// exactly one is added with sequence number 2000.
											foreach (SPEventReceiverDefinition receiverDefinition in theList.EventReceivers)
											{
												if (logger.IsDebugEnabled)
												{
													logger.Debug("Considering assembly: {0}", receiverDefinition.Assembly);
												}
												if (receiverDefinition.Assembly.IndexOf("ZenteVex") != -1)
												{
													logger.Info("Found an already registered ZenteVex assembly.");
													if (logger.IsDebugEnabled)
													{
														logger.Debug("Assembly: {0}", receiverDefinition.Assembly);
														logger.Debug("Class: {0}", receiverDefinition.Class);
													}
													if (receiverDefinition.Class == "ZenteVex.SharePoint.Impl.AutoAttachedDocumentListListener")
													{
														logger.Info("The class is the AutoAttachedDocumentListListener.  About to compute exclusions.");
														if (receiverDefinition.Type == SPEventReceiverType.ItemAdded)
														{
															theOnCreateIsActive = false;
															break;
														}
													}
												}
											}
											if (theOnCreateIsActive == true)
											{
												logger.Info("About to install the ZenteVex event receiver for ItemAdded for the AutoAttachedDocument.");
												SPEventReceiverDefinition def = theList.EventReceivers.Add();
												def.Name = "ZenteVex Workflow";
												def.Type = SPEventReceiverType.ItemAdded;
												def.SequenceNumber = 2000;
												def.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
												def.Class = "ZenteVex.SharePoint.Impl.AutoAttachedDocumentListListener";
												def.Data = null;
												def.Update();
												logger.Info("Installed the ZenteVex event receiver for ItemAdded for the AutoAttachedDocument.");
											}
											logger.Info("Installed the event receiver.");
										}
									});
								ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(_hPartFour);
							}
							logger.Info("Processed the AutoAttachedDocument parameter.");
					// Both results come from the definition loaded above, not from the previous
					// version.
					solutionPublishedProcessDefinitionID = procDef.getId();
					returnVersion = procDef.getVersion();
				}
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Returning version: {0}", returnVersion);
				}
				trace_logger.Exiting();
				// The following code is for webservice caching
				if (webserviceFlag == true)
				{
					// Caching is recorded only after the definition and receivers are done, keyed
					// by the list GUID and the process name; an exception here still goes through
					// the catch block.
					logger.Info("This workflow contains webservices. So going to manage its caching");
					SaveCachingDetails(theListSpecificIDForCaching, procName);

				}
                // Returned as text; callers must parse it back to a number.
                return returnVersion.ToString();
			}
			catch (Exception e)
			{
				// Logs the full exception, rolls back a transaction left open by the actor-group
				// copy, and rethrows, so the caller never receives a version for a failed upload.
				logger.Error("Exception thrown: {0}", e.ToString());
				if (context != null)
				{
					if (context.getTransaction() != null)
					{
						context.rollBackTransaction();
					}
				}
				throw e;
			}
			finally
			{
				// Runs on success and on failure, closing a connection left open by the load or
				// the actor-group copy.
				if (context != null)
				{
					if (context.getConn() != null)
					{
						context.closeConnection();
					}
				}
			}
		}

		/// <summary>
		/// Returns a DataSet for the designer with a Sites table holding one row for the request's
		/// web, a DocLibs table of that web's visible lists, and one AuxiliarySiteListsN table for
		/// each auxiliary site entry. It requires publish permission. Every exception, including
		/// the permission failure, is rethrown wrapped with the prefix "Get Sites Exception - ".
		/// </summary>
		[WebMethod]
		public DataSet getContextSites(string[] theAuxiliarySites)
		{
			trace_logger.Entering();

			DataSet dataSet1 = new DataSet("ZenteVexWorkFlow");

			DataTable contextSitesTable = new DataTable("Sites");

			DataColumn newColumn;
			newColumn = new DataColumn();
			newColumn.DataType = System.Type.GetType("System.String");
			newColumn.ColumnName = "Title";
			newColumn.ReadOnly = true;
			newColumn.Caption = "Title";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextSitesTable.Columns.Add(newColumn);

			newColumn = new DataColumn();
			newColumn.DataType = System.Type.GetType("System.String");
			newColumn.ColumnName = "Url";
			newColumn.ReadOnly = true;
			newColumn.Caption = "Url";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextSitesTable.Columns.Add(newColumn);

			newColumn = new DataColumn();
			newColumn.DataType = System.Type.GetType("System.String");
			newColumn.ColumnName = "ID";
			newColumn.ReadOnly = true;
			newColumn.Caption = "ID";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextSitesTable.Columns.Add(newColumn);

			newColumn = new DataColumn();
			newColumn.DataType = System.Type.GetType("System.String");
			newColumn.ColumnName = "SiteCollectionGUID";
			newColumn.ReadOnly = true;
			newColumn.Caption = "SiteCollectionGUID";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextSitesTable.Columns.Add(newColumn);

			DataTable contextDocLibsTable = new DataTable("DocLibs");

			newColumn = new DataColumn();
			newColumn.DataType = System.Type.GetType("System.String");
			newColumn.ColumnName = "Title";
			newColumn.ReadOnly = true;
			newColumn.Caption = "Title";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextDocLibsTable.Columns.Add(newColumn);

			newColumn = new DataColumn();
			// Holds the list's SPListTemplateType as an integer so the client can tell list kinds
			// apart.
			newColumn.DataType = System.Type.GetType("System.Int32");
			newColumn.ColumnName = "Type";
			newColumn.ReadOnly = true;
			newColumn.Caption = "Type";
			newColumn.AutoIncrement = false;
			newColumn.Unique = false;
			contextDocLibsTable.Columns.Add(newColumn);

			try
			{
				SPWeb site = SPControl.GetContextWeb(Context);
				// The tables are added to the DataSet only on this branch; without permission
				// nothing is returned and the caller gets the wrapped exception.
				if (HasPublishPermission() == true)
				{
					DataRow aRow = contextSitesTable.NewRow();
					aRow["Title"] = site.Title;
					aRow["Url"] = site.Url;
					aRow["ID"] = site.ID.ToString();
					aRow["SiteCollectionGUID"] = site.Site.ID.ToString();
					contextSitesTable.Rows.Add(aRow);
					dataSet1.Tables.Add(contextSitesTable);

					SPListCollection theLists = site.Lists;
					foreach (SPList listIter in theLists)
					{
						// Hidden lists are left out of every list table.
						if (listIter.Hidden == false)
						{
							DataRow aRow2 = contextDocLibsTable.NewRow();
							aRow2["Title"] = listIter.Title;
							aRow2["Type"] = (int)listIter.BaseTemplate;
							contextDocLibsTable.Rows.Add(aRow2);
						}
					}
					dataSet1.Tables.Add(contextDocLibsTable);

					// The counter advances for every entry, including null or empty ones, which
					// produce an empty table. For example, an input of an empty string followed by
					// a site URL yields an empty AuxiliarySiteLists0 and a filled
					// AuxiliarySiteLists1, so each table's index matches the input position.
					int auxTableNumber = 0;
					if (theAuxiliarySites != null)
					{
						foreach (String oneAuxiliarySite in theAuxiliarySites)
						{
							// The postfix increment names the first table with suffix 0 and then
							// advances the counter.
							DataTable auxiliaryLibsTable = new DataTable("AuxiliarySiteLists" + auxTableNumber++.ToString());

							newColumn = new DataColumn();
							newColumn.DataType = System.Type.GetType("System.String");
							newColumn.ColumnName = "Title";
							newColumn.ReadOnly = true;
							newColumn.Caption = "Title";
							newColumn.AutoIncrement = false;
							newColumn.Unique = false;
							auxiliaryLibsTable.Columns.Add(newColumn);

							newColumn = new DataColumn();
							newColumn.DataType = System.Type.GetType("System.Int32");
							newColumn.ColumnName = "Type";
							newColumn.ReadOnly = true;
							newColumn.Caption = "Type";
							newColumn.AutoIncrement = false;
							newColumn.Unique = false;
							auxiliaryLibsTable.Columns.Add(newColumn);

							if (oneAuxiliarySite != null && oneAuxiliarySite.Length > 0)
							{
								// Each auxiliary site is opened by URL and disposed at the end of
								// its using block; a URL that cannot be opened throws and ends the
								// whole call.
								using (SiteWebPair pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(oneAuxiliarySite))
								{
									SPSite siteAux = pair.Site;
									SPWeb siteAuxWeb = pair.Web;
									SPListCollection theListsAux = siteAuxWeb.Lists;
									foreach (SPList listIter in theListsAux)
									{
										if (listIter.Hidden == false)
										{
											DataRow aRow2 = auxiliaryLibsTable.NewRow();
											aRow2["Title"] = listIter.Title;
											aRow2["Type"] = (int)listIter.BaseTemplate;
											auxiliaryLibsTable.Rows.Add(aRow2);
										}
									}
								}
							}
							dataSet1.Tables.Add(auxiliaryLibsTable);
						}
					}
				}
				else
				{
					// Caught by the handler below and wrapped like every other failure.
					throw new ZenteVex.WorkFlow.WFException("WFWorkflow - Insufficient access rights");

				}

			}
			catch (Exception e)
			{
				// Keeps the original exception as the inner exception so its type and stack trace
				// stay available to the caller.
				Exception e2 = new Exception("Get Sites Exception - " + e.Message, e);
				throw e2;
			}

			// Reached only on success, since the catch block always throws.
			trace_logger.Exiting();
			return dataSet1;
		}
	}
}
