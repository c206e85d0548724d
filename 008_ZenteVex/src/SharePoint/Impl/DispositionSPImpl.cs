/*
 * Carries out the SharePoint side of a workflow process outcome. The rejected, completed, approved
 * and canceled callbacks each push a moderation status and process state onto the referenced list
 * item through SetStatus, mark the item and its list dirty through InvalidateCache, and then run
 * the pending event handlers stored for that outcome. SetStatus works under elevated privileges,
 * opens the site and web itself, records the file's UI version in the process's misc info and
 * stores the process. The approval mode chosen at construction decides whether the item's
 * moderation status is touched at all, and approved and completed may also delete non-ZenteVex
 * versions when configured.
 */
namespace ZenteVex.SharePoint.Impl {
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using System.Reflection;
	using System.Web;
	using System.Xml;
	using System.Xml.Serialization;
	using ZenteVex.Core;
	using ZenteVex.Model;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;

	public class DispositionSPImpl : IWFDisposition {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		
		/// <summary>
		/// Only APPROVAL_TYPE is tested in SetStatus; any other value, NO_APPROVAL_TYPE included,
		/// skips the moderation changes but still updates the misc info and stores the process.
		/// </summary>
		public const int NO_APPROVAL_TYPE = 1;
		public const int APPROVAL_TYPE = 2;
		
		private int type;
		
		public DispositionSPImpl(int theType) {
			if (logger.IsDebugEnabled) {
				logger.Debug("Type: {0}", theType);
			}

			this.type = theType;
		}
		
		/// <summary>
		/// Looks up the process status column configured for the item's site, web and list, and
		/// writes the state's enum name into that field. It does not call Update; a true return
		/// tells the caller that a field changed and an Update is needed. An empty or missing
		/// column name, or a failing field write, gives false without throwing.
		/// </summary>
		internal bool SetZenteVexProcessStatus(SPWeb theWeb, SPListItem theListItem, WFProcessState theProcessStatus) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("URL: {0}", theWeb);
				
				if (theListItem != null) {
					logger.Debug("List Item ID: {0}", theListItem.ID);
				}
				
				logger.Debug("Process Status: {0}", theProcessStatus);
			}

			bool returnValue = false;

			IConfigurationFactory configurationFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			
			SVConfigurationContext configurationContext = new SVConfigurationContext(theWeb.Url);
			IConfiguration config = configurationFactory.GetConfiguration(configurationContext);

			String processStatusColumn = config.GetValue(Constants.PROCESS_STATUS_COLUMN_KEY, "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theListItem.ParentList.ID.ToString());

			if (processStatusColumn != null && processStatusColumn.Length > 0) {
				logger.Info("BRANCH: The column is non-null.");

				if (logger.IsDebugEnabled) {
					logger.Debug("Column: {0}", processStatusColumn);
				}

				try {
					logger.Info("About to set the status.");
					theListItem[processStatusColumn] = theProcessStatus.ToString();
					logger.Info("Set the status.");

					returnValue = true;
				}
				catch (Exception ex) {
					logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
				}
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Return: {0}", returnValue);
			}

			trace_logger.Exiting();
			return returnValue;
		}

