/*
 * An item event receiver that starts a workflow process automatically when an item is added,
 * checked in or edited. ItemUpdating runs before a change is saved and stores the pre-change
 * values of the columns being changed in the static MODIFIED_PROPERTIES, keyed by the item's
 * reference id. ItemUpdated takes that snapshot, passes it to StartProcess, and then removes it.
 * StartProcess runs one call at a time under a named mutex. It checks that no process is already
 * running on the item and looks up the first released definition for the list whose flag column is
 * 1. For edits it also requires a matching column change or value, then resolves the user's e-mail
 * and calls SVUtility.StartProcess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Resources;
using System.Text;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Impl {
  public class SharePointListListener : SPItemEventReceiver, IListEventSink {

      private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
      private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
      private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

      /// <summary>
      /// Static and synchronized so the snapshot made in ItemUpdating is still there when
      /// ItemUpdated runs, whichever receiver instance handles each event. Each value is a
      /// Hashtable mapping a field title to its old value.
      /// </summary>
      private static Hashtable MODIFIED_PROPERTIES = Hashtable.Synchronized(new Hashtable());

      public SharePointListListener() {
	  trace_logger.Entering();

	  trace_logger.Exiting();
      }

      /// <summary>
      /// Used for add and check-in. Passing null old columns means the definition's edit-column
      /// filter is not applied.
      /// </summary>
      private void StartProcess(SPItemEventProperties properties, String theAutoLaunchColumn) {

	  trace_logger.Entering();
      
	  this.StartProcess(properties, theAutoLaunchColumn, null);

	  trace_logger.Exiting();
      }

      /// <summary>
      /// theAutoLaunchColumn is inserted unquoted into the definition query as a column name that
      /// must equal 1.
      /// </summary>
      private void StartProcess(SPItemEventProperties properties, 
				String theAutoLaunchColumn, Hashtable theOldColumns) {
	trace_logger.Entering();
      
	if (logger.IsDebugEnabled) {
	    logger.Debug("Auto launch column: {0}", theAutoLaunchColumn);
	    logger.Debug("Old column values: {0}", LogUtility.GetString(theOldColumns));
	}

	logger.Info("About to wait on the Mutex.");
	Mutex aMutex = null;
	// The named mutex is opened with elevated rights and waited on with no timeout. It is released
	// in the finally below, and that release must run on this same thread, because only the owning
	// thread can release a Mutex.
	SVCoreUtility.RunWithElevatedPrivileges(delegate() {
		aMutex = new Mutex(false, "SVListenerMutex");
		aMutex.WaitOne();
		return;
	    });
	logger.Info("Waited on the Mutex.");
	try {
	    
	    // Do a lookup to see if a process definition should be
	    // launched from this item.
	    SPListItem anItem = properties.ListItem;
	    
	    // The reference id keys both the running-process check and the process that gets started.
	    String aReferenceId = SVUtility.GetReferenceId(anItem);
	    
	    if (logger.IsDebugEnabled) {
		logger.Debug("Reference ID: {0}", aReferenceId);
	    }
	    
	    SVConfigurationContext aTempConfig = 
		new SVConfigurationContext(anItem.ParentList.ParentWeb.Site.ID, 
					   anItem.ParentList.ParentWeb.ID);
	    
	    logger.Info("About to look for the process definition name to start.");
	    
	    // The context's transaction is committed after the launch decision or rolled back on an
	    // exception, and the wrapper is disposed at the end of the using block.
	    using(ContextWrapper aTempWrapper = SVUtility.GetContextWrapper(aTempConfig)) {	
		
		WFContext aTempContext = aTempWrapper.GetContext();
		aTempContext.setContainer(anItem.ParentList.ParentWeb.ID.ToString());
		
		string aProcessDefinitionNameToLaunch = null;
		try {
		    // Check to see if we should launch a process automatically.
		    if (!SVUtility.IsProcessRunning(aTempContext, aReferenceId)) {
			
			logger.Info("A process is not running against the item.");
			
			// Get the process definition name.
			WFProcessDef aProcessDef = null;

			// Look up a description of the proces to find the AutoLaunchOnCreate column.
			Object[] aProcessDefArray = WFProcessDef.Query(aTempContext, 
								       "(DocOrForm='" + 
								       anItem.ParentList.Title.Replace("'", "''") + "'" + 
								       " AND " + 
								       "Status = " + (int)WFDefinitionState.Released + 
								       " AND " + 
								       theAutoLaunchColumn + "=1)",
								       null,
								       aTempConfig.svDT);
			
			// Only the first definition returned is used. The query matched DocOrForm to the list
			// title with each single quote doubled, so O'Brien becomes O''Brien.
			if (aProcessDefArray != null &&
			    aProcessDefArray.Length > 0) {
			    aProcessDef = (WFProcessDef) aProcessDefArray[0];
			    
			    aProcessDefinitionNameToLaunch = aProcessDef.getName();
			    
			    if (logger.IsDebugEnabled) {
				logger.Debug("Found process definition named: {0}", 
					     aProcessDefinitionNameToLaunch);
			    }
			}
			
			if (aProcessDefinitionNameToLaunch != null) {
			    
			    logger.Info("BRANCH: A process definition was found.");

			    logger.Info("About to see if the process should be launched based on the edit fields.");
			    
			    // Starts as true, so for add and check-in, where theOldColumns is null, finding a
			    // definition is enough to launch. For edits it is reset to false and needs a match
			    // below.
			    bool shouldLaunchSinceColumnsMatch = true;
			    
			    if (theOldColumns != null) {
				
				logger.Info("BRANCH: The old column values exist.");
				
				shouldLaunchSinceColumnsMatch = false;
				
				// Look at process definition's values for manually determining 
				// whether one should launch the process.
				String someAutoLaunchColumns = aProcessDef.getAutoLaunchOnEditColumns();
				
				if (logger.IsDebugEnabled) {
				    logger.Debug("Auto launch columns: {0}", someAutoLaunchColumns);
				}
				
				// A null or empty edit-column setting means an edit never launches a process.
				if (someAutoLaunchColumns != null && 
				    someAutoLaunchColumns.Length > 0) {
				    
				    // The setting is a comma-separated list. A bare name launches on any change to
				    // that column, and name=value launches when the column's current value equals
				    // value; for example "Status,Priority=High". Entries are not trimmed, so any
				    // spaces become part of the name.
				    String[] aFieldsToConsider = 
					someAutoLaunchColumns.Split(',');
				    
				    if (aFieldsToConsider != null && 
					aFieldsToConsider.Length > 0) {
					
					for (int i = 0; i < aFieldsToConsider.Length; i++) {

					    String aFieldToConsider = aFieldsToConsider[i];

					    if (logger.IsDebugEnabled) {
						logger.Debug("Considering column '{0}'.", aFieldToConsider);
					    }

					    // Check whether the item contains a field and check whether the
					    // field value has changed.
					    if (aFieldToConsider.IndexOf("=") == -1) {
						
						logger.Info("Checking for general column changes.");
						
						// The snapshot is keyed by field title, so a configured name must match a
						// title for ContainsKey to succeed.
						if (theOldColumns.ContainsKey(aFieldToConsider) &&
						    theOldColumns[aFieldToConsider] == null &&
						    properties.ListItem[aFieldToConsider] != null) {
						    
						    logger.Info("The old value is null and the new value is non-null.");
						    
						    shouldLaunchSinceColumnsMatch = true;
						    
						    if (logger.IsDebugEnabled) {
							logger.Debug("New value: {0}", properties.ListItem[aFieldToConsider]);
						    }
						    
						    break;
						}
						
						// A column missing from the snapshot reads as an old value of null. This
						// test then fails, and the null check below skips the column, so columns
						// not part of this edit are ignored.
						if (properties.ListItem[aFieldToConsider] == null &&
						    theOldColumns[aFieldToConsider] != null) {
						    
						    logger.Info("The new value is null and the old value is non-null.");
						    
						    shouldLaunchSinceColumnsMatch = true;
						    
						    if (logger.IsDebugEnabled) {
							logger.Debug("Old value: {0}", theOldColumns[aFieldToConsider]);
						    }
						    
						    break;
						}
						
						// Continue in the case of nulls.
						if (theOldColumns[aFieldToConsider] == null) {
						    continue;
						}
						
						logger.Info("The old value is not null.");
						
						// Compares string forms, so an old value of 5 and a new value of "5" count
						// as equal. A null new value with a non-null old one was already handled
						// above.
						if (theOldColumns[aFieldToConsider].ToString().Equals(properties.ListItem[aFieldToConsider].ToString())) {
						    continue;
						} else {
						    logger.Info("The old and new string values are not equal.");
						    shouldLaunchSinceColumnsMatch = true;
						    if (logger.IsDebugEnabled) {
							logger.Debug("Old value: {0}", theOldColumns[aFieldToConsider]);
							logger.Debug("New value: {0}", properties.ListItem[aFieldToConsider]);
						    }
						    break;
						}
					    } else {
						logger.Info("Checking for specific field changes.");
						
						// Splits at the first '=', so "Status=Done=Yes" looks for the value
						// "Done=Yes" in column Status.
						String aSpecificValue = aFieldToConsider.Substring(aFieldToConsider.IndexOf("=") + 1);
						aFieldToConsider = aFieldToConsider.Substring(0, aFieldToConsider.IndexOf("="));
						
						if (logger.IsDebugEnabled) {
						    logger.Debug("Looking for the value '{0}' in the column '{1}'.", 
								 aSpecificValue,
								 aFieldToConsider);
						}

						try {
						    if (logger.IsDebugEnabled) {
							logger.Debug("Current value of column '{0}': {1}",
								     aFieldToConsider,
								     properties.ListItem[aFieldToConsider]);
						    }
						    // Tests only the current value, not whether it changed, so an edit to
						    // any column launches while the column already holds the value. A null
						    // current value throws here, and the catch just moves on to the next
						    // entry.
						    if (properties.ListItem[aFieldToConsider].ToString() == 
							aSpecificValue) {
							
							logger.Info("Values match, so process should be launched.");
							
							shouldLaunchSinceColumnsMatch = true;
							
							break;
						    }
						} catch (Exception e) {
						    logger.Warn("Exception thrown (continuing to next item): {0}", e.ToString());
						}
					    }
					}
				    }
				}
			    }
			    
			    if (shouldLaunchSinceColumnsMatch) {
				
				logger.Info("BRANCH: The process should be launched.");
				
				logger.Info("About to look up the user for the user email.");
				
				String anEmail = "";
				// The user is looked up inside the impersonator scope on a freshly opened site and
				// web pair; both are disposed when these using blocks end.
				using(SVUtility.GetSharePointImpersonator()) {
				    using(SiteWebPair aPair = 
					  SVCoreUtility.GetSiteWebPair(anItem.ParentList.ParentWeb.Site.ID, 
								       anItem.ParentList.ParentWeb.ID)) {
					SPSite aSite = aPair.Site;
					SPWeb aWeb = aPair.Web;
					
					if (logger.IsDebugEnabled) {
					    logger.Debug("Instantiated Web: {0}", aWeb.Url);
					    logger.Debug("Current User Id: {0}", properties.CurrentUserId);
					    logger.Debug("User Login Name: {0}", properties.UserLoginName);
					    logger.Debug("Display Name: {0}", properties.UserDisplayName);
					}
					
					// GetByID throws if the id is not in AllUsers, which sends the run to the
					// rollback below.
					SPUser aUser = aWeb.AllUsers.GetByID(properties.CurrentUserId);
					
					// usernames don't always correspond to email addresses.
					anEmail = aUser.Email;
					
					if (logger.IsDebugEnabled) {
					    logger.Debug("Email: {0}", anEmail);
					}
				    }
				}
				
				logger.Info("About to start the process.");
				
				// The process instance name is the definition name, a space, and DateTime.Now
				// formatted in the current culture.
				StartProcessContext aContext = 
				    new StartProcessContext(properties.WebUrl, 
							    aProcessDefinitionNameToLaunch,
							    anItem.ParentList.ParentWeb.Site.ID,
							    anItem.ParentList.ParentWeb.ID,
							    aReferenceId,
							    properties.UserLoginName,
							    anEmail,
							    properties.UserDisplayName,
							    properties.CurrentUserId,
							    aProcessDefinitionNameToLaunch + " " + 
							    DateTime.Now.ToString(),
							    "Auto launched process.",
							    -1L);
				
				SVUtility.StartProcess(aContext);
				
				logger.Info("Started the process.");
			    }
			}
		    } else {
			logger.Info("A process is already running against the item.");
		    }
		    
		    // Reached on every path that does not throw, including when no definition was found or
		    // no launch happened.
		    aTempContext.commitTransaction();
		} catch(Exception e) {
		    // The exception is rethrown after the rollback; the outer catch logs it again and
		    // rethrows, and the finally still releases the mutex.
		    aTempContext.rollBackTransaction();
		    logger.Error("Exception thrown: {0}", e.ToString());
		    throw e;
		}
	    }
	} catch(Exception e) {
	    logger.Error("Exception thrown: {0}", e.ToString());
	    throw;		    
	} finally {
	    // aMutex stays null if the elevated delegate failed before creating it, and then there is
	    // nothing to release.
	    if (aMutex != null) {
		SPSecurity.CodeToRunElevated aReleaseMutex = delegate() {
		    logger.Info("About to release and close the Mutex.");
		    aMutex.ReleaseMutex();
		    aMutex.Close();
		    logger.Info("Released and closed the Mutex.");
		};
		SVCoreUtility.RunWithElevatedPrivileges(aReleaseMutex);
	    }
	}
	
	trace_logger.Exiting();
      }

      public override void ItemCheckedIn(SPItemEventProperties properties) {
	  trace_logger.Entering();
	  
	  base.ItemCheckedIn(properties);
      
	  this.StartProcess(properties, "AutoLaunchOnCheckIn");
	  
	  trace_logger.Exiting();
      }
      
      public override void ItemUpdated(SPItemEventProperties properties) {
	  trace_logger.Entering();
	  
	  base.ItemUpdated(properties);
	  
	  // Disabling event firing keeps list changes made during StartProcess from raising further
	  // item events for this receiver. The finally turns it back on even if the launch throws.
	  base.DisableEventFiring();
	  try {

	  // Get the old column values.
	  SPListItem anItem = properties.ListItem;

	  String aReferenceId = SVUtility.GetReferenceId(anItem);
	  // Null when ItemUpdating left no snapshot for this id. StartProcess then launches without
	  // applying the edit-column filter, just as for add and check-in.
	  Hashtable anOldColumns = (Hashtable) MODIFIED_PROPERTIES[aReferenceId];
	  try {

	  this.StartProcess(properties, "AutoLaunchOnEdit", anOldColumns);
	  
	  } finally {
	  // Remove it afterwards.
	  MODIFIED_PROPERTIES.Remove(aReferenceId);
	  }

	  } finally {
	  base.EnableEventFiring();
	  }
	  
	  trace_logger.Exiting();
      }

      public override void ItemUpdating(SPItemEventProperties properties) {
	  trace_logger.Entering();
	  
	  using(SVUtility.GetSharePointImpersonator()) {
	      using(SiteWebPair aPair = 
		    SVCoreUtility.GetSiteWebPair(properties.ListItem.ParentList.ParentWeb.Site.ID, 
						 properties.ListItem.ParentList.ParentWeb.ID)) {
		  SPSite aSite = aPair.Site;
		  SPWeb aWeb = aPair.Web;
		  
		  // Has to do this because we can't use the original item since it 
		  // is or will be modified.
		  SPList aList = aWeb.Lists[properties.ListItem.ParentList.ID];
		  SPListItem aListItem = aList.GetItemById(properties.ListItem.ID);
		  String aReferenceId = SVUtility.GetReferenceId(aListItem);

		  Hashtable anOldColumns = new Hashtable();
		  
		  // AfterProperties holds the columns being changed, keyed by internal name. For each one,
		  // the item's current pre-change value is stored under the field's title. For example,
		  // AfterProperties {Status: "Done"} with a current Status of "Open" gives the snapshot
		  // {"Status": "Open"}.
		  IEnumerator anEnum = properties.AfterProperties.GetEnumerator();
		  
		  logger.Info("About to capture the existing attribute values.");
		  while(anEnum.MoveNext()) {
		      DictionaryEntry anEntry = (DictionaryEntry) anEnum.Current;
		      try {		     
			  // Convert to an attribute value.
			  String aColumn = anEntry.Key.ToString();
			  
			  // Throws for keys that are not fields of the list; the catch below skips them.
			  SPField aField = aList.Fields.GetFieldByInternalName(aColumn);
			  
			  anOldColumns[aField.Title] = aListItem[anEntry.Key.ToString()];
		      } catch (Exception) {
			  // Don't care if the key isn't a column.
		      }
		  }
		  
		  // Replaces any earlier snapshot for the same reference id.
		  MODIFIED_PROPERTIES[aReferenceId] = anOldColumns;
		  logger.Info("Captured the existing attribute values.");
		  
		  if (logger.IsDebugEnabled) {
		      logger.Debug("Captured Attributes: {0}", LogUtility.GetString(anOldColumns));
		  }
	      }
	  }
	  
	  trace_logger.Exiting();
      }
      
      public override void ItemAdded(SPItemEventProperties properties) {
	  trace_logger.Entering();
	  
	  base.ItemAdded(properties);
      
	  this.StartProcess(properties, "AutoLaunchOnCreate");
	  
	  trace_logger.Exiting();
      }
      
      public void OnEvent(SPListEvent listEvent) {
        trace_logger.Entering();

        try {
          // Every case just breaks, so no list event has any effect. The catch can only be reached
          // if reading listEvent.Type throws.
          switch(listEvent.Type) {
            case SPListEventType.Add:
              break;
            case SPListEventType.AttachmentAdded:
              break;
            case SPListEventType.AttachmentRemoved:
              break;
            case SPListEventType.Change:
              break;
            case SPListEventType.ColumnAdded:
              break;
            case SPListEventType.ColumnDeleted:
              break;
            case SPListEventType.ContentTypeAdded:
              break;
            case SPListEventType.Delete:
              break;
          }
        } catch(Exception e) {
          logger.Error("Exception thrown: {0}", e.ToString());
          throw e;
        }
        
        trace_logger.Exiting();
      }
  }
}
