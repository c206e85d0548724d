/*
 * Two SharePoint event receivers are defined here. When an item is added to a list,
 * AutoAttachedDocumentListListener looks up auto-attached process definitions for that site and
 * list. It then creates a new item in the first definition's form list, renders its form XML and
 * copies the added document in as an attachment. It also fills four special form fields, saves
 * FormXml, AttachmentXml, SVVersion and Title, and starts the workflow process. EmailHandler turns
 * incoming mail into a list item or library files: it resolves the sender (by email, a configured
 * anonymous identity, or a directory lookup), checks AddListItems permission, gets a user token,
 * and reopens the list under that token before writing.
 */
using System;
using System.Text;
using System.Reflection;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.Web;

using System.Web.Services;
using System.Web.Services.Protocols;

using System.Xml;
using System.Data.OleDb;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using ZenteVex.Form;

namespace ZenteVex.SharePoint.Impl
{
   /// <summary>
   /// List Item Events
   /// </summary>
   public class AutoAttachedDocumentListListener : SPItemEventReceiver, IListEventSink
   {
      /// <summary>
      /// Logger names come from the declaring type through reflection. This logger carries the
      /// Info, Debug and Error messages, while trace_logger, prefixed "Trace.", records only method
      /// entry and exit.
      /// </summary>
      static private SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

      static private Hashtable MODIFIED_PROPERTIES = Hashtable.Synchronized(new Hashtable());

      public AutoAttachedDocumentListListener()
      {
         trace_logger.Entering();

         trace_logger.Exiting();
      }

      /// <summary>
      /// An item was added.
      /// </summary>
      public override void ItemAdded(SPItemEventProperties properties)
      {
         trace_logger.Entering();

         // The base handler runs first, then all processing happens synchronously inside the added
         // event. An exception rethrown by ProcessNewItem leaves this method.
         base.ItemAdded(properties);

         ProcessNewItem(properties);

         trace_logger.Exiting();
      }

      /// <summary>
      /// Reads the UI version of the form template stored at "Forms/&lt;name&gt;.xsn" relative to
      /// the given web. For example, the name "Expense" reads "Forms/Expense.xsn", and the version
      /// is returned as a string for the SVVersion field.
      /// </summary>
      private string GetFormVersion(SPWeb web, string theName)
      {
         trace_logger.Entering();

         string nameWithExtension = theName + ".xsn";
         SPFile file = web.GetFile("Forms/" + nameWithExtension);
         string result = file.UIVersion.ToString();

         trace_logger.Exiting();

         return result;
      }

