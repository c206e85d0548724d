using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
    public partial class EditAssignmentPage : AdminCommon
    {

        static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The "Trace." and "Timer." prefixes give these loggers their own categories, so they can
        /// be configured apart from the main logger.
        /// </summary>
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


        /// <summary>
        /// The resource manager
        /// </summary>
        static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// a workflow assignment
        /// </summary>
        IWorkflowAssignmentDataRow row;
        /// <summary>
        /// a list of people who may be assigned to the task
        /// </summary>
        System.Collections.IList actors;

        private SVConfigurationContext configurationContext;

        /// <summary>
        /// The property for the WFAssignment property
        /// </summary>
        protected IWorkflowAssignmentDataRow Row
        {
            get { return row; }
        }

        /// <summary>
        /// the people who can be assigned to the task
        /// </summary>
        protected System.Collections.IList Actors
        {
            get { return actors; }
        }
        /// <summary>
        /// page load event handlet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ev"></param>
        private void Page_Load(Object sender, System.EventArgs ev)
        {            
            trace_logger.Entering();
            // enforce that the current user has manage lists permissions
            SPWeb web = SPControl.GetContextWeb(Context);
            SPUser user = web.CurrentUser;
            // Page_Load runs on every request, including postbacks, and before the button click
            // handlers. This check therefore guards every action on the page, and it throws before
            // any workflow data is read.
            if (!SVUtility.HasManageListsRights(user.LoginName, web.Site.ID, web.ID))
                throw new Exception(rm.GetString("Common.AccessDenied"));

            // Row and isApproval are filled only on the first request. The page instance lives for
            // one request, so on a postback Row stays null and IsApproval is false.
            if (!IsPostBack)
            {
                SVConfigurationContext cc = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
                IWorkflowDataSource data = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));
                // Convert.ToInt64 returns 0 when the assignmentId parameter is absent. It throws
                // when the value is not a whole number.
                long assignmentId = System.Convert.ToInt64(Request["assignmentId"]);
                row = data.QueryAssignment(assignmentId, SPControl.GetContextWeb(Context), configurationContext);
                if (row != null)
                {
                    // The people picker starts out showing the current holder of the task.
                    PeopleEditor editor = assignedUser;
                    if (editor != null)
                    {
                        editor.CommaSeparatedAccounts = row.ActorLoginName;
                    }
                }
                // cache the value of the task is approval value
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(cc))
                {
                    WFContext context = contextWrapper.GetContext();
                    WFAssignment assignment = WFAssignment.fetch(context, assignmentId, configurationContext.svDT);
                    WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), configurationContext.svDT);
                    WFProcessDef processDef = WFProcessDef.fetch(context, process.getDefinitionId(), configurationContext.svDT);
                    WFActivityDef actDefin = process.getDefinition().getActivityDef(assignment.getInternalTag());
                    // Only activities of type WFActivityType.Activity count as approval tasks.
                    // Every other activity type leaves IsApproval false.
                    isApproval = actDefin.getType().Equals(WFActivityType.Activity);
                }
            }
            trace_logger.Exiting();
        }

        private bool isApproval = false;

        /// <summary>
        /// Property that determined if the task is an approval task
        /// </summary>
        public bool IsApproval
        {
            get { return isApproval; }
        }

        /// <summary>
        /// event handler for the approve button on the action selection
        /// </summary>
        /// <param name="sender">the object that raises the event</param>
        /// <param name="e">the event arguments</param>
        /// <returns>none</returns>
        protected void ApproveButton_Click(object sender, EventArgs e)
        {
            // Approve and Complete both pass true. Only Reject passes false.
            processCompleteTask(true);
        }

        /// <summary>
        /// event handler for the reject button on the action selection
        /// </summary>
        /// <param name="sender">the object that raises the event</param>
        /// <param name="e">the event arguments</param>
        /// <returns>none</returns>
        protected void RejectButton_Click(object sender, EventArgs e)
        {
            processCompleteTask(false);
        }

        /// <summary>
        /// event handler for the complete button on the action selection
        /// </summary>
        /// <param name="sender">the object that raises the event</param>
        /// <param name="e">the event arguments</param>
        /// <returns>none</returns>
        protected void CompleteButton_Click(object sender, EventArgs e)
        {
            // Completing is passed on as an approval, the same as ApproveButton_Click.
            processCompleteTask(true);
        }

        /// <summary>
        /// Process the approve/reject/complete
        /// </summary>
        /// <param name="approve"></param>
        private void processCompleteTask(bool approve)
        {
            trace_logger.Entering();
            string comments = SVUtility.TruncateComments((string)Request["SVComments"]);
            long assignmentId = Convert.ToInt64(Request["assignmentId"]);
            Guid siteGuid = Guid.Empty;
            Guid webGuid = Guid.Empty;
            Guid listGuid = Guid.Empty;

            SPWeb web = SPControl.GetContextWeb(Context);
            SVConfigurationContext cc = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);

            // do the operation within an administrative context
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(cc))
            {
                WFContext context = contextWrapper.GetContext();

                // load the assignment
                WFAssignment assignment = WFAssignment.fetch(context, assignmentId, cc.svDT);

                // load the process
                WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), cc.svDT);

                // get the id of the sharepoint item we want to update
                ReferenceId refid = new ReferenceId(process.getReferenceId());

                // pass this information back into the admin scope
                siteGuid = web.Site.ID;
                webGuid = web.ID;
                listGuid = new Guid(refid.GetListGuid());
            }

            // do the operation within an administrative context
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(siteGuid, webGuid, listGuid))
            {
                WFContext context = contextWrapper.GetContext();

                // start a transaction so that our update either succeeds or fails, doesn't matter at this level
                try
                {
                    // The transaction begins first inside the try block, so the catch block's
                    // rollback always follows an open transaction.
                    context.beginTransaction();

                    // load the assignment in context
                    WFAssignment assignment = WFAssignment.fetch(context, assignmentId, cc.svDT);
                    WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), cc.svDT);

                    // take care of the worker pools
                    using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(SVUtility.GetFullyQualifiedUrl(process.getDefinition().getContextPath())))
                    {
                        SPSite siteContext = swp.Site;
                        SPWeb webContext = swp.Web;
                        SPUser currentUser = webContext.CurrentUser;

                        // get the identifier of the sharepoint object associated with the workflow
                        ReferenceId refid = new ReferenceId(process.getReferenceId());
                        // get the item
                        SPList list = webContext.Lists[new Guid(refid.GetListGuid())];

                        // update the context for the utility functions.
                        SVUtility.SetContextUrl(context, list);

                        // set the implementation for the content query
                        logger.Info("About to set the license hook.");
                        ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                        process.setLicenseHook(licenseHook);
                        logger.Info("Set the license hook.");
                        logger.Info("About to set the variables implementation.");
                        VariablesSPImpl vari = new VariablesSPImpl(siteGuid, webGuid, listGuid, context);
                        process.setVariableImpl(vari);
                        logger.Info("Set the variables implementation.");
                        logger.Info("About to set the disposition impl.");
                        // The approval disposition type is used for every outcome here, including
                        // reject and complete.
                        process.setDispositionInterface(new DispositionSPImpl(DispositionSPImpl.APPROVAL_TYPE));
                        logger.Info("Set the disposition impl.");

                        SVUtility.AddDefaultContextImplementations(context);

                        // If the task is held by someone else, it is first reassigned to the
                        // current user so that the completion is recorded under that user. The
                        // assignment returned by ReAssignment replaces the fetched one, and its
                        // id, not the requested assignmentId, is the one completed below.
                        if (assignment.getActor().ToLower() != currentUser.LoginName)
                        {
                            logger.Info("About to re-assign task to: " + currentUser.LoginName);

                            // do the reassignment
                            assignment = process.ReAssignment(context, 0, assignmentId, currentUser.LoginName, comments);
                        }

                        // complete the task
                        logger.Info("About to complete the assignment: " + assignment.getId());
                        process.CompleteAssignment(context, 0, assignment.getId(), approve, comments);
                    }

                    // commit our changes before letting go of the context
                    context.commitTransaction();
                }
                catch (Exception ex)
                {
                    // tell the context that we failed such that the database knows not to
                    // commit the changes
                    context.rollBackTransaction();
                    // The exception is logged after the rollback and then rethrown. The redirect
                    // below is reached only when the update commits.
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    // let the error propigate so that the caller can rethrow or log it
                    throw ex;
                }
            }
            trace_logger.Exiting();
            // return to the calling page
            SVUtility.DoRedirect(Request["Source"]);
        }
        /// <summary>
        /// event handler for the save button on the reassign selection
        /// </summary>
        /// <param name="sender">the object that raises the event</param>
        /// <param name="e">the event arguments</param>
        /// <returns>none</returns>
        protected void SaveButton_Click(object sender, EventArgs e)
        {
            trace_logger.Entering();
            string comments = SVUtility.TruncateComments((string)Request["SVComments"]);
            
            PeopleEditor editor = assignedUser;
            // Only the first picked entity is used. Any further people in the editor are ignored.
            if (editor != null && editor.Entities != null && editor.Entities.Count > 0)
            {
                PickerEntity entity = (PickerEntity)editor.Entities[0];
                string actorId = Convert.ToString(entity.DisplayText);
                
                // An entity with empty display text is treated as an unresolved user and stops the
                // save before any workflow data is read.
                if (actorId.Length.Equals(0))
                {
                    string arg = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                    throw new Exception(arg);
                }

                Guid siteGuid = Guid.Empty;
                Guid webGuid = Guid.Empty;
                Guid listGuid = Guid.Empty;
                long assignmentId = Convert.ToInt64(Request["assignmentId"]);
                SPWeb web = SPControl.GetContextWeb(Context);
                SVConfigurationContext cc = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);

                using (ContextWrapper cw = SVUtility.GetContextWrapper(cc))
                {
                    WFContext context = cw.GetContext();

                    // load the assignment in context
                    WFAssignment assignment = WFAssignment.fetch(context, assignmentId, cc.svDT);
                    WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), cc.svDT);

                    // get the id of the sharepoint item we want to update
                    ReferenceId refid = new ReferenceId(process.getReferenceId());

                    // pass this information back into the admin scope
                    siteGuid = web.Site.ID;
                    webGuid = web.ID;
                    listGuid = new Guid(refid.GetListGuid());
                }
                
                // do the operation within an administrative context
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(siteGuid, webGuid, listGuid))
                {
                    WFContext context = contextWrapper.GetContext();

                    try
                    {
                        // load the assignment in context
                        WFAssignment assignment = WFAssignment.fetch(context, assignmentId, cc.svDT);

                        // only reassign when the selected person differs from the current actor
                        if (SVUtility.SafeToString( assignment.getActor() ).ToLower() !=  SVUtility.SafeToString( entity.Key).ToLower())
                        {
                            WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), cc.svDT);

                            // start a transaction so that our update either succeeds or fails, doesn't matter at this level
                            context.beginTransaction();

                            // take care of the worker pools
                            WFActivityDef activityDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
                            // The performer name comes from the activity definition that matches
                            // the assignment's internal tag. The new person is recorded under that
                            // performer for this process.
                            String performerName = activityDef.getPerformer();

                            // if we don't pass the ContextPath to the site as the full path, the GetSiteWebPair function
                            // will unecessarily instantiate the config site will will jack up the WSS_Content database.
                            using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(SVUtility.GetFullyQualifiedUrl(process.getDefinition().getContextPath())))
                            {
                                SPSite siteContext = swp.Site;
                                SPWeb webContext = swp.Web;
                                String actorNameStr = entity.Key;
                                // Convert.ToString turns a missing Email entry into an empty
                                // string rather than null.
                                String emailStr = Convert.ToString(entity.EntityData["Email"]);
                                String actorFullyQualifiedId = Convert.ToString(entity.DisplayText);

                                // The performer record is stored inside the same transaction as
                                // the reassignment, so a failure in ReAssignment rolls back both.
                                // The entity key is passed as both the actor name and the last
                                // argument. The display text is passed as the fully qualified id.
                                WFPerformer wfPer = new WFPerformer(process.getId(), performerName,
                                   actorNameStr, emailStr, actorFullyQualifiedId, actorNameStr);
                                wfPer.store(context);

                                // get the identifier of the sharepoint object associated with the workflow
                                ReferenceId refid = new ReferenceId(process.getReferenceId());
                                // get the item
                                SPList list = webContext.Lists[new Guid(refid.GetListGuid())];

                                // update the context for the utility functions.
                                SVUtility.SetContextUrl(context, list);

                                // set the implementation for the content query
                                logger.Info("About to set the license hook.");
                                ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                                process.setLicenseHook(licenseHook);
                                logger.Info("Set the license hook.");
                                logger.Info("About to set the variables implementation.");
                                VariablesSPImpl vari = new VariablesSPImpl(siteGuid, webGuid, listGuid, context);
                                process.setVariableImpl(vari);
                                logger.Info("Set the variables implementation.");
                                logger.Info("About to set the disposition impl.");
                                process.setDispositionInterface(new DispositionSPImpl(DispositionSPImpl.APPROVAL_TYPE));
                                logger.Info("Set the disposition impl.");

                                SVUtility.AddDefaultContextImplementations(context);
                                // do the work
                                assignment = process.ReAssignment(context, 0, assignmentId, actorNameStr, comments);
                            }

                            context.commitTransaction();
                        }

                    }
                    catch (Exception ex)
                    {
                        // tell the context that we failed such that the database knows not to
                        // commit the changes
                        context.rollBackTransaction();
                        logger.Error("Exception thrown: {0}", ex.ToString());
                        // let the error propigate so that the caller can rethrow or log it
                        throw ex;
                    }
                }
            }
            trace_logger.Exiting();
            // return to the calling page
            SVUtility.DoRedirect(Request["Source"]);
        }

     
        /// <summary>
        /// event handler for the cancel button on the action selection
        /// </summary>
        /// <param name="sender">the object that raises the event</param>
        /// <param name="e">the event arguments</param>
        /// <returns>none</returns>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            // return to the calling page
            SVUtility.DoRedirect(Request["Source"]);
        }

        protected override void OnInit(EventArgs e)
        {
            // The Load handler is attached here instead of by automatic event wiring. Without this
            // call, Page_Load would never run.
            InitializeComponent();
            // This is set before base.OnInit so that it exists when Page_Load runs, which uses it
            // for QueryAssignment and for the svDT arguments.
            configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }

        /// <summary>
        /// This field is bound to the people picker in the page markup. The handlers check it for
        /// null before use.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.PeopleEditor assignedUser;
    }
}