		/// <summary>
		/// Applies theStatus, an SPModerationStatusType value cast to int, to the item named by
		/// theReferenceId, then stores version data on the process. It returns at once and changes
		/// nothing when SkipDocumentApproval is configured as affirmative.
		/// </summary>
		internal void SetStatus(WFContext theContext, WFProcess theProcess, String theContainer, String theReferenceId, int theStatus, WFProcessState theProcessStatus) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("SetStatus: Container = '" + theContainer + "', ReferenceId = '" + theReferenceId + "', Status = " + theStatus);
			}

			IConfigurationFactory configurationFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext configurationContext = theContext.GetConfigurationContext();
			IConfiguration config = configurationFactory.GetConfiguration(configurationContext);

			if (SVUtility.IsAffirmative(config.GetValue("SkipDocumentApproval", "false"))) {
				logger.Info("BRANCH: Skipping document approval.");
				return;
			}

			try {
				String hostName;
				// Within an HTTP request the host name comes from the request; otherwise it comes
				// from the context.
				if (HttpContext.Current != null) {
					hostName = SVUtility.GetHostName(HttpContext.Current.Request);
				}
				else {
					hostName = theContext.getHost();
				}

				String contextPath = theProcess.getDefinition().getContextPath();
				
				SVCoreUtility.RunWithElevatedPrivileges(delegate() {
					SiteWebPair siteWebPair = null;
					SPSite site = null;
					SPWeb web = null;
					try {
						// With a host name, the web is found from the host plus the definition's
						// context path; without one, the site and web come from the two context
						// GUIDs on the process definition, fetched again by definition id.
						if (hostName != null && hostName.Length > 0) {
							String url = SVUtility.AddPathToUrl(hostName, contextPath);
							siteWebPair = SVCoreUtility.GetSiteWebPair(url);
							site = siteWebPair.Site;
							web = siteWebPair.Web;
						}
						else if (theProcess != null) {
							WFProcessDef definition = WFProcessDef.fetch(theContext, theProcess.getDefinitionId(), theProcess.svDT);

							siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(definition.getContext2()), new Guid(definition.getContext()));
							site = siteWebPair.Site;
							web = siteWebPair.Web;
						}
						else {
							throw new Exception("Unexpected state.");
						}

						// Set on this web so that the item, file and field updates below are
						// accepted without the form-digest check SharePoint applies to updates
						// made during, for example, a GET request.
						web.AllowUnsafeUpdates = true;

						try {
							SPListItem listItem = SVUtility.GetListItem(theReferenceId, web);
							
							bool logDebug = logger.IsDebugEnabled;
							if (logDebug && (listItem.File != null) && (listItem.File.CheckedOutBy != null)) {
								logger.Debug("File checked out to: '" + listItem.File.CheckedOutBy.LoginName + "'.");
							}

							if (type == APPROVAL_TYPE) {
								logger.Info("BRANCH: Type is APPROVAL_TYPE.");

								String currentStatus = null;
								if (listItem["_ModerationStatus"] != null) {
									currentStatus = listItem["_ModerationStatus"].ToString();
								}

								if (logDebug) {
									logger.Debug("Current Status: {0}", currentStatus);
								}

								// The comparison is textual, the field value's string form against
								// the decimal code: in SPModerationStatusType Approved is 0 and
								// Denied is 1, so requesting Approved on an item whose field reads
								// "0" only refreshes the process status column.
								if (currentStatus != theStatus.ToString()) {
									logger.Info("BRANCH: Current status is not the same as the requested status.");
									logger.Info("About to set approval status on the item.");

									if (logDebug) {
										logger.Debug("Attempting to set moderation status on '" + SVCoreUtility.GetListItemValueString(listItem, "Title") + "'.");

										if (listItem.File != null && listItem.File.CheckedOutBy != null) {
											logger.Debug("File checked out to: '" + listItem.File.CheckedOutBy.LoginName + "'.");
										}
									}

									// Clear pending state.
									if (this.SetZenteVexProcessStatus(web, listItem, theProcessStatus)) {
										listItem.Update();
									}

									// Files are approved or denied through SPFile with an empty
									// comment; a failure of either call is only logged, a status
									// that is neither Approved nor Denied skips both calls, and
									// the file is updated in every case.
									if (listItem.File != null) {
										logger.Info("Item is a file.  About to approve or reject.");

										// Approve.
										if (theStatus == (int)SPModerationStatusType.Approved) {
											logger.Info("About to approve.");
											try {
												listItem.File.Approve("");
											}
											catch (Exception ex) {
												logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
											}
											logger.Info("Approved.");
										}
										else if (theStatus == (int)SPModerationStatusType.Denied) {
											logger.Info("About to reject.");
											try {
												listItem.File.Deny("");
											}
											catch (Exception ex) {
												logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
											}
											logger.Info("Rejected.");
										}
										
										logger.Info("About to update the item.");
										listItem.File.Update();
										logger.Info("Updated the item.");
									}
									else {
										logger.Info("Item is NOT a file.  About to approve or reject.");
										
										// Update.
										logger.Info("About to update the moderation status.");
										// Items without a file get the numeric status written into
										// _ModerationStatus through the remote loader, addressed
										// by reference id and by the site and web IDs of the
										// opened pair.
										Hashtable fields = new Hashtable();
										fields["_ModerationStatus"] = theStatus.ToString();
										
										RemoteInterfaceFactory factory = new RemoteInterfaceFactory();

										using (factory) {
											factory.Loader.UpdateFieldsSimple(fields, theReferenceId, siteWebPair.Site.ID, siteWebPair.Web.ID);
										}

										logger.Info("Updated the moderation status.");
									}
									
									// Make sure we have the latest version of our list item here
									listItem = SVUtility.GetListItem(theReferenceId, web);
								}
								else {
									// Clear pending state.
									if (this.SetZenteVexProcessStatus(web, listItem, theProcessStatus)) {
										listItem.Update();
									}
								}
							}

							// Update Misc. Info object.
							SPFile theListItemFile2 = listItem.File;
							// Version bookkeeping runs in both approval modes, but only for items
							// whose file is present and exists; for any other item the process is
							// left unchanged.
							if (theListItemFile2 != null && theListItemFile2.Exists) {
								SPFile theListItemFile = theListItemFile2;
								ListItemInfo info = (ListItemInfo) SVUtility.Deserialize(typeof(ListItemInfo), theProcess.getMiscInfo());
								
								// A process with no stored misc info gets a new ListItemInfo
								// holding the UI version and the virtual server, site and web
								// GUIDs; an existing one only has its version number replaced.
								if (info == null) {
									info = new ListItemInfo(theListItemFile.UIVersion, SVUtility.GetVirtualServerGuid(site).ToString(),
										site.ID.ToString(), web.ID.ToString());
								}
								else {
									info.VersionNumber = theListItemFile.UIVersion;
								}

								String data = SVUtility.Serialize(typeof(ListItemInfo), info);
								theProcess.setMiscInfo(data);

								// Store last approved version.
								theProcess.setReferenceId2(info.VersionNumber.ToString());

								// The container is set on the context before the store, so the
								// process is saved under the caller's container.
								theContext.setContainer(theContainer);
								theProcess.store(theContext);
							}
						}
						catch (ListItemNotFoundException) {
							logger.Debug("Got a ListItemNotFoundException for reference id '" + theReferenceId + "'.");
						}
					}
					finally {
						// The site and web are opened inside the elevated delegate, so they are
						// closed here in the same scope, whichever branch opened them and whether
						// or not an exception was thrown.
						if (web != null) {
							web.Close();
						}

						if (site != null) {
							site.Close();
						}
					}
					return;
				});
			}
			catch (Exception e) {
				logger.Error("DispositionSPImpl threw an exception: " + e.ToString());
				throw e;
			}
			
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Flags the item with an "update" dirty entry and marks its list dirty, both keyed by the
		/// reference id.
		/// </summary>
		internal void InvalidateCache(WFContext theContext, String theReferenceId) {
			trace_logger.Entering();

			// 'Dirty' this list.
			SVUtility.InsertDirtyItem(theContext, theReferenceId, "update");
			SVUtility.InsertDirtyList(theContext, theReferenceId);

			trace_logger.Exiting();
		}

		/// <summary>
		/// Runs each pending event stored for the process's reference id and the given type,
		/// rebuilding the handler from its saved XML by class name. Type 1 calls ProcessApproved, 2
		/// calls ProcessCompleted and 4 calls ProcessRejected; any other type calls nothing yet
		/// still marks the event Completed. Each event's status is updated on its own, so one
		/// failure does not stop the rest.
		/// </summary>
		internal void InvokeEvents(WFContext theContext, WFProcess theProcess, int theType) {
			trace_logger.Entering();

			String referenceId = theProcess.getReferenceId();
			foreach (Event eventObj in Event.Query(theContext, referenceId, theType, (int)EventStatus.Pending)) {
				String savedData = eventObj.Xml;
				
				String className = eventObj.ClassName;
				try {
					// GetType returns null for a class name not in this assembly, and the serializer
					// then throws; like a failing handler, that marks this event failed and the
					// remaining events still run.
					Type t = Assembly.GetExecutingAssembly().GetType(className);
					XmlSerializer xs = new XmlSerializer(t);
					StringReader sr = new StringReader(savedData);
					ZenteVex.Model.IEventHandler eventHandler = (ZenteVex.Model.IEventHandler) xs.Deserialize(sr);

					if (theType == 1) {
						eventHandler.ProcessApproved(theContext, theProcess);
					}
					else if (theType == 2) {
						eventHandler.ProcessCompleted(theContext, theProcess);
					}
					else if (theType == 4) {
						eventHandler.ProcessRejected(theContext, theProcess);
					}

					eventObj.Status = (int)EventStatus.Completed;
					eventObj.Update(theContext);
				}
				catch (Exception ex) {
					logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
					eventObj.Status = (int)EventStatus.Error;
					eventObj.Error = ex.ToString();
					eventObj.Update(theContext);
				}
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Shared path for approved and completed: sets the item to Approved with the given process
		/// state, invalidates the cache, then deletes non-ZenteVex versions if the auto-delete flag
		/// is affirmative for the site, web and list. The list GUID comes from parsing the
		/// reference id.
		/// </summary>
		private void ApprovedOrCompleted(WFContext theContext, WFProcess process, String container, String referenceId, WFProcessState theProcessStatus) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Approved: Container = '" + container + "', ReferenceId = '" + referenceId + "'");
				logger.Debug("Status: {0}", theProcessStatus);
			}

			this.SetStatus(theContext, process, container, referenceId, (int)SPModerationStatusType.Approved, theProcessStatus);
			
			// Invalidate our cache.
			this.InvalidateCache(theContext, referenceId);			
			
			// Delete non-ZenteVex versions if so configured.
			IConfigurationFactory cf = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext cc = new SVConfigurationContext(new Guid(process.getDefinition().getContext2()), new Guid(process.getDefinition().getContext()));
			IConfiguration config = cf.GetConfiguration(cc);
			ReferenceId refId = new ReferenceId(referenceId);
			
			SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(process.getDefinition().getContext2()), new Guid(process.getDefinition().getContext()));
			// The using block disposes the site and web pair once the optional deletion is done.
			using (siteWebPair) {
				SPSite site = siteWebPair.Site;
				SPWeb web = siteWebPair.Web;
				if (SVUtility.IsAffirmative(config.GetValue(Constants.AUTO_DELETE_NON_ZENTEVEX_VERSIONS_KEY, "false", site.ID.ToString(), web.ID.ToString(), refId.GetListGuid()))) {
					logger.Info("About to delete non-ZenteVex versions.");

					SVUtility.DeleteNonZenteVexVersions(theContext, web, referenceId);
					
					logger.Info("Deleted non-ZenteVex versions.");
				}
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Marks the item Denied with process state Rejected, dirties it, and runs the pending
		/// type-4 handlers.
		/// </summary>
		public void rejected(WFContext theContext, WFProcess process, String container, String referenceId) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Rejected: Container = '" + container + "', ReferenceId = '" + referenceId + "'");
			}

			this.SetStatus(theContext, process, container, referenceId, (int)SPModerationStatusType.Denied, WFProcessState.Rejected);
			
			// Invalidate our cache.
			this.InvalidateCache(theContext, referenceId);
			
			// Invoke events.
			InvokeEvents(theContext, process, 4);

			trace_logger.Exiting();
		}

		/// <summary>
		/// Runs the shared approval path with state Completed before the type-2 handlers, so those
		/// handlers see the item already approved.
		/// </summary>
		public void completed(WFContext theContext, WFProcess process, String container, String referenceId) {
			logger.Info("Entering");
			
			this.ApprovedOrCompleted(theContext, process, container, referenceId, WFProcessState.Completed);

			// Invoke events.
			InvokeEvents(theContext, process, 2);

			trace_logger.Exiting();
		}

		/// <summary>
		/// Same as completed, but with state Approved and the type-1 handlers.
		/// </summary>
		public void approved(WFContext theContext, WFProcess process, String container, String referenceId) {
			logger.Info("Entering");
			
			this.ApprovedOrCompleted(theContext, process, container, referenceId, WFProcessState.Approved);
			
			// Invoke events.
			InvokeEvents(theContext, process, 1);

			trace_logger.Exiting();
		}

		/// <summary>
		/// A cancel is handled like a rejection: the item is set to Denied, and the pending type-4
		/// events, the same ones rejected runs, get ProcessRejected.
		/// </summary>
		public void canceled(WFContext theContext, WFProcess process, String container, String referenceId) {
			logger.Info("Entering");
			
			if (logger.IsDebugEnabled) {
				logger.Debug("Canceled: Container = '" + container + "', ReferenceId = '" + referenceId + "'");
			}

			this.SetStatus(theContext, process, container, referenceId, (int)SPModerationStatusType.Denied, WFProcessState.Cancelled);
			
			// Invalidate our cache.
			this.InvalidateCache(theContext, referenceId);
			
			// Invoke events.
			InvokeEvents(theContext, process, 4);

			trace_logger.Exiting();
		}
	}
}