      public void ProcessNewItem(SPItemEventProperties properties)
      {
         trace_logger.Entering();

         // Both the date object and the configuration context are built from the URL of the web
         // that raised the event. They feed the process-definition query below.
         SVDateTime theDT = new SVDateTime(properties.WebUrl);
         SVConfigurationContext theCC;
         theCC = new SVConfigurationContext(properties.WebUrl);

         logger.Info("About to look for the process definitions.");
         using (ContextWrapper cw = SVUtility.GetContextWrapper(theCC))
         {
            WFContext wfContext = cw.GetContext();

            // The query matches definitions by the event's web URL and list title. Only the first
            // match is used; when the result is null or empty, nothing is created and the method
            // only traces.
            WFProcessDef[] pds = WFProcessDef.QueryAutoAttachedDocumentSiteAndList(wfContext, properties.WebUrl, properties.ListTitle, theDT);
            if (pds != null && pds.Length > 0)
            {
               WFProcessDef pd = pds[0];

               // All SharePoint work below runs while this impersonator is alive. Disposing it at
               // the end of the using block ends it, including when an exception is rethrown.
               using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
               {
                  try
                  {
                     // The definition's two context strings are parsed as GUIDs to open the site
                     // and web it points to. A malformed value throws FormatException, which the
                     // catch below logs and rethrows.
                     SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(pd.getContext2()), new Guid(pd.getContext()));
                     using (pair)
                     {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;
                        // The target list is looked up by the definition's document title on that
                        // web. The same title is later used to fetch the form and the template
                        // version.
                        SPList list = web.Lists[pd.getDocTitle()];
                        string pdname = pd.getName();

                        string theUserName = properties.UserLoginName;
                        SPUser user = null;
                        logger.Info("About to get the user.");
                        if (logger.IsDebugEnabled)
                        {
                           logger.Debug("Login name: {0}", theUserName);
                        }
                        // The triggering user must already exist in AllUsers of the target web.
                        // Otherwise the indexer throws and the whole operation fails through the
                        // catch.
                        user = web.AllUsers[theUserName];
                        logger.Info("Got the user.");

                        string theEmailAddress = user.Email;
                        if (logger.IsDebugEnabled)
                        {
                           logger.Debug("Email: {0}", theEmailAddress);
                        }

                        // An empty item is saved first with the triggering user as Author. This
                        // gives it the identity from which GetReferenceId derives the reference
                        // used to reload the item and to start the process.
                        SPListItem item = list.Items.Add();
                        item["Author"] = user.ID;
                        item.Update();

                        string reference_id = SVUtility.GetReferenceId(item);

                        // Build the form so that we can update it.
                        IFormSourceFactory theFormSourceFactory =
                           (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));

                        IFormSource theFormSource = theFormSourceFactory.GetFormSource(web.Url);
                        logger.Info("About to get the form.");
                        IForm simpleForm = theFormSource.GetForm(wfContext.GetConfigurationContext(), pd.getDocTitle());
                        logger.Info("Got the form.");

                        FormViewCollection theFvc = simpleForm.GetViewCollection();
                        // A user-specific pre-process view is requested. When it is null or has an
                        // empty name, the form's default view is used instead.
                        FormView theProcessView = theFvc.GetView("ZenteVexPreProcessView", theUserName, web.Site.ID, web.ID, false, "AutoAttachedDocument");

                        string theViewName = null;
                        if (theProcessView != null)
                        {
                           theViewName = theProcessView.Viewname;
                        }

                        if ((theViewName == null) || (theViewName.Length == 0))
                        {
                           theViewName = simpleForm.GetDefaultViewName();
                        }

                        // Set-up the form markup
                        FormIdentifier theFormId = simpleForm.GetFormIdentifier();

                        // The form reference of the new item and the chosen view build the
                        // FormZombie. It later supplies prefixed field names and the
                        // attachment-control list.
                        string theData = FormUtility.GetFormReference(item, true);

                        logger.Info("About to get the FormZombie.");
                        FormZombie theInput = FormUtility.GetFormZombie(theViewName, theData);
                        logger.Info("Got the FormZombie.");

                        IConfigurationFactory theConfigurationFactory =
                           (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                        // theCC is rebuilt for the target web, so the configuration values below
                        // come from the definition's web rather than from the web that raised the
                        // event.
                        theCC = new SVConfigurationContext(web.Url);
                        IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theCC);

                        SPList formList = list;
                        // Each setting is scoped by site, web and list IDs and falls back to the
                        // given default. For example, FormUpdateType becomes "always" and the
                        // internal date format "yyyy-MM-dd" when nothing is configured.
                        string theFormUpdateType = theConfiguration.GetValue("FormUpdateType", "always", web.Site.ID.ToString(), web.ID.ToString(), formList.ID.ToString());
                        string formMsxmlType = theConfiguration.GetValue("FormMsxmlType", "auto", web.Site.ID.ToString(), web.ID.ToString(), formList.ID.ToString());
                        string theFormInternalDateFormat = theConfiguration.GetValue("FormInternalDateFormat", "yyyy-MM-dd", web.Site.ID.ToString(), web.ID.ToString(), formList.ID.ToString());
                        string thePropProcessOwner = theConfiguration.GetValue("ProcessOwner", "", web.Site.ID.ToString(), web.ID.ToString(), formList.ID.ToString());

                        // The form's markup is rendered for the chosen view. Only its Xml is kept,
                        // and it is edited and stored as FormXml below.
                        FormGetMarkupReturn formInstance =
                           simpleForm.GetMarkup(
                              theFormId.GetStringIdentifier(),
                              (string)null,
                              pd.getDocTitle(),
                              (string)null,
                              web.Url,
                              theViewName,
                              0,
                              theFormUpdateType,
                              formMsxmlType,
                              theFormInternalDateFormat,
                              false,
                              false,
                              false,
                              wfContext.GetConfigurationContext());
                        string theXml = formInstance.Xml;

                        // The item is fetched again by its reference id. The attachment and field
                        // changes below are made on this fetched instance, not the one saved
                        // earlier.
                        item = SVUtility.GetListItem(reference_id, web);

                        // Add the attachment file.
                        logger.Info("About to add the attachment file.");
                        // File Input;
                        byte[] binFileContents = new byte[0];
                        string theFileName = "";
                        string theFileUrl = "";
                        string theSiteUrl = "";
                        string theListItemId = "";

                        if (logger.IsDebugEnabled)
                        {
                           logger.Debug("About to open the site at '{0}'.", properties.WebUrl);
                        }
                        // The web that raised the event is opened by URL to read the triggering
                        // document. Only copied values (bytes, name, URLs, ID) leave this using
                        // block, because the pair is disposed at its end.
                        SiteWebPair pair1 = SVCoreUtility.GetSiteWebPair(properties.WebUrl);
                        using (pair1)
                        {
                           SPSite site1 = pair1.Site;
                           SPWeb web1 = pair1.Web;
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("About to get the list with GUID '{0}'.", properties.ListId);
                           }
                           SPList list1 = web1.Lists[properties.ListId];
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("About to get the list item with ID '{0}'.", properties.ListItemId);
                           }
                           // The event's item must carry a File, so the source list is expected to
                           // be a document library.
                           SPListItem listItem = list1.GetItemById(properties.ListItemId);

                           logger.Info("About to get the binary.");
                           binFileContents = listItem.File.OpenBinary();
                           logger.Info("Got the binary.");

                           logger.Info("About to get the name of the file.");
                           theFileName = listItem.File.Name;
                           logger.Info("Got the name of the file.");
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("File name: {0}", theFileName);
                           }

                           logger.Info("About to get the URL of the file.");
                           // Joins the web URL and the file's web-relative URL with exactly one
                           // slash. For example, "…/sites/a" and "Docs/x.docx" give
                           // "…/sites/a/Docs/x.docx", and "…/sites/a/" gives the same result.
                           theFileUrl = web1.Url + (web1.Url.EndsWith("/") ? "" : "/") + listItem.File.Url;
                           logger.Info("Got the URL of the file.");
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("File URL: {0}", theFileUrl);
                           }

                           logger.Info("About to get the URL of the site.");
                           theSiteUrl = web1.Url;
                           logger.Info("Got the URL of the site.");
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("Site URL: {0}", theSiteUrl);
                           }

