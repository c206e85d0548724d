/*
 * Drives the form page's request lifecycle. Page_PreInit picks a master page from configuration
 * and request overrides. OnInit wires the Load and Unload handlers and sets the configuration
 * context. Page_Load checks access, sets the title and creates a per-request temp directory for
 * uploads. It then builds the key/value collection with current user details and either processes
 * the form inline or queues BackgroundProcessFormLoad and redirects. File-upload postbacks go to
 * HandleAttachments instead, which takes a lock per reference id and promotes the attachments
 * under elevated privileges.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Thinktecture.Tools.Web.Services.DynamicProxy;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// Code behind partial class for FillOutFormPage.aspx.
    /// </summary>
    public partial class FillOutFormPage : ZenteVex.SharePoint.Page.AssignmentPageCommon
    {
        #region Static Fields

        /// <summary>
        /// Static, so one table is shared by every request to this page in the application domain.
        /// HandleAttachments takes a lock object from it per reference id, so concurrent uploads
        /// for the same item run one at a time. GetSynchronizationTable returns this same instance.
        /// </summary>
        private static ZenteVex.Core.SynchronizationTable syncTable = new ZenteVex.Core.SynchronizationTable();

        /// <summary>
        /// The logger name comes from the declaring type through reflection, so the logging
        /// category follows the class. The two loggers below add a prefix to the same name so that
        /// each can be switched on separately.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// When this logger has debug enabled, Page_Load starts SVTimerManager on entry, stops it
        /// on normal completion and logs the collected performance data.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Looks up user-facing text by key, such as the form titles and error messages.
        /// Page_Load's general catch also compares exception messages to one of these strings to
        /// pick redirect or rethrow.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        #endregion

        #region Methods

        #region private static

        /// <summary>
        /// Method invoked in a background thread to handle the processing of the form.
        ///
        /// Note that this is a static method, and it protects the "this" pointer
        /// since the actual processing is invoked on the FillOutFormPage argument.
        /// </summary>
        /// <param name="o" type="object">Underlying FillOutFormPage</param>
        private static void BackgroundProcessFormLoad(object o)
        {
            // Runs on a thread pool thread queued by Page_Load after the request has been
            // answered. It reads only fields that Page_Load set on the page before queuing:
            // keyValuePairCollection, backgroundSiteWebPair, attachmentFiles, tempDirectory.
            trace_logger.Entering();
            // The state object passed to QueueUserWorkItem is the page instance itself, so this
            // cast always matches the queued argument.
            FillOutFormPage formPage = (FillOutFormPage) o;
            try {

                /// <remarks>
                /// Process the form.
                /// </remarks>
                formPage.ProcessFormLoad(formPage.keyValuePairCollection, formPage.IsPostBack, true, formPage.backgroundSiteWebPair.Web, formPage.attachmentFiles);

            } catch (System.Exception ex) {
                // The exception is logged before it leaves the thread. The finally block below
                // still runs first, so cleanup happens on failure as well as success.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            } finally {
                // This pair was opened by Page_Load for this thread, because the request's own web
                // is disposed when the request ends. Disposing it here releases it whatever the
                // outcome.
                formPage.backgroundSiteWebPair.Dispose();
                // The directory holds the saved uploads and any copied attachments for this one
                // request, so the whole tree is deleted recursively once processing is over.
                if (Directory.Exists(formPage.tempDirectory)) {
                    Directory.Delete(formPage.tempDirectory, true);
                }

                /// If our background form processing registry knows about this assignment ID,
                /// remove it.
                if (formPage.keyValuePairCollection.GetValue("AssignmentId") != null) {
                    // Undoes the Add that Page_Load made before queuing, so later accesses to the
                    // list no longer treat this assignment as busy.
                    BackgroundFormProcessingRegistry.GetInstance().Remove(formPage.keyValuePairCollection.GetValue("AssignmentId"));
                }
            }

            // Reached only when ProcessFormLoad completed without throwing.
            trace_logger.Exiting();
        }

        #endregion

        #region private

        /// <summary>
        /// Handle Unloading of page.
        /// </summary>
        private void Page_Unload(object sender, System.EventArgs ev)
        {
            // transactionContext is not set in this file; it is disposed only when something gave
            // it a value during the request.
            if (transactionContext != null) {
                transactionContext.Dispose();
            }
        }

        /// <summary>
        /// This method is the entry point for all requests for one of our forms.
        /// </summary>
        /// <param name="sender" type="object">Sender of event.</param>
        /// <param name="ev" type="System.EventArgs">Event.</param>
        /// <remarks>
        /// This method is the entry point for loading forms.  Forms are loading in one of two fashions:
        /// (a) Through the use of a POST, usually done automatically by the browser when submitting information, or
        /// (b) Through the use of the zentevex redirection page with a series of GET parameters.
        ///
        /// When loading a form from a POST, you will have the form fields in the body of the HTTP event.
        /// To correctly determine the identity of the original workflow, you may look at the workflow GUID
        /// and instance ID fields.
        ///
        /// When loading a form using the zentevex redirection page, you will have to events: the original
        /// GET (by the InfoPath user agent), as well as a POST by the InfoPath user agent.  You should
        /// only process the GET request for zentevex workflows; once you have handled the GET you
        /// can invoke the InfoPath user agent at this page with "fill_out_form.zentevex.aspx"
        /// and this method will be called a second time with a POST.  During the GET, all of your form
        /// field elements are automatically added to the HTTP request as form fields.  During the subsequent
        /// POST, you will have those fields present as well as those identified in the first (or third) bullet
        /// above.
        /// </remarks>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            // The timer, if started, is stopped only on the normal path at the end of the try
            // block. The error branches leave it running.
            trace_logger.Entering();
            try {
                if (timer_logger.IsDebugEnabled) {
                    SVTimerManager.Initialize();
                    SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);
                }

                // Debug level only: logs the URL, the raw request body decoded as ASCII, and the
                // login name of the current user.
                if (logger.IsDebugEnabled) {
                    SVUtility.SetupLoggerMDC(logger);
                    logger.Debug("Url: " + this.Request.Url);
                    Stream stream = this.Request.InputStream;
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int) stream.Length);
                    string requestContents = System.Text.Encoding.ASCII.GetString(bytes);
                    logger.Debug("Request Contents:\r\n" + requestContents);

                    logger.Debug("Current user: {0}", SPControl.GetContextWeb(this.Context).CurrentUser.LoginName);
                }

                // A file-upload postback skips all form processing. HandleAttachments ends with
                // its own redirect, so nothing after this point runs for it.
                if ((IsPostBack) && (Request["operation"] == "fileupload")) {
                    HandleAttachments();
                    return;
                }

                // The page's web field is kept for later steps: the asynchronous redirect URL and
                // the inline ProcessFormLoad call both use it.
                web = SPControl.GetContextWeb(this.Context);
                SPWeb theWeb = web;

                // The SVLibraryName request value selects the list. The list's ID is passed to
                // every per-list configuration lookup below.
                string listName = Request["SVLibraryName"];
                SPList list = theWeb.Lists[listName];

                // Each GetValue call below passes a key, a fallback value such as "false", "yes"
                // or "no", and the site, web and list IDs.
                ZenteVex.Core.IConfigurationFactory configFactory = (ZenteVex.Core.IConfigurationFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
                ZenteVex.SVCore.SVConfigurationContext theConfigurationContext = new ZenteVex.SVCore.SVConfigurationContext(theWeb.Url);
                ZenteVex.Core.IConfiguration configuration = configFactory.GetConfiguration(theConfigurationContext);

                // Viewing a saved item means a reference id is present with no assignment id. The
                // item is fetched as the current user without elevation, so a user who cannot read
                // it makes GetItemById throw.
                if (Request["ReferenceId"] != null && Request["ReferenceId"].Length > 0) {
                    if (Request["AssignmentId"] == null || Request["AssignmentId"].Length == 0) {
                        ReferenceId referenceId = new ReferenceId(Request["ReferenceId"]);

                        try {
                            list.GetItemById(referenceId.GetItemId());
                        } catch (Exception ex) {
                            logger.Warn(ex.ToString());
                            // The exception from GetItemById is wrapped with its message. It
                            // reaches the general catch at the end, where it is logged and
                            // rethrown unless its text matches the not-active resource string.
                            throw new System.Exception("Accses Denied. <br/>" + ex.Message);
                        }
                        // If we get to here we are executing as the current user with no elevated privileges.
                    }
                }

                /// Should the owner of a saved item be validated?
                string validateListItemOwner = configuration.GetValue("ValidateListItemOwner", "false", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString());
                // Owner validation applies only when configured, on a postback that is not a
                // cancel, with a reference id and no assignment id. The check runs elevated so the
                // item can be read whatever the user's own rights are.
                if (SVUtility.IsAffirmative(validateListItemOwner) && IsPostBack && Request["operation"] != "cancel" && Request["ReferenceId"] != null && Request["ReferenceId"].Length > 0) {
                    if (Request["AssignmentId"] == null || Request["AssignmentId"].Length == 0) {
                        SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(
                            delegate () {
                                // Opens a separate site/web pair under the elevated identity. The
                                // using block disposes it even when the owner check throws.
                                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID)) {
                                    SPWeb theLocalWeb = theSiteWebPair.Web;

                                    SPListItem item = SVUtility.GetListItem(Request["ReferenceId"], theLocalWeb);
                                    string author = (string) item["Author"];
                                    if ((author != null) && !author.Equals("")) {
                                        string strippedAuthor = SVUtility.StripName(author);
                                        // theWeb comes from the request, so CurrentUser is the
                                        // real user and not the elevated account. The stripped
                                        // Author value must equal the user's numeric ID as text;
                                        // for user ID 12 it must be exactly "12".
                                        if (!strippedAuthor.Equals(theWeb.CurrentUser.ID.ToString())) {
                                            logger.Warn("Non-owner is trying to operate on a saved item.");
                                            // The message is built from a resource format string
                                            // with the login name and the raw Author field value.
                                            string msg = string.Format(rm.GetString("FillOutForm.ValidateOwnerError"), theWeb.CurrentUser.LoginName, item["Author"]);
                                            throw new System.Exception(msg);
                                        }
                                    }
                                }
                            }
                        ));
                    }
                }

                /// Build a title for the form.
                string formTitleType = configuration.GetValue("FormTitleType", "default", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString());

                // Compared in lower case, so "FormName" or "CUSTOM" in configuration also match. A
                // custom title comes from the FormTitle setting, falling back to an empty string.
                switch (formTitleType.ToLower()) {
                        case "formname":
                            this.title = list.Title;
                            break;
                        case "custom":
                            this.title = configuration.GetValue("FormTitle", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString());
                            break;
                        default:
                            // In the default case, a reference id with a missing AssignmentId
                            // parameter gets the view title. An empty but present AssignmentId
                            // gets the complete title.
                            if (Request["ReferenceId"] != null && Request["AssignmentId"] == null) {
                                this.title = rm.GetString("FillOutForm.ViewForm");
                            } else {
                                this.title = rm.GetString("FillOutForm.CompleteForm");
                            }
                            break;
                }

                /// Should we activate the background form processing?
                this.formProcessingPage = SVUtility.IsAffirmative(configuration.GetValue("FormProcessingPage", "yes", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString()));

                /// Locate the temp directory that will store promoted attachments prior to loading in
                /// separate thread.
                string theTempDirectory = null;
                // Autosave builds an absolute return URL by swapping this page's file name for the
                // autosave page and leaving a %REFERENCEID% placeholder. For library "Docs" the
                // tail becomes
                // "zentevex.autosave.aspx?SVLibraryName=Docs&SVReferenceId=%REFERENCEID%". async
                // is not set in this branch.
                if (Request["autosave"] == "1") {
                    formReturnPage = theWeb.Url + Request.FilePath;
                    formReturnPage = formReturnPage.Replace("fill_out_form.zentevex.aspx", "zentevex.autosave.aspx?SVLibraryName=" + Request["SVLibraryName"] + "&SVReferenceId=%REFERENCEID%");
                } else {
                    // For a non-autosave postback, BackgroundFormProcessing (fallback "no")
                    // decides whether the form is processed on a background thread, and
                    // FormReturnPage sets the redirect target.
                    if (IsPostBack) {
                        this.async = SVUtility.IsAffirmative(configuration.GetValue("BackgroundFormProcessing", "no", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString()));
                        this.formReturnPage = configuration.GetValue("FormReturnPage", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString());
                    }
                }
                // The directory is made for every request, GET included. A fresh GUID folder under
                // "attachments" keeps the files of concurrent requests apart, and also keeps
                // same-named uploads from different requests apart.
                theTempDirectory = configuration.GetValue("TempDirectory");
                if (theTempDirectory == null || theTempDirectory.Length == 0) {
                    theTempDirectory = "\\Program Files\\ZenteVex\\temp";
                }
                theTempDirectory = theTempDirectory + "\\attachments\\" + System.Guid.NewGuid().ToString();
                logger.Info("About to create the temporary directory.");
                if (logger.IsDebugEnabled) {
                    logger.Debug("Directory: {0}", theTempDirectory);
                }
                // CreateDirectory also creates any missing parent folders, so the configured or
                // fallback base need not exist yet.
                Directory.CreateDirectory(theTempDirectory);
                logger.Info("Created the temporary directory.");
                this.tempDirectory = theTempDirectory;

                /** If current request is a postback - refered by 'View' or 'Submit' of infoPath Forms then the
                    "operation" node must exist
                **/
                if ((IsPostBack) && (this.async == true) && (Request["Operation"] != "cancel") && (Request["Operation"] != "save")) {
                    // The background path applies only to postbacks with async enabled whose
                    // operation is neither cancel nor save. Every other request falls to the
                    // inline branch below.
                    logger.Info("About to copy the attached files to the temporary directory.");
                    ArrayList theAttachmentFiles = new System.Collections.ArrayList();
                    HttpFileCollection theFiles = Request.Files;
                    Hashtable newKeyValuePairs = new Hashtable();
                    SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(
                        delegate ()  {
                            // Skips empty or nameless uploads. A FileName may carry a client path
                            // with either separator, so it is cut after the last "/" and then
                            // after the last "\"; "C:\docs\a.pdf" becomes "a.pdf".
                            for (int i = 0; i < theFiles.Count; i++) {
                                HttpPostedFile postedFile = theFiles[i];
                                if ((postedFile == null) || (postedFile.ContentLength == 0)) {
                                    continue;
                                }

                                if (postedFile.FileName == null || postedFile.FileName == "") {
                                    continue;
                                }

                                string filename = postedFile.FileName;
                                int slash;
                                if ((slash = filename.LastIndexOf("/")) != -1) {
                                    filename = filename.Substring(slash + 1);
                                }
                                if ((slash = filename.LastIndexOf("\\")) != -1) {
                                    filename = filename.Substring(slash + 1);
                                }

                                string newFilename = theTempDirectory + "\\" + filename;
                                logger.Debug("newFilename: {0}", newFilename);
                                // SaveAs runs inside the elevated delegate, so the file is written
                                // under the elevated identity rather than the user's.
                                postedFile.SaveAs(newFilename);
                                theAttachmentFiles.Add(newFilename);
                            }
                            // The copier gets the page, the temp directory and the web, together
                            // with both collections. Its new key/value pairs are merged into the
                            // request values below.
                            new ExistingAttachmentCopier { pageScope = new PageScope { page = this, theTempDirectory = theTempDirectory, theWeb = theWeb }, theNewKeyValuePairs = newKeyValuePairs, theAttachmentFiles = theAttachmentFiles }.CopyExistingAttachments();
                        }
                    ));
                    // Stored on the page because BackgroundProcessFormLoad passes this list to
                    // ProcessFormLoad after the request has finished.
                    this.attachmentFiles = theAttachmentFiles;
                    logger.Info("Copied the attached files to the temporary directory.");

                    /// Obtain the context.
                    KeyValuePairCollectionHashtableImpl keyValuePairs = new KeyValuePairCollectionHashtableImpl(new ZenteVex.SharePoint.Impl.KeyValuePairCollectionWebImpl(Request));
                    // Stored on the page for the background thread, which reads it and also uses
                    // its AssignmentId to clear the registry entry.
                    this.keyValuePairCollection = keyValuePairs;
                    logger.Info("About to copy the new key/value pairs to the main key/value pair collection.");
                    // Copier values are set after the request values are loaded, so for a shared
                    // key the copier's value is the last one set.
                    foreach (string key in newKeyValuePairs.Keys) {
                        keyValuePairs.SetValue(key, (string) newKeyValuePairs[key]);
                    }
                    logger.Info("Copied the new key/value pairs to the main key/value pair collection.");

                    /// Obtain the current user information and add to the names.

                    try {
                        // User details are best effort. Any failure is logged as a warning and
                        // processing goes on without them. Unlike the inline branch, this one sets
                        // no user agent or locale.
                        logger.Info("About to explicitly set the current user information, if appropriate.");
                        if ((this.Context != null) && (SPControl.GetContextWeb(this.Context) != null) && (SPControl.GetContextWeb(this.Context).CurrentUser != null)) {
                            SPUser user = SPControl.GetContextWeb(this.Context).CurrentUser;

                            if (logger.IsDebugEnabled) {
                                logger.Debug("About to set CurrentUserName to: {0}", ((SPPrincipal) user).Name);
                                logger.Debug("About to set CurrentUserID to: {0}", ((SPMember) user).ID);
                                logger.Debug("About to set CurrentUserLoginName to: {0}", ((SPPrincipal) user).LoginName);
                                logger.Debug("About to set CurrentUserEmail to: {0}", user.Email);
                            }

                            keyValuePairs.SetValue("CurrentUserName", ((SPPrincipal) user).Name);
                            keyValuePairs.SetValue("CurrentUserID", ((SPMember) user).ID.ToString());
                            keyValuePairs.SetValue("CurrentUserLoginName", ((SPPrincipal) user).LoginName);
                            keyValuePairs.SetValue("CurrentUserEmail", user.Email);
                        }
                        logger.Info("Set the current user information");
                    } catch (System.Exception ex) {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }

                    // The registry entry is removed by BackgroundProcessFormLoad in its finally
                    // block once processing ends.
                    if (Request["AssignmentId"] != null) {

                        /// Note that we are now processing an assignment ID so that later accesses
                        /// to the list will popup a busy window concerning this assignment.
                        BackgroundFormProcessingRegistry.GetInstance().Add(Request["AssignmentId"]);
                    }

                    /// Invoke background thread to load form.  The user will be presented with a success
                    /// page, so this must happen later (i.e., when getItem or getForm are called or via a
                    /// get next task or a tasklist invalidation.  The request's web is disposed when the request
                    /// ends, so the background thread works on a web of its own, opened here for the same user.
                    this.backgroundSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID);
                    // Every field the worker reads, including backgroundSiteWebPair opened just
                    // above, must be set before this call, because the worker may start at once.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(FillOutFormPage.BackgroundProcessFormLoad), this);

                    /// Perform the redirect.
                    string Source = this.GetRedirect(Request["Source"],
                                    this.formReturnPage,
                                    web.Url, true, false);

                    // The user gets the redirect right away while the form is still being
                    // processed in the background.
                    ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(Source);
                } else {
                    // Inline path: GET requests, cancel or save operations, autosave, or postbacks
                    // with background processing off. Uploads are saved the same way as in the
                    // background branch.
                    Hashtable newKeyValuePairs = new Hashtable();
                    ArrayList theAttachmentFiles = new ArrayList();
                    SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(
                        delegate ()  {
                            HttpFileCollection theFiles = Request.Files;
                            for (int i = 0; i < theFiles.Count; i++) {
                                HttpPostedFile postedFile = theFiles[i];
                                if ((postedFile == null) || (postedFile.ContentLength == 0)) {
                                    continue;
                                }

                                if (postedFile.FileName == null || postedFile.FileName == "") {
                                    continue;
                                }

                                string filename = postedFile.FileName;
                                int slash;
                                if ((slash = filename.LastIndexOf("/")) != -1) {
                                    filename = filename.Substring(slash + 1);
                                }
                                if ((slash = filename.LastIndexOf("\\")) != -1) {
                                    filename = filename.Substring(slash + 1);
                                }

                                string newFilename = theTempDirectory + "\\" + filename;
                                logger.Debug("newFilename: {0}", newFilename);
                                postedFile.SaveAs(newFilename);
                                theAttachmentFiles.Add(newFilename);
                            }
                            new ExistingAttachmentCopier { pageScope = new PageScope { page = this, theTempDirectory = theTempDirectory, theWeb = theWeb }, theNewKeyValuePairs = newKeyValuePairs, theAttachmentFiles = theAttachmentFiles }.CopyExistingAttachments();
                        }
                    ));

                    // Unlike the background branch, this collection is local and is passed to
                    // ProcessFormLoad directly instead of through a page field.
                    KeyValuePairCollectionHashtableImpl keyValuePairs = new KeyValuePairCollectionHashtableImpl(new ZenteVex.SharePoint.Impl.KeyValuePairCollectionWebImpl(Request));
                    logger.Info("About to copy the new key/value pairs to the main key/value pair collection.");
                    foreach (string key in newKeyValuePairs.Keys) {
                        keyValuePairs.SetValue(key, (string) newKeyValuePairs[key]);
                    }
                    logger.Info("Copied the new key/value pairs to the main key/value pair collection.");

                    // Only the inline branch records the browser's user agent string.
                    keyValuePairs.SetValue("CurrentUserAgent", Request.UserAgent);

                    try {
                        logger.Info("About to explicitly set the current user information, if appropriate.");
                        if ((this.Context != null) && (SPControl.GetContextWeb(this.Context) != null) && (SPControl.GetContextWeb(this.Context).CurrentUser != null)) {
                            SPWeb currentWeb = SPControl.GetContextWeb(this.Context);
                            SPUser user = currentWeb.CurrentUser;

                            if (logger.IsDebugEnabled) {
                                logger.Debug("About to set CurrentUserName to: {0}", ((SPPrincipal) user).Name);
                                logger.Debug("About to set CurrentUserID to: {0}", ((SPMember) user).ID);
                                logger.Debug("About to set CurrentUserLoginName to: {0}", ((SPPrincipal) user).LoginName);
                                logger.Debug("About to set CurrentUserEmail to: {0}", user.Email);
                            }

                            keyValuePairs.SetValue("CurrentUserName", ((SPPrincipal) user).Name);
                            keyValuePairs.SetValue("CurrentUserID", ((SPMember) user).ID.ToString());
                            keyValuePairs.SetValue("CurrentUserLoginName", ((SPPrincipal) user).LoginName);
                            keyValuePairs.SetValue("CurrentUserEmail", user.Email);

                            // The locale ID is taken from the user's regional settings when
                            // present, otherwise from the web's.
                            if (user.RegionalSettings != null)
                                keyValuePairs.SetValue("CurrentUserLocaleID", user.RegionalSettings.LocaleId.ToString());
                            else
                                keyValuePairs.SetValue("CurrentUserLocaleID", currentWeb.RegionalSettings.LocaleId.ToString());
                        }
                        logger.Info("Set the current user information");
                    } catch (System.Exception ex) {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }

                    // Processing runs on the request thread. The attachment argument is null here,
                    // unlike the background call, which passes the saved file list.
                    ProcessFormLoad(keyValuePairs, IsPostBack, true, web, null);

                    // Each saved upload and copied file is deleted after processing; a file
                    // already gone is skipped.
                    foreach (string file in theAttachmentFiles) {
                        if (File.Exists(file)) {
                            File.Delete(file);
                        }
                    }
                }
                // Reached only when nothing threw. The catch blocks below neither stop the timer
                // nor log its data.
                if (timer_logger.IsDebugEnabled) {
                    SVTimerManager.Stop();
                    timer_logger.Debug("Performance Data: {0}", SVTimerManager.GetPerformanceData());
                }
            } catch (ZenteVex.SharePoint.Impl.NoProcessDefinitionsException ex) {
                // Missing process definitions are not treated as a failure: the user is redirected
                // to the error page with the Source value and the exception message in the query
                // string.
                logger.Debug("Exception thrown (returning error - continuing): {0}", ex.ToString());

                string wsUrl = "";
                // The server-relative web URL loses any trailing slash before "/_layouts" is
                // appended, and the result is encoded with UrlEncodeAsUrl.
                string Source = SPEncode.UrlEncodeAsUrl(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(this.Context).ServerRelativeUrl.TrimEnd('/') + "/_layouts" + wsUrl +
                                "/error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" + ex.Message);
                ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(Source);
            } catch (System.Threading.ThreadAbortException ex) {
                // Caught ahead of the general handler so that a thread abort is neither logged as
                // an error nor turned into a redirect; it is logged at debug only.
                if (logger.IsDebugEnabled) {
                    logger.Debug("Thread aborted (continuing): {0}", ex.ToString());
                }
                trace_logger.Exiting();
                throw ex;
            } catch (System.Exception ex) {
                // Only an exception whose message equals the AssignmentNotActive resource text
                // leads to the error page. Every other exception, including the access-denied and
                // owner errors raised above, is logged and rethrown.
                if (ex.Message.Equals(rm.GetString("Common.AssignmentNotActive"))) {
                    logger.Debug("Exception thrown (returning error - continuing): {0}", ex.ToString());

                    /// Redirect.
                    string wsUrl = "";
                    string Source = SPEncode.UrlEncodeAsUrl(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(this.Context).ServerRelativeUrl.TrimEnd('/') + "/_layouts" + wsUrl +
                                    "/error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" + ex.Message);
                    ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(Source);
                } else {
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    throw ex;
                }
            }

            trace_logger.Exiting();
        }

            /// <summary>
            /// Handle page initialization.
            /// </summary>
            /// <param name="e" type="EventArgs">Parameters.</param>
            protected override void OnInit(EventArgs e) {
                // InitializeComponent adds the Load and Unload handlers before base.OnInit. The
                // configuration context built here from the context web URL can later be replaced
                // through SetConfigurationContext.
                InitializeComponent();
                configurationContext = new ZenteVex.SVCore.SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
                base.OnInit(e);
            }

            /// <summary>
            /// In the ASP.NET Web Parts model the configuration is usually tied to the Web part and
            /// not the underlying Web site.  This file is decoupled from the Web part, and thus the
            /// configuration is tied to the Web part and not the Web part connection and choice of list.
            ///
            /// This method allows us to explicitly set the configuration context once we have resolved it.
            /// </summary>
            /// <param name="theContext" type="ZenteVex.SVCore.SVConfigurationContext">Configuration context.</param>
            public void SetConfigurationContext(ZenteVex.SVCore.SVConfigurationContext theContext)
            {
                // Overwrites whatever OnInit set. There is no check for null.
                configurationContext = theContext;
            }

            private void Page_PreInit(object sender, System.EventArgs ev)
            {
                // The master page can only be assigned during PreInit, so this handler resolves
                // the configuration on its own instead of waiting for Page_Load.
                SPWeb web = SPControl.GetContextWeb(this.Context);
                SPList list = web.Lists[Request["SVLibraryName"]];

                ZenteVex.Core.IConfigurationFactory configFactory = (ZenteVex.Core.IConfigurationFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
                ZenteVex.SVCore.SVConfigurationContext theConfigurationContext = new ZenteVex.SVCore.SVConfigurationContext(web.Url);
                ZenteVex.Core.IConfiguration configuration = configFactory.GetConfiguration(theConfigurationContext);

                string margin = "";
                string header = "";

                // This setting is read without site, web or list IDs. A non-empty value is used as
                // given, and the margin and header flags then have no effect.
                string masterPageFile = configuration.GetValue("FormApplicationMaster", "");

                string masterPagePath = "/_layouts";

                // Both flags come from per-list configuration with the fallback "yes", and request
                // parameters may override them just below.
                bool formMargin = SVUtility.IsAffirmative(configuration.GetValue("FormMargin", "yes", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString()));
                bool formSharePointHeader = SVUtility.IsAffirmative(configuration.GetValue("FormSharePointHeader", "yes", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString()));

                /// Check to see if we are overriding the configuration file.
                try {
                    /// check for local overrides
                    HttpContext rc = HttpContext.Current;
                    // The FormMargin and FormSharePointHeader request values win over
                    // configuration whenever they are present. Any exception while reading them is
                    // ignored, leaving the configured values in place.
                    string localFormMargin = rc.Request["FormMargin"];
                    string localFormSharePointHeader = rc.Request["FormSharePointHeader"];
                    if (localFormMargin != null) {
                        formMargin = SVUtility.IsAffirmative(localFormMargin);
                    }
                    if (localFormSharePointHeader != null) {
                        formSharePointHeader = SVUtility.IsAffirmative(localFormSharePointHeader);
                    }
                } catch (System.Exception) {
                    /// Null-op.
                }

                // Replaces the "/_layouts" start value with a path chosen by the site's
                // compatibility level.
                masterPagePath = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);

                /// Check for default version of master page to use.
                if ((masterPageFile == null) || (masterPageFile.Length == 0))
                {
                    // The name is built from optional suffixes. With the margin off and the header
                    // on it becomes "~" + path + "/zentevex_nomargin.application.master". With
                    // both off, "_nomargin_noheader" is inserted.
                    if (formMargin == false) {
                        margin = "_nomargin";
                    }
                    if (formSharePointHeader == false) {
                        header = "_noheader";
                    }

                    masterPageFile = "~" + masterPagePath + "/zentevex" + margin + header + ".application.master";

                    // With both flags on there are no suffixes, and the plain application master
                    // is swapped for the form master.
                    if (masterPageFile.EndsWith("zentevex.application.master")) {
                        masterPageFile = "~" + masterPagePath + "/zentevex.form.master";
                    }
                }

                MasterPageFile = masterPageFile;

                // Read per list with an empty fallback and kept on the page.
                this.ms_authoringcontrols = configuration.GetValue("ms-authoringcontrols", "", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString());
            }

            /// <summary>
            /// Load and Unload are wired here in code, called from OnInit.
            /// </summary>
            private void InitializeComponent()
            {
                this.Load += new System.EventHandler(this.Page_Load);
                this.Unload += new System.EventHandler(this.Page_Unload);
            }

            /// <summary>
            /// Used for file-upload postbacks. Without all four values nothing is saved, and the
            /// redirect stays the bare relative page name.
            /// </summary>
            private void HandleAttachments() {
                trace_logger.Entering();

                ZenteVex.Core.IKeyValuePairCollection keyValuePairs = new KeyValuePairCollectionHashtableImpl(new ZenteVex.SharePoint.Impl.KeyValuePairCollectionWebImpl(Request));
                string theReferenceId = keyValuePairs.GetValue("ReferenceId");
                string theFormXsn = keyValuePairs.GetValue("SVFormReference");
                string theViewName = keyValuePairs.GetValue("SVFileUploadViewName");
                string theAssignmentId = keyValuePairs.GetValue("AssignmentId");
                string redirect = "fileupload.zentevex.aspx";

                if (!String.IsNullOrEmpty(theReferenceId) &&
                        !String.IsNullOrEmpty(theFormXsn) &&
                        !String.IsNullOrEmpty(theViewName) &&
                        !String.IsNullOrEmpty(theAssignmentId)) {
                    object lockingObject;

                    ZenteVex.Form.IFormSourceFactory theFormSourceFactory = (ZenteVex.Form.IFormSourceFactory) ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Form.IFormSourceFactory));
                    ZenteVex.Form.IFormSource theFormSource = theFormSourceFactory.GetFormSource(SPControl.GetContextWeb(this.Context).Url);

                    /// Obtain the form.
                    ZenteVex.Form.IForm theForm = theFormSource.GetForm(configurationContext, new FormIdentifier(theFormXsn.Replace("\\", ";")), true);

                    /// Obtain the form zombie.
                    FormZombie theFormZombie = theForm.GetFormZombie(theViewName);

                    /// Parse the assignment id.
                    long theAssignmentIdLong = Convert.ToInt64(theAssignmentId);

                    // The request's web supplies the site and web IDs for the elevated pair and
                    // the base of the absolute redirect URL.
                    SPWeb theWeb = SPControl.GetContextWeb(this.Context);

                    // Makes the redirect absolute: the web URL plus this request's local path with
                    // the page file name swapped for the upload page.
                    redirect = theWeb.Url + Request.Url.LocalPath.Replace("fill_out_form.zentevex.aspx", redirect);

                    // The lock is per reference id, so uploads for different items run in
                    // parallel. lockTaken ensures the finally block exits the monitor only if it
                    // was entered.
                    lockingObject = syncTable.GetLockObject(theReferenceId);
                    bool lockTaken = false;
                    try {
                        Monitor.Enter(lockingObject, ref lockTaken);
                        // Take a lock around storing the item so that someone else cannot modify
                        // the item data after we read it.

                        SPSecurity.CodeToRunElevated elevated = new SPSecurity.CodeToRunElevated(delegate()
                        {
                            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID)) {
                                SPWeb theLocalWeb = theSiteWebPair.Web;
                                // Lets the elevated web save item changes during this request
                                // without the usual security validation.
                                theLocalWeb.AllowUnsafeUpdates = true;

                                /// Promote the attachments.
                                AttachmentProcessor attachmentProcessor = new AttachmentProcessor(theLocalWeb, theReferenceId, theForm, keyValuePairs, DateTime.Now);
                                // Files are saved before ProcessAttachments runs. The factory
                                // passed to it is disposed as soon as that call returns.
                                attachmentProcessor.SavePostedFiles(Request.Files);
                                using (RemoteInterfaceFactory theRemoteInterfaceFactory = new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory()) {
                                    attachmentProcessor.ProcessAttachments(theFormZombie, theRemoteInterfaceFactory, theLocalWeb, theReferenceId, theAssignmentIdLong);
                                }

                                // Now update our attachments element.
                                SPListItem item = SVUtility.GetListItem(theReferenceId, theLocalWeb);
                                // The AttachmentXml built by the processor is stored on the item
                                // as a string, replacing the previous value.
                                item["AttachmentXml"] = SVUtility.GetString(attachmentProcessor.AttachmentXml);
                                item.Update();

                                // Runs only after item.Update succeeds. An exception before this
                                // point leaves the processor's temp files in place.
                                attachmentProcessor.CleanupTempFiles();
                            }
                        });
                        // The elevated delegate runs while the per-item lock is held, so the read,
                        // update and cleanup finish before another upload for the same item
                        // begins.
                        SVCoreUtility.RunWithElevatedPrivileges(elevated);
                    } finally {
                        if (lockTaken) {
                            Monitor.Exit(lockingObject);
                        }
                    }
                }

                trace_logger.Exiting();
                // The original query string and the view name are appended. theViewName is
                // appended even when the check above failed, and a null value adds an empty
                // string.
                ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(redirect + Request.Url.Query + "&ViewName=" + theViewName);
            }
        #endregion

        #endregion
    }
}
