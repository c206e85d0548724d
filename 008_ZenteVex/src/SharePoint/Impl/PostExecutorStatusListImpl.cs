using System;
using System.Data;
using System.Resources;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
   /// <summary>
   /// PostExecutor for generating Status List
   /// </summary>    
   public class PostExecutorStatusListImpl : IWFPostExecutor
   {
      /// <summary>
      /// Logger instance.
      /// </summary>
      static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

      /// <summary>
      /// Trace logger instance.
      /// </summary>
      static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

      /// <summary>
      /// Timer logger instance.
      /// </summary>
      static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

      private WFProcess process;
      private WFAssignment assignment;
      private bool started = false;
      private bool processed = false;
      /// <summary>
      /// The link descriptions appended after ", " come from this resource set.
      /// </summary>
      private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

      /// <summary>
      /// Constructor that takes an assignment and started indicator.
      /// </summary>
      /// <param name="theAssignment">The assignment.</param>
      /// <param name="theStarted">start/complete indicator.</param>
      public PostExecutorStatusListImpl(WFAssignment theAssignment, bool theStarted)
      {
         // Setting an assignment routes Execute to the assignment handlers. The process field
         // stays null.
         this.assignment = theAssignment;
         this.started = theStarted;
      } // end of constructor PostExecutorStatusListImpl

      /// <summary>
      /// Constructor that takes a process and a started indicator.
      /// </summary>
      /// <param name="theProcess">The process.</param>
      /// <param name="theStarted">Start or complete.</param>
      public PostExecutorStatusListImpl(WFProcess theProcess, bool theStarted)
      {
         // With no assignment set, Execute uses the process handlers.
         this.process = theProcess;
         this.started = theStarted;
      } // end of constructor PostExecutorStatusListImpl

      /// <summary>
      /// Generates the desired Status List entries.
      /// </summary>
      /// <param name="theContext">workflow context.</param>
      public void Execute(WFContext theContext)
      {
         trace_logger.Entering();

         if (!processed)
         {
            logger.Info("Has not been processed.");
            // The started flag chooses between creating an entry on start and updating it on
            // completion.
            if (started)
            {
               // The condition for creating a status list item now is the start of the running state.
               logger.Info("Has been started.");
               if (null != assignment)
               {
                  AssignmentStarted(theContext, assignment);
               }
               else
               {                     
                  ProcessStarted(theContext, process);
               } // end of if (null != assignment) else
            }
            else
            {
               // The condition where we will update the list item is now the completion of the running state.
               logger.Info("Has not been started.");
               if (null != assignment)
               {     
                  AssignmentCompleted(theContext, assignment);
               }
               else
               {
                  ProcessCompleted(theContext, process);
               } // end of if (null != assignment) else 
            } // end of if (started) else 
         } // end of if (!processed) 

         // The flag is set only after the branch returns normally, so a second Execute on the same
         // instance does nothing. An exception raised before this point, for example from a status
         // query, leaves the flag false, and a later call would try again.
         processed = true;

         trace_logger.Exiting();
      } // end of method Execute

      /// <summary>
      /// This copies matching custom fields from the source item onto the status entry and saves
      /// it. The destination must not be null, because its ParentList is read unguarded.
      /// </summary>
      public void SynchronizeFields(SPListItem theSourceListItem, SPListItem theDestinationListItem)
      {
         trace_logger.Entering();

         if(logger.IsDebugEnabled)
         {
            if(null != theSourceListItem)
               logger.Debug("Source List: {0}", theSourceListItem.ParentList.Title);
            if(null != theDestinationListItem)
               logger.Debug("Destination List: {0}", theDestinationListItem.ParentList.Title);
         } // end of if(logger.IsDebugEnabled)

         // Track if we need to update to decrease overhead.
         bool update_flag = false;

         // Go through all the fields in the destination list.
         foreach(SPField source_field in theDestinationListItem.ParentList.Fields)
         {
            // If the field in the source list is not from the basetype and is not hidden and
            // is not read only, then we can sync it.
            if(!source_field.FromBaseType && !source_field.Hidden && !source_field.ReadOnlyField)
            {
               if(logger.IsDebugEnabled)
                  logger.Debug("The field '{0}' is a candidate for copy.", source_field.Title);

               // A failure on one field is logged and the loop continues, so one bad value does
               // not stop the remaining fields.
               try
               {
                  // Now sync it.  The try/catch is to deal with CHOICE MV fields that use ';#' as delimters.
                  theDestinationListItem[source_field.Title] = theSourceListItem[source_field.Title];
                  update_flag = true;

                  logger.Info("The field was copied.");
               } // end of try
               catch(Exception e)
               {
                  // Just log the fact it couldn't copy.
                  logger.Info("There was a problem copying the field (continuing): {0}", e.ToString());
               } // end of catch(Exception e)
            } // end of if(!source_field.FromBaseType && !source_field.Hidden && !source_field.ReadOnlyField)
         } // end foreach(SPField source_field in theDestinationListItem.ParentList.Fields)

         // Only do the update if necessary.
         if(update_flag)
            theDestinationListItem.Update();

         trace_logger.Exiting();
      } // end of method SynchronizeFields

      /// <summary>
      /// The Title column is used first. Only items in a document library fall back to the file
      /// name, so other items with no title yield null or an empty string.
      /// </summary>
      string GetTitle(SPListItem theListItem)
      {
         trace_logger.Entering();

         string value = SVCoreUtility.GetListItemValueString(theListItem, "Title");
         if (null == value || value.Length == 0)
         {
            // Process case where item is a file (i.e., within a document library).
            if(null != theListItem.File && theListItem.File.InDocumentLibrary)
            {
               logger.Info("Title is null and item is a file.");
               value = theListItem.File.Name;
            } // end of if(null != theListItem.File && theListItem.File.InDocumentLibrary)
         } // end of if (null == value || value.Length == 0)

         trace_logger.Exiting();

         return value;
      } // end of method GetTitle

      /// <summary>
      /// This gets the path without the web URL.  For example, wf_item_lib/doc1.doc
      /// This particular implementation is tailored for 2007, where nested folders are
      /// possible.
      /// </summary>
      /// <param name="theListItem">The list item.</param>
      /// <returns>The web-relative path of a list item.</returns>
      string GetFilePath(SPListItem theListItem)
      {
         trace_logger.Entering();

         // Process case where item is a file (i.e., within a document library).
         string path = "";
         if (null != theListItem.File)
         {
            logger.Info("Item is a file.");

            // Start with the file name.
            string local_path = theListItem.File.Name;

            // Start with the parent folder of the file and go until we get to one whose container
            // is a document library (as opposed to another folder).
            for (SPFolder folder = theListItem.File.ParentFolder; null != folder && folder.ContainingDocumentLibrary != Guid.Empty; folder = folder.ParentFolder)
            {
               local_path = folder.Name + "/" + local_path;
            } // end of for (SPFolder folder = theListItem.File.ParentFolder ...

            path = local_path;
         } // end of if (null != theListItem.File)

         trace_logger.Exiting();

         return path;
      } // end of method GetFilePath

      private void ProcessStarted(WFContext theContext, WFProcess theProcess)
      {
         // Elevate the privileges in order to set for all users, not merely those who has privileges
         // for where SVPolicy is stored.
         SPSecurity.CodeToRunElevated sc = null;

         trace_logger.Entering();

         WFProcessDef process_def = theProcess.getDefinition();
         // Queried before elevation, under the caller's context. The delegate only reads the
         // resulting table.
         System.Data.DataTable dt = ZenteVex.WorkFlow.WFProcessHelper.queryByProcessId(theContext, theProcess.getId(), true);

         // We only drive the creation of the status list item off the "running" events.  We drive the updating
         // off of the "completed" events.
         if((null != process_def.GetZenteVexProcessStatusList()) && (process_def.GetZenteVexProcessStatusList().Length > 0))
         {
            // Only alloc this once to avoid garbage on consecutive calls in the same mtd call.
            if (null == sc)
            {
               sc = new SPSecurity.CodeToRunElevated(
                  delegate()
                  {
                     SiteWebPair swp = null;
                     SPWeb web = null;

                     try
                     {
                        // An explicit status-list site takes priority. Otherwise the site and web
                        // come from the definition's two context GUID strings, and a malformed
                        // string throws FormatException, which the catch below logs.
                        if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        {
                           swp = SVCoreUtility.GetSiteWebPair(process_def.GetZenteVexStatusListSite());
                           web = swp.Web;
                        } // end of if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        else
                        {
                           swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext()));
                           web = swp.Web;
                        } // end of if((...
                           
                        // Needed so the elevated code may write list items without a form digest.
                        web.AllowUnsafeUpdates = true;
                        logger.Info("About to get the SPList.");
                        if(logger.IsDebugEnabled)
                           logger.Debug("List Name: {0}", process_def.GetZenteVexProcessStatusList());
                        // The list is looked up by title. An unknown title throws, which is caught
                        // and logged, so no entry is made.
                        SPList list = web.Lists[process_def.GetZenteVexProcessStatusList()];
                        logger.Info("Got the SPList.");

                        // The source item is fetched from the definition's own site, which can
                        // differ from the status-list site chosen above.
                        using (SiteWebPair source_swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                        {
                           SPSite source_site = source_swp.Site;
                           SPWeb source_web = source_swp.Web;

                           logger.Info("About to get the source list item.");
                           SVUtility.GetListItem(theProcess.getReferenceId(), source_web);
                           logger.Info("Got the source list item.");
                        } // end of using (SiteWebPair source_swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext()))) 

                        logger.Info("About to create the new SPListItem.");
                        SPListItem list_item = list.Items.Add();
                        logger.Info("Created the new SPListItem.");

                        // Process definition-related fields.  These are important to help location _this_ process definition, if there are
                        // multiple ones defined in the source list refers back to the same destination list.
                        list_item["SVProcessDefinitionName"] = process_def.getName();
                        list_item["SVProcessDefinitionDescription"] = process_def.getDesc();
                        list_item["SVProcessDefinitionCreationDate"] = theProcess.svDT.GetLocalizedTime(process_def.getCreationDate());
                        list_item["SVUTCProcessDefinitionCreationDate"] = process_def.getCreationDate();
                        list_item["SVProcessDefinitionAuthor"] = process_def.getAuthor();
                        list_item["SVProcessDefinitionVersion"] = process_def.getVersion();
                        list_item["SVProcessDuration"] = process_def.getDuration();

                        // Process instance-related fields.  These help locate this process instance.
                        list_item["SVSharePointListName"] = process_def.getDocTitle();
                        list_item["SVProcessId"] = theProcess.getId();
                        list_item["SVProcessName"] = theProcess.getName();
                        // DateTime.MinValue means the date is unset. Both the localized and UTC
                        // columns are written together or not at all.
                        if (theProcess.getCreationDate() != DateTime.MinValue)
                        {
                           list_item["SVCreationDate"] = theProcess.svDT.GetLocalizedTime(theProcess.getCreationDate());
                           list_item["SVUTCCreationDate"] = theProcess.getCreationDate();
                        }

                        // The same unset rule applies to the due date.
                        if(theProcess.getDueDate() != DateTime.MinValue)
                        {
                           list_item["SVDueDate"] = theProcess.svDT.GetLocalizedTime(theProcess.getDueDate()); 
                           list_item["SVUTCDueDate"] = theProcess.getDueDate(); 
                        }

                        // Rows[0] needs at least one status row for this process. An empty table
                        // throws here, inside the try, so the warning is logged and the new entry
                        // is never committed.
                        list_item["SVProcessStatus"] = dt.Rows[0]["ProcessStatus"];
                        list_item["SVWasForced"] = SVUtility.IsAffirmative(theProcess.getIsForced());

                        // Get the site, token out the query params, and attach them to the existing URL of the control list item.
                        logger.Info("About to open the site at the process' URL.");
                        // Source-side values (title, link, path, users, site URL) all come from
                        // the definition's context site, not from the status-list site.
                        using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                        {
                           SPSite site1 = swp1.Site;
                           SPWeb web1 = swp1.Web;

                           // Find the list item (so we can set the link to it).
                           SPListItem list_item_1 = SVUtility.GetListItem(theProcess.getReferenceId(), web1);

                           // Retrieve the title.
                           string title = GetTitle(list_item_1);

                           // Set the value of the title as specified.
                           SVCoreUtility.SetListItemValue(list_item, "Title", title);

                           // The second argument is 0 here for the process link. The assignment
                           // entry passes the assignment ID instead.
                           string url = SVUtility.GetItemUrl(list_item_1, 0, true) + ", " + rm.GetString("SharePoint.Impl.PostExecutorStatusListImpl.Item");
                           // The link value is "url, description". When the combined string is 250
                           // characters or more, the field is left empty rather than truncated.
                           if (url.Length < 250)
                           {
                             list_item["SVItemLink"] = url;
                           }

                           string file_path = GetFilePath(list_item_1);

                           // Store the file path relative to zenteVexWeb
                           list_item["SVFilePath"] = file_path;
                           // The last slash splits the path. For example "lib/sub/doc1.doc" gives
                           // folder "lib/sub" and base name "doc1.doc". A path with no slash gives
                           // an empty folder and the whole path as the base name. An empty path
                           // leaves both fields unset.
                           if (file_path.Length > 0)
                           {
                              int index = file_path.LastIndexOf("/");
                              if (-1 != index)
                              {
                                 list_item["SVFolder"] = file_path.Substring(0, index);
                                 list_item["SVFileBaseName"] = file_path.Substring(index + 1);
                              } // end of if (-1 != index)
                              else
                              {
                                 list_item["SVFolder"] = "";
                                 list_item["SVFileBaseName"] = file_path;
                              } // end of if (-1 != index) else
                           } // end of if (file_path.Length > 0)

                           // Store the reference id.
                           string id = SVUtility.GetReferenceId(list_item_1);
                           // The reference ID ties the entry back to its source item and is reused
                           // in the history link.
                           list_item["SVReferenceId"] = id;

                           // URLs.
                           string layouts_path = "/_layouts";
                           // The layouts path depends on the site's compatibility level and
                           // replaces the default assigned on the line above.
                           layouts_path = SVCoreUtility.GetLayoutsPath(list_item.Web.Site.CompatibilityLevel);
                           // The history link is built from the process's ContextPath plus the
                           // layouts path, filtered to this item's reference ID, followed by ", "
                           // and the localized label.
                           string scoped_history = (string)dt.Rows[0]["ContextPath"] + layouts_path + "/history.zentevex.aspx?View=RunningOrCompleted&ReferenceId=" + id + ", " + 
                              rm.GetString ("SharePoint.Impl.PostExecutorStatusListImpl.History")  ;
                           // The same 250-character rule as the item link applies: a longer value
                           // leaves the history link unset.
                           if(scoped_history.Length < 250)
                                list_item["SVHistoryLink"] = scoped_history;


                           // Store user's colleague's name.
                           // Get the ISVUser for the originator.
                           logger.Info("About to look up the ISVUser.");
                           // Users are resolved against the source web, so the Author ID written
                           // below belongs to that web's users.
                           SVUserCollection coll = SVUtility.GetUserCollection(web1, true);
                           ISVUser originator_user = coll.GetByUserName(theProcess.getOriginator());
                           logger.Info("Looked up the ISVUser.");

                           if(null != originator_user)
                           {
                              logger.Info("ISVUser is non-null.");
                              list_item["SVOriginatorFullName"] = originator_user.Name;
                              list_item["SVOriginatorEmail"] = originator_user.Email;
                              
                              // Now set the item created by to the originator.
                              logger.Info("About to set the assignee as the list owner.");
                              // The entry's Author is set to the originator, but only when the
                              // originator is found among the site's users. The login name below
                              // is stored either way.
                              list_item["Author"] = originator_user.ID;
                              logger.Info("Set the assignee as the list owner.");
                           } // end of if(null != originator_user)
                           
                           list_item["SVOriginatorLoginName"] = theProcess.getOriginator();

                           // Record the site.
                           list_item["SVSite"] = web1.ServerRelativeUrl;

                           // Don't break.  This guarantees that cases where the field does not exist will be handled correctly.
                           try
                           {
                              // GetField throws when the list has no SVNote field. The empty catch
                              // makes the note optional for each list.
                              if(null != list.Fields.GetField("SVNote"))
                                 list_item["SVNote"] = theProcess.getNote();
                           }
                           catch(Exception)
                           {}

                           // Commit the changes to the item.
                           logger.Info ("About to update the item.");
                           list_item.Update ();
                           logger.Info("Updated the item.");

                           // Sync the fields (after having created the item).
                           logger.Info("About to sync the common fields.");
                           // The entry is reloaded from the list after its first Update, so the
                           // field copy works on a fresh copy of the saved item rather than the
                           // in-memory one that was just committed.
                           list_item = list.GetItemById(list_item.ID);
                           SynchronizeFields(list_item_1, list_item);
                           logger.Info("Synced the common fields.");

                           // Eliminate unused vars due to compile warnings.
                           site1 = null;
                        } // end of using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                     } // end of try
                     catch(Exception e)
                     {
                        // The engine should keep on truckin'.  Users should be told this.
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                     } // end of catch(Exception e)
                     finally
                     {
                        // Clean up unmanaged resources to avoid leaks.
                        if(null != swp)
                           swp.Dispose();
                     } // end of finally
                  } // delegate()
               ); // new SPSecurity.CodeToRunElevated(
            } // end of if (null == sc)

            // The delegate runs with elevated rights, so the list can be written for every user
            // and not only for users with rights where the policy is stored.
            SVCoreUtility.RunWithElevatedPrivileges(sc);
         } // end of if((null != process_def.GetZenteVexStatusList()) && (process_def.GetZenteVexStatusList().Length > 0))

         trace_logger.Exiting();
      } // end of method ProcessStarted

      private void ProcessCompleted(WFContext theContext, WFProcess theProcess)
      {
         // Elevate the privileges in order to set for all users, not merely those who has privileges
         // for where SVPolicy is stored.
         SPSecurity.CodeToRunElevated sc = null;

         trace_logger.Entering();

         WFProcessDef process_def = theProcess.getDefinition();
         System.Data.DataTable dt = ZenteVex.WorkFlow.WFProcessHelper.queryByProcessId(theContext, theProcess.getId(), false);

         // We only drive the creation of the status list item off the "running" events.  We drive the updating
         // off of the "completed" events.
         if((null != process_def.GetZenteVexProcessStatusList()) && (process_def.GetZenteVexProcessStatusList().Length > 0))
         {
            // Only alloc this once to avoid garbage on consecutive calls in the same mtd call.
            if (null == sc)
            {
               sc = new SPSecurity.CodeToRunElevated(
                  delegate()
                  {
                     SiteWebPair swp = null;
                     SPWeb web = null;

                     try
                     {
                        if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        {
                           swp = SVCoreUtility.GetSiteWebPair(process_def.GetZenteVexStatusListSite());
                           web = swp.Web;
                        } // end of if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        else
                        {
                           swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext()));
                           web = swp.Web;
                        } // end of if((...

                        web.AllowUnsafeUpdates = true;
                        logger.Info("About to get the SPList.");
                        if(logger.IsDebugEnabled)
                           logger.Debug("List Name: {0}", process_def.GetZenteVexProcessStatusList());
                        SPList list = web.Lists[process_def.GetZenteVexProcessStatusList()];
                        logger.Info("Got the SPList.");

                        // Query for the right record to set.
                        logger.Info("About to query the SPListItem.");
                        // The match is on the process ID. When several entries match, only the
                        // first returned is updated. When none match, nothing is written and no
                        // field copy runs.
                        string qstr = "<Where><Eq><FieldRef Name=\"SVProcessId\"/><Value Type=\"Integer\">" + theProcess.getId() + "</Value></Eq></Where>";
                        SPQuery query = new SPQuery();
                        query.Query = qstr;
                        SPListItemCollection coll = list.GetItems(query);
                        logger.Info("Queried the SPListItem.");

                        if(coll.Count > 0)
                        {
                           logger.Info("Query returned a result.");
                           SPListItem list_item = coll[0];

                           if(theProcess.getCompletionDate() != DateTime.MinValue)
                           {
                              list_item["SVCompletionDate"] = theProcess.svDT.GetLocalizedTime(theProcess.getCompletionDate());
                              list_item["SVUTCCompletionDate"] = theProcess.getCompletionDate();
                           }
                              
                           // The process status comes from the table queried outside the delegate.
                           // An empty table throws before Update, so the completion date is not
                           // saved either.
                           list_item["SVProcessStatus"] = dt.Rows[0]["ProcessStatus"];
                           list_item["SVWasForced"] = SVUtility.IsAffirmative(theProcess.getIsForced());

                           // Don't break in case the field doesn't exist.
                           try
                           {
                              // The note is optional here too: a list without SVNote simply skips
                              // it.
                              if(null != list.Fields.GetField("SVNote"))
                                 list_item["SVNote"] = theProcess.getNote();
                           }
                           catch(Exception)
                           {}

                           // Commit the changes to the item.
                           logger.Info ("About to update the item.");
                           // Completion values are committed first. The field copy below then
                           // reloads the entry and saves it a second time.
                           list_item.Update ();
                           logger.Info("Updated the item.");

                           // Get the site, token out the query params, and attach them to the existing URL of the control list item.
                           using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                           {
                              SPSite site1 = swp1.Site;
                              SPWeb web1 = swp1.Web;

                              // Find the list item (so we can set the link to it).
                              // Sync the fields (after having created the item).
                              logger.Info("About to sync the common fields.");
                              // The entry is reloaded by ID after the update, so the copy starts
                              // from the saved state.
                              list_item = list.GetItemById(list_item.ID);
                              SPListItem original_list_item = SVUtility.GetListItem(theProcess.getReferenceId(), web1);
                              SynchronizeFields(original_list_item, list_item);
                              logger.Info("Synced the common fields.");

                              // Eliminate unused vars due to compile warnings.
                              site1 = null;
                           } // end of using (SiteWebPair swp1 = ...)
                        } // end of if(coll.Count > 0)
                     } // end of try
                     catch(Exception e)
                     {
                        // The engine should keep on truckin'.  Users should be told this.
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                     } // end of catch(Exception e)
                     finally
                     {
                        // Clean up unmanaged resources to avoid leaks.
                        if(null != swp)
                           swp.Dispose();
                     } // end of finally
                  } // delegate()
               ); // new SPSecurity.CodeToRunElevated(
            } // end of if (null == sc)

            // Elevated as in the start case. Every failure inside the delegate is logged and
            // swallowed, so completion of the workflow step never fails here.
            SVCoreUtility.RunWithElevatedPrivileges(sc);
         } // end of if((null != process_def.GetZenteVexStatusList()) && (process_def.GetZenteVexStatusList().Length > 0))

         trace_logger.Exiting();
      } // end of method ProcessCompleted

      private void AssignmentStarted(WFContext theContext, WFAssignment theAssignment)
      {
         // Elevate the privileges in order to set for all users, not merely those who has privileges
         // for where SVPolicy is stored.
         SPSecurity.CodeToRunElevated sc = null;

         trace_logger.Entering();

         // The owning process is reloaded by the assignment's process ID to reach its definition
         // and reference item.
         WFProcess theProcess = WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT);
         WFProcessDef process_def = theProcess.getDefinition();
         // The ID is appended to the filter text. The third argument differs between start (true)
         // and completion (false), as in the process queries.
         System.Data.DataTable dt = ZenteVex.WorkFlow.WFAssignmentHelper.query(theContext, "AssignmentId = " + theAssignment.getId(), true);
         // The activity definition is found by the assignment's internal tag. Its settings fill
         // the configuration columns below.
         WFActivityDef activity_def = process_def.getActivityDef(theAssignment.getInternalTag());

         // We only drive the creation of the status list item off the "running" events.  We drive the updating
         // off of the "completed" events.
         if((null != process_def.GetZenteVexAssignmentStatusList()) && (process_def.GetZenteVexAssignmentStatusList().Length > 0))
         {
            // Only alloc this once to avoid garbage on consecutive calls in the same mtd call.
            if (null == sc)
            {
               sc = new SPSecurity.CodeToRunElevated(
                  delegate()
                  {
                     SiteWebPair swp = null;
                     SPWeb web = null;

                     try
                     {
                        if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        {
                           swp = SVCoreUtility.GetSiteWebPair(process_def.GetZenteVexStatusListSite());
                           web = swp.Web;
                        } // end of if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        else
                        {
                           swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext()));
                           web = swp.Web;
                        } // end of if((...
                        
                        web.AllowUnsafeUpdates = true;
                        logger.Info("About to get the SPList.");
                        if(logger.IsDebugEnabled)
                           logger.Debug("List Name: {0}", process_def.GetZenteVexAssignmentStatusList());
                        SPList list = web.Lists[process_def.GetZenteVexAssignmentStatusList()];
                        logger.Info("Got the SPList.");

                        // See if this a re-assignment, in which case the workflow task has already been generated. 
                        string qstr = "<Where><Eq><FieldRef Name=\"SVAssignmentId\"/><Value Type=\"Integer\">" + theAssignment.getId() + "</Value></Eq></Where>";
                        SPQuery query = new SPQuery();
                        query.Query = qstr;
                        if(logger.IsDebugEnabled)
                           logger.Debug("CAML: {0}", qstr);
                        SPListItemCollection coll = list.GetItems(query);
                        logger.Info("Queried the SPListItem.");

                        // An entry is created only when none exists yet for this assignment ID. A
                        // re-assignment that already has an entry leaves it unchanged.
                        if(0 == coll.Count)
                        {
                           logger.Info("About to create the new SPListItem.");
                           SPListItem list_item = list.Items.Add();
                           logger.Info("Created the new SPListItem.");

                           // Track the source list item for synching.  This is to get all context (e.g., site) right.
                           using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                           {
                              SPSite site1 = swp1.Site;
                              SPWeb web1 = swp1.Web;

                              // The source item supplies the entry's title, link and copied
                              // fields.
                              SPListItem original_list_item = SVUtility.GetListItem(theProcess.getReferenceId(), web1);

                              SVCoreUtility.SetListItemValue(list_item, "Title", GetTitle(original_list_item));

                              // The assignment ID goes into the link, unlike the process entry,
                              // which passes 0.
                              string url = SVUtility.GetItemUrl(original_list_item, theAssignment.getId(), true) + ", " + rm.GetString("SharePoint.Impl.PostExecutorStatusListImpl.Item");
                              if (url.Length < 250)
                              {
                                list_item["SVItemLink"] = url;
                              }                              

                              // These columns come from the first assignment row. An empty result
                              // throws, and the catch logs it before anything is committed.
                              list_item["SVTaskName"] = dt.Rows[0]["ActivityName"];
                              list_item["SVTaskDescription"] = dt.Rows[0]["ActivityDesc"];
                              list_item["SVTaskDuration"] = dt.Rows[0]["EstimateDuration"];
                              list_item["SVTaskType"] = dt.Rows[0]["AssignmentTypeDescription"];
                              list_item["SVSwimlane"] = dt.Rows[0]["PerformerDefName"];
                              list_item["SVFormView"] = activity_def.getFormView();

                              // Advanced configurations.                              
                              list_item["SVAllowReassignment"] = activity_def.getAllowReassignment();
                              list_item["SVAllowAddToTeam"] = activity_def.getAllowTeamAddition();
                              list_item["SVAllowReplace"] = activity_def.getAllowReplacement();
                              list_item["SVAllowBulkApproval"] = activity_def.getAllowBulkApproval();
                              list_item["SVAllowEmailApproval"] = activity_def.isEMailApprovalEnabled();
                              list_item["SVRequireReview"] = activity_def.getRequireReview();
                              list_item["SVCommentRequirement"] = activity_def.getCommentRequirement().ToString();
                              list_item["SVDefaultApprovalPeriod"] = activity_def.getDefaultPeriod().ToString();

                              list_item["SVAssignmentId"] = theAssignment.getId();

                              // Each assignment date below follows the same MinValue-means-unset
                              // rule, writing the localized and UTC pair together.
                              if(theAssignment.getAssignedDate() != DateTime.MinValue)
                              {
                                 list_item["SVAssignedDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getAssignedDate());
                                 list_item["SVUTCAssignedDate"] = theAssignment.getAssignedDate();
                              }
                              
                              if(theAssignment.getDueDate() != DateTime.MinValue)
                              {
                                 list_item["SVDueDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getDueDate());
                                 list_item["SVUTCDueDate"] = theAssignment.getDueDate();
                              }
                              
                              if(theAssignment.getReviewDate() != DateTime.MinValue)
                              {
                                 list_item["SVReviewDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getReviewDate());
                                 list_item["SVUTCReviewDate"] = theAssignment.getReviewDate();
                              }
                              
                              if(theAssignment.getCompletedDate() != DateTime.MinValue)
                              {
                                 list_item["SVCompletionDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getCompletedDate());
                                 list_item["SVUTCCompletionDate"] = theAssignment.getCompletedDate();
                              }                              

                              // Get the ISVUser for the assignee.
                              logger.Info("About to look up the ISVUser.");
                              SVUserCollection coll1 = SVUtility.GetUserCollection(web1, true);
                              ISVUser assignee_user = coll1.GetByUserName(theAssignment.getActor());
                              logger.Info("Looked up the ISVUser.");

                              if(null != assignee_user)
                              {
                                 logger.Info("The assignee user lookup was non-null.");
                                 list_item["SVAssigneeFullName"] = assignee_user.Name;
                                 list_item["SVAssigneeEmail"] = assignee_user.Email;
                                 
                                 // Now set the item created by to the assignee.
                                 logger.Info("About to set the assignee as the list owner.");
                                 // The Author becomes the assignee only when the assignee is found
                                 // among the site's users. Otherwise the Author stays as the
                                 // account that created the entry.
                                 list_item["Author"] = assignee_user.ID;
                                 logger.Info("Set the assignee as the list owner.");
                              } // end of if(null != assignee_user)
                              
                              list_item["SVAssigneeLoginName"] = dt.Rows[0]["AssignmentActor"];
                              list_item["SVAssignmentStatus"] = dt.Rows[0]["AssignmentStatus"];
                              // The cast requires AutoApproved to be stored as an int. Any other
                              // type throws, and the entry is then never committed.
                              list_item["SVAutoApproved"] = (int)dt.Rows[0]["AutoApproved"] == 1;

                              list_item["SVProcessId"] = theProcess.getId();

                              // Commit the changes to the item.
                              logger.Info ("About to update the item.");
                              list_item.Update ();
                              logger.Info("Updated the item.");

                              // Sync the fields (after having created the item).
                              logger.Info("About to sync the common fields.");
                              list_item = list.GetItemById(list_item.ID);
                              SynchronizeFields(original_list_item, list_item);
                              logger.Info("Synced the common fields.");
                           } // end of using (SiteWebPair swp1 = ...)
                        } // end of if(0 == coll.Count)
                     } // end of try
                     catch(Exception e)
                     {
                        // The engine should keep on truckin'.  Users should be told this.
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                     } // end of catch(Exception e)
                     finally
                     {
                        // Clean up unmanaged resources to avoid leaks.
                        if(null != swp)
                           swp.Dispose();
                     } // end of finally
                  } // delegate()
               ); // new SPSecurity.CodeToRunElevated(
            } // end of if (null == sc)

            // The delegate runs elevated. A failure inside it only logs a warning.
            SVCoreUtility.RunWithElevatedPrivileges(sc);
         } // end of if((null != process_def.GetZenteVexAssignmentStatusList()) && (process_def.GetZenteVexAssignmentStatusList().Length > 0))

         trace_logger.Exiting();
      } // end of method AssignmentStarted

      public void AssignmentCompleted(WFContext theContext, WFAssignment theAssignment)
      {
         SPSecurity.CodeToRunElevated sc = null;
    	   trace_logger.Entering();

         // Elevate the privileges in order to set for all users, not merely those who has privileges
         // for where SVPolicy is stored.
         WFProcess theProcess = WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT);
         WFProcessDef process_def = theProcess.getDefinition();
         System.Data.DataTable dt = ZenteVex.WorkFlow.WFAssignmentHelper.query(theContext, "AssignmentId = " + theAssignment.getId(), false);

         // We only drive the creation of the status list item off the "running" events.  We drive the updating
         // off of the "completed" events.
         if((null != process_def.GetZenteVexAssignmentStatusList()) && (process_def.GetZenteVexAssignmentStatusList().Length > 0))
         {
            // Only alloc this once to avoid garbage on consecutive calls in the same mtd call.
            if (null == sc)
            {
               sc = new SPSecurity.CodeToRunElevated(
                  delegate()
                  {
                     SiteWebPair swp = null;
                     SPWeb web = null;

                     try
                     {
                        if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        {
                           swp = SVCoreUtility.GetSiteWebPair(process_def.GetZenteVexStatusListSite());
                           web = swp.Web;
                        } // end of if((null != process_def.GetZenteVexStatusListSite()) && (process_def.GetZenteVexStatusListSite().Length > 0))
                        else
                        {
                           swp = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext()));
                           web = swp.Web;
                        } // end of if((...

                        web.AllowUnsafeUpdates = true;
                        logger.Info("About to get the SPList.");
                        if(logger.IsDebugEnabled)
                           logger.Debug("List Name: {0}", process_def.GetZenteVexAssignmentStatusList());
                        SPList list = web.Lists[process_def.GetZenteVexAssignmentStatusList()];
                        logger.Info("Got the SPList.");

                        // Query for the right record to set.
                        logger.Info("About to query the SPListItem.");
                        string qstr = "<Where><Eq><FieldRef Name=\"SVAssignmentId\"/><Value Type=\"Integer\">" + theAssignment.getId() + "</Value></Eq></Where>";
                        SPQuery query = new SPQuery();
                        query.Query = qstr;
                        if(logger.IsDebugEnabled)
                           logger.Debug("CAML: {0}", qstr);
                        SPListItemCollection coll = list.GetItems(query);
                        logger.Info("Queried the SPListItem.");

                        // When no entry was created at start for this assignment, completion
                        // writes nothing.
                        if(coll.Count > 0)
                        {
                           logger.Info("Query returned a result.");
                           SPListItem list_item = coll[0];

                           if(theAssignment.getCompletedDate() != DateTime.MinValue)
                           {
                              list_item["SVCompletionDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getCompletedDate());
                              list_item["SVUTCCompletionDate"] = theAssignment.getCompletedDate();
                           }

                           if(theAssignment.getReviewDate() != DateTime.MinValue)
                           {
                              list_item["SVReviewDate"] = theAssignment.svDT.GetLocalizedTime(theAssignment.getReviewDate());
                              list_item["SVUTCReviewDate"] = theAssignment.getReviewDate();
                           }

                           // Rows[0] needs the assignment row. If it is missing, the status and
                           // comment have no effect because the exception comes before Update.
                           list_item["SVAssignmentStatus"] = dt.Rows[0]["AssignmentStatus"];
                           list_item["SVComment"] = dt.Rows[0]["AssignmentNote"];

                           // Commit the changes to the item.
                           logger.Info ("About to update the item.");
                           list_item.Update ();
                           logger.Info("Updated the item.");

                           // Sync the fields (after having created the item).
                           using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(new System.Guid(process_def.getContext2()), new System.Guid(process_def.getContext())))
                           {
                              SPSite site1 = swp1.Site;
                              SPWeb web1 = swp1.Web;

                              logger.Info("About to sync the common fields.");
                              // The entry is reloaded by ID so the copy applies on top of the
                              // completion values just saved.
                              list_item = list.GetItemById(list_item.ID);
                              SPListItem original_list_item = SVUtility.GetListItem(theProcess.getReferenceId(), web1);
                              SynchronizeFields(original_list_item, list_item);
                              logger.Info("Synced the common fields.");
                           }
                        } // end of if(coll.Count > 0)
                     } // end of try
                     catch(Exception e)
                     {
                        // The engine should keep on truckin'.  Users should be told this.
                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                     } // end of catch(Exception e)
                     finally
                     {
                        // Clean up unmanaged resources to avoid leaks.
                        if(null != swp)
                           swp.Dispose();
                     } // end of finally
                  } // delegate()
               ); // new SPSecurity.CodeToRunElevated(
            } // end of if (null == sc)

            // Run elevated. Errors inside are logged and never reach the engine.
            SVCoreUtility.RunWithElevatedPrivileges(sc);
         } // end of if((null != process_def.GetZenteVexAssignmentStatusList()) && (process_def.GetZenteVexAssignmentStatusList().Length > 0))

         trace_logger.Exiting();
      } // end of method AssignmentCompleted
   } // end of class PostExecutorStatusListImpl
} // end of namespace ZenteVex.SharePoint.Impl