                           logger.Info("About to get the id of the list item.");
                           theListItemId = listItem.ID.ToString();
                           logger.Info("Got the id of the list item.");
                           if (logger.IsDebugEnabled)
                           {
                              logger.Debug("List item ID: {0}", theListItemId);
                           }
                        }

                        logger.Info("About to add the attachment.");
                        // The whole document is copied as an attachment under its original file
                        // name onto the newly created item.
                        item.Attachments.Add(theFileName, binFileContents);
                        logger.Info("Added the attachment.");

                        logger.Info("Added the attachment file.");

                        logger.Info("About to update the special fields.");
                        // The rendered XML is parsed and four special fields are set. The
                        // namespace manager lets prefixed XPath names resolve.
                        XmlDocument theDoc = new XmlDocument();
                        theDoc.LoadXml(theXml);
                        XmlNamespaceManager theMgr = SVCoreUtility.LoadXmlNamespace(theDoc);
                        string theXPath;
                        XmlNode theNode;

                        // The XPath is "//" plus the prefixed name, so it matches the first such
                        // element anywhere in the document. For example,
                        // "p:SVAutoAttachedDocumentDocumentName" becomes
                        // "//p:SVAutoAttachedDocumentDocumentName". A field missing from the form
                        // is skipped.
                        theXPath = theInput.GetNameWithPrefix("SVAutoAttachedDocumentDocumentName");
                        theXPath = "//" + theXPath;
                        theNode = theDoc.SelectSingleNode(theXPath, theMgr);
                        if (theNode != null)
                        {
                           theNode.InnerText = theFileName;
                        }

