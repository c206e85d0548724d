/*
 * Runs the server-side work for one request to a form page backed by a SharePoint list. On first
 * load it records that a workflow assignment has been viewed; on postback it saves the posted form
 * XML to a list item, then starts a workflow process, acts on an existing assignment, hands the
 * form to a delegator, or runs a button plug-in. Request values come from the key/value collection
 * and pass through an IForm, whose rewritten XML and exported fields go to the item directly (new
 * item) or through the remote loader (existing item). One transaction context is shared by every
 * step and disposed at the end, and a per-reference lock plus a workflow sequence lock surround
 * the save.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Security.Principal;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Runtime.InteropServices;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Crypto;
using ZenteVex.Form;
using ZenteVex.PluginHelper;
using ZenteVex.Model;
using ZenteVex.Service;
using System.Net;
using System.Threading;
using ZenteVex.SharePoint.Page;
using System.Security.Cryptography;

namespace ZenteVex.SharePoint.Page
{
    public partial class FillOutFormPage : AssignmentPageCommon
    {
        /// <summary>
        /// Handles the processing that takes place when the page is loaded.
        /// </summary>
        /// <param name="keyValuePairs">The hashtable of key/value descriptors.</param>
        /// <param name="postBack">Indicates if the current HTTP request is a postback.</param>
        /// <param name="calledFromWeb">Indicates if the call was made from a web or plug-in mechanism.</param>
        /// <param name="theWeb">The SharePoint web object.</param>
        /// <param name="theAttachmentFiles">The attachment files when not called from the web.</param>
        /// <returns>The reference id.</returns>
        public string ProcessFormLoad(
             IKeyValuePairCollection   keyValuePairs,
                                bool   postBack,
                                bool   calledFromWeb,
                             SPWeb     theWeb,
                              IList    theAttachmentFiles)
        {
            // The return value is the reference id of the saved item: null after a cancel or
            // delete, an empty string when nothing is saved (first load, or a postback that stores
            // nothing), and otherwise the request's reference id or, for a new item, the list GUID
            // and item id joined by a semicolon. Every exit path, including the thread-abort
            // handler near the end, pairs this Entering call with Exiting.
            trace_logger.Entering();

            // The method timer is only started when timer debugging is on; the matching Stop calls
            // at the normal exit and in the thread-abort handler test the same flag, so starts and
            // stops stay balanced.
            if (true == timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Key Value Pairs: {0}", LogUtility.GetString(keyValuePairs));
                logger.Debug("Post Back: {0}", postBack);
                logger.Debug("Called from Web: {0}", calledFromWeb);
            }

            // Baseline for every "Point" timing entry below: each logs the time elapsed since this
            // moment plus a label, so a slow step shows up as a jump between two consecutive
            // labels, for example "Before GetForm()" and "After GetForm()".
            DateTime timerNow = DateTime.Now;
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "a");

            // Starts empty so that a request which saves nothing returns an empty string. Cancel
            // and delete set it to null, the save path sets it to the resolved reference id, and
            // the new-item path overwrites it with the list and item ids.
            string theReferenceIdOut = "";
            // Declared outside the try so the outer finally can dispose it on every exit,
            // including exceptions thrown before it is assigned, which is why that finally checks
            // for null.
            SVTransactionContext theTransactionContext = null;

            try
            {
                logger.Info("About to get the ReferenceID.");
                // ReferenceID is an instance property set from the request here and read back
                // later in the save path; an empty value there means the form has not been saved
                // to a list item yet.
                ReferenceID = keyValuePairs.GetValue("ReferenceId");

                logger.Info("About to get the list name.");
                string theLibraryOrListName = keyValuePairs.GetValue("SVLibraryName");

                logger.Info("Got the list name.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("List Name: {0}", theLibraryOrListName);
                }

                logger.Info("About to get the list.");
                // The list is looked up by the title sent in SVLibraryName, and its id scopes the
                // context wrapper, the configuration lookup and, in the assignment branch, the
                // workflow context wrapper.
                SPList theList = theWeb.Lists[theLibraryOrListName];

                logger.Info("Got the list.");
                logger.Info("About to create the context wrapper.");

                // The wrapper is scoped to the site, web and list ids. Its context is used for the
                // assignment check below and, on first load, for storing the assignment's review
                // date.
                ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);

                logger.Info("Created the context wrapper.");
                logger.Info("About to create the transaction context.");

                // This single transaction context is passed to Initialize, GetForm, every
                // UpdateXml call, IsProcessRunning and each SVTransactionContextWrapper. That
                // shared use is why it is created once here and disposed only in the outer
                // finally.
                theTransactionContext = new SVTransactionContext(theContextWrapper);

                logger.Info("Created the transaction context.");
                logger.Info("About to create the configuration factory.");

                // The configuration factory is obtained through InstanceFactory rather than
                // constructed, so its concrete implementation is chosen by that factory.
                IConfigurationFactory theConfigFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                logger.Info("Created the configuration factory.");
                logger.Info("About to create the configuration context.");

                SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theWeb.Url);

                logger.Info("Created the configuration context.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Web URL: {0}", theWeb.Url);
                }

                // Settings are read with the site, web and list ids, so a value can apply per
                // list. ExcludeFormFieldSyncs defaults to an empty string when not configured.
                IConfiguration theConfig = theConfigFactory.GetConfiguration(theConfigurationContext);
                string theExcludeFormFieldSyncsSetting = theConfig.GetValue("ExcludeFormFieldSyncs", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theList.ID.ToString());
                // A comma-separated list of exported fields to leave out of the sync, passed to
                // every ProcessExportedFields call. For example "Status,Owner" gives
                // ["Status","Owner"]; an empty setting gives a one-element array holding an empty
                // string.
                string[] theExcludeFields = theExcludeFormFieldSyncsSetting.Split(',');

                // A cancel postback saves nothing and returns null. It redirects to the Source
                // value or the form return page; the thread-abort handler below also covers the
                // case where the redirect ends the request by aborting the thread.
                if (postBack && keyValuePairs.GetValue("Operation") == "cancel")
                {
                    String theRedirect = GetRedirect(keyValuePairs.GetValue("Source"), formReturnPage, theWeb.Url, calledFromWeb, false);
                    theReferenceIdOut = null;
                    SVUtility.DoRedirect(theRedirect);
                }
                else if (postBack && keyValuePairs.GetValue("Operation") == "delete")
                {
                    // Delete removes the form named by ReferenceID from the library and then
                    // redirects the same way as cancel, again returning null.
                    this.DeleteForm(ReferenceID, keyValuePairs.GetValue("SVLibraryName"), theWeb);

                    String theRedirect = this.GetRedirect(keyValuePairs.GetValue("Source"), formReturnPage, theWeb.Url, calledFromWeb, false);

                    theReferenceIdOut = null;

                    SVUtility.DoRedirect(theRedirect);
                }
                else
                {
                    if (timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before Initialize()");
                    }

                    // Initialize runs for both first load and postback, before the assignment
                    // check and before any form or workflow work, and receives the shared
                    // transaction context, the request values and the web.
                    this.Initialize(theTransactionContext, keyValuePairs, theWeb);

                    if (timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After Initialize()");
                    }

                    // When the request names an assignment, two rules apply before anything else
                    // runs: the assignment must still be Active, and it must belong to the current
                    // user unless that user is a super user.
                    string theAssignmentIdString = keyValuePairs.GetValue("AssignmentId");
                    long theAssignmentId = 0;

                    if (theAssignmentIdString != null && theAssignmentIdString.Length > 0)
                    {
                        // A non-numeric AssignmentId makes Convert.ToInt64 throw; the outer catch
                        // logs the exception and rethrows it, so nothing is saved.
                        theAssignmentId = Convert.ToInt64(theAssignmentIdString);

                        WFContext theContext = theContextWrapper.GetContext();
                        WFAssignment theAssignment = WFAssignment.fetch(theContext, theAssignmentId, this.configurationContext.svDT);

                        // Blocks acting on an assignment that has already been completed or
                        // otherwise left the Active state. The same check is repeated just before
                        // completion in the assignment branch.
                        if (theAssignment.getStatus() != WFAssignmentState.Active)
                        {
                            throw new Exception(rm.GetString("Common.AssignmentNotActive"));
                        }

                        if (theAssignment.getActor().ToLower() != theWeb.CurrentUser.LoginName.ToLower() && false == SVUtility.IsSuperUser(theWeb.CurrentUser.LoginName))
                        {
                            logger.Warn("Assignee and current user are not the same.  About to throw an exception.");

                            throw new Exception(rm.GetString("Common.AccessDenied"));
                        }
                    }

                    // Postback path: save the posted form, then route it by Operation. The else
                    // branch further down handles the first, non-postback load.
                    if (postBack)
                    {
                        String theOperation = keyValuePairs.GetValue("Operation");
                        // Convert.ToInt64 returns 0 for a null string, so a missing
                        // SVParentProcessId gives 0, which the code treats as "no parent process"
                        // both when updating a parent form and when creating a process.
                        long theParentProcessId = Convert.ToInt64(keyValuePairs.GetValue("SVParentProcessId"));
                        string theInheritanceLabel = keyValuePairs.GetValue("SVInheritanceLabel");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Operation: " + theOperation);
                            logger.Debug("Parent Process Id: " + theParentProcessId);
                        }

                        // Every operation that reaches this point takes this branch; a cancel
                        // postback already returned through the redirect at the top.
                        if (theOperation != "cancel")
                        {
                            string theState = keyValuePairs.GetValue("SVState");
                            // The stored form version is refreshed only for a resubmission, and
                            // only when automatic form version incrementing is switched on for
                            // this page.
                            bool shouldUpdateFormVersion = theState == "Resubmit" && this.autoIncrementFormVersion;
                            string theFormTag = keyValuePairs.GetValue("SVFormId");
                            string theFormReference = keyValuePairs.GetValue("SVFormReference");
                            string theLibraryName = keyValuePairs.GetValue("SVLibraryName");
                            string theReferenceId = this.ReferenceID;

                            // A form that has not been saved yet can still carry an id produced by
                            // auto-save; using it here makes the save update that auto-saved item
                            // instead of creating a second one.
                            if (theReferenceId == null || theReferenceId.Length == 0)
                            {
                                theReferenceId = keyValuePairs.GetValue("AutoSaveReferenceID");
                            }

                            // The posted XML is stored under the form tag plus "_xml"; for an
                            // SVFormId of "Form1" the key is "Form1_xml".
                            string theFormXml = keyValuePairs.GetValue(theFormTag + "_xml");

                            // The chosen reference id becomes the return value now; the new-item
                            // path replaces it with the created item's list and item ids.
                            theReferenceIdOut = theReferenceId;

                            // Collects the XPaths the client marks as changed, keyed by XPath.
                            // They later decide which nodes of the posted XML win when it is
                            // merged with the stored XML for an existing item.
                            Hashtable theUpdatedXPaths = new Hashtable();
                            int theUpdatedXPathIndex = 0;
                            // The keys are numbered from zero: SVFormUpdatedXPath0,
                            // SVFormUpdatedXPath1 and so on. The post-increment means this read
                            // uses 0 and the loop's first read uses 1.
                            string theUpdatedXPath = keyValuePairs.GetValue(String.Concat("SVFormUpdatedXPath", theUpdatedXPathIndex++));

                            logger.Info("About to process the updated XPaths.");

                            // Reading stops at the first missing or empty key, so a gap in the
                            // numbering (a value at 0 and 2 but none at 1) drops every XPath after
                            // the gap.
                            while (theUpdatedXPath != null && theUpdatedXPath.Length > 0)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Updated XPath: {0}", theUpdatedXPath);
                                }

                                // Duplicate XPaths are kept once; the stored value 1 is only a
                                // marker, because only the keys are used later.
                                if (theUpdatedXPaths[theUpdatedXPath] == null)
                                {
                                    logger.Info("Adding an entry for the XPath.");
                                    theUpdatedXPaths.Add(theUpdatedXPath, 1);
                                }

                                theUpdatedXPath = keyValuePairs.GetValue(String.Concat("SVFormUpdatedXPath", theUpdatedXPathIndex++));
                            }

                            logger.Info("Processed the updated XPaths.");
                            logger.Info("About to process user information.");

                            // Lets the web accept the item and field writes done later in this
                            // request.
                            theWeb.AllowUnsafeUpdates = true;

                            string theCurrentUserName = keyValuePairs.GetValue("CurrentUserName");
                            string theCurrentUserID = keyValuePairs.GetValue("CurrentUserID");
                            // Only the login name goes through SafeToString, because later code
                            // calls ToLower on it when comparing with the delegator.
                            string theCurrentUserLoginName = keyValuePairs.GetValue("CurrentUserLoginName").SafeToString();
                            string theCurrentUserEmail = keyValuePairs.GetValue("CurrentUserEmail");
                            // SVComments can arrive more than once, for example from several
                            // comment boxes, so all values are read.
                            String[] theComments = keyValuePairs.GetValues("SVComments");

                            logger.Info("Processed user information.");
                            logger.Info("About to process the comments.");

                            // Comments are joined with CRLF between them, for example ["ok","see
                            // notes"] becomes "ok\r\nsee notes". A null array leaves an empty
                            // string.
                            String theCommentsToSave = "";

                            if (theComments != null)
                            {
                                foreach (String theComment in theComments)
                                {
                                    if (theCommentsToSave.Length > 0)
                                    {
                                        theCommentsToSave += "\r\n";
                                    }

                                    theCommentsToSave += theComment;
                                }
                            }

                            // The joined text is passed through TruncateComments before it is
                            // logged or handed to the workflow as the start, reassign or
                            // completion comment.
                            theCommentsToSave = theCommentsToSave.TruncateComments();

                            logger.Info("Processed the comments.");
                            logger.Info("About to process the assignment id.");

                            // Parsed a second time here for the save path. A value of 0 means "no
                            // assignment": it skips the sequence lock, its reset in the finally
                            // block, and the assignment branch after the save.
                            string theAssignmentIdString2 = keyValuePairs.GetValue("AssignmentId");
                            long theAssignmentId2 = 0;

                            if (theAssignmentIdString2 != null && theAssignmentIdString2.Length > 0)
                            {
                                theAssignmentId2 = Convert.ToInt64(theAssignmentIdString2);
                            }

                            logger.Info("Processed the assignment id.");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("CurrentUserName: {0}", theCurrentUserName);
                                logger.Debug("CurrentUserID: {0}", theCurrentUserID);
                                logger.Debug("CurrentUserLoginName: {0}", theCurrentUserLoginName);
                                logger.Debug("CurrentUserEmail: {0}", theCurrentUserEmail);
                                logger.Debug("Asssignment Id: {0}", theAssignmentId2);
                                logger.Debug("Comments: {0}", theCommentsToSave);
                            }

                            // Now, get the Form object.

                            SPList theTheList = theWeb.Lists[theLibraryName];

                            // Exported fields.

                            Hashtable theHashtable = new Hashtable();

                            // Construct the form element.

                            IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before GetFormSource()");
                            }

                            // The form source is resolved for this web's URL through the injected
                            // factory; it supplies the IForm that reads and rewrites the posted
                            // XML.
                            IFormSource theFormSource = theFormSourceFactory.GetFormSource(theWeb.Url);

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After GetFormSource()");
                            }

                            // SVFormReference identifies the form design; its last
                            // semicolon-separated segment is treated as the version number in the
                            // version updates below.
                            FormIdentifier theFormIdentifier = new FormIdentifier(theFormReference);

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before GetForm()");
                            }

                            // The form is loaded with the shared transaction context and the
                            // instance configurationContext.
                            IForm theForm = theFormSource.GetForm(theTransactionContext, configurationContext, theFormIdentifier);

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After GetForm()");
                            }

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before GetFormXml()");
                            }

                            // The posted XML is passed through the form before use, and the
                            // returned XML replaces it for naming, exported fields and saving.
                            theFormXml = theForm.GetFormXml(theFormXml);

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After GetFormXml()");
                            }

                            // Form name resolution order: the SVFormName request value, then the
                            // name the form derives from its XML for the current view, then the
                            // library name followed by the current local time in the general
                            // date/time pattern.
                            String theFormName = keyValuePairs.GetValue("SVFormName");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Form Name from request: {0}", theFormName);
                            }

                            // Attempt to get the title.

                            if (theFormName == null || theFormName.Length == 0)
                            {
                                logger.Info("Form name from request was null.");

                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before GetFormName()");
                                }

                                theFormName = theForm.GetFormName(theFormXml, viewName);

                                if (theFormName == null || theFormName.Length == 0)
                                {
                                    // This fallback is used only when both the request and the
                                    // form give no name; a new item may still override it after
                                    // UpdateXml.
                                    theFormName = theLibraryName + " " + DateTime.Now.ToString("G");
                                }

                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After GetFormName()");
                                }
                            }

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Form Name: {0}", theFormName);
                            }

                            // SafeToString guards the null case, so the description written to a
                            // new item's SVDescription column is never null.
                            String theFormDescription = theForm.GetFormDescription(theFormXml, viewName).SafeToString();

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before ProcessExportedFields()");
                            }

                            // Fills theHashtable with field names and values exported from the
                            // form XML, skipping the excluded fields. Those values become list
                            // item columns for a new item or go to UpdateFieldsSimple for an
                            // existing one.
                            ProcessExportedFields(theHashtable, theForm, theFormXml, theExcludeFields);

                            if (timer_logger.IsDebugEnabled)
                            {
                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After ProcessExportedFields()");
                            }

                            // Concurrent saves of the same reference id share one lock object from
                            // the synchronization table and run one after another. A new form gets
                            // a private object, so it never waits on another request.
                            object theLockObject = null;
                            SPListItem theListItem = null;

                            if (theReferenceId != null && theReferenceId.Length > 0)
                            {
                                theLockObject = this.GetSynchronizationTable().GetLockObject(theReferenceId);

                                // The item is fetched with elevated privileges through a
                                // separately opened site/web pair that the using block disposes.
                                // The result is used by the item-level permission step and the
                                // error cleanup below.
                                SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                {
                                    using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                    {
                                        theListItem = SVUtility.GetListItem(theReferenceId, theSiteWebPair.Web);
                                    }
                                });
                            }
                            else
                            {
                                theLockObject = new Object();
                            }

                            try
                            {
                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before lock");
                                }

                                // Everything from the sequence lock to attachment cleanup runs
                                // under the lock; the finally block below releases the table entry
                                // for this reference id.
                                lock (theLockObject)
                                {
                                    // Set the sequence lock.

                                    if (theAssignmentId2 != 0)
                                    {
                                        // Retries setting the sequence lock with delays growing
                                        // like a Fibonacci series: the sleeps are 200, 200, 400,
                                        // 600, 1000, 1600 and 2600 ms, about 6.6 seconds in total,
                                        // and the eighth failed attempt throws.
                                        int theAttemptCount = 7;
                                        int sleepDelayOuter = 200;
                                        int sleepDelayInner = 200;
                                        int sleepDelaySwap = 0;

                                        while (true)
                                        {
                                            try
                                            {
                                                // Each attempt opens a fresh context wrapper from
                                                // the configuration context and disposes it, so a
                                                // failed attempt does not leave a context behind for
                                                // the next one.
                                                using (ContextWrapper theContextWrapper2 = SVUtility.GetContextWrapper(theConfigurationContext))
                                                {
                                                    WFContext theContextX = theContextWrapper2.GetContext();
                                                    WFAssignment theAssignment = WFAssignment.fetch(theContextX, theAssignmentId2, this.configurationContext.svDT);

                                                    theAssignment.SetSequenceLock(theContextX);
                                                }

                                                break;
                                            }
                                            catch (Exception theException)
                                            {
                                                // The count is tested before it is decremented:
                                                // failures while it reads 7 down to 1 sleep and
                                                // retry, and a failure while it reads 0 wraps the
                                                // last exception and throws.
                                                if (theAttemptCount-- <= 0)
                                                {
                                                    logger.Error("Exception thrown: {0}", theException.ToString());

                                                    throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.Exception"), theException);
                                                }

                                                logger.Info("About to sleep.");

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Sleep number: {0}", sleepDelayInner);
                                                }

                                                // Sleeps for the smaller of the two delays, then
                                                // shifts them forward: the new smaller delay is the
                                                // old larger one and the new larger one is their
                                                // sum.
                                                Thread.Sleep(sleepDelayInner);

                                                sleepDelaySwap = sleepDelayInner + sleepDelayOuter;
                                                sleepDelayInner = sleepDelayOuter;
                                                sleepDelayOuter = sleepDelaySwap;
                                            }
                                        }
                                    }

                                    // Attachment handling.

                                    AttachmentProcessor theAttachmentProcessor = new AttachmentProcessor(
                                        theWeb, theReferenceId, theForm, keyValuePairs, timerNow);

                                    // A web call that is not asynchronous takes the uploads from
                                    // the current HTTP request; plug-in or asynchronous calls pass
                                    // their files in theAttachmentFiles instead.
                                    if (calledFromWeb && !async)
                                    {
                                        theAttachmentProcessor.SavePostedFiles(Request.Files);
                                    }
                                    else
                                    {
                                        theAttachmentProcessor.AddExistingFiles(theAttachmentFiles);
                                    }

                                    // No reference id means the form has never been saved: create
                                    // a list item, give it an id, and write all values to it
                                    // directly. Otherwise the existing item is updated through the
                                    // remote loader.
                                    if (theReferenceId == null || theReferenceId.Length == 0)
                                    {
                                        // The new item is created with elevated privileges using a
                                        // site/web pair opened inside the delegate, so the writes
                                        // do not depend on the current user's list permissions.
                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                        {
                                            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                            {
                                                SPSite theSite = theSiteWebPair.Site;
                                                SPWeb theWeb2 = theSiteWebPair.Web;
                                                SPList theList2 = theWeb2.Lists[theLibraryName];

                                                // The freshly opened elevated web needs its own
                                                // AllowUnsafeUpdates setting; the flag set earlier
                                                // applies only to the request's web object.
                                                theWeb2.AllowUnsafeUpdates = true;

                                                logger.Info("About to create a new list item.");

                                                // The new item has no id until its first Update, so
                                                // only Author and SVDescription are set before that
                                                // save.
                                                theListItem = theList2.Items.Add();

                                                logger.Info("Created a new list item.");
                                                logger.Info("About to set the Author.");

                                                // The author value is not part of the SVForm design.  It is part of the SharePoint list item.
                                                // As a result, it needs to be handled separately than the other values in the Hashtable.

                                                theListItem["Author"] = Convert.ToInt32(theCurrentUserID);

                                                logger.Info("Set the Author.");
                                                logger.Info("About to set the SVDescription.");

                                                // SVDescription stores the description the form
                                                // derived from the posted XML earlier.
                                                theListItem["SVDescription"] = theFormDescription;

                                                logger.Info("Set the SVDescription.");
                                                logger.Info("About to update the item.");

                                                // This first save assigns the item id that the
                                                // reference id, the attachments and the form XML
                                                // below all depend on.
                                                theListItem.Update();

                                                logger.Info("Updated the item.");

                                                // Now, get the reference ID.

                                                theReferenceIdOut = theList2.ID.ToString() + ";" + theListItem.ID.ToString();

                                                // The item is reloaded by id before its reference id
                                                // is read and attachments are added, so those steps
                                                // work on the stored item.
                                                theListItem = theList2.GetItemById(theListItem.ID);
                                                theReferenceId = theListItem.GetReferenceId();

                                                // Process attachments to the list item.

                                                theAttachmentProcessor.AddAttachmentsToListItem(theListItem, theAssignmentId);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("New Attachment XML: {0}", theAttachmentProcessor.AttachmentXml.GetString());
                                                }

                                                // Attachment XML is produced while the files are
                                                // added to the item and is saved as the
                                                // AttachmentXml column with the other values.
                                                theHashtable["AttachmentXml"] = theAttachmentProcessor.AttachmentXml.GetString();

                                                logger.Info("About to set the FormXml.");

                                                if (configurationContext == null)
                                                {
                                                    // For some cases, configurationContext won't be set, so set it here.
                                                    configurationContext = theConfigurationContext;
                                                }

                                                // The XML is rewritten now that the item has a
                                                // reference id. The parent process id is 0 here,
                                                // while the existing-item path passes the real
                                                // parent id.
                                                theHashtable["FormXml"] = theForm.UpdateXml(
                                                    theTransactionContext, theWeb.Url,
                                                    theFormXml, theFormReference, theReferenceId, theCurrentUserName, theCurrentUserLoginName,
                                                    theCurrentUserEmail, Convert.ToInt32(theCurrentUserID), viewName, 0, true, false, true, theAssignmentId2, configurationContext, keyValuePairs);

                                                logger.Info("Set the FormXml.");

                                                // Now that we have the form XML, we have access to the form data as well.
                                                string theFormNameOverride = theForm.GetFormName((String)theHashtable["FormXml"], viewName);

                                                // The rewritten XML may produce a better name than
                                                // the one chosen before the item existed; an empty
                                                // result keeps the earlier name.
                                                if (theFormNameOverride != null && theFormNameOverride.Length > 0)
                                                {
                                                    theFormName = theFormNameOverride;
                                                }

                                                IConfigurationFactory theConfigFactoryX = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                                                SVConfigurationContext theConfigurationContextX = new SVConfigurationContext(theWeb2.Url);
                                                IConfiguration theConfig2 = theConfigFactoryX.GetConfiguration(theConfigurationContextX);

                                                // Unique form names are enforced by default ("yes")
                                                // unless the list-scoped EnforceUniqueFormName
                                                // setting says otherwise. The query runs before this
                                                // item's Title is set, so the new item itself is not
                                                // counted as a match.
                                                if (theConfig2.GetValue("EnforceUniqueFormName", "yes", theSite.ID.ToString(), theWeb2.ID.ToString(), theList2.ID.ToString()).IsAffirmative())
                                                {
                                                    SPQuery theQuery = new SPQuery();

                                                    // SecurityElement.Escape turns characters such as <,
                                                    // > and & into entities, so a form name cannot break
                                                    // the CAML query text.
                                                    theQuery.Query = "<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(theFormName) + "</Value></Eq></Where>";

                                                    SPListItemCollection theListItems = theList2.GetItems(theQuery);

                                                    if (theListItems.Count > 0)
                                                    {
                                                        logger.Error("The form name '{0}' already exists and cannot be used.", theFormName);
                                                        logger.Info("About to delete the item before throwing an exception.");

                                                        // On a duplicate name the item created above is
                                                        // deleted before throwing, so a failed save does not
                                                        // leave an untitled item behind.
                                                        theList2.Items.DeleteItemById(theListItem.ID);

                                                        logger.Info("Deleted the item.");

                                                        // An SVException is thrown here; the catch blocks
                                                        // around the locked section and the outer catch log
                                                        // it and rethrow it unchanged.
                                                        throw new SVException(String.Format(rm.GetString("SharePoint.Page.FillOutFormPage.FormNameAlreadyExists"), theFormName));
                                                    }
                                                }

                                                logger.Info("About to set the form name.");

                                                // Title is set on the item directly, outside the
                                                // hashtable loop, because it comes from the resolved
                                                // form name rather than the exported fields.
                                                theListItem.SetListItemValue("Title", theFormName);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Form Name: {0}", theFormName);
                                                }

                                                logger.Info("Set the form name.");
                                                logger.Info("About to set the SVVersion.");

                                                // SVVersion records the form design version the item
                                                // was saved with, converted to an int for the list
                                                // column.
                                                theHashtable["SVVersion"] = Convert.ToInt32(theForm.GetVersion());

                                                logger.Info("Set the SVVersion.");
                                                logger.Info("About to update the form reference with the new version.");

                                                // Replaces the last semicolon-separated segment of
                                                // the form reference with the new version; for
                                                // example "a;b;3" with version 5 becomes "a;b;5".
                                                // Without a semicolon LastIndexOf returns -1 and the
                                                // whole reference becomes just the version.
                                                int theFormReferenceIndex = theFormReference.LastIndexOf(";");

                                                theFormReference = theFormReference.Substring(0, theFormReferenceIndex + 1) + theHashtable["SVVersion"].ToString();

                                                logger.Info("Updated the form reference with the new version.");

                                                // Copies every hashtable entry to the column of the
                                                // same name: FormXml, AttachmentXml, SVVersion and
                                                // the exported fields.
                                                foreach (string theKey in theHashtable.Keys)
                                                {
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("theKey '{0}', Type = '{1}', Value = '{2}'", theKey, theKey.GetType().ToString(), theHashtable[theKey]);
                                                    }

                                                    try
                                                    {
                                                        logger.Info("About to look up the SPField.");

                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Field name: {0}", theKey);
                                                        }

                                                        // GetField throws ArgumentException when the list
                                                        // has no column with this name, which the catch
                                                        // below turns into a warning.
                                                        SPField theField = theListItem.ParentList.Fields.GetField(theKey);

                                                        // Read-only columns are skipped with a warning
                                                        // instead of failing the whole save.
                                                        if (false == theField.ReadOnlyField)
                                                        {
                                                            theListItem[theKey] = theHashtable[theKey];
                                                        }
                                                        else
                                                        {
                                                            logger.Warn("Field is a read-only field.  Skipping.");
                                                        }
                                                    }
                                                    catch (Exception theException)
                                                    {
                                                        // The exact exception type decides what happens: an
                                                        // invalid cast means a form value does not fit the
                                                        // column type, so the save stops with a
                                                        // column-mismatch error naming the field.
                                                        if (theException.GetType() == typeof(InvalidCastException))
                                                        {
                                                            logger.Error("Exception thrown: {0}", theException.ToString());

                                                            throw new Exception(string.Format(rm.GetString("SharePoint.Page.FillOutFormPage.ColumnMismatch"), theKey), theException);
                                                        }
                                                        else if (theException.GetType() == typeof(System.ArgumentException))
                                                        {
                                                            // A missing column is tolerated, so forms can export
                                                            // fields the list does not define.
                                                            logger.Warn("Exception thrown (continuing -- field must not exist): {0}", theException.ToString());
                                                        }
                                                        else
                                                        {
                                                            logger.Error("Exception thrown: {0}", theException.ToString());
                                                            // Any other exception stops the loop and propagates
                                                            // out of the elevated delegate to the catch blocks
                                                            // around the locked section.
                                                            throw theException;
                                                        }
                                                    }
                                                }

                                                // This second Update saves all column values written
                                                // above, together with the Title set before the
                                                // loop.
                                                theListItem.Update();
                                            }
                                        });

                                        // Read again after the elevated block so the rest of the
                                        // request uses the new item's reference id.
                                        theReferenceId = theListItem.GetReferenceId();

                                        // A new sub-form records its reference id in its parent
                                        // form: this needs a parent process id and the XPath of
                                        // the child field in the parent's XML.
                                        if (theParentProcessId > 0 && keyValuePairs.GetValue("SVChildFieldXPath") != null && keyValuePairs.GetValue("SVChildFieldXPath").Length > 0)
                                        {
                                            logger.Info("About to update the parent form with the sub-form's reference id.");

                                            // The workflow context comes from the new item's
                                            // parent list, and the using block disposes it after
                                            // both the parent update and the event below.
                                            using (ContextWrapper theContextWrapper2 = theListItem.ParentList.GetContextWrapper())
                                            {
                                                WFContext theContextX = theContextWrapper2.GetContext();

                                                // When no parent process is found the parent form is
                                                // left alone; the event below is stored either way.
                                                WFProcess theParentProcess = WFProcess.fetch(theContextX, theParentProcessId, this.configurationContext.svDT);

                                                if (theParentProcess != null)
                                                {
                                                    logger.Info("Got a parent process.");

                                                    string theParentReferenceId2 = theParentProcess.getReferenceId();

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Parent Reference Id: {0}", theParentReferenceId2);
                                                    }

                                                    SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                    {
                                                        using (Impl.RemoteInterfaceFactory theRemoteInterfaceFactory = new Impl.RemoteInterfaceFactory())
                                                        {
                                                            ArrayList theReferenceIdArrayList = new ArrayList();
                                                            theReferenceIdArrayList.Add(theParentReferenceId2);

                                                            // Loads the parent item's FormXml through the remote
                                                            // loader; the code reads the value at position 1 of
                                                            // the IList found at position 1 of the result.
                                                            Object[] theResultArrays = theRemoteInterfaceFactory.Loader.GetFieldValues(theReferenceIdArrayList, theWeb.Site.ID, theWeb.ID, "FormXml");

                                                            if (theResultArrays != null && theResultArrays.Length > 0)
                                                            {
                                                                IList theResult = (IList)theResultArrays[1];
                                                                String theFormXml2 = (String)theResult[1];
                                                                String theChildFieldXPath = keyValuePairs.GetValue("SVChildFieldXPath");

                                                                XmlDocument theDocument = new XmlDocument();
                                                                // The child XPath is prefixed with "//", so
                                                                // "my:ChildRef" matches that element anywhere in the
                                                                // parent XML, and the first match is used.
                                                                theDocument.LoadXml(theFormXml2);

                                                                // Get the namespace manager.

                                                                XmlNamespaceManager theXmlNamespaceManager = FormUtility.LoadXmlNamespace(theDocument);

                                                                // Select the node for the child field value.

                                                                XmlNode theNode = theDocument.SelectSingleNode("//" + theChildFieldXPath, theXmlNamespaceManager);

                                                                // Now, update the reference id.

                                                                if (theNode != null)
                                                                {
                                                                    logger.Info("About to update the parent form.");

                                                                    // The parent's child field is set to the new
                                                                    // sub-form's reference id, then the whole document
                                                                    // is written back as the parent's FormXml.
                                                                    theNode.InnerText = theReferenceId;

                                                                    Hashtable theParentHashtable = new Hashtable();
                                                                    theParentHashtable["FormXml"] = theDocument.GetString();

                                                                    // Only FormXml is written to the parent, through
                                                                    // UpdateFieldsSimple in the same elevated block.
                                                                    theRemoteInterfaceFactory.Loader.UpdateFieldsSimple(theParentHashtable, theParentReferenceId2, theWeb.Site.ID, theWeb.ID);

                                                                    logger.Info("Updated the parent form.");
                                                                }
                                                            }
                                                        }
                                                    });
                                                }

                                                logger.Info("Updated the parent form with the sub-form's reference id.");
                                                logger.Info("About to insert the SVEvent entry.");

                                                // Stores an event for the new item whose handler
                                                // class is EventHandlerCopyFormDataImpl, with an
                                                // empty serialized handler element as its
                                                // configuration.
                                                Event theEvent = new Event(theReferenceId, 3, 1, null, "ZenteVex.Form.EventHandlerCopyFormDataImpl", "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<EventHandlerCopyFormDataImpl xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />", null);
                                                theEvent.Store(theContextX);

                                                logger.Info("Inserted the SVEvent entry.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Existing item: the posted XML is merged with the stored
                                        // XML and the result is written through the remote loader
                                        // with elevated privileges.
                                        logger.Info("About to update the list's fields.");

                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                        {
                                            using (Impl.RemoteInterfaceFactory theRemoteInterfaceFactory = new Impl.RemoteInterfaceFactory())
                                            {
                                                // The form zombie for the current view supplies the
                                                // attachment handling and the form-name controls
                                                // used below.
                                                FormZombie theFormZombie = this.form.GetFormZombie(viewName);

                                                // Processes attachments for the existing item, which
                                                // yields the AttachmentXml written with the other
                                                // values.
                                                theAttachmentProcessor.ProcessAttachments(theFormZombie, theRemoteInterfaceFactory, theWeb, theReferenceId, theAssignmentId);

                                                theHashtable["AttachmentXml"] = theAttachmentProcessor.AttachmentXml.GetString();

                                                string theUpdateFormXml = null;

                                                ArrayList theReferenceIdArrayList = new ArrayList();
                                                theReferenceIdArrayList.Add(theReferenceId);

                                                if (timer_logger.IsDebugEnabled)
                                                {
                                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before getting FormXml");
                                                }

                                                // Reads the stored FormXml so edits saved since this
                                                // page was loaded are kept; the value sits at
                                                // position 1 of the IList at position 1 of the
                                                // result.
                                                Object[] theResultArrays = theRemoteInterfaceFactory.Loader.GetFieldValues(theReferenceIdArrayList, theWeb.Site.ID, theWeb.ID, "FormXml");

                                                if (theResultArrays != null && theResultArrays.Length > 0)
                                                {
                                                    // When the loader returns nothing, theHashtable
                                                    // keeps only the exported fields from the posted XML
                                                    // plus AttachmentXml and is written without a
                                                    // FormXml entry.
                                                    IList theResult = (IList)theResultArrays[1];
                                                    theUpdateFormXml = (String)theResult[1];

                                                    XmlDocument theOuterDocument = new XmlDocument();
                                                    theOuterDocument.LoadXml(theFormXml);

                                                    XmlDocument theInnerDocument = new XmlDocument();
                                                    theInnerDocument.LoadXml(theUpdateFormXml);

                                                    // MergeXml combines the posted XML and the stored
                                                    // XML using the list of XPaths the client marked as
                                                    // changed.
                                                    theFormXml = this.MergeXml(new ArrayList(theUpdatedXPaths.Keys), theOuterDocument, theInnerDocument);

                                                    // Unlike the new-item path, this call passes the
                                                    // real parent process id and the first assignment
                                                    // id.
                                                    theHashtable["FormXml"] = theForm.UpdateXml(theTransactionContext, theWeb.Url, theFormXml, theFormReference, theReferenceId, theCurrentUserName, theCurrentUserLoginName, theCurrentUserEmail, Convert.ToInt32(theCurrentUserID), viewName, theParentProcessId, true, false, true, theAssignmentId, configurationContext, keyValuePairs);

                                                    // Applies only to a resubmission with version
                                                    // incrementing on: the item takes the form's last
                                                    // version and the form reference is rewritten the
                                                    // same way as for a new item, for example "a;b;3"
                                                    // with last version 4 becomes "a;b;4".
                                                    if (shouldUpdateFormVersion)
                                                    {
                                                        FormInfo theFormInfo = FormUtility.GetFormInfo(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theReferenceId);

                                                        theHashtable["SVVersion"] = theFormInfo.LastFormVersion;

                                                        logger.Info("About to update the form reference with the new version.");

                                                        int theFormReferenceIndex = theFormReference.LastIndexOf(";");

                                                        theFormReference = theFormReference.Substring(0, theFormReferenceIndex + 1) + theHashtable["SVVersion"].ToString();

                                                        logger.Info("Updated the form reference with the new version.");
                                                    }

                                                    // Exported fields are recomputed from the merged and
                                                    // rewritten XML, overwriting the values taken from
                                                    // the posted XML earlier.
                                                    ProcessExportedFields(theHashtable, theForm, (string)theHashtable["FormXml"], theExcludeFields);
                                                }

                                                if (timer_logger.IsDebugEnabled)
                                                {
                                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After getting FormXml");
                                                }

                                                if (timer_logger.IsDebugEnabled)
                                                {
                                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before UpdateFieldsSimple()");
                                                }

                                                // Only the first form-name control in the view is
                                                // checked.
                                                if (theFormZombie.FormNameControls.Count > 0)
                                                {
                                                    logger.Info("Form Name Controls are in the view.");

                                                    Hashtable theFormNameControl = (Hashtable)theFormZombie.FormNameControls[0];

                                                    // A ForceTitleUpdate value of "-1" asks for the item
                                                    // title to follow the form name on every save, not
                                                    // only when the item is created.
                                                    if ((string)theFormNameControl["ForceTitleUpdate"] == "-1")
                                                    {
                                                        logger.Info("Force Title Update is set.");
                                                        logger.Info("About to get the form name.");

                                                        theFormName = theForm.GetFormName((string)theHashtable["FormXml"], viewName);

                                                        logger.Info("Got the form name.");

                                                        if (theFormName != null && theFormName.Length > 0)
                                                        {
                                                            logger.Info("Form name is non-null.");

                                                            // Title is added to the write only when the derived
                                                            // name differs from the current title, so an
                                                            // unchanged name leaves the Title column untouched.
                                                            string theCurrentFormName = this.GetTitle();

                                                            if (theCurrentFormName != theFormName)
                                                            {
                                                                logger.Info("Form title and form name are different.");

                                                                theHashtable["Title"] = theFormName;
                                                            }
                                                        }
                                                    }
                                                }

                                                // One write saves every collected value: FormXml,
                                                // AttachmentXml, exported fields, optional SVVersion
                                                // and Title.
                                                theRemoteInterfaceFactory.Loader.UpdateFieldsSimple(theHashtable, theReferenceId, theWeb.Site.ID, theWeb.ID);

                                                if (timer_logger.IsDebugEnabled)
                                                {
                                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After UpdateFieldsSimple()");
                                                }
                                            }
                                        });
                                    }

                                    logger.Info("Updated the list's fields.");

                                    // Temporary upload files are only cleaned up for web calls,
                                    // the case where SavePostedFiles may have been used.
                                    if (calledFromWeb)
                                    {
                                        theAttachmentProcessor.CleanupTempFiles();
                                    }
                                }

                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After lock");
                                }
                            }
                            catch (SPException theSPException)
                            {
                                // For these two SharePoint error codes the list item is deleted
                                // before the exception is rethrown; for any other SPException it
                                // is only logged and rethrown.
                                if (theSPException.ErrorCode == -2130575336 || theSPException.ErrorCode == -2147221018)
                                {
                                    // The delete runs with elevated privileges on a freshly opened
                                    // web, looking up the list by the item's parent list id.
                                    SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                    {
                                        using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                        {
                                            SPSite theSite = theSiteWebPair.Site;
                                            SPWeb theWeb2 = theSiteWebPair.Web;

                                            theWeb2.AllowUnsafeUpdates = true;

                                            SPList theList2 = theWeb2.Lists[theListItem.ParentList.ID];
                                            theList2.Items.DeleteItemById(theListItem.ID);
                                        }
                                    });

                                    logger.Error("Exception thrown: {0}", theSPException.ToString());

                                    throw theSPException;
                                }
                                else
                                {
                                    logger.Error("Exception thrown: {0}", theSPException.ToString());

                                    throw theSPException;
                                }
                            }
                            catch (Exception theException)
                            {
                                // COM and SV exceptions are logged and rethrown like every other
                                // exception, so callers see the original exception.
                                if (theException is COMException || theException is SVException)
                                {
                                    logger.Error("Exception thrown: {0}", theException.ToString());

                                    throw theException;
                                }
                                else
                                {
                                    logger.Error("Exception thrown: {0}", theException.ToString());

                                    throw theException;
                                }
                            }
                            finally
                            {
                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before resetting sequence lock");
                                }

                                // Reset the sequence lock.

                                if (theAssignmentId2 != 0)
                                {
                                    // Always runs when an assignment was given, even if setting
                                    // the lock failed, so the sequence lock is reset for the next
                                    // save.
                                    logger.Info("About to reset the sequence lock.");

                                    // A new context wrapper is opened and disposed only for this
                                    // reset, separate from the one used to set the lock.
                                    using (ContextWrapper theContextWrapper2 = SVUtility.GetContextWrapper(theConfigurationContext))
                                    {
                                        WFContext theContextX = theContextWrapper2.GetContext();
                                        WFAssignment theAssignment = WFAssignment.fetch(theContextX, theAssignmentId2, this.configurationContext.svDT);
                                        theAssignment.ResetSequenceLock(theContextX);
                                    }

                                    logger.Info("Reset the sequence lock.");

                                }

                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After resetting sequence lock");
                                }

                                // Only reference ids that came from the synchronization table are
                                // released; a new form's private lock object was never registered
                                // there.
                                if (theReferenceId != null && theReferenceId.Length > 0)
                                {
                                    this.GetSynchronizationTable().ReleaseLockObject(theReferenceId);
                                }
                            }

                            // A plain "save" only stores the form. Every other operation (approve,
                            // reject, reassign and so on) continues to workflow handling; a save
                            // with a ButtonId may run a plug-in instead.
                            if (theOperation != "save")
                            {
                                logger.Info("BRANCH: Operation is not 'save'.");

                                if (timer_logger.IsDebugEnabled)
                                {
                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "A");
                                }

                                // A delegator named by the request takes precedence; otherwise it
                                // may come from a form field whose XPath the view's delegation
                                // control supplies.
                                string theDelegator = keyValuePairs.GetValue("SVFormCompletionDelegator");

                                if (theDelegator == null || theDelegator.Length == 0)
                                {
                                    logger.Info("BRANCH: No delegator was specified in the form.");

                                    FormZombie theFormZombie = this.form.GetFormZombie(viewName);

                                    if (theFormZombie.FormCompletionDelegationControl != null)
                                    {
                                        logger.Info("BRANCH: Form Completion Delegation Control is non-null.  Control must the form-field-based.");

                                        // The control's XPathLocation is used as given, with the
                                        // form's namespaces, against the current form XML.
                                        String theXPath = (string)theFormZombie.FormCompletionDelegationControl["XPathLocation"];

                                        if (theXPath != null && theXPath.Length > 0)
                                        {
                                            logger.Info("BRANCH: XPath was non-null.");

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("XPath: {0}", theXPath);
                                            }

                                            XmlDocument theXmlDocument = new XmlDocument();
                                            theXmlDocument.LoadXml(theFormXml);

                                            XmlNamespaceManager theXmlNamespaceManager = FormUtility.LoadXmlNamespace(theXmlDocument);

                                            // An empty or missing node leaves the delegator empty,
                                            // so the form is routed as if no delegator were set.
                                            XmlNode theNode = theXmlDocument.SelectSingleNode(theXPath, theXmlNamespaceManager);

                                            if (theNode != null && theNode.InnerText != null && theNode.InnerText.Length > 0)
                                            {
                                                theDelegator = theNode.InnerText;
                                            }
                                        }
                                    }
                                }

                                // A delegator equal to the current user, compared
                                // case-insensitively, counts as no delegator, so users cannot
                                // delegate a form to themselves.
                                if (theDelegator == null || theDelegator.Length == 0 || theDelegator.ToLower() == theCurrentUserLoginName.ToLower())
                                {
                                    logger.Info("BRANCH: There is NO delegator.");

                                    // Whether the stored XML is refreshed once more after the
                                    // workflow step; only the assignment-id-0 case below turns it
                                    // off.
                                    bool theFinalUpdateIndicator = true;

                                    // A saved form with no running process starts a new one;
                                    // otherwise the request acts on an existing assignment.
                                    if (theReferenceId != null && theReferenceId.Length > 0 && SVUtility.IsProcessRunning(theTransactionContext, theReferenceId, this.configurationContext) == false)
                                    {
                                        logger.Info("BRANCH: Reference ID is non-null and there is no process running.");

                                        // Start our process!

                                        ReferenceId theReferenceId2 = new ReferenceId(theReferenceId);
                                        // The list is taken from the list GUID stored in the
                                        // reference id, not from SVLibraryName.
                                        SPList theList3 = theWeb.Lists[(new Guid(theReferenceId2.GetListGuid()))];
                                        string theWebURL = theWeb.Url;

                                        using (SVTransactionContextWrapper theContextWrapper2 = new SVTransactionContextWrapper(theTransactionContext, theList3, theWebURL))
                                        {
                                            WFContext theContextX = theContextWrapper2.GetContext();
                                            // The workflow context's container is set to the web
                                            // id before any process lookups.
                                            theContextX.setContainer(theWeb.ID.ToString());

                                            // Get the process definition.

                                            string theProcessDefinitionIdString = keyValuePairs.GetValue("ProcessDefinitionId");
                                            WFProcessDef theProcessDefinition = null;

                                            // With no ProcessDefinitionId, the first released
                                            // process-type definition tied to this library name is
                                            // used; if there is none the request fails.
                                            if ((theProcessDefinitionIdString == null) || theProcessDefinitionIdString.Length == 0)
                                            {
                                                logger.Info("BRANCH: No process definition was specified, so the first process definition associated with this library will be used.");

                                                Hashtable theProcessDefinitionPropertyTable = new Hashtable();
                                                // Query filter: status Released, type Process, and
                                                // DocOrForm equal to the library name. The values
                                                // are passed as ints.
                                                theProcessDefinitionPropertyTable["@Status"] = (int)WFDefinitionState.Released;
                                                theProcessDefinitionPropertyTable["@ProcessType"] = (int)WFDefinitionType.Process;
                                                theProcessDefinitionPropertyTable["@DocOrForm"] = theLibraryName;

                                                Object[] theProcessDefinitions = WFProcessDef.Query(theContextX, theProcessDefinitionPropertyTable, this.configurationContext.svDT);

                                                if (theProcessDefinitions != null && theProcessDefinitions.Length > 0)
                                                {
                                                    // When several definitions match, the first one in
                                                    // the returned order is used.
                                                    theProcessDefinition = (WFProcessDef)theProcessDefinitions[0];
                                                }
                                                else
                                                {
                                                    throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.MissingProcessDefinition"));
                                                }
                                            }
                                            else
                                            {
                                                logger.Info("BRANCH: Process Definition was specified.");

                                                long theProcessDefinitionId;

                                                // The id is trimmed and parsed as a long, so " 42 "
                                                // is accepted while "42a" throws the selection
                                                // error.
                                                if (false == long.TryParse(theProcessDefinitionIdString.Trim(), out theProcessDefinitionId))
                                                {
                                                    throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.ProcessDefinitionSelectionError"));
                                                }

                                                // The id comes from a parsed long formatted with the
                                                // invariant culture, so the query text contains only
                                                // digits, for example "id = 42".
                                                Object[] theProcessDefinitions = WFProcessDef.query(theContextX, "id = " + theProcessDefinitionId.ToString(System.Globalization.CultureInfo.InvariantCulture), this.configurationContext.svDT);

                                                if (theProcessDefinitions == null || theProcessDefinitions.Length == 0)
                                                {
                                                    throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.ProcessDefinitionSelectionError"));
                                                }

                                                theProcessDefinition = (WFProcessDef)theProcessDefinitions[0];
                                            }

                                            if (timer_logger.IsDebugEnabled)
                                            {
                                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "B");
                                            }

                                            WFProcess theProcess = null;
                                            // Performer definitions (swimlanes) are read before
                                            // the transaction starts and are reused both before
                                            // and after the process starts.
                                            ArrayList thePerformerDefs = theProcessDefinition.getPerformerDefs(theContextX);

                                            try
                                            {
                                                logger.Info("About to start the database transaction.");

                                                // Creating the process, its performers and its start
                                                // all run in one database transaction that is
                                                // committed only after the process has started; any
                                                // exception before the commit rolls it back.
                                                theContextX.beginTransaction();

                                                logger.Info("Started the database transaction.");
                                                logger.Info("About to serialize list item info.");

                                                // Item info records the virtual server, site and web
                                                // ids with item id 0 and is serialized to XML for
                                                // the process instance. The process name built below
                                                // is the definition name, " - ", and the form name.
                                                ListItemInfo theListItemInfo = new ListItemInfo(0, theWeb.Site.GetVirtualServerGuid().ToString(), theWeb.Site.ID.ToString(), theWeb.ID.ToString());
                                                string theListItemInfoXml = SVUtility.Serialize(typeof(ListItemInfo), theListItemInfo);

                                                logger.Info("Serialized list item info.");

                                                // Form the process name.

                                                string theProcessName = theProcessDefinition.getName() + " - " + theFormName;

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Process Name: {0}", theProcessName);
                                                }

                                                // Signature-related info.

                                                string theSignature = null;
                                                Byte[] theSalt = null;

                                                // With signatures enabled, a random salt of
                                                // SALT_SIZE bytes is generated and a signature is
                                                // computed over the item; both are stored with the
                                                // process so completion can recompute the signature
                                                // and compare.
                                                if (theProcessDefinition.isSignatureEnabled())
                                                {
                                                    logger.Info("BRANCH: Signature is enabled.");

                                                    theSalt = new Byte[Constants.SALT_SIZE];
                                                    SVUtility.GetRandomBytes(theSalt);

                                                    ISignatureCalculatorFactory theISignatureFactory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                                                    SPList theList4 = theList3;
                                                    // The calculator is chosen by the list's base
                                                    // template; a null calculator leaves the signature
                                                    // null while the salt is still stored.
                                                    ISignatureCalculator theISignatureCalculator = theISignatureFactory.GetSignatureCalculator((int)theList4.BaseTemplate);

                                                    if (theISignatureCalculator != null)
                                                    {
                                                        theSignature = theISignatureCalculator.GetSignature(theWeb.Url, theReferenceId2, theSalt);
                                                    }
                                                }

                                                logger.Info("About to get the license hook.");

                                                // The license hook is resolved through
                                                // InstanceFactory and attached to the definition
                                                // before the instance is created from it.
                                                ILicenseHook theLicenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

                                                logger.Info("Got the license hook.");

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("License hook type: {0}", theLicenseHook.GetType());
                                                }

                                                theProcessDefinition.setLicenseHook(theLicenseHook);

                                                // Default context implementations are added once
                                                // before the process is created and started.
                                                SVUtility.AddDefaultContextImplementations(theContextX);

                                                // Start the process.

                                                theProcess = theProcessDefinition.createInstance(theContextX, theProcessName, theCurrentUserLoginName, theReferenceId, "", theListItemInfoXml, theSignature, theSalt, theParentProcessId, theInheritanceLabel);
                                                // After the instance exists, the context's XML
                                                // source is tied to the new process id so later
                                                // steps in this transaction read the process's XML.
                                                XmlSourceProcessImpl theXmlSource = new XmlSourceProcessImpl(theProcess.getId(), theProcess);
                                                theContextX.setXmlSource(theXmlSource);

                                                // Set up the variables facility.

                                                string theContainer = new ReferenceId(theReferenceId).GetListGuid();

                                                // Process variables are scoped to the site, web and
                                                // the list GUID taken from the item's reference id.
                                                IWFVariables theWFVariables = new VariablesSPImpl(theWeb.Site.ID, theWeb.ID, new Guid(theContainer), theContextX);
                                                theProcess.setVariableImpl(theWFVariables);
                                                theProcess.setDispositionInterface(new DispositionSPImpl(2));

                                                logger.Info("About to store the actors.");

                                                ArrayList theActorsToApprove = null;

                                                // Swimlane participants are resolved from the
                                                // definitions, the form XML and the request values;
                                                // the result lists swimlanes that still need actors,
                                                // checked again after the start.
                                                if (thePerformerDefs != null)
                                                {
                                                    logger.Info("BRANCH: PerformerDefs is non-null.");

                                                    theActorsToApprove = SVUtility.ProcessWorkflowParticipants(theContextX, theProcess, 
                                                        thePerformerDefs, theWeb.Site.ID, theWeb.ID, theCurrentUserLoginName, theFormXml, keyValuePairs, true);
                                                }
                                                else
                                                {
                                                    logger.Warn("No WFPerformerDefs found associated with the process definition.");
                                                }

                                                // Process form-based participants.

                                                ProcessWorkflowParticipantControls(theWeb, theContextX, theProcess, null, this.form, theHashtable);

                                                // Store the originator.

                                                WFPerformer thePerformer = new WFPerformer(theProcess.getId(), "Originator", theCurrentUserLoginName, theCurrentUserEmail, theCurrentUserName, theCurrentUserLoginName);
                                                // The current user is stored as the Originator
                                                // performer, and the same user is the fallback
                                                // ProcessOwner below.
                                                thePerformer.store(theContextX);

                                                // processOwner is an instance value; it becomes the
                                                // ProcessOwner only if it resolves to a user of this
                                                // web, and the flag records whether that happened.
                                                bool processOwnerHandled = false;
                                                string processOwnerLogin = processOwner;

                                                if (processOwnerLogin != null && processOwnerLogin.Length > 0)
                                                {
                                                    logger.Info("BRANCH: Process Owner is non-null.");

                                                    SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                    {
                                                        SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb);
                                                        ISVUser theUser = theUserCollection.GetByUserName(processOwnerLogin);

                                                        if (theUser != null)
                                                        {
                                                            thePerformer = new WFPerformer(theProcess.getId(), "ProcessOwner", theUser.LoginName, theUser.Email, theUser.Name, theUser.LoginName);
                                                            thePerformer.store(theContextX);
                                                            processOwnerHandled = true;
                                                        }
                                                    });
                                                }

                                                // If the configured owner is empty or unknown, the
                                                // current user becomes the ProcessOwner, so the
                                                // process always gets one.
                                                if (false == processOwnerHandled)
                                                {
                                                    thePerformer = new WFPerformer(theProcess.getId(), "ProcessOwner", theCurrentUserLoginName, theCurrentUserEmail, theCurrentUserName, theCurrentUserLoginName);
                                                    thePerformer.store(theContextX);
                                                }

                                                logger.Info("Stored the actors.");
                                                logger.Info("About to start the process.");

                                                // The start takes the joined, truncated comments as
                                                // its starting comment.
                                                theProcess.start(theContextX, theCommentsToSave);

                                                logger.Info("Started the process.");

                                                // Swimlanes still missing actors are resolved once
                                                // more now that the process has started.
                                                if (theActorsToApprove != null && theActorsToApprove.Count > 0)
                                                {
                                                    logger.Info("About to attempt to update incomplete swimlanes.");

                                                    theActorsToApprove = SVUtility.ProcessWorkflowParticipants(theContextX, theProcess,
                                                        thePerformerDefs, theWeb.Site.ID, theWeb.ID, theCurrentUserLoginName, theFormXml, keyValuePairs, true);

                                                    logger.Info("Attempted to update incomplete swimlanes.");
                                                }
                                                else
                                                {
                                                    logger.Info("No incomplete swinlanes.");
                                                }

                                                // Committed here, so the status column and item
                                                // permissions below are written after the workflow
                                                // data is stored.
                                                theContextX.commitTransaction();

                                                logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");

                                                // A failure while writing the process status column
                                                // is logged as a warning and does not fail the
                                                // request.
                                                try
                                                {
                                                    SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                    {
                                                        SVUtility.SetZenteVexProcessStatusRemote(theWeb.Site.ID, theWeb.ID, theReferenceId, WFProcessState.Running);
                                                    });
                                                }
                                                catch (Exception theException)
                                                {
                                                    logger.Warn("Exception thrown (continuing): {0}", theException.ToString());
                                                }

                                                logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                                                logger.Info("About to process the item-level permissions.");

                                                // Item permissions are applied from the definition's
                                                // start node for the current user, and only when a
                                                // list item was loaded or created earlier.
                                                if (theListItem != null)
                                                {
                                                    logger.Info("BRANCH: List item is non-null.");

                                                    WFActivityDef theActivityDef = theProcessDefinition.getStartNode();

                                                    SVUtility.ProcessItemPermissions(
                                                        theWeb.Site.ID,
                                                        theWeb.ID,
                                                        theListItem.ParentList.ID,
                                                        theListItem.ID,
                                                        theWeb.CurrentUser.LoginName,
                                                        theWeb.CurrentUser.Name,
                                                        theWeb.CurrentUser.Email,
                                                        theActivityDef);
                                                }

                                                logger.Info("Processed the item-level permissions.");
                                            }
                                            catch (Exception theException)
                                            {
                                                // Rolls back the database transaction opened above
                                                // before logging and rethrowing the exception.
                                                theContextX.rollBackTransaction();

                                                logger.Error("Exception thrown: {0}", theException.ToString());

                                                throw theException;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Either the form has no reference id or a process is
                                        // already running, so the request acts on the assignment
                                        // that was passed in.
                                        logger.Info("BRANCH: Reference ID is null or there is a process running.");

                                        if (timer_logger.IsDebugEnabled)
                                        {
                                            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "C");
                                        }

                                        WFAssignment theWFAssignment = null;
                                        long theProcessId = 0;
                                        WFProcess theProcess = null;
                                        ReferenceId theReferenceId3 = null;
                                        SPList theTheList2 = theList;

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("List Name: {0}", theTheList2.Title);
                                            logger.Debug("List GUID: {0}", theTheList2.ID);
                                        }

                                        // Without an assignment there is nothing to act on, and
                                        // the final XML refresh is skipped as well.
                                        if (theAssignmentId2 == 0)
                                        {
                                            logger.Info("BRANCH: Assignment ID is 0.  Jumping to exit.");

                                            theFinalUpdateIndicator = false;
                                        }
                                        else
                                        {
                                            // Wraps the shared transaction context for the list
                                            // chosen by SVLibraryName; the wrapper is disposed
                                            // when this branch ends.
                                            using (SVTransactionContextWrapper theContextWrapper2 = new SVTransactionContextWrapper(theTransactionContext, theTheList2, theWeb.Url))
                                            {
                                                WFContext theContextX = theContextWrapper2.GetContext();

                                                // The assignment leads to its process, and the
                                                // process's stored reference id (not the request's)
                                                // is used later for signatures and permissions.
                                                theWFAssignment = WFAssignment.fetch(theContextX, theAssignmentId2, this.configurationContext.svDT);
                                                theProcessId = theWFAssignment.getProcessId();
                                                theProcess = SVUtility.GetProcess(theContextX, theProcessId, this.configurationContext.svDT);

                                                theReferenceId3 = new ReferenceId(theProcess.getReferenceId());

                                                XmlSourceProcessImpl theXmlSource = new XmlSourceProcessImpl(theProcessId, theProcess);
                                                // The context's XML source is bound to this
                                                // assignment's process, the same way the new-process
                                                // path does it.
                                                theContextX.setXmlSource(theXmlSource);

                                                // Ensure that the context URL is set so users can be resolved.

                                                SVUtility.SetContextUrl(theContextX, theTheList2);

                                                // The Performer value is used as the performer
                                                // (swimlane) name that new actors are stored under.
                                                string theAssignee = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("Performer"));

                                                if (timer_logger.IsDebugEnabled)
                                                {
                                                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "D");
                                                }

                                                WorkflowParticipantInfo theWorkflowParticipantInfo = null;

                                                // Reassign moves the current assignment to one
                                                // chosen user instead of completing it.
                                                if (theOperation == "reassign")
                                                {
                                                    logger.Info("BRANCH: Operation was reassign.");

                                                    string theReassignmentActor = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("ReassignmentActor"));
                                                    // ReassignmentActor is an index, and the user fields
                                                    // use it as a suffix: an index of "3" reads
                                                    // LoginName_3, Email_3 and FullName_3.
                                                    string theLoginName = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("LoginName_" + theReassignmentActor));
                                                    string theEmail = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("Email_" + theReassignmentActor));
                                                    string theFullName = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("FullName_" + theReassignmentActor));
                                                    string theUserId = SVUtility.GetSingleRequestItem(keyValuePairs.GetValue("UserId_" + theReassignmentActor));
                                                    string theReassignSwimLane = keyValuePairs.GetValue("ReassignSwimLane");

                                                    logger.Info("About to store the new actor.");

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Reassignment Actor Index: {0}", theReassignmentActor);
                                                        logger.Debug("Process ID: {0}", theProcess.getId());
                                                        logger.Debug("Swimlane: {0}", theAssignee);
                                                        logger.Debug("Login Name: {0}", theLoginName);
                                                        logger.Debug("Email: {0}", theEmail);
                                                        logger.Debug("Full Name: {0}", theFullName);
                                                        logger.Debug("Reassign Swimlane: {0}", theReassignSwimLane);
                                                    }

                                                    // Only the exact string "true" turns on swimlane
                                                    // reassignment.
                                                    bool theUseRealSwimlane = theReassignSwimLane == "true";

                                                    WFPerformer thePerformer = new WFPerformer(
                                                        theProcess.getId(),
                                                        theAssignee,
                                                        theLoginName, theEmail, theFullName, theLoginName);

                                                    // Without swimlane reassignment the new performer is
                                                    // stored with ProcId 0 rather than the process id,
                                                    // so it is not added to the process's swimlane.
                                                    if (theUseRealSwimlane == false)
                                                    {
                                                        thePerformer.ProcId = 0;
                                                    }

                                                    thePerformer.store(theContextX);

                                                    logger.Info("Stored the new actor.");

                                                    SVUtility.AddDefaultContextImplementations(theContextX);

                                                    logger.Info("About to do the reassign operation.");

                                                    // Reassigns the assignment to the chosen login,
                                                    // recording the joined comments.
                                                    theProcess.ReAssignment(theContextX, 0, theAssignmentId2, theLoginName, theCommentsToSave);

                                                    logger.Info("Did the reassign operation.");

                                                    // With swimlane reassignment, the previous actor's
                                                    // performer entry in that swimlane gets ProcId 0, so
                                                    // the swimlane keeps only the new actor.
                                                    if (theUseRealSwimlane == true)
                                                    {
                                                        logger.Info("About to process the old swimlane because swimlane reassignment was turned on.");

                                                        WFPerformer thePerformer2 = WFPerformer.queryByPerformerNameAndKey(theContextX, theAssignee, theProcessId, theWFAssignment.getActor());

                                                        if (thePerformer2 != null)
                                                        {
                                                            logger.Info("About to set the process id on the old performer.");

                                                            thePerformer2.ProcId = 0;
                                                            thePerformer2.Update(theContextX);

                                                            logger.Info("Set the process id on the old performer.");
                                                        }

                                                        logger.Info("Processed the old swimlane.");
                                                    }
                                                }
                                                else
                                                {
                                                    logger.Info("BRANCH: Operation was NOT reassign.");

                                                    // Check to see if we need to add more people to the team.

                                                    string theAddToTeamActor = keyValuePairs.GetValue("AddToTeamActor");

                                                    // AddToTeamActor lists indexes of users to add to
                                                    // the current swimlane as extra assignees before the
                                                    // assignment is completed.
                                                    if (theAddToTeamActor != null && theAddToTeamActor.Length > 0)
                                                    {
                                                        logger.Info("BRANCH: About to add new members to the team.");

                                                        // Each index selects a set of request values, for
                                                        // example "1,4" reads LoginName_1 and LoginName_4
                                                        // with their email and full name values.
                                                        string[] theIndices = theAddToTeamActor.Split(',');

                                                        foreach (string theIndex in theIndices)
                                                        {
                                                            string theLoginName = keyValuePairs.GetValue("LoginName_" + theIndex);
                                                            string theEmail = keyValuePairs.GetValue("Email_" + theIndex);
                                                            string theFullName = keyValuePairs.GetValue("FullName_" + theIndex);
                                                            string theUserId = keyValuePairs.GetValue("UserId_" + theIndex);

                                                            logger.Info("About to store the new actor.");

                                                            WFPerformer thePerformer = new WFPerformer(
                                                                theProcess.getId(),
                                                                theAssignee,
                                                                theLoginName, theEmail, theFullName, theLoginName);

                                                            thePerformer.store(theContextX);

                                                            logger.Info("Stored the new actor.");

                                                            SVUtility.AddDefaultContextImplementations(theContextX);

                                                            logger.Info("About to do the insert assignment operation.");

                                                            // Each added user is stored as a performer and gets
                                                            // an assignment inserted at the current assignment's
                                                            // activity (its internal tag).
                                                            theProcess.InsertAssignment(theContextX, theWFAssignment.getInternalTag(), theLoginName);

                                                            logger.Info("Inserted assignment operation.");
                                                        }

                                                        logger.Info("Added new members to the team.");
                                                    }

                                                    if (timer_logger.IsDebugEnabled)
                                                    {
                                                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "E");
                                                    }

                                                    // Participant controls in the form may return an
                                                    // instruction to reassign or insert an assignment;
                                                    // it is applied just before completion below.
                                                    theWorkflowParticipantInfo = ProcessWorkflowParticipantControls(theWeb, theContextX, theProcess, theWFAssignment, this.form, theHashtable);

                                                    logger.Info("About to process incomplete workflow participants.");

                                                    // Builds the list of swimlanes that still need
                                                    // actors so they can be filled before the process
                                                    // moves on.
                                                    ArrayList theActorsToApprove = new ArrayList();

                                                    ArrayList thePerformerDefs = theProcess.getDefinition().getPerformerDefs(theContextX);

                                                    foreach (WFPerformerDef thePerformerDef in thePerformerDefs)
                                                    {
                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Considering swimlane: {0}", thePerformerDef.getName());
                                                        }

                                                        thePerformerDef.setProcessDef(theProcess.getDefinition());

                                                        string theSwimlaneName = thePerformerDef.getUniqueIdentifier();
                                                        // The request key names the swimlane's unique
                                                        // identifier and the definition id, for example
                                                        // "RecipientId_Reviewers_42".
                                                        string theRecipientKeyName = "RecipientId_" + theSwimlaneName + "_" + theProcess.getDefinition().getId();

                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Recipient ID Key: {0}", theRecipientKeyName);
                                                        }

                                                        // A swimlane is added when the request supplies a
                                                        // recipient for it, or when no performer with its
                                                        // name exists in this process yet.
                                                        if (keyValuePairs.GetValue(theRecipientKeyName) != null && keyValuePairs.GetValue(theRecipientKeyName).Length > 0)
                                                        {
                                                            logger.Info("BRANCH: Adding an incomplete workflow participant based on key values.");

                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("About to add {0}.", thePerformerDef.getName());
                                                            }

                                                            theActorsToApprove.Add(thePerformerDef);
                                                        }
                                                        else
                                                        {
                                                            logger.Info("BRANCH: Checking to see if swimlane assignees are missing.");

                                                            WFPerformer[] thePerformers = Array.ConvertAll(WFPerformer.queryByPerformerName(theContextX, thePerformerDef.getName(), theProcess.getId()), p => (WFPerformer)p);

                                                            if (thePerformers == null || thePerformers.Length == 0)
                                                            {
                                                                logger.Info("BRANCH: Adding WFPerformerDef.");

                                                                theActorsToApprove.Add(thePerformerDef);
                                                            }
                                                        }
                                                    }

                                                    // The last argument is false here while the
                                                    // new-process path passes true.
                                                    if (theActorsToApprove.Count > 0)
                                                    {
                                                        logger.Info("BRANCH: About to add workflow participants.");

                                                        SVUtility.ProcessWorkflowParticipants(theContextX, theProcess, theActorsToApprove, theWeb.Site.ID, theWeb.ID, theCurrentUserLoginName, theFormXml, keyValuePairs, false);

                                                        logger.Info("Added workflow participants.");
                                                    }
                                                    else
                                                    {
                                                        logger.Info("BRANCH: Did not find any incomplete workflow participants.");
                                                    }

                                                    logger.Info("Processed incomplete workflow participants.");

                                                    if (timer_logger.IsDebugEnabled)
                                                    {
                                                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "F");
                                                    }

                                                    logger.Info("About to complete the assignment.");

                                                    // Only the exact operation "approve" counts as
                                                    // approval; any other operation completes the
                                                    // assignment as not approved.
                                                    bool theBooleanApproved = theOperation == "approve";

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Approve: " + theBooleanApproved);
                                                        logger.Debug("Assignment Id: " + theAssignmentId2);
                                                        logger.Debug("Comments: " + theCommentsToSave);
                                                    }

                                                    logger.Info("About to check if challenge is enabled in the process definition.");

                                                    // When the definition asks for a challenge on
                                                    // approval, web calls must prove the user's
                                                    // credentials again before completing; non-web calls
                                                    // skip this check.
                                                    if (theProcess.getDefinition().isChallengeOnApproval() == true)
                                                    {
                                                        if (calledFromWeb == true)
                                                        {
                                                            string theUserName = keyValuePairs.GetValue("SVUserName");
                                                            string thePassword = keyValuePairs.GetValue("SVPassword");
                                                            string theDomain = keyValuePairs.GetValue("SVDomain");

                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("User Name: {0}", theUserName);
                                                                logger.Debug("Domain: {0}", theDomain);
                                                            }

                                                            SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                            {
                                                                SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb);

                                                                ISVUser theUser = null;

                                                                if (String.IsNullOrEmpty(theDomain))
                                                                {
                                                                    theUser = theUserCollection.GetByUserName(theUserName);
                                                                }
                                                                else
                                                                {
                                                                    theUser = theUserCollection.GetByUserName(theDomain + "\\" + theUserName);
                                                                }

                                                                // If the name resolves to a user other than the
                                                                // signed-in one, the completion is refused. A name
                                                                // that resolves to no user is not refused here and
                                                                // still has to pass the HTTP credential check.
                                                                if (theUser != null && theWeb.CurrentUser.LoginName.Equals(theUser.LoginName.Trim(), StringComparison.InvariantCultureIgnoreCase) == false)
                                                                {
                                                                    throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.UnauthorizedCompletion"));
                                                                }
                                                            });

                                                            string theLayoutsPath = "/_layouts";
                                                            // The layouts path depends on the site's
                                                            // compatibility level; the "/_layouts" value
                                                            // assigned above is replaced.
                                                            theLayoutsPath = SVCoreUtility.GetLayoutsPath(theWeb.Site.CompatibilityLevel);
                                                            string theRedirect = theWeb.Url + theLayoutsPath + "/challenge.zentevex.aspx";

                                                            // The challenge page is requested with the entered
                                                            // user name, password and domain as network
                                                            // credentials; a response other than 200 OK fails
                                                            // the completion.
                                                            HttpWebRequest theHttpWebRequest = (HttpWebRequest)WebRequest.Create(theRedirect);
                                                            theHttpWebRequest.Credentials = new NetworkCredential(theUserName, thePassword, theDomain);

                                                            try
                                                            {
                                                                using (HttpWebResponse theHttpWebResponse = (HttpWebResponse)theHttpWebRequest.GetResponse())
                                                                {
                                                                    if (theHttpWebResponse.StatusCode != HttpStatusCode.OK)
                                                                    {
                                                                        throw new Exception(rm.GetString("Common.AuthenticationFailed"));
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception theException)
                                                            {
                                                                // Every failure of the request, including a non-OK
                                                                // status, is reported as the same
                                                                // authentication-failed message; the details are
                                                                // only in the log.
                                                                logger.Error("Exception thrown: {0}", theException.ToString());
                                                                throw new Exception(rm.GetString("Common.AuthenticationFailed"));
                                                            }
                                                        }
                                                    }

                                                    logger.Info("About to check if signature is enabled in the process definition.");

                                                    // The signature is recomputed with the salt saved
                                                    // when the process started and must equal the stored
                                                    // signature, otherwise completion is refused.
                                                    if (theProcess.getDefinition().isSignatureEnabled() == true)
                                                    {
                                                        logger.Info("Signatures are enabled.");

                                                        string theSignature = null;
                                                        Byte[] theSalt = theProcess.getSalt();
                                                        SPList theList4 = theList;

                                                        ISignatureCalculatorFactory theISignatureFactory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                                                        ISignatureCalculator theISignatureCalculator = theISignatureFactory.GetSignatureCalculator((int)theList4.BaseTemplate);

                                                        if (theISignatureCalculator != null)
                                                        {
                                                            theSignature = theISignatureCalculator.GetSignature(theWeb.Url, theReferenceId3, theSalt);

                                                            // Uses the reference id stored on the process, so
                                                            // the comparison covers the same item the signature
                                                            // was computed for at start.
                                                            if (theSignature != theProcess.getSignature())
                                                            {
                                                                throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.MismatchedSignatures"));
                                                            }
                                                        }
                                                    }

                                                    if (timer_logger.IsDebugEnabled)
                                                    {
                                                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "G");
                                                    }

                                                    // Checked again here because reassignments and
                                                    // insertions above run before completion; the
                                                    // assignment object itself is the one fetched at the
                                                    // start of this branch.
                                                    if (theWFAssignment.getStatus() != WFAssignmentState.Active)
                                                    {
                                                        throw new Exception(rm.GetString("Common.AssignmentNotActive"));
                                                    }

                                                    // Completion happens unless a form participant
                                                    // control asked for a reassignment; an insert still
                                                    // leads to completion.
                                                    bool theNeedToCompleteIndicator = true;

                                                    if (theWorkflowParticipantInfo != null)
                                                    {
                                                        // Only the first actor listed by the participant
                                                        // controls is used, whether reassigning or
                                                        // inserting.
                                                        if (theWorkflowParticipantInfo.Type == WorkflowParticipantInfo.ActionType.Reassign)
                                                        {
                                                            SVUtility.AddDefaultContextImplementations(theContextX);

                                                            logger.Info("About to reassign the assignment.");

                                                            ActorInfo theActorInfo2 = (ActorInfo)theWorkflowParticipantInfo.ActorInfos[0];

                                                            theProcess.ReAssignment(theContextX, 0, theWFAssignment.getId(), theActorInfo2.UserLoginName, theCommentsToSave);

                                                            logger.Info("Reassigned the assignment.");

                                                            theNeedToCompleteIndicator = false;
                                                        }
                                                        else
                                                        {
                                                            logger.Info("About to do the insert assignment operation.");

                                                            ActorInfo theActorInfo2 = (ActorInfo)theWorkflowParticipantInfo.ActorInfos[0];

                                                            SVUtility.AddDefaultContextImplementations(theContextX);

                                                            theProcess.InsertAssignment(theContextX, theWFAssignment.getInternalTag(), theActorInfo2.UserLoginName);

                                                            logger.Info("Inserted assignment operation.");
                                                        }
                                                    }

                                                    // Completes the assignment with the approval flag
                                                    // and comments, then applies the item permissions of
                                                    // the completed activity.
                                                    if (theNeedToCompleteIndicator)
                                                    {
                                                        logger.Info("About to set the license hook.");

                                                        ILicenseHook theLicenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                                                        theProcess.setLicenseHook(theLicenseHook);

                                                        logger.Info("Set the license hook.");

                                                        SVUtility.AddDefaultContextImplementations(theContextX);

                                                        logger.Info("About to complete the assignment.");

                                                        // Completion goes through the process object, which
                                                        // has its license hook set just before.
                                                        theProcess.CompleteAssignment(theContextX, 0, theAssignmentId2, theBooleanApproved, theCommentsToSave);

                                                        logger.Info("Completed the assignment.");
                                                        logger.Info("About to process the item-level permissions.");

                                                        // The activity definition is looked up by the
                                                        // assignment's internal tag, so permissions follow
                                                        // the activity that was just completed.
                                                        WFActivityDef theActivityDef = theProcess.getDefinition().getActivityDef(theWFAssignment.getInternalTag());

                                                        // The moderation status is saved before the
                                                        // permission step and restored after it, per the
                                                        // existing comment below.
                                                        string theCurrentStatus = null;

                                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                        {
                                                            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                                            {
                                                                SPSite theSite = theSiteWebPair.Site;
                                                                SPWeb theWeb2 = theSiteWebPair.Web;

                                                                SPListItem theListItem2 = SVUtility.GetListItem(theProcess.getReferenceId(), theWeb2);

                                                                // It's important to store the current status, because the item permissions need to erase the
                                                                // value and the value needs to be restored, otherwise the item will incorrectly go into a NDR state.

                                                                if (theListItem2["_ModerationStatus"] != null)
                                                                {
                                                                    theCurrentStatus = theListItem2["_ModerationStatus"].ToString();
                                                                }
                                                            }
                                                        });

                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Current Status: {0}", theCurrentStatus);
                                                        }

                                                        // Permissions are applied to the item named by the
                                                        // process's reference id, for the current user.
                                                        SVUtility.ProcessItemPermissions(
                                                            theWeb.Site.ID,
                                                            theWeb.ID,
                                                            new Guid(theReferenceId3.GetListGuid()),
                                                            theReferenceId3.GetItemId(),
                                                            theWeb.CurrentUser.LoginName,
                                                            theWeb.CurrentUser.Name,
                                                            theWeb.CurrentUser.Email,
                                                            theActivityDef);

                                                        // Restore the status, if applicable.

                                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                                        {
                                                            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                                            {
                                                                SPSite theSite = theSiteWebPair.Site;
                                                                SPWeb theWeb2 = theSiteWebPair.Web;

                                                                theWeb2.AllowUnsafeUpdates = true;

                                                                SPListItem theListItem2 = SVUtility.GetListItem(theProcess.getReferenceId(), theWeb2);

                                                                // Restores only when the status changed and the
                                                                // saved value was Approved or Denied; in any other
                                                                // case Update still runs with the status left as it
                                                                // is.
                                                                if (theListItem2["_ModerationStatus"] != null && theListItem2["_ModerationStatus"].ToString() != theCurrentStatus)
                                                                {
                                                                    if (Convert.ToInt32(theCurrentStatus) == (int)SPModerationStatusType.Approved)
                                                                    {
                                                                        theListItem2.ModerationInformation.Status = SPModerationStatusType.Approved;
                                                                    }
                                                                    else if (Convert.ToInt32(theCurrentStatus) == (int)SPModerationStatusType.Denied)
                                                                    {
                                                                        theListItem2.ModerationInformation.Status = SPModerationStatusType.Denied;
                                                                    }

                                                                    theListItem2.Update();
                                                                }
                                                            }
                                                        });

                                                        logger.Info("Processed the item-level permissions.");
                                                    }

                                                    if (timer_logger.IsDebugEnabled)
                                                    {
                                                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "H");
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Applied on every path except an assignment id of 0: the
                                    // stored XML is reloaded and rewritten once more so it
                                    // reflects workflow changes made by this request.
                                    if (theFinalUpdateIndicator)
                                    {
                                        if (timer_logger.IsDebugEnabled)
                                        {
                                            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before final UpdateXml()");
                                        }

                                        // Update the XML a final time because of possible process changes.  Do this because email approvals won't continue the
                                        // transaction.

                                        logger.Info("About to update XML one more time to capture possible process changes from email approvals.");

                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                        {
                                            using (Impl.RemoteInterfaceFactory theRemoteInterfaceFactory = new Impl.RemoteInterfaceFactory())
                                            {
                                                ArrayList theReferenceIdArrayList = new ArrayList();
                                                // A fresh hashtable is created, so this write
                                                // carries only FormXml and the exported fields, not
                                                // AttachmentXml or Title from earlier.
                                                theHashtable = new Hashtable();

                                                theReferenceIdArrayList.Add(theReferenceId);

                                                Object[] theResultArrays = theRemoteInterfaceFactory.Loader.GetFieldValues(theReferenceIdArrayList, theWeb.Site.ID, theWeb.ID, "FormXml");

                                                if (theResultArrays != null && theResultArrays.Length > 0)
                                                {
                                                    IList theResult = (IList)theResultArrays[1];

                                                    // Starts from the stored FormXml rather than the
                                                    // in-memory copy, and passes false where the earlier
                                                    // UpdateXml calls pass true.
                                                    theFormXml = theForm.UpdateXml(theTransactionContext, theWeb.Url, (string)theResult[1], theFormReference, theReferenceId, theCurrentUserName, theCurrentUserLoginName, theCurrentUserEmail, Convert.ToInt32(theCurrentUserID), viewName, theParentProcessId, false, false, true, theAssignmentId2, configurationContext, keyValuePairs);

                                                    theHashtable["FormXml"] = theFormXml;

                                                    // Exported fields are recomputed from the final XML
                                                    // so the columns match what is stored in FormXml.
                                                    ProcessExportedFields(theHashtable, theForm, (string)theHashtable["FormXml"], theExcludeFields);
                                                }

                                                // Final write.

                                                theRemoteInterfaceFactory.Loader.UpdateFieldsSimple(theHashtable, theReferenceId, theWeb.Site.ID, theWeb.ID);
                                            }
                                        });

                                        logger.Info("Updated XML one more time to capture possible process changes from email approvals.");

                                        if (timer_logger.IsDebugEnabled)
                                        {
                                            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After final UpdateXml()");
                                        }
                                    }
                                }
                                else
                                {
                                    // With a delegator, no workflow step runs: an assignment is
                                    // created for the delegator and an email is queued telling
                                    // them the form was completed on their behalf.
                                    logger.Info("BRANCH: There is a delegator.");

                                    string theWebURL = theWeb.Url;

                                    // A separate context wrapper from the web URL, disposed at the
                                    // end of this branch; the assignment and the email entry both
                                    // use its context.
                                    using (ContextWrapper theContextWrapper2 = SVUtility.GetContextWrapper(theWebURL))
                                    {
                                        WFContext theContext2 = theContextWrapper2.GetContext();

                                        string theDelegateAssignmentName = rm.GetString("SharePoint.Page.FillOutFormPage.DelegatorAssignmentName");
                                        string theDelegateAssignmentText = rm.GetString("SharePoint.Page.FillOutFormPage.DelegatorAssignmentDescription");
                                        string theAssignee = theDelegator;
                                        string theSiteGuid = theWeb.Site.ID.ToString();
                                        string theWebGuid = theWeb.ID.ToString();
                                        // Handler class name stored with the assignment together
                                        // with the XML configuration built below.
                                        string theClassName = "ZenteVex.Model.AssignmentHandlerDelegatorImpl";

                                        // Create the handler.

                                        StringWriter theStringWriter = new StringWriter();
                                        // The handler XML holds the site, web and list GUIDs and
                                        // the item id, all taken from the current reference id.
                                        XmlTextWriter theXmlTextWriter = new XmlTextWriter(theStringWriter);

                                        theXmlTextWriter.WriteStartDocument();
                                        theXmlTextWriter.WriteStartElement("AssignmentHandlerDelegatorImpl");
                                        theXmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                                        theXmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                        theXmlTextWriter.WriteElementString("SiteGuid", theSiteGuid);
                                        theXmlTextWriter.WriteElementString("WebGuid", theWebGuid);

                                        ReferenceId theReferenceId2 = new ReferenceId(theReferenceId);
                                        string theListGuid = theReferenceId2.GetListGuid();

                                        theXmlTextWriter.WriteElementString("ListGuid", theListGuid);
                                        theXmlTextWriter.WriteElementString("ItemId", theReferenceId2.GetItemId().ToString());
                                        theXmlTextWriter.WriteEndElement();
                                        theXmlTextWriter.WriteEndDocument();
                                        theXmlTextWriter.Close();

                                        string theXml = theStringWriter.ToString();

                                        // Assigned now in UTC; due and completed dates use
                                        // DateTime.MinValue for "not set".
                                        DateTime theAssignedDate = DateTime.UtcNow;
                                        DateTime theDueDate = DateTime.MinValue;
                                        DateTime theCompletedDate = DateTime.MinValue;

                                        logger.Info("About to store the SVAssignment.");

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Name: {0}", theDelegateAssignmentName);
                                            logger.Debug("Description: {0}", theDelegateAssignmentText);
                                            logger.Debug("Site GUID: {0}", theSiteGuid);
                                            logger.Debug("Web GUID: {0}", theWebGuid);
                                            logger.Debug("ReferenceId: {0}", theReferenceId);
                                            logger.Debug("Assigned Date: {0}", theAssignedDate);
                                            logger.Debug("Due Date: {0}", theDueDate);
                                            logger.Debug("Completed Date: {0}", theCompletedDate);
                                            logger.Debug("Assignee: {0}", theAssignee);
                                            logger.Debug("Assembly Name: {0}", SVCoreUtility.ZenteVexAssemblyName);
                                            logger.Debug("Class Name: {0}", theClassName);
                                            logger.Debug("Handler: {0}", theXml);
                                        }

                                        // The assignment is assigned to the delegator, with the
                                        // handler assembly, class and XML built above.
                                        ZenteVex.Model.Assignment theDelegateAssignment = new ZenteVex.Model.Assignment(theDelegateAssignmentName, theDelegateAssignmentText, theSiteGuid, theWebGuid, theReferenceId, theAssignedDate, theDueDate, theCompletedDate, 2, theAssignee, SVCoreUtility.ZenteVexAssemblyName, theClassName, theXml);
                                        theDelegateAssignment.Store(theContext2);

                                        // The email body template comes from the list-scoped
                                        // FormDelegateAssignedMessage setting; the built-in text
                                        // is used when it is empty.
                                        string theDelegateAssignmentMessage = theConfig.GetValue("FormDelegateAssignedMessage", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theListGuid);

                                        if (theDelegateAssignmentMessage == null || theDelegateAssignmentMessage.Length == 0)
                                        {
                                            theDelegateAssignmentMessage = "\r\nA form has been completed on your behalf, [$Activity.Actor].\r\n\r\nInstructions:\r\n\r\nPlease review the form for correctness and then \"Save and Route\" the form.\r\n";
                                        }

                                        // Starts with the current user's email and switches to the
                                        // delegator's address only if the delegator resolves to a
                                        // user of this web.
                                        string theDestinationEmail = theCurrentUserEmail;

                                        SVCoreUtility.RunWithElevatedPrivileges(delegate ()
                                        {
                                            SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb);
                                            ISVUser theUser = theUserCollection.GetByUserName(theAssignee);

                                            if (theUser != null)
                                            {
                                                theDestinationEmail = theUser.Email;
                                            }
                                        });

                                        // Send the email message.

                                        theDelegateAssignmentMessage = theDelegateAssignment.GetEmailMessage(theWeb.Url, theDelegateAssignmentMessage);

                                        // The template has already been passed through the
                                        // assignment's GetEmailMessage for this web URL; its
                                        // result is the body of the queued email.
                                        StringWriter theStringWriter2 = new StringWriter();
                                        XmlTextWriter theXmlTextWriter2 = new XmlTextWriter(theStringWriter2);

                                        theXmlTextWriter2.WriteStartDocument();
                                        theXmlTextWriter2.WriteStartElement("SendEmailExecutor");
                                        theXmlTextWriter2.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                                        theXmlTextWriter2.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                        // Server, sender, host and relative URL come from the
                                        // workflow context; subject, body and recipient come from
                                        // this request.
                                        theXmlTextWriter2.WriteElementString("Server", theContext2.getPop3Server());
                                        theXmlTextWriter2.WriteElementString("To", theDestinationEmail);
                                        theXmlTextWriter2.WriteElementString("From", theContext2.getNotifySender());
                                        theXmlTextWriter2.WriteElementString("Subject", "Form Completed");
                                        theXmlTextWriter2.WriteElementString("Body", theDelegateAssignmentMessage);
                                        theXmlTextWriter2.WriteElementString("Attachment", "");
                                        theXmlTextWriter2.WriteElementString("FormView", "");
                                        theXmlTextWriter2.WriteElementString("IncludeAttachments", "false");
                                        theXmlTextWriter2.WriteElementString("Format", "");
                                        theXmlTextWriter2.WriteElementString("HostName", theContext2.getHost());
                                        theXmlTextWriter2.WriteElementString("RelativeUrl", theContext2.getServerRelativeUrl());
                                        theXmlTextWriter2.WriteEndElement();
                                        theXmlTextWriter2.WriteEndDocument();
                                        theXmlTextWriter2.Close();

                                        string theEmailXml = theStringWriter2.ToString();

                                        // The service entry uses the workflow context's connection
                                        // and transaction, so it is written alongside the
                                        // delegator assignment.
                                        SVServiceContext theContext3 = new SVServiceContext(theContext2.getConn(), theContext2.getTransaction());
                                        SVServiceUtility.InsertServiceEntry(theContext3, DateTime.Now, "sendemail", theEmailXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.SendEmailExecutor", 0);
                                    }
                                }
                            }
                            else if (keyValuePairs.GetValue("ButtonId") != null && keyValuePairs.GetValue("ButtonId").Length > 0)
                            {
                                // A plain save that came from a form button may run that button's
                                // plug-in after the form is stored.
                                logger.Info("BRANCH: ButtonId is non-null.");

                                // We've got a button, so let's process it.

                                string theButtonId = keyValuePairs.GetValue("ButtonId");

                                FormZombie theFormZombie = this.form.GetFormZombie(viewName);

                                foreach (Hashtable theButtonItem in theFormZombie.ButtonControls)
                                {
                                    string theSubmitType = SVUtility.SafeToString((string)theButtonItem["SubmitType"]);

                                    // Only a button whose id matches and whose SubmitType is "6"
                                    // is handled; the loop stops at the first such button.
                                    if (theButtonId.Equals(theButtonItem["ButtonId"]) && theSubmitType == "6")
                                    {
                                        logger.Info("BRANCH: Button ID matches and the submit type is embedded plug-in.");

                                        string theSetActions = SVUtility.SafeToString((string)theButtonItem["SetActions"]);

                                        if (theSetActions != null && theSetActions.Length > 0)
                                        {
                                            logger.Info("BRANCH: Set Actions is non-null.");

                                            // SetActions is a comma-separated list of key=value
                                            // pairs: "PluginName=Audit,level=2,mode=x" gives the
                                            // plug-in "Audit" and the arguments "level=2,mode=x".
                                            string[] theStringArray = theSetActions.Split(',');
                                            string thePluginName = null;
                                            string theArgumentList = "";

                                            for (int i = 0; i < theStringArray.Length; ++i)
                                            {
                                                string theString = theStringArray[i];
                                                int theIndex = theString.IndexOf("=");

                                                // Entries without "=" or starting with "=" are
                                                // dropped, and the PluginName entry itself is not
                                                // copied into the arguments.
                                                if (theIndex > 0)
                                                {
                                                    string theKeyString = theString.Substring(0, theIndex);
                                                    string theValueString = theString.Substring(theIndex + 1);

                                                    if ("PluginName".Equals(theKeyString) == true)
                                                    {
                                                        thePluginName = theValueString;
                                                    }
                                                    else
                                                    {
                                                        if (theArgumentList.Length > 0)
                                                        {
                                                            theArgumentList += ",";
                                                        }

                                                        theArgumentList += theString;
                                                    }
                                                }
                                            }

                                            if (thePluginName != null)
                                            {
                                                logger.Info("BRANCH: Plug-in name was non-null.");

                                                string theLocalPluginName = thePluginName;

                                                // The plug-in gets the reference id being returned,
                                                // the request's AssignmentId and the current form
                                                // XML.
                                                IWFPluginAction theIWFPluginAction = this.GetPlugin(theLocalPluginName, theReferenceIdOut, keyValuePairs.GetValue("AssignmentId"), theFormXml);
                                                theIWFPluginAction.arguments = theArgumentList;
                                                bool theResult = theIWFPluginAction.OnWorkFlowEvent();

                                                // A false result from the plain call triggers a
                                                // second call that passes the form XML.
                                                if (theResult == false)
                                                {
                                                    logger.Info("BRANCH: Plug-in return was false.");

                                                    // Update the XML.

                                                    string theXmlPayload = theFormXml;
                                                    theIWFPluginAction.OnWorkFlowEvent(theXmlPayload);
                                                }
                                            }
                                            else
                                            {
                                                logger.Info("BRANCH: Embedded plug-in was specified but no plug-in name was specified.");
                                            }
                                        }

                                        // Stops after the first matching button, even if it named
                                        // no plug-in.
                                        break;
                                    }
                                }
                            }
                        }

                        // Web calls redirect after the postback unless the page is asynchronous; a
                        // "save" redirects even when asynchronous.
                        if (calledFromWeb && (async == false || theOperation == "save"))
                        {
                            // %REFERENCEID% in the return page is replaced by the returned
                            // reference id, for example the new item's ids for a first save.
                            formReturnPage = formReturnPage.Replace("%REFERENCEID%", theReferenceIdOut);

                            String theRedirect = this.GetRedirect(keyValuePairs.GetValue("Source"), formReturnPage, theWeb.Url, calledFromWeb, false);
                            SVUtility.DoRedirect(theRedirect);
                        }
                    }
                    else
                    {
                        // First load: nothing is saved; the code only decides whether the task is
                        // an approval, false unless an activity definition says otherwise.
                        this.isApproval = false;

                        try
                        {
                            WFContext theContext2 = theContextWrapper.GetContext();

                            WFAssignment theAssignmentX = this.assignment;

                            if (theAssignmentX != null)
                            {
                                // A review date of DateTime.MinValue means the assignment has
                                // never been opened, so the first view records the UTC time and
                                // later views leave it unchanged.
                                if (theAssignmentX.getReviewDate() == DateTime.MinValue)
                                {
                                    theAssignmentX.setReviewDate(DateTime.UtcNow);
                                    theAssignmentX.store(theContext2);
                                }

                                WFProcess theProcess = theAssignmentX.getProcess();
                                WFActivityDef theActivityDef = theProcess.getDefinition().getActivityDef(theAssignmentX.getInternalTag());

                                if (theActivityDef != null)
                                {
                                    // isApproval is true only when the assignment's activity
                                    // definition is of the Approval type.
                                    this.isApproval = theActivityDef.getType() == WFActivityType.Approval;

                                    if (logger.IsDebugEnabled)
                                    {
                                        if (isApproval)
                                        {
                                            logger.Debug("The task type is an approval.");
                                        }
                                        else
                                        {
                                            logger.Debug("The task type is activity.");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception theException)
                        {
                            logger.Error("Exception thrown: {0}", theException.ToString());

                            throw theException;
                        }
                    }

                    if (timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "At exit ProcessFormLoad()");
                    }

                }
            }
            catch (System.Threading.ThreadAbortException theException)
            {
                // A thread abort ends the request here, so this handler logs, stops the timer and
                // writes the trace exit itself before rethrowing, because the exit code after the
                // try is never reached.
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Thread aborted (continuing): {0}", theException.ToString());
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Reference ID Out: {0}", theReferenceIdOut);
                }

                if (timer_logger.IsDebugEnabled)
                {
                    SVTimerManager.Stop();
                }

                trace_logger.Exiting();
                throw theException;
            }
            catch (Exception theException)
            {
                // Every other exception is logged once here and rethrown to the caller.
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                // Runs on every exit, including aborts and exceptions, so the transaction context
                // shared by all the steps above is always disposed.
                if (theTransactionContext != null)
                {
                    theTransactionContext.Dispose();
                }
            }

            // Reached only when the try block completes normally; the timer stop and trace exit
            // here mirror those in the thread-abort handler.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Reference ID Out: {0}", theReferenceIdOut);
            }

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
            return theReferenceIdOut;
        }
    }
}
