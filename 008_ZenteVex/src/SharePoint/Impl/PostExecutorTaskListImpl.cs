using System;
using System.Reflection;
using System.Resources;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary> PostExecutorTaskListImpl
    /// 
    /// This class contains the post-execution logic to set up or update
    /// the SharePoint task list.
    /// 
    /// </summary>
    public class PostExecutorTaskListImpl : IWFPostExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// The assignment's user id slot holds the SharePoint task list item ID. AssignmentStarted
        /// writes it and AssignmentCompleted reads it back.
        /// </summary>
        private WFAssignment assignment = null;
        private bool started = false;
        private bool processed = false;
        
        /// <summary>
        /// theStarted picks the branch Execute runs: true adds a task item, false marks the
        /// recorded item completed.
        /// </summary>
        public PostExecutorTaskListImpl(WFAssignment theAssignment, bool theStarted)
        {
            assignment = theAssignment;
            started = theStarted;
        }
        
        #region IWFPostExecutor Members

        public void Execute(WFContext theContext)
        {
            // The branch runs at most once per instance. processed is set only after the branch
            // returns, so an exception thrown out of it leaves the instance able to run again.
            if (! processed)
            {
                if (started)
                    AssignmentStarted(theContext, assignment);
                else
                    AssignmentCompleted(theContext, assignment);
            }

            processed = true;
        }

        #endregion
        
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary> AssignmentStarted
        /// 
        /// Create or update the task list to reflect the started state 
        /// of the current assignment.
        /// 
        /// </summary>
        /// <param name="theContext">
        /// The current WF context.
        /// </param>
        /// <param name="theAssignment">
        /// The current assignment.
        /// </param>
        private void AssignmentStarted(WFContext theContext, WFAssignment theAssignment)
        {
            trace_logger.Entering();

                #region Add Task List entries

                // A user id of 0 means no task item is recorded yet. Only then is an item added,
                // so a started assignment that already has an item gets no second one.
                if (theAssignment.getUserId() == 0) 
                {
                    // Make SharePoint calls in an elevatted fashion.
                    // The reason is the user initiating this may not
                    // have permissions on the web containing the task list
                    // to use the SharePoint APIs to manage the list.  The
                    // user is allowed to use Share Point grid or full edit
                    // mode to manage the list even if they can't use the 
                    // APIs.
                    SPSecurity.CodeToRunElevated elevatedCode = null;
                    {
                        WFProcess theProcess = theAssignment.getProcess();
                        WFProcessDef theProcessDef = theProcess.getDefinition();

                        String theSharePointTaskList = theProcessDef.GetSharePointTaskList();
                        String theSharePointTaskListSite = theProcessDef.GetSharePointTaskListSite();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("SharePoint Task List: {0}", theSharePointTaskList);
                            logger.Debug("SharePoint Task List Site: {0}", theSharePointTaskListSite);
                        }

                        // A null or empty task list name means the process definition has no task
                        // list, and nothing is written.
                        if (theSharePointTaskList != null && theSharePointTaskList.Length > 0)
                        {
                            if (elevatedCode == null)
                            {
                                elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                                {
                                    SiteWebPair theSiteWebPair = null;

                                    SPWeb theSharePointWeb = null;

                                    try
                                    {
                                        // With no explicit site, the web is found from the
                                        // definition's two context values. Each must parse as a
                                        // Guid; a FormatException is caught and logged below.
                                        if (theSharePointTaskListSite == null ||
                                            theSharePointTaskListSite.Length == 0)
                                        {
                                            theSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext()));

                                            // Always get Site even if we don't explictly use it.
                                            // There are cases (such as cross site collection collaboration)
                                            // that would cause the Web to be orphaned if we did not do so.
                                            SPSite theSharePointSite = theSiteWebPair.Site;
                                            theSharePointWeb = theSiteWebPair.Web;
                                        }
                                        else
                                        {
                                            theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSharePointTaskListSite);

                                            // Always get Site even if we don't explictly use it.
                                            // There are cases (such as cross site collection collaboration)
                                            // that would cause the Web to be orphaned if we did not do so.
                                            SPSite theSharePointSite = theSiteWebPair.Site;
                                            theSharePointWeb = theSiteWebPair.Web;
                                        }

                                        // Lets Update calls go through on this web without form
                                        // digest validation of the current request.
                                        theSharePointWeb.AllowUnsafeUpdates = true;

                                        logger.Info("About to get the list.");
                                        // Lists[name] throws when the list does not exist. The
                                        // catch below logs it and the assignment carries on
                                        // without a task item.
                                        SPList theSharePointTaskListList = theSharePointWeb.Lists[theSharePointTaskList];
                                        logger.Info("Got the list.");

                                        logger.Info("About to get the actor.");
                                        String theActor = theAssignment.getActor();
                                        logger.Info("Got the actor.");

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Assignment Actor: {0}", theActor);
                                        }

                                        logger.Info("About to get the SPUser.");
                                        // The actor must resolve to a user known to this web. The
                                        // lookup comes before Items.Add, so an unknown actor
                                        // throws before any item is created.
                                        SPUser theUser = theSharePointWeb.AllUsers[theActor];
                                        logger.Info("Got the SPUser.");

                                        logger.Info("About to add the list item.");
                                        SPListItem theListItem = theSharePointTaskListList.Items.Add();
                                        logger.Info("Added the list item.");

                                        SVCoreUtility.SetListItemValue(theListItem, "Title", theProcess.getName());
                                        theListItem[theListItem.Fields.GetFieldByInternalName("Status").Id] = rm.GetString("SharePoint.Impl.PostExecutorTaskListImpl.InProgress");
                                        theListItem[theListItem.Fields.GetFieldByInternalName("AssignedTo").Id] = theUser.ID;
                                        theListItem[theListItem.Fields.GetFieldByInternalName("Editor").Id] = theUser.ID;
                                        theListItem[theListItem.Fields.GetFieldByInternalName("Author").Id] = theUser.ID;
                                        // PercentComplete is stored as a fraction, so "0" is 0%
                                        // and the completed path's "1" is 100%.
                                        theListItem[theListItem.Fields.GetFieldByInternalName("PercentComplete").Id] = "0";
                                        // StartDate uses server local time. DueDate goes through
                                        // the assignment's svDT conversion.
                                        theListItem[theListItem.Fields.GetFieldByInternalName("StartDate").Id] = DateTime.Now;
                                        theListItem[theListItem.Fields.GetFieldByInternalName("DueDate").Id] = theAssignment.svDT.GetLocalizedTime(theAssignment.getDueDate());
            
                                        // The body text comes from the context message map, keyed
                                        // by assignment ID. A missing key gives null.
                                        String theDescription = (String) theContext.GetMessageMap()[theAssignment.getId()];

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Description: {0}", theDescription);
                                        }

                                        theListItem[theListItem.Fields.GetFieldByInternalName("Body").Id] = theDescription;
                                        
                                        logger.Info("About to update the item.");
                                        // The first Update assigns the item ID that is recorded on
                                        // the next line.
                                        theListItem.Update();
                                        logger.Info("Updated the item.");

                                        // Recording the item ID before store() lets the completed
                                        // path find this item. If store() throws after the item
                                        // exists, the item stays in the list without a link.
                                        theAssignment.setUserId(theListItem.ID);
                                        
                                        theAssignment.store(theContext);

                                        // Create a new item object because the web may have been reset
                                        // in the store() call above.
                                        theListItem = theSharePointTaskListList.GetItemById(theListItem.ID);

                                        // The body is read back from the saved item rather than
                                        // reused from the message map. A null body makes Replace
                                        // below throw, and the catch leaves the item with its
                                        // unconverted body.
                                        theDescription = (String)theListItem[theListItem.Fields.GetFieldByInternalName("Body").Id];
                                        
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Description in item: {0}", theDescription);
                                        }

                                        // Each "\n" becomes "<br>\n" so line breaks show in the
                                        // HTML body.
                                        theDescription = theDescription.Replace("\n", "<br>\n");
                                        // An exact run of five CRLF breaks collapses to two. For
                                        // example, six breaks become three and ten become four;
                                        // runs of four or fewer are unchanged.
                                        theDescription = theDescription.Replace("\r<br>\n\r<br>\n\r<br>\n\r<br>\n\r<br>\n", "\r<br>\n\r<br>\n");
                                        
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Description after update: {0}", theDescription);
                                        }

                                        theListItem[theListItem.Fields.GetFieldByInternalName("Body").Id] = theDescription;

                                        // The update does not seem to take place without this.
                                        theListItem.Update();
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                        logger.Warn("The SharePoint Task List will not be set.");
                                    }
                                    finally
                                    {
                                        // theSiteWebPair is null when the lookup itself threw, so
                                        // only a pair that was actually obtained is disposed.
                                        if (theSiteWebPair != null)
                                        {
                                            theSiteWebPair.Dispose();
                                        }                                     
                                    }
                                });
                            }

                            // Runs the delegate with elevated rights. The delegate captures the
                            // locals above, including theContext and theAssignment.
                            SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
                        }
                    }
                    #endregion
                }

            trace_logger.Exiting();
        }

        /// <summary> AssignmentCompleted
        /// 
        /// Update the task list to reflect the completed state of the current
        /// assignment.
        /// 
        /// </summary>
        /// <param name="theContext">
        /// The current WF context.
        /// </param>
        /// <param name="theAssignment">
        /// The current assignment.
        /// </param>
        public void AssignmentCompleted(WFContext theContext, WFAssignment theAssignment)
        {
            trace_logger.Entering();

            int theListItemId = theAssignment.getUserId();
            
            // Only an item ID recorded by AssignmentStarted (greater than 0) is updated; 0 or
            // negative means there is nothing to complete.
            if (theListItemId > 0) 
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("List Item ID: {0}", theListItemId);
                }

                #region Complete Task List entries
                // Make SharePoint calls in an elevatted fashion.
                // The reason is the user initiating this may not
                // have permissions on the web containing the task list
                // to use the SharePoint APIs to manage the list.  The
                // user is allowed to use Share Point grid or full edit
                // mode to manage the list even if they can't use the 
                // APIs.
                SPSecurity.CodeToRunElevated elevatedCode = null;
                {
                    WFProcess theProcess = theAssignment.getProcess();
                    WFProcessDef theProcessDef = theProcess.getDefinition();

                    String theSharePointTaskList = theProcessDef.GetSharePointTaskList();
                    String theSharePointTaskListSite = theProcessDef.GetSharePointTaskListSite();

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("SharePoint Task List: {0}", theSharePointTaskList);
                        logger.Debug("SharePoint Task List Site: {0}", theSharePointTaskListSite);
                    }

                    if (theSharePointTaskList != null && theSharePointTaskList.Length > 0)
                    {
                        if (elevatedCode == null)
                        {
                            elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                            {
                                SiteWebPair theSiteWebPair = null;

                                SPWeb theSharePointWeb = null;

                                try
                                {
                                    if (theSharePointTaskListSite == null ||
                                        theSharePointTaskListSite.Length == 0)
                                    {
                                        theSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext()));

                                        // Always get Site even if we don't explictly use it.
                                        // There are cases (such as cross site collection collaboration)
                                        // that would cause the Web to be orphaned if we did not do so.
                                        SPSite theSharePointSite = theSiteWebPair.Site;
                                        theSharePointWeb = theSiteWebPair.Web;
                                    }
                                    else
                                    {
                                        theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSharePointTaskListSite);

                                        // Always get Site even if we don't explictly use it.
                                        // There are cases (such as cross site collection collaboration)
                                        // that would cause the Web to be orphaned if we did not do so.
                                        SPSite theSharePointSite = theSiteWebPair.Site;
                                        theSharePointWeb = theSiteWebPair.Web;
                                    }

                                    theSharePointWeb.AllowUnsafeUpdates = true;

                                    logger.Info("About to get the list.");
                                    SPList theSharePointTaskListList = theSharePointWeb.Lists[theSharePointTaskList];
                                    logger.Info("Got the list.");

                                    logger.Info("About to get the list item.");
                                    // GetItemById throws if the item was deleted from the list.
                                    // The catch below logs it and the completion still succeeds.
                                    SPListItem theListItem = theSharePointTaskListList.GetItemById(theListItemId);
                                    logger.Info("Got the list item.");

                                    // Status text comes from the resource file, so it follows the
                                    // resource culture in use.
                                    theListItem[theListItem.Fields.GetFieldByInternalName("Status").Id] = rm.GetString("SharePoint.Impl.PostExecutorTaskListImpl.Completed");
                                    theListItem[theListItem.Fields.GetFieldByInternalName("PercentComplete").Id] = "1";

                                    logger.Info("About to update the item.");
                                    theListItem.Update();
                                    logger.Info("Updated the item.");
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                    logger.Warn("The SharePoint Task List will not be set.");
                                }
                                finally
                                {
                                    if (theSiteWebPair != null)
                                    {
                                        theSiteWebPair.Dispose();
                                    }                                     
                                }
                            }
                            );
                        }

                        SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
                    }
                }
                #endregion
            }
            trace_logger.Exiting();
        }
    }
}