                        theXPath = theInput.GetNameWithPrefix("SVAutoAttachedDocumentDocumentUrl");
                        theXPath = "//" + theXPath;
                        theNode = theDoc.SelectSingleNode(theXPath, theMgr);
                        if (theNode != null)
                        {
                           theNode.InnerText = theFileUrl;
                        }

                        theXPath = theInput.GetNameWithPrefix("SVAutoAttachedDocumentSiteUrl");
                        theXPath = "//" + theXPath;
                        theNode = theDoc.SelectSingleNode(theXPath, theMgr);
                        if (theNode != null)
                        {
                           theNode.InnerText = theSiteUrl;
                        }

                        theXPath = theInput.GetNameWithPrefix("SVAutoAttachedDocumentListItemId");
                        theXPath = "//" + theXPath;
                        theNode = theDoc.SelectSingleNode(theXPath, theMgr);
                        if (theNode != null)
                        {
                           theNode.InnerText = theListItemId;
                        }

                        // The edited document is serialized back to a string, so FormXml stores
                        // the filled-in values.
                        theXml = SVUtility.GetString(theDoc);
                        if (logger.IsDebugEnabled)
                        {
                           logger.Debug("Updated XML: {0}", theXml);
                        }
                        logger.Info("Updated the special fields.");

                        logger.Info("About to get the Attachment Control binding.");
                        string theAttachmentBinding = null;
                        // Only the first attachment control is consulted. Its xd:binding is used
                        // only when it is present and non-empty, otherwise the binding stays null.
                        if ((theInput.AttachmentControls != null) && (theInput.AttachmentControls.Count > 0))
                        {
                           Hashtable theInputCtrl = (Hashtable)theInput.AttachmentControls[0];
                           if (theInputCtrl["xd:binding"] != null &&
                              ((string)theInputCtrl["xd:binding"]).Length > 0)
                           {
                              theAttachmentBinding = (string)theInputCtrl["xd:binding"];
                           }
                        }
                        logger.Info("Got the Attachment Control binding.");
                        if (logger.IsDebugEnabled)
                        {
                           logger.Debug("Binding: {0}", theAttachmentBinding);
                        }

                        logger.Info("About to update the fields.");
                        item["FormXml"] = theXml;

                        string attachmentXML = null;

                        // With a binding, the AttachmentXml records the one attachment at index 0
                        // bound to that control. For example, "a.pdf" with binding "b" gives
                        // Name="a.pdf" Index="0" Binding="b". Without a binding, an empty
                        // Attachments element is stored.
                        if (theAttachmentBinding != null && theAttachmentBinding.Length > 0)
                        {
                           attachmentXML =
                           String.Format("<?xml version=\"1.0\"?>" +
                              "<Attachments>" +
                              "<Attachment Name=\"{0}\" Index=\"0\" Binding=\"{1}\" AssignmentId=\"0\">" +
                              "</Attachment>" +
                              "</Attachments>",
                              theFileName,
                              theAttachmentBinding);
                        }
                        else
                        {
                           attachmentXML = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                        }
                        item["AttachmentXml"] = attachmentXML;
                        item["SVVersion"] = GetFormVersion(web, pd.getDocTitle());
                        // The title comes from the form's own naming for this XML and view. When
                        // that is null or empty, it falls back to "<process name> - <current
                        // time>".
                        string theName = simpleForm.GetFormName(theXml, theViewName);
                        if ((theName == null) || (theName.Length == 0))
                        {
                           theName = pdname + " - " + System.DateTime.Now.ToString();
                        }
                        SVCoreUtility.SetListItemValue(item, "Title", theName);
                        // SystemUpdate saves the fields and attachment without the normal Update
                        // call used earlier.
                        item.SystemUpdate();
                        logger.Info("Updated the fields.");

