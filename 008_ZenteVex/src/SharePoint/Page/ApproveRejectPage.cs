/*
 * Serves a SharePoint page where the performer of a workflow assignment approves, rejects,
 * completes or reassigns it. On the first request, Page_Load loads the assignment, its process and
 * its activity definition. From these it keeps the list GUID and an approval flag, which GetMarkup
 * and the ListGuid and IsApproval properties read. On a postback that is not cancel, it validates
 * managed fields and optionally checks challenge credentials and the item signature. It then
 * stages participants, replaces an uploaded file, writes field values, reassigns or completes the
 * assignment, restores moderation status, stores a fresh signature and redirects. OnInit runs
 * first so configurationContext exists before GetMarkup builds the form.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Collections.Generic;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.Crypto;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Page
{
  /// <summary>
  /// The class inherits from ApproveCheckinCommon, which supplies the InitializeConfiguration and
  /// GetFieldValues calls made below, since this class defines neither of them.
  /// </summary>
  public class ApproveRejectPage : ApproveCheckinCommon
  {
    #region Patterns that must be followed
    
    /*
     * NOTE: The status of an item in SharePoint pertains to the individual fields of an item.
     *       Each item has a "_ModerationStatus" field so that the item may be the target of 
     *       approval processes.
     */
    
    private static SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());  
    /// <summary>
    /// A separate logger named with the class name behind a "Trace." prefix. Page_Load reports its
    /// entry and exit through it.
    /// </summary>
    private static SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());  
    /// <summary>
    /// A logger named with a "Timer." prefix. When its debug level is on, Page_Load logs the
    /// elapsed time since its own start at points labelled A through O, so slow steps can be
    /// located.
    /// </summary>
    private static SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());  
    
    // 
    // The resource manager object to look up strings.
    // 
    private static ResourceManager rm = new ResourceManager( "ZenteVex.ZenteVex",
                                                  Assembly.GetExecutingAssembly());

    protected string GetDebuggingMarkup()
    {
      return "";
    }

    /// <summary>
    /// Function that will be used to pull the form markup from the low-level source.
    /// </summary>
    /// <returns></returns>
    protected string GetMarkup()
    {
      try
      {
        // Asks the shared InstanceFactory for an object implementing IFormMarkupFactory and casts
        // the result. Any failure here or below is logged by the catch and rethrown to the caller.
        ZenteVex.Core.InstanceFactory instance = ZenteVex.Core.InstanceFactory.GetInstance ();    
        // The form name is "approvereject" only when the first-load Page_Load found an Approval
        // activity; otherwise it is "complete". configurationContext must already have been set by
        // OnInit.
        IFormMarkupFactory markupFactory =
          (IFormMarkupFactory) instance.GetClassInstance (typeof (IFormMarkupFactory));
        
        //
        // Build out the form markup.
        //
        IFormMarkup formMarkup = 
          markupFactory.GetApproveRejectFormMarkup (isApproval ? "approvereject"
                                                               : "complete",
                                                    true,
                                                    null,
                                                    true,
                                                    true,
                                                    true,
                                                    configurationContext);
        
        //
        // Get the source from the form markup.
        //
        string source = formMarkup.Markup.GetAll ();

        // When the markup asks for a challenge, a hidden SVChallenge field with value 1 is
        // appended to the form source, so the field is posted back along with the other inputs.
        if (formMarkup.Markup.Challenge)
        {
          source += "<input type=\"hidden\" name=\"SVChallenge\" id=\"SVChallenge\" value=\"1\">";
        }

        return source;
      }
      catch (System.Exception e)
      {
        // The full exception text, stack included, is logged before the same exception object is
        // thrown on to the caller.
        logger.Error ("Exception thrown: {0}", e.ToString ());  
        throw e;
      }
    }

    /// <summary>
    /// Builds a field form over the list's web URL and title. "Last Submitter" is always omitted.
    /// With null attributes the overall type is ReadWrite and there are no other directives.
    /// Otherwise the overall type is ReadOnly and each attribute name gets its own ReadWrite
    /// directive. For example, ["Title", "Due"] yields Omit "Last Submitter", ReadWrite "Title" and
    /// ReadWrite "Due" under ReadOnly.
    /// </summary>
    private SharePointFieldForm GetSharePointFieldForm (SPList theList, 
                                                        ArrayList theManagedAttributes)
    {
      //
      // Get the SPWeb object.
      //
      SPWeb theWeb = theList.ParentWeb;

      //
      // Always omit the "Last Submitter" field.
      //
      ArrayList directives = new ArrayList ();
      directives.Add (new SharePointFieldFormDirective (SharePointFieldFormDirectiveType.Omit,  
                        "Last Submitter"));

      // An empty but non-null list still selects ReadOnly, which leaves only the omitted "Last
      // Submitter" among the directives.
      SharePointFieldFormDirectiveType theDirectiveType = 
        theManagedAttributes == null ? SharePointFieldFormDirectiveType.ReadWrite
                                     : SharePointFieldFormDirectiveType.ReadOnly;
      
      //
      // Do all of the management of attributes.
      //
      if (theManagedAttributes != null)
      {
        for (int i = 0; i < theManagedAttributes.Count; i++)
        {
          // Each element is cast to string, so a non-string entry in the list throws
          // InvalidCastException here.
          directives.Add (new SharePointFieldFormDirective (SharePointFieldFormDirectiveType.ReadWrite,  
                            (string) theManagedAttributes[i]));
        }
      }
      
      // ToArray with a type copies the directives into a typed array, as the config constructor
      // expects a SharePointFieldFormDirective[] rather than an ArrayList.
      SharePointFieldFormConfig theConfig 
        = new SharePointFieldFormConfig (theWeb.Url, 
                                         theList.Title,
                                         theDirectiveType,
                                         (SharePointFieldFormDirective[]) directives.ToArray 
                                           (typeof (SharePointFieldFormDirective)));
      
      SharePointFieldForm fieldForm = 
        new SharePointFieldForm (theConfig);
      
      return fieldForm;
    }

    /// <summary>
    /// Built in OnInit from the current web's URL. GetMarkup passes it to the markup factory.
    /// </summary>
    private ZenteVex.SVCore.SVConfigurationContext configurationContext = null;
    /// <summary>
    /// Set only in the first-load branch of Page_Load, and true only when the assignment's activity
    /// definition has type Approval. A postback gets a new page instance, so the flag stays false
    /// there.
    /// </summary>
    private bool isApproval = false;

    protected bool IsApproval
    {
      get
      {
        return isApproval;
      }
    }

    /// <summary>
    /// Holds the list GUID as the string returned by GetListGuid. It is set only on first load when
    /// the assignment is found, and is otherwise null.
    /// </summary>
    private string listGuid;
    protected string ListGuid
    {
      get
      {
        return listGuid;
      }
    }

    #endregion

    /// <summary>
    /// Attached to the Load event by InitializeComponent. The outer try logs and rethrows anything
    /// thrown, so the trace exit at the end is logged only when the method finishes without an
    /// exception.
    /// </summary>
    private void Page_Load(object sender, System.EventArgs ev)
    {  
      trace_logger.Entering ();

      DateTime start = DateTime.Now;

      // The diagnostic context is set up for this thread only when debug logging is on, so the
      // extra per-request work is skipped otherwise.
      if (logger.IsDebugEnabled)
      {
        //
        // Set up the Mapped Diagnostic Context for this thread.
        //
        SVUtility.SetupLoggerMDC (logger);
        logger.Debug ("Url: " + Request.Url);  
      }

      try
      {
        // The request's web and signed-in user are used throughout. The user's login name is
        // compared against the challenge credentials and passed with the user's name and email to
        // ProcessItemPermissions.
        SPWeb theWeb = SPControl.GetContextWeb (Context);
        SPUser theUser = theWeb.CurrentUser;
        // A configuration context for the same web URL, apart from the field built in OnInit. Its
        // svDT value is passed to every fetch of assignments and processes below.
        SVConfigurationContext svconfigcontext = new SVConfigurationContext (theWeb.Url);

        if (IsPostBack)
        {
          // "cancel" skips all work and only redirects, and "reassign" hands the assignment to
          // another actor. "approve" completes it as approved, and any other value completes it
          // with isApproved false.
          string theOp = Request["Operation"];
          if (logger.IsDebugEnabled)
          {
            logger.Debug ("Operation: " + theOp);
          }

          if (theOp != "cancel")
          {
            if (logger.IsDebugEnabled)
            {
              logger.Debug ("Opened SPWeb with URL '{0}'.", theWeb.Url);  
            }

            if (timer_logger.IsDebugEnabled)
            {
              timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "A");
            }

            //
            // Get the task's list GUID.
            //
            Guid theListGuid = Guid.Empty;

            logger.Info ("About to get the list guid.");

            // This first wrapper is opened from the configuration context only to learn the item's
            // list GUID. The second wrapper below needs that GUID, so the assignment and process
            // are fetched again there.
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper (svconfigcontext))
            {
              //
              // Get the WFContext object.
              //
              WFContext theContext = wrapper.GetContext ();
          
              // Request[...] looks in the query string, then the form, cookies and server
              // variables. Convert.ToInt64 gives 0 for a missing value and throws FormatException
              // for text that is not a whole number.
              long assignmentId = Convert.ToInt64 (Request["AssignmentId"]);
              
              //
              // Fetch the particular assignment.
              //
              WFAssignment theAssignment 
                = WFAssignment.fetch (theContext, 
                                      assignmentId,
                                      svconfigcontext.svDT);
              
              long theProcId = theAssignment.getProcessId ();

              //
              // Get the process with its definition.
              //
              WFProcess theProcess = SVUtility.GetProcess (theContext, theProcId, svconfigcontext.svDT);

              ReferenceId theReferenceId = new ReferenceId (theProcess.getReferenceId ());
              // The process's reference id is parsed to find the list holding the item. new Guid
              // throws FormatException if that part is not a GUID string.
              theListGuid = new Guid (theReferenceId.GetListGuid ());
            }
            logger.Info ("Got the list guid.");

            //
            // Read only work will be able to complete documents but cannot edit fields.
            //

            logger.Info ("About to get the ContextWrapper.");
            // Everything that changes workflow or item state runs inside this wrapper. Its context
            // is opened for the item's list and the web URL.
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper (theListGuid, theWeb.Url))
            {
              logger.Info ("About to get the WFContext.");
              //
              // Get the WFContext object.
              //
              WFContext theContext = wrapper.GetContext ();
              
              //
              // Do the processing that the WFContext object demands.
              //

              IConfigurationFactory theFactory = (IConfigurationFactory) InstanceFactory.GetInstance ().GetClassInstance (typeof (IConfigurationFactory));
              IConfiguration theConfig = theFactory.GetConfiguration (svconfigcontext);
              // The setting is looked up at site and web scope with a default of "true". Only a
              // negative value turns off CatchAccessDeniedException, so access-denied errors reach
              // this code as exceptions. The flag is set back to true after this using block.
              if (SVUtility.IsAffirmative (theConfig.GetValue (Constants.CATCH_ACCESS_DENIED_EXCEPTION_KEY,
                                                               "true",
                                                               theWeb.Site.ID.ToString (),
                                                               theWeb.ID.ToString (),
                                                               null)) == false)
              {
                theWeb.Site.CatchAccessDeniedException = false;
              }

              // Lets the later file and item writes through this SPWeb go ahead during this
              // request.
              theWeb.AllowUnsafeUpdates = true;

              string theCurrentUser = theUser.LoginName;
              string theUrl = theWeb.Url;

              // The reference URL stored on the workflow context uses the web URL after
              // ReplaceWithPreferredHostname.
              theContext.setReferenceURL (
                SVUtility.ReplaceWithPreferredHostname (theUrl));
              
              //
              // Get the comments.
              //
              string theComments = 
                SVUtility.TruncateComments (Request["SVComments"]);
              
              //
              // Get the assignmentId.
              //
              long assignmentId = Convert.ToInt64 (Request["AssignmentId"]);
              
              //
              // Fetch the particular assignment.
              //
              WFAssignment theAssignment 
                = WFAssignment.fetch (theContext, 
                                      assignmentId,
                                      svconfigcontext.svDT);

              //
              // Get the process Id.
              //
              long theProcId = theAssignment.getProcessId ();

              //
              // Get the process with its definition.
              //
              WFProcess theProcess = SVUtility.GetProcess (theContext, theProcId, svconfigcontext.svDT);

              //
              // Log various pieces.
              //
              if (logger.IsDebugEnabled)
              {
                // The comments logged here come from the SVComments field after TruncateComments.
                // They are later passed to ReAssignment or CompleteAssignment.
                logger.Debug ("Current User: {0}", theCurrentUser);  
                logger.Debug ("URL: {0}", theUrl);  
                logger.Debug ("Comments: {0}", theComments);  
                logger.Debug ("Assignment ID: {0}", assignmentId);
                logger.Debug ("Process ID: {0}", theProcId);
              }

              //
              // Validate the managed attributes if the performer is completing the document.
              //
              WFActivityDef theActDef = SVUtility.GetActivityDef (theContext, assignmentId, svconfigcontext.svDT);
              // The activity definition is looked up from the assignment id. When none is found,
              // the posted values are not validated at all.
              if (theActDef != null)
              {
                logger.Info ("WFActivityDef is non-null.");

                logger.Info ("About to validate managed attributes.");

                //
                // Leverage the ManagedAttributes field to validate the attributes that are normally
                // indicated as required in the nonManagedAttributes list.
                //
                ArrayList attributes = new ArrayList ();
                // The list's field form is built and the posted values validated only when the
                // definition lists managed attributes. An empty array still takes this path,
                // validating under ReadOnly with no ReadWrite directives.
                if (theActDef.getManagedAttributes () != null)
                {
                  attributes.AddRange (theActDef.getManagedAttributes ());

                  //
                  // Get the list.
                  //
                  ReferenceId theRefId = new ReferenceId (theProcess.getReferenceId ());
                  Guid theTheListGuid = new Guid (theRefId.GetListGuid ());

                  logger.Info ("About to get the SPList.");
                  SPList theList = theWeb.Lists[theTheListGuid];
                  logger.Info ("Got the SPList.");

                  //
                  // Get the SharePointFieldForm object.
                  //
                  SharePointFieldForm theFieldForm = GetSharePointFieldForm (theList, attributes);

                  //
                  // Do the validate.
                  //
                  string errorMessage = theFieldForm.Validate (new KeyValuePairCollectionWebImpl (Request));
                  
                  // Validate returns a message: null or empty means the posted values passed. Any
                  // text is logged and thrown, ending the postback before the workflow or the item
                  // is changed.
                  if (errorMessage != null &&
                      errorMessage.Length > 0)
                  {
                    logger.Error ("Error: {0}", errorMessage);  
                    throw new System.Exception (errorMessage);
                  }
                }

                logger.Info ("Validated managed attributes.");
              }

              //
              // Attach a WFXmlSource object
              // to the context object.
              //
              theContext.setXmlSource (new XmlSourceProcessImpl(theProcId, theProcess));

              // Points B and C are logged back to back, so the gap between them measures only
              // logging overhead.
              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "B");
              }

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "C");
              }

              //
              // Determine if the challenge-response authentication mechanism is active.  If it is,
              // pop up the modal dialog window for the user to enter his or her credentials.
              //
              if (theProcess.getDefinition ().isChallengeOnApproval ())
              {
                // Both checks must pass. The posted user name must resolve to the signed-in user,
                // with the domain and a backslash put in front when SVDomain is given. The posted
                // credentials must then authenticate an HTTP request to the challenge page.
                logger.Info ("Challenge on approval is true.");

                //
                // Try the request again with elevated privileges while using the challenge
                // page.
                //
                string theUserName = Request["SVUserName"];
                string thePassword = Request["SVPassword"];
                string theDomain = Request["SVDomain"];

                SVCoreUtility.RunWithElevatedPrivileges (delegate ()
                {
                  SVUserCollection theList = SVUtility.GetUserCollection (theWeb);
                  ISVUser theMatchingUser = null;
                  if (string.IsNullOrEmpty (theDomain))
                  {
                    theMatchingUser = theList.GetByUserName (theUserName);
                  }
                  else
                  {
                    theMatchingUser = theList.GetByUserName (theDomain + "\\" + theUserName);
                  }

                  if (!theWeb.CurrentUser.LoginName.Equals (theMatchingUser.LoginName.Trim (), 
                                                          StringComparison.InvariantCultureIgnoreCase))
                                                          {
                    throw new System.Exception (rm.GetString ("SharePoint.Page.FillOutFormPage.UnauthorizedCompletion"));
                  }
                });

                // The "/_layouts" default is always overwritten by the path that GetLayoutsPath
                // returns for the site's compatibility level.
                string layoutsPath = "/_layouts";
                layoutsPath = SVCoreUtility.GetLayoutsPath (theWeb.Site.CompatibilityLevel);          

                // The target is the challenge page under the layouts path of the current web, for
                // example the web URL + "/_layouts" + "/challenge.zentevex.aspx".
                string theTargetUrl = theWeb.Url + 
                                      layoutsPath +
                                      "/challenge.zentevex.aspx";
                
                HttpWebRequest theRequest = (HttpWebRequest) WebRequest.Create (theTargetUrl);

                // The posted user name, password and domain become the request's network
                // credentials, so the server itself decides whether they authenticate. The
                // response body is never read.
                theRequest.Credentials = new NetworkCredential (theUserName, 
                                    thePassword, theDomain);

                // GetResponse throws WebException for an error status such as 401. That case, a
                // non-OK status and any other failure are all logged and replaced with the same
                // localized AuthenticationFailed message.
                try
                {
                  using (HttpWebResponse theResponse = (HttpWebResponse)theRequest.GetResponse ())
                  {
                    if (theResponse.StatusCode != HttpStatusCode.OK)
                    {
                      throw new System.Exception (rm.GetString ("SharePoint.Page.ApproveRejectPage.AuthenticationFailed"));
                    }
                  }
                }
                catch (System.Exception e)
                {
                  logger.Error ("Exception thrown: {0}", e.ToString ());
                  throw new System.Exception (rm.GetString ("SharePoint.Page.ApproveRejectPage.AuthenticationFailed"));
                }
              }

              //
              // Check the signature against the salt.
              //
              if (theProcess.getDefinition ().isSignatureEnabled ())
              {
                // When the definition enables signatures, a signature is recomputed from the web
                // URL, the reference id and the process's salt. It must equal the stored one
                // before any work goes on.
                string theSignature = null;

                byte[] theSalt = theProcess.getSalt ();

                ReferenceId theRefId = new ReferenceId (theProcess.getReferenceId ());
                Guid theTheListGuid = new Guid (theRefId.GetListGuid ());

                SPList theList = theWeb.Lists[theTheListGuid];

                // Points the workflow context at the item's list before the signature is computed.
                SVUtility.SetContextUrl (theContext, theList);
                  
                //
                // Get the ISignatureCalculatorFactory instance
                //
                ISignatureCalculatorFactory signatureCalculatorFactory =
                  (ISignatureCalculatorFactory) InstanceFactory.GetInstance ().GetClassInstance (typeof (ISignatureCalculatorFactory));

                //
                // Do not care if this returns null.
                //
                ISignatureCalculator theSignatureCal =
                  signatureCalculatorFactory.GetSignatureCalculator ((int) theList.BaseTemplate);

                // A calculator is chosen by the list's base template. When none exists for that
                // template, the signature check is skipped and processing goes on.
                if (theSignatureCal != null)
                {
                  //
                  // Pull the signature out of the item for processing further on.
                  //
                  theSignature = theSignatureCal.GetSignature (theWeb.Url,
                                                               theRefId,
                                                               theSalt);
                  // Strings are compared by value, so any difference, including a stored null
                  // against a computed value, throws the localized MismatchedSignatures message.
                  if (theSignature != theProcess.getSignature ())
                  {
                    throw new System.Exception (rm.GetString ("SharePoint.Page.ApproveRejectPage.MismatchedSignatures"));
                  }
                }
              }
              
              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "D");
              }

              //
              // Handle the pending workflow participants that have been stored
              // in the ListItem.
              //
              logger.Info ("About to process incomplete workflow participants BEFORE assignment completion.");

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "E");
              }

              // Participants staged earlier are read here. When there are any, they are processed
              // before completion with the last argument true. The returned list replaces
              // stagedAlertees, and the completion branch later passes it again with false.
              ArrayList stagedAlertees = 
                SVUtility.GetIncompleteWorkflowParticipants (theContext,
                                                             theProcess);

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "F");
              }

              if (stagedAlertees.Count > 0)
              {
                logger.Info ("About to add workflow participants.");

                //
                // This method will also handle the removal of
                // the workflow participants from the database.
                //
                stagedAlertees =
                  SVUtility.ProcessWorkflowParticipants
                  (theContext,
                   theProcess, 
                   stagedAlertees,
                   theWeb.Site.ID,
                   theWeb.ID,
                   theCurrentUser,
                   null,
                   new KeyValuePairCollectionWebImpl (Request),
                   true);

                logger.Info ("Added workflow participants.");
              }
              else
              {
                logger.Info ("Did not find any incomplete workflow participants.");
              }

              logger.Info ("Processed incomplete workflow participants BEFORE assignment completion.");

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "G");
              }

              //
              // Replace the file with what was uploaded if any.
              //
              HttpFileCollection theFileCollection = Request.Files;
              // A replacement happens only when the first posted file has a non-empty name. Any
              // further files in the collection are ignored.
              if (theFileCollection != null && 
                  theFileCollection.Count > 0 &&
                  theFileCollection[0].FileName != null &&
                  theFileCollection[0].FileName.Length > 0)
              {
                logger.Info ("About to replace with the uploaded file.");
                  
                Hashtable fields = new Hashtable ();

                SPFile theFile =
                  SVUtility.GetFile (theProcess.getReferenceId (),
                                     theWeb);

                // When GetFile finds no file for the reference id, the upload is skipped without
                // error. The log line after this block is still written.
                if (theFile != null)
                {
                  logger.Info ("About to set the ParserEnabled flag.");

                  // ParserEnabled is read at site, web and list scope with a default of "true" and
                  // applied to the web while the file is written. The web's own value is saved
                  // first and restored afterwards.
                  bool theParserEnabled =
                    SVUtility.IsAffirmative (theConfig.GetValue ("ParserEnabled",
                                                                 "true",
                                                                 theWeb.Site.ID.ToString (),
                                                                 theWeb.ID.ToString (),
                                                                 theFile.Item.ParentList.ID.ToString ()));

                  bool savedParserEnabled = theWeb.ParserEnabled;

                  if (logger.IsDebugEnabled)
                  {
                    logger.Debug ("ParserEnabled: {0}", theParserEnabled);  
                    logger.Debug ("Old ParserEnabled: {0}", savedParserEnabled);  
                  }

                  theWeb.ParserEnabled = theParserEnabled;

                  logger.Info ("Set the ParserEnabled flag.");

                  fields = new Hashtable ();

                  //
                  // Make the file's URL into its folder's URL.
                  //
                  int index = theFile.Url.IndexOf ("/");

                  // The folder is everything before the first slash of the file's URL: "Shared
                  // Documents/Sub/a.docx" gives "Shared Documents". A URL with no slash skips the
                  // replacement with a warning.
                  if (index != -1)
                  {
                      //
                      // Store the field values.
                      //
                      foreach (SPField theField in theFile.Item.Fields)
                      {
                        // Non-null values of fields not inherited from the base content type are
                        // copied into the hashtable, keyed by field title.
                        if (theField.FromBaseType == false &&
                            theFile.Item[theField.Title] != null)
                        {
                          fields[theField.Title] = theFile.Item[theField.Title];
                        }
                      }

                      logger.Info ("About to refresh the file.");
                      // The file is fetched again before check-out, so the check-out acts on a
                      // fresh SPFile object.
                      theFile = SVUtility.GetFile (theProcess.getReferenceId (), theWeb);
                      logger.Info ("Refreshed the file.");

                      logger.Info ("About to check out the file.");
                      theFile.CheckOut ();
                      logger.Info ("Checked out the file.");

                      string folderUrl = theFile.Url.Substring (0, index);

                      SPFileCollection fileCollection = theWeb.Folders[folderUrl].Files;

                      logger.Info ("About to get the contents of the file.");
                      int offset = 0;
                      // Exactly ContentLength bytes are read. The loop is needed because
                      // Stream.Read may return fewer bytes than asked. offset grows as length
                      // shrinks, so their sum stays at the total size.
                      int length = theFileCollection[0].ContentLength;
                      byte[] uploadedBytes = new byte[length];
                      Stream fileStream = theFileCollection[0].InputStream;
                      while (length > 0)
                      {
                        int read = fileStream.Read (uploadedBytes, offset, length);
                        offset += read;
                        length -= read;
                      }
                      logger.Info ("Got the contents of the file.");

                      // With the overwrite flag true, the uploaded bytes replace the existing file
                      // at the same URL within the folder's file collection.
                      fileCollection.Add (theFile.Url,
                                          uploadedBytes,
                                          true);

                      logger.Info ("About to check in the file.");
                      // The check-in comment fills the localized FileReplaced format with the
                      // current user's display name and the uploaded file's name.
                      string comments = rm.GetString ("SharePoint.Page.ApproveRejectPage.FileReplaced");
                      comments = string.Format (comments, theWeb.CurrentUser.Name, theFileCollection[0].FileName);

                      theFile.CheckIn (comments);
                      logger.Info ("Checked in the file.");
                  }
                  else
                  {
                    logger.Warn ("Could not find '/' to extract folder name in '" + theFile.Url + "'. Continuing without replacing the file.");  
                  }

                  logger.Info ("About to reset the ParserEnabled flag.");

                  // Restores the web's own ParserEnabled value, whatever the configuration
                  // selected above.
                  theWeb.ParserEnabled = savedParserEnabled;

                  logger.Info ("Reset the ParserEnabled flag.");
                }

                logger.Info ("Replaced the file with the uploaded file.");
              }

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "H");
              }

              // The posted Performer value is the group recorded on every performer stored below,
              // for both a reassignment and new team members.
              string theGroup = Request["Performer"];

              //
              // Perform the management of the SharePoint fields.
              //
              SVCoreUtility.RunWithElevatedPrivileges (delegate ()
              {
                // Field values taken from the request are written through the remote loader inside
                // an elevated block. A ListItemNotFoundException is logged and swallowed, so a
                // deleted item does not stop the assignment from being completed. Any other
                // exception escapes.
                try
                {
                  logger.Info ("About to process SharePoint field values.");
                  Hashtable fieldValues = GetFieldValues (Request);

                  //
                  // Using the remote interface to ensure that we run the Update() code
                  // in non-elevated mode.  Otherwise, the user does not break even if
                  // he or she does not have contribute rights or otherwise has issues
                  // updating the file.
                  //
                  using (RemoteInterfaceFactory theFactory =
                         new RemoteInterfaceFactory ())
                  {
                    theFactory.Loader.UpdateFields (fieldValues,
                                                    theProcess.getReferenceId (),
                                                    theWeb.Site.ID,
                                                    theWeb.ID);
                  }

                  logger.Info ("Processed SharePoint field values.");
                }
                catch (ListItemNotFoundException)
                {
                  logger.Info ("ListItemNotFoundException exception thrown.  The list item has probably been deleted.");
                }
              });
              
              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "I");
              }

              // Reassigning skips the active-status check, the second participant pass and the
              // permission and moderation handling that the completion branch below carries out.
              if (theOp == "reassign")
              {
                //
                // Get the reassignment actor.
                //
                string theReassignmentActor =
                  Request["ReassignmentActor"];

                //
                // Get the elements from the
                // reassignment collection.
                //
                string theReassignmentLoginName =
                  Request["LoginName_" + theReassignmentActor];

                // The chosen actor key selects posted fields by suffix: ReassignmentActor "3"
                // reads LoginName_3, Email_3 and FullName_3.
                string theEmail =
                  Request["Email_" + theReassignmentActor];

                string fullNameKey = "FullName_" + theReassignmentActor;

                string fullName =
                  Request[fullNameKey];

                //
                // Add the performer to the collection.
                //
                logger.Info ("About to store the new actor.");
                
                // The login name is passed both as the performer's login and as its last argument.
                // The performer is stored before ReAssignment hands the assignment to that login,
                // with the comments.
                WFPerformer theWfPerformer = new WFPerformer (theProcess.getId (), 
                                                              theGroup, 
                                                              theReassignmentLoginName, 
                                                              theEmail, 
                                                              fullName, 
                                                              theReassignmentLoginName);
                theWfPerformer.ProcId = 0;
                theWfPerformer.store (theContext);

                logger.Info ("Stored the new actor.");

                // Default context implementations are added to the context before each process
                // operation in this method: reassign, insert and complete.
                SVUtility.AddDefaultContextImplementations (theContext);

                logger.Info ("About to do the reassign operation.");
                
                theProcess.ReAssignment (theContext,
                                         0,
                                         assignmentId,
                                         theReassignmentLoginName,
                                         theComments);

                logger.Info ("Did the reassign operation.");
              }
              else
              {
                if (timer_logger.IsDebugEnabled)
                {
                  timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "J");
                }

                //
                // Add the new team members.
                //
                string newTeamMembers = Request["AddToTeamActor"];

                // AddToTeamActor is a comma-separated list of keys. "2,5" stores two performers,
                // reading LoginName_, Email_ and FullName_ with suffixes 2 and 5, and inserts an
                // assignment for each.
                if (newTeamMembers != null && 
                    newTeamMembers.Length > 0)
                {
                  logger.Info ("About to add new members to the team.");

                  string[] theMembers = newTeamMembers.Split (',');
                  
                  //
                  // Add the new members.
                  //
                  foreach (string member in theMembers)
                  {
                    //
                    // Get the elements from the
                    // addition collection.
                    //
                    string theLoginName = Request["LoginName_" + member];

                    string theEmail = Request["Email_" + member];

                    string fullNameKey = "FullName_" + member;

                    string fullName = Request[fullNameKey];

                    //
                    // Add the performer to the collection.
                    //
                    logger.Info ("About to store the new actor.");

                    WFPerformer thePerformer = 
                      new WFPerformer (theProcess.getId (), 
                                       theGroup, 
                                       theLoginName, 
                                       theEmail, 
                                       fullName,
                                       theLoginName);
                    thePerformer.store (theContext);

                    logger.Info ("Stored the new actor.");

                    SVUtility.AddDefaultContextImplementations (theContext);
                    
                    logger.Info ("About to do the insert assignment operation.");

                    // Each new member's assignment is inserted at the internal tag of the
                    // assignment being completed, so it belongs to the same activity.
                    theProcess.InsertAssignment (theContext, 
                                                 theAssignment.getInternalTag (), 
                                                 theLoginName);

                    logger.Info ("Inserted assignment operation.");
                  }

                  logger.Info ("Added new members to the team.");
                }
                
                if (timer_logger.IsDebugEnabled)
                {
                  timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "K");
                }

                logger.Info ("About to complete the assignment.");

                // Only the exact text "approve" counts as approval. "reject" or any other value
                // completes the assignment with false.
                bool isApproved = (theOp == "approve");
                
                if (logger.IsDebugEnabled)
                {
                  logger.Debug ("Approve: " + isApproved);
                  logger.Debug ("Assignment Id: " + assignmentId);
                  logger.Debug ("Comments: " + theComments);
                }

                if (timer_logger.IsDebugEnabled)
                {
                  timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "L");
                }

                //
                // Bail out if the assignment is not active.
                //
                if (theAssignment.getStatus () !=
                    WFAssignmentState.Active)
                {
                  // An assignment that is no longer Active, checked on the copy fetched at the
                  // start of this postback, fails with the localized AssignmentNotActive message.
                  throw new System.Exception (rm.GetString ("Common.AssignmentNotActive"));
                }
                
                //
                // Attach any licensing implementation into the process.
                //
                logger.Info ("About to set the license hook.");

                // The license hook is resolved through the InstanceFactory and attached to the
                // process before CompleteAssignment runs.
                ILicenseHook theLicenseHook = 
                  (ILicenseHook) InstanceFactory.GetInstance ().GetClassInstance (typeof (ILicenseHook));
                theProcess.setLicenseHook (theLicenseHook);
                
                logger.Info ("Set the license hook.");

                SVUtility.AddDefaultContextImplementations (theContext);

                // Completes the assignment with the approval flag and the truncated comments. The
                // later steps rely on the state this leaves.
                theProcess.CompleteAssignment (theContext,
                                               0,
                                               assignmentId,
                                               isApproved,
                                               theComments);
                
                if (timer_logger.IsDebugEnabled)
                {
                  timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "M");
                }

                logger.Info ("Completed the assignment.");

                //
                // Handle the pending workflow participants that have been stored
                // in the ListItem.
                //
                logger.Info ("About to process incomplete workflow participants AFTER assignment completion.");
                // stagedAlertees still holds the list from the first pass. When it is not empty,
                // it is processed again with the last argument false, now that the assignment is
                // complete.
                if (stagedAlertees.Count > 0)
                {
                  logger.Info ("About to add workflow participants.");

                  //
                  // This method will also handle the removal of
                  // the workflow participants from the database.
                  //
                  SVUtility.ProcessWorkflowParticipants
                    (theContext,
                     theProcess, 
                     stagedAlertees,
                     theWeb.Site.ID,
                     theWeb.ID,
                     theCurrentUser,
                     null,
                     new KeyValuePairCollectionWebImpl (Request),
                     false);

                  logger.Info ("Added workflow participants.");
                }
                else
                {
                  logger.Info ("Did not find any incomplete workflow participants.");
                }

                logger.Info ("Processed incomplete workflow participants AFTER assignment completion.");

                logger.Info ("About to process the item-level permissions.");

                //
                // Get the WFActivityDef object.
                //
                WFActivityDef theActDefinition =
                  theProcess.getDefinition ().getActivityDef (
                    theAssignment.getInternalTag ());

                //
                // Get the reference id out of the process.
                //
                ReferenceId theRefId = 
                  new ReferenceId (theProcess.getReferenceId ());

                //
                // Get the moderation status.
                //
                string theCurrentStatus = null;
                // The item's moderation status is read in an elevated block before
                // ProcessItemPermissions and read again after it, so any change made in between
                // can be detected. The captured text is kept in theCurrentStatus, outside the
                // delegate.
                SVCoreUtility.RunWithElevatedPrivileges (delegate ()
                {
                  using (SiteWebPair theSiteWebPair =
                        SVCoreUtility.GetSiteWebPair (theWeb.Site.ID, theWeb.ID))
                  {
                    SPWeb theModWeb = theSiteWebPair.Web;

                    //
                    // Handle the web-level permissions.
                    //
                    SPListItem theListItem =
                      SVUtility.GetListItem (theProcess.getReferenceId (),
                                             theModWeb);

                    // _ModerationStatus is kept as text and is later parsed back to an integer
                    // with Convert.ToInt32.
                    if (theListItem["_ModerationStatus"] != null)
                    {
                      theCurrentStatus = theListItem["_ModerationStatus"].ToString ();
                    }                        
                  }
                });

                if (logger.IsDebugEnabled)
                {
                  logger.Debug ("Current Status: {0}", theCurrentStatus);  
                }

                //
                // Add the item-level permissions.
                //
                SVUtility.ProcessItemPermissions
                  (theWeb.Site.ID,
                   theWeb.ID,
                   new Guid (theRefId.GetListGuid ()),
                   theRefId.GetItemId (),
                   theUser.LoginName,
                   theUser.Name,
                   theUser.Email,
                   theActDefinition);

                // When the status has changed, an earlier Approved or Denied value is written
                // back. Update is called whenever the status differs, even if the earlier value
                // was neither of these.
                SVCoreUtility.RunWithElevatedPrivileges (delegate ()
                {
                  //
                  // Handle the web-level permissions.
                  //
                  using (SiteWebPair theSiteWebPair =
                        SVCoreUtility.GetSiteWebPair (theWeb.Site.ID, theWeb.ID))
                  {
                    SPWeb theModWeb = theSiteWebPair.Web;

                    // The elevated web is a separate SPWeb object from theWeb, so it needs its own
                    // AllowUnsafeUpdates for the Update call below.
                    theModWeb.AllowUnsafeUpdates = true;

                    //
                    // Handle the web-level permissions.
                    //
                    SPListItem theListItem =
                      SVUtility.GetListItem (theProcess.getReferenceId (),
                                             theModWeb);

                    if (theListItem["_ModerationStatus"] != null &&
                        theListItem["_ModerationStatus"].ToString () != theCurrentStatus)
                    {
                      if (Convert.ToInt32 (theCurrentStatus) == (int) SPModerationStatusType.Approved)
                      {
                        theListItem.ModerationInformation.Status = SPModerationStatusType.Approved;
                      }
                      else if (Convert.ToInt32 (theCurrentStatus) == (int) SPModerationStatusType.Denied)
                      {
                        theListItem.ModerationInformation.Status = SPModerationStatusType.Denied;
                      }

                      theListItem.Update ();
                    }
                  }
                });

                logger.Info ("Processed the item-level permissions.");
              }

              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "N");
              }
              
              //
              // Store the new signature against the new salt.
              //
              if (theProcess.getDefinition ().isSignatureEnabled ())
              {
                // After all changes, the signature is recomputed with the process's current salt.
                // It is stored only when it differs, so the check at the start of the next
                // postback compares against the item as this request left it.
                byte[] theSalt = theProcess.getSalt ();

                ReferenceId theRefId = new ReferenceId (theProcess.getReferenceId ());
                Guid theTheListGuid = new Guid (theRefId.GetListGuid ());

                SPList theList = theWeb.Lists[theTheListGuid];
                  
                //
                // Get the ISignatureCalculatorFactory instance
                //
                ISignatureCalculatorFactory signatureCalculatorFactory =
                  (ISignatureCalculatorFactory) InstanceFactory.GetInstance ().GetClassInstance (typeof (ISignatureCalculatorFactory));

                //
                // Do not care if this returns null.
                //
                ISignatureCalculator theSignatureCal =
                  signatureCalculatorFactory.GetSignatureCalculator ((int) theList.BaseTemplate);

                if (theSignatureCal != null)
                {
                  //
                  // Store the signature against the salt.
                  //
                  string theSignature = theSignatureCal.GetSignature (theWeb.Url,
                                                                      theRefId,
                                                                      theSalt);

                  if (theSignature != theProcess.getSignature ())
                  {
                    theProcess.setSignature (theSignature);
                    theProcess.store (theContext);
                  }
                }
              }
              
              if (timer_logger.IsDebugEnabled)
              {
                timer_logger.Debug ("Point {1}: {0}", DateTime.Now.Subtract (start), "O");
              }
            }
            
            // Set back to true after the wrapper closes, whatever value the configuration chose
            // above.
            theWeb.Site.CatchAccessDeniedException = true;
          }
          
          // Every postback, cancel included, ends by redirecting to the posted Source when it is
          // non-empty, and to the web URL otherwise.
          if (Request["Source"] != null && 
              Request["Source"].Length > 0)
          {
            SVUtility.DoRedirect (Request["Source"]);
          }
          else
          {
            SVUtility.DoRedirect (theWeb.Url);
          }
        }
        else
        {
          // First load: nothing is written here. The assignment is only read to fill isApproval
          // and listGuid for rendering.
          isApproval = false;

          try
          {
            using (ContextWrapper theContextWrapper = 
              SVUtility.GetContextWrapper (svconfigcontext))
            {
              //
              // Get the WFContext object.
              //
              WFContext theContext = theContextWrapper.GetContext ();
              
              //
              // Get the assignmentId.
              //
              long assignmentId = Convert.ToInt64 (Request["AssignmentId"]);
              
              //
              // Fetch the particular assignment.
              //
              WFAssignment theAssignment 
                = WFAssignment.fetch (theContext, 
                                      assignmentId,
                                      svconfigcontext.svDT);

              // When no assignment is found, the fields keep their defaults, isApproval false and
              // listGuid null, and the page renders the "complete" form.
              if (theAssignment != null)
              {
                if (theAssignment.getStatus () !=
                    WFAssignmentState.Active)
                {
                  throw new System.Exception (rm.GetString ("Common.AssignmentNotActive"));
                }

                // The process is fetched directly with WFProcess.fetch here, while the postback
                // path uses SVUtility.GetProcess.
                WFProcess theProcess =
                  WFProcess.fetch (theContext,
                                   theAssignment.getProcessId (),
                                   svconfigcontext.svDT);

                //
                // Leverage the ReferenceId below to get the metadata
                // as instructed in the ReferenceId construct.
                //
                ReferenceId theReferenceId = new ReferenceId (theProcess.getReferenceId ());
                listGuid = theReferenceId.GetListGuid ();

                // Configuration is initialized for the item's list GUID before the activity
                // definition is queried.
                InitializeConfiguration (listGuid);

                //
                // Get the WFActivityDef object.
                //
                string whereClause =
                  "select * from wfactdef where internaltag = " +
                  theAssignment.getInternalTag () +
                  " and procid = " +
                  theProcess.getDefinition ().getId ();

                // The query selects activity definitions by the assignment's internal tag and the
                // definition's id. Only the first result decides isApproval, and an empty result
                // leaves it false.
                object[] theActDefs =
                  WFActivityDef.query (theContext, whereClause);

                if (theActDefs != null &&
                    theActDefs.Length > 0)
                {
                  WFActivityDef theActDef = (WFActivityDef) theActDefs[0];
                  isApproval = (theActDef.getType () ==
                                WFActivityType.Approval);

                  if (logger.IsDebugEnabled)
                  {
                    if (isApproval)
                    {
                      logger.Debug ("The task type is an approval.");
                    }
                    else
                    {
                      logger.Debug ("The task type is activity.");
                    }
                  }

                  logger.Info ("Processed item-level permissions.");
                }
              }
            }
          }
          catch (System.Exception e)
          {
            logger.Error ("Exception thrown: {0}", e.ToString ());  
            throw e;
          }
        }
      }
      catch (System.Exception e)
      {
        logger.Error ("Exception thrown: {0}", e.ToString ());  
        throw e;
      }

      trace_logger.Exiting ();
    }

    /// <summary>
    /// InitializeComponent attaches Page_Load before base.OnInit runs. configurationContext is
    /// built here from the current web's URL, so it exists before Load and before GetMarkup.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent ();

      this.configurationContext = new SVConfigurationContext (SPControl.GetContextWeb (Context).Url);

      base.OnInit (e);
    }
    
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Load += new System.EventHandler (this.Page_Load);
    }
  }
}