                        // Kick off the workflow.
                        logger.Info("About to start the process.");
                        // The process is started with the event's web URL, the new item's site and
                        // web IDs, its reference id and the triggering user's login, email,
                        // display name and ID. The instance title is the process name plus the
                        // current time.
                        StartProcessContext theSPC = new StartProcessContext(
                           properties.WebUrl,
                           pdname,
                           item.ParentList.ParentWeb.Site.ID,
                           item.ParentList.ParentWeb.ID,
                           reference_id,
                           properties.UserLoginName,
                           theEmailAddress,
                           properties.UserDisplayName,
                           properties.CurrentUserId,
                           pdname + " " + System.DateTime.Now.ToString(),
                           "Auto launched process.",
                           -1);
                        SVUtility.StartProcess(theSPC);
                        logger.Info("Started the process.");
                     }
                  }
                  catch (Exception ex)
                  {
                     // The full exception text is logged before the exception is rethrown to the
                     // event caller.
                     logger.Error("Exception thrown: {0}", ex.ToString());
                     throw ex;
                  }
               }
            }
         }

         trace_logger.Exiting();
      }

      /// <summary>
      /// Handles list events.
      /// </summary>
      /// <param name="listEvent"></param>
      public void OnEvent(SPListEvent listEvent)
      {
         trace_logger.Entering();

         try
         {
            // Each list event type is matched, and no case performs work.
            switch (listEvent.Type)
            {
               case SPListEventType.Add:
                  break;
               case SPListEventType.CheckIn:
                  break;
               case SPListEventType.CheckOut:
                  break;
               case SPListEventType.Copy:
                  break;
               case SPListEventType.Delete:
                  break;
               case SPListEventType.Move:
                  break;
               case SPListEventType.UncheckOut:
                  break;
               case SPListEventType.Update:
                  break;
            }
         }
         catch (Exception ex)
         {
            logger.Error("Exception thrown: {0}", ex.ToString());
            throw ex;
         }

         trace_logger.Exiting();
      }

   }

   /// <summary>
   /// Handles email events
   /// </summary>
   public class EmailHandler : SPEmailEventReceiver
   {
      /// <summary>
      /// The same logger naming scheme is used here, keyed to EmailHandler.
      /// </summary>
      static private SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

      /// <summary>
      /// Runs in two phases. First it resolves and authorizes the sender on a web opened without a
      /// user token. Then, if the account is valid, it reopens the list under the resolved user's
      /// token and creates the item or files.
      /// </summary>
      public override void EmailReceived(SPList list, SPEmailMessage message, string strReceiverData)
      {
         trace_logger.Entering();

         // userToken stays null unless one is obtained below. A null token makes the second phase
         // open the site without a user token. isValidAccount alone decides whether anything is
         // written.
         SPUserToken userToken = null;
         bool isValidAccount = false;
         if (logger.IsDebugEnabled)
         {
            logger.Debug("Message sender: {0}", message.Sender);
            logger.Debug("List URL: {0}", list.ParentWeb.Url);
         }

         using (SiteWebPair theSWPair = GetSiteWebPair(list.ParentWeb.Url, null))
         {
            SPSite currentSiteCollection = theSWPair.Site;
            SPWeb currentWeb = theSWPair.Web;

            // The sender address is resolved against the web's users. The final true treats the
            // input as an email address only.
            SPPrincipalInfo userObject = SPUtility.ResolvePrincipal(currentWeb, message.Sender, SPPrincipalType.All, SPPrincipalSource.All, currentWeb.AllUsers, true);

            // Check Anonymous
            if (userObject == null)
            {
               logger.Info("Message sender is not a SharePoint User");
               object theObject;

               theObject = InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
               IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)theObject;
               ZenteVex.SVCore.SVConfigurationContext theCC = new ZenteVex.SVCore.SVConfigurationContext(currentSiteCollection.ID, currentWeb.ID);
               IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theCC);
               // Both settings are scoped by site, web and list, and default to empty strings.
               string emailIncomingAnonymusCode = theConfiguration.GetValue("EMailIncomingAnonymousCode", "", currentSiteCollection.ID, currentWeb.ID, list.ID);
               string emailIncomingAnonymousIdentity = theConfiguration.GetValue("EMailIncomingAnonymousIdentity", "", currentSiteCollection.ID, currentWeb.ID, list.ID);

               // CheckForAnonCode returns true when no code is configured. In that case every
               // unresolved sender reaches the identity checks below.
               if (CheckForAnonCode(emailIncomingAnonymusCode, message.Headers["Subject"], message.HtmlBody))
               {
                  if (logger.IsDebugEnabled)
                  {
                     logger.Debug("Identity from config: {0}", emailIncomingAnonymousIdentity);
                  }

                  // The comparison ignores case, so "System" or "SYSTEM" marks the account valid
                  // without resolving a principal. userObject stays null here, so the directory
                  // lookup below still runs. If it finds the sender, the permission check can
                  // still reset isValidAccount to false.
                  if (emailIncomingAnonymousIdentity.ToLower().Equals("system"))
                  {
                     isValidAccount = true;
                     logger.Info("System account will be used");
                  }
                  else if (!string.IsNullOrEmpty(emailIncomingAnonymousIdentity))
                  {
                     // The configured identity is resolved with the last argument false, so it is
                     // not restricted to an email address.
                     userObject = SPUtility.ResolvePrincipal(currentWeb, emailIncomingAnonymousIdentity, SPPrincipalType.All, SPPrincipalSource.All, currentWeb.AllUsers, false);
                     if (userObject == null)
                     {
                        logger.Info("Identity from config is not a SharePoint User");
                     }
                     else
                     {
                        isValidAccount = true;
                        logger.Info("Anonymous identity from config will be used");
                     }
                  }
               }

               // If not found in sharepoint sites search in AD
               if (userObject == null)
               {
                  logger.Info("Going to search user in AD since search on Sharepoint failed.");
                  userObject = SVCoreUtility.FindWindowsUser(currentWeb.Site.WebApplication, message.Sender, false);
               }
            }

            if (userObject != null)
            {
               string userName = userObject.DisplayName;

               if (logger.IsDebugEnabled)
               {
                  logger.Debug("Checking permissions for user: {0}", userName);
               }

               // Permission is checked with the claims-equivalent of the resolved login name, and
               // only AddListItems is required.
               if (currentWeb.DoesUserHavePermissions(SVCoreUtility.GetClaimsEquivalent(userObject.LoginName, currentWeb.Site.ID, currentWeb.ID), SPBasePermissions.AddListItems))
               {
                  isValidAccount = true;
                  // GetSPUserToken returns null on any failure. That null triggers the EnsureUser
                  // fallback below.
                  userToken = GetSPUserToken(list.ParentWeb.Url, userObject.LoginName);

                  if (userToken == null)
                  {
                     logger.Info("User token hasn't been received. Going to ensure user in web");

                     // The web's AllowUnsafeUpdates setting is saved so the finally block can
                     // restore it whether or not EnsureUser succeeds.
                     bool theOldAllowUnsafeUpdateMode = currentWeb.AllowUnsafeUpdates;

                     try
                     {
                        currentWeb.AllowUnsafeUpdates = true;

                        logger.Info("Turned on unsafe updates on web so that web object can be modified if needed.");

                        // EnsureUser can add the user to the web, which is why unsafe updates are
                        // enabled around it. A failure is only logged, so userToken may stay null
                        // and the second phase opens the site without a token.
                        SPUser tempUser = currentWeb.EnsureUser(userObject.LoginName);
                        if (tempUser != null)
                        {
                           logger.Info("User has been found.Going to get its token");
                           userToken = tempUser.UserToken;
                        }
                     }
                     catch (Exception ex)
                     {
                        logger.Info("Exception thrown but continuing:" + ex.Message);
                     }
                     finally
                     {
                        currentWeb.AllowUnsafeUpdates = theOldAllowUnsafeUpdateMode;

                        logger.Info("Did undo of turning on unsafe updates.");
                     }
                  }
               }
               else
               {
                  // A principal without AddListItems permission overrides any earlier true, such
                  // as from a "system" identity, so the message is discarded.
                  isValidAccount = false;
                  if (logger.IsDebugEnabled)
                  {
                     logger.Info("User does not have permission to add");
                  }
               }
            }
         }



         // The list ID is captured before reopening. The list object belongs to the first-phase
         // site, and the new site opened under userToken must look the list up again by ID.
         if (isValidAccount)
         {
            // Get the list again under the resolved user's token.
            Guid aSPListId = list.ID;
            using (SiteWebPair theSWPair = GetSiteWebPair(list.ParentWeb.Url, userToken))
            {
               SPList ilist = theSWPair.Web.Lists[aSPListId];

               CreateListItem(ilist, message);
            }
         }
         else
         {
            logger.Info("Message discarded");
         }

         trace_logger.Exiting();
      }

      /// <summary>
      /// Returns true when the code is null or empty. Otherwise it does a case-sensitive substring
      /// search, first in the subject and then in the HTML body. For example, code "X1" with
      /// subject "Re: X1 request" returns true; a code found in neither returns false.
      /// </summary>
      private bool CheckForAnonCode(string EMailIncomingAnonymousCode, string Subject, string Body)
      {
         trace_logger.Entering();

         bool result = true;
         if (logger.IsDebugEnabled)
         {
            logger.Debug("Anonymous code: {0}", EMailIncomingAnonymousCode);
         }
         if (!string.IsNullOrEmpty(EMailIncomingAnonymousCode))
         {
            if (Subject.IndexOf(EMailIncomingAnonymousCode) >= 0)
            {
               logger.Info("Anonymous code found in subject");
            }
            else if (Body.IndexOf(EMailIncomingAnonymousCode) >= 0)
            {
               logger.Info("Anonymous code found in body");
            }
            else
            {
               logger.Info("Anonymous code not found.");

               result = false;
            }
         }

         trace_logger.Exiting();

         return result;
      }


      /// <summary>
      /// Chooses between two targets by field titles. A list with fields titled "Subject" and
      /// "Body" gets a new item. Any other list gets the attachments saved as files in its root
      /// folder, and the message text is not stored.
      /// </summary>
      private void CreateListItem(SPList list, SPEmailMessage message)
      {
         trace_logger.Entering();

         //Check if these 2 fields exist
         //If so create a new item in the List
         //else it is Library create file in that library

         int b = 0;
         // The counter stops the loop once it reaches 2.
         foreach (SPField i in list.Fields)
         {
            string lableName = i.Title;
            if (lableName.Equals("Subject"))
            {
               b++;
            }
            if (lableName.Equals("Body"))
            {
               b++;
            }
            if (b.Equals(2))
            {
               break;
            }
         }

         if (b.Equals(2))
         {
            if (logger.IsDebugEnabled)
            {
               logger.Debug("Creating new list item: {0}", message.Headers["Subject"]);
            }

            // The item is saved once with subject and body, then saved again only when attachments
            // are enabled on the list and were added.
            SPListItem newItem = list.Items.Add();

            // Create a new item in the list
            newItem["Subject"] = message.Headers["Subject"];
            newItem["Body"] = message.HtmlBody;
            newItem.Update();

            //Check and attach email attachment
            if (list.EnableAttachments)
            {
               foreach (SPEmailAttachment theAttachment in message.Attachments)
               {
                  if (logger.IsDebugEnabled)
                  {
                     logger.Debug("Saving Attachment to new list item: {0}", theAttachment.FileName);

                     logger.Debug("File Size: {0}", theAttachment.ContentStream.Length);
                  }

                  // Read the file
                  byte[] attachmentData = new byte[theAttachment.ContentStream.Length];
                  theAttachment.ContentStream.Read(attachmentData, 0, (int)theAttachment.ContentStream.Length);
                  newItem.Attachments.Add(theAttachment.FileName, attachmentData);
               }
               newItem.Update();
            }
         }
         else
         {
            //Attach attachments to the Folder itself.
            foreach (SPEmailAttachment theAttachment in message.Attachments)
            {
               if (logger.IsDebugEnabled)
               {
                  logger.Debug("Saving Attachment to root folder: {0}", theAttachment.FileName);

                  logger.Debug("File Size: {0}", theAttachment.ContentStream.Length);
               }

               byte[] attachmentData = new byte[theAttachment.ContentStream.Length];
               theAttachment.ContentStream.Read(attachmentData, 0, (int)theAttachment.ContentStream.Length);
               // Each attachment becomes a file in the list's root folder under its own file name.
               // A message without attachments writes nothing.
               list.RootFolder.Files.Add(theAttachment.FileName, attachmentData);
            }
         }
         trace_logger.Exiting();
      }


      /// <summary>
      /// Opens the site and web at the URL and returns the named user's token from AllUsers. An
      /// empty name returns null directly, and any exception, such as an unknown user, is logged
      /// and also yields null.
      /// </summary>
      public static SPUserToken GetSPUserToken(string theUrl, string theUserName)
      {
         trace_logger.Entering();

         logger.Debug("User Name: {0}", theUserName);

         SPUserToken token = null;
         if (!string.IsNullOrEmpty(theUserName))
         {
            try
            {
               logger.Info("About to get the user.");

               using (SPSite theSite = new SPSite(theUrl))
               {
                  using (SPWeb theWeb = theSite.OpenWeb())
                  {
                     token = theWeb.AllUsers[theUserName].UserToken;
                  }
               }

               logger.Info("Got the user.");
            }
            catch (Exception ex)
            {
               logger.Info("Exception thrown (continuing): {0}", ex.ToString());
            }
         }

         trace_logger.Exiting();

         return token;
      }

      /// <summary>
      /// Opens the site at the URL as the process account when the token is null, and as that user
      /// otherwise. Open failures and a null web are both rethrown as an Exception naming the URL.
      /// The caller owns the returned pair and disposes it with using.
      /// </summary>
      public static SiteWebPair GetSiteWebPair(string theUrl, SPUserToken theUserToken)
      {
         trace_logger.Entering();

         SPSite site = null;
         SPWeb web = null;

         try
         {
            if (theUserToken == null)
            {
               site = new SPSite(theUrl);
            }
            else
            {
               site = new SPSite(theUrl, theUserToken);
            }

            web = site.OpenWeb();
         }
         catch (Exception ex)
         {
            logger.Error(ex.ToString());
            string theMessage = "OpenWeb error. Cannot open the Web: " + theUrl;
            logger.Error(theMessage);
            throw new Exception(theMessage, ex);
         }

         if (web == null)
         {
            string theMessage = "OpenWeb null. Cannot open the Web: " + theUrl;
            logger.Error(theMessage);
            throw new Exception(theMessage);
         }

         SiteWebPair theReturn = new SiteWebPair(site, web);

         logger.Debug("Return: {0}", theReturn);

         trace_logger.Exiting();

         return theReturn;
      }
   }
}
