/*
 * Polls a mailbox over WebDAV, IMAP or POP3 for replies to workflow assignment emails, and
 * completes each matching assignment as approved, rejected or completed. Execute first calls Init
 * to load the mail, SMTP and reschedule settings into instance fields, then picks one mailbox
 * method by server type, and that method passes each message's sender, subject and body to Server.
 * Server turns the subject into an 'Approved:', 'Rejected:' or 'Completed:' token followed by
 * three ';'-separated parts, using replyFromATextClient and then ProcessHtmlReply. It then
 * extracts the user's comment from the body, checks the sender and any signature, and calls
 * CompleteAssignment. Outcomes can be reported through SendReceipt, which queues a separate
 * send-email service entry instead of sending mail itself.
 */
#pragma warning disable 67, 169
using Chilkat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Crypto;
using ZenteVex.Form;
using ZenteVex.MIME;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Util;
using ZenteVex.WebDAV;

using ZenteVex.WorkFlow;

namespace ZenteVex.Service {
  /// <summary>
  /// Each call to Execute is one polling pass, and the next-run time in the returned
  /// ServiceExecutorReturn schedules the following pass. Instance fields hold the configuration for
  /// one pass; Init sets them and the mailbox and reply-processing methods read them, so Init must
  /// run before any of those methods.
  /// </summary>
  public class EMailApprovalExecutor : ExecutorCommon, IServiceExecutor {

    #region Private Static Fields

    /// <summary>
    /// Exception texts and receipt subjects and bodies are looked up by key in the assembly's
    /// embedded resources.
    /// </summary>
    private static ResourceManager _rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

    /// <summary>
    /// The three loggers share the class name. The plain one carries messages, the one prefixed
    /// 'Trace.' carries Entering/Exiting pairs, and the third is prefixed 'Timer.'.
    /// </summary>
    private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    #endregion Private Static Fields

    #region Private Fields

    /// <summary>
    /// Minutes between polling passes, parsed in Init. SetNextRun and the mailbox methods add it to
    /// the current time.
    /// </summary>
    private int _emaNextRun = 0;
    /// <summary>
    /// Used as both From and Reply-To on receipts. Init substitutes a built-in address when the
    /// setting is missing or empty.
    /// </summary>
    private string _AdminEmailReturnAddress = null;

    /// <summary>
    /// Mailbox connection settings come from the EMailApproval* configuration keys. The port stays
    /// a string until a mailbox method parses it.
    /// </summary>
    private string _emaMailServerType = null;
    private string _emaMailServerPort = null;
    private string _emaPassword = null;
    private string _emaServer = null;
    private string _emaUser = null;
    /// <summary>
    /// Chooses how Server extracts the user's comment: 'delimited', 'plaintext' or 'regexp'. Any
    /// other value leaves the comment empty.
    /// </summary>
    private string _emaType = null;
    /// <summary>
    /// Pattern and comma-separated group numbers used in 'regexp' mode. The first listed group that
    /// matched non-empty text becomes the comment.
    /// </summary>
    private string _emaRegExp = null;
    private string _emaRegExpGroups = null;
    private string _emaBody = null;
    /// <summary>
    /// Comma-separated list of boundary patterns that mark where the quoted original message starts
    /// in a 'plaintext' reply. Server reloads it from configuration before using it.
    /// </summary>
    private string _emaBoundaryRegExp = null;

    /// <summary>
    /// SMTP settings are only copied into the XML that SendReceipt queues for the send-email
    /// executor. SendReceipt replaces null values with defaults.
    /// </summary>
    private string _smtpAuthMethod = null;
    private string _smtpImplementation = null;
    private string _smtpLoginDomain = null;
    private string _smtpPassword = null;
    private string _smtpPort = null;
    private string _smtpServer = null;
    private string _smtpUsername = null;

    /// <summary>
    /// Holds the UIDLs of POP3 messages processed in this pass, for DeleteMultiple. Init replaces
    /// it with a new empty array on every pass, so ids never carry over from earlier passes.
    /// </summary>
    private StringArray _sa = null;

    /// <summary>
    /// Both flags are re-read from configuration at the start of each mailbox method, so a change
    /// takes effect on the next pass.
    /// </summary>
    private bool _bDeleteMessage = false;
    private bool _bUseSSL = false;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Leaves every field at its default. All configuration is loaded by Init at the start of each
    /// Execute call.
    /// </summary>
    public EMailApprovalExecutor() { }

    #endregion Public Constructors

    #region Private Methods

    /// <summary>
    /// Copies the settings for one pass from theConfig into the fields. Keys without a default may
    /// come back null. Only a null mail server stops the pass: it throws a localized exception, and
    /// because Execute calls Init outside its try block, that exception leaves Execute as well.
    /// </summary>
    private void Init(ServiceExecutorConfig theConfig) {

      trace_logger.Entering();

      this._emaServer = theConfig.Configuration.GetValue("EMailApprovalMailServer");
      this._emaUser = theConfig.Configuration.GetValue("EMailApprovalUser");
      this._emaPassword = theConfig.Configuration.GetPValue("EMailApprovalPassword");
      this._emaMailServerPort = theConfig.Configuration.GetValue("EMailApprovalMailServerPort");
      this._emaMailServerType = theConfig.Configuration.GetValue("EMailApprovalMailServerType");
      this._emaType = theConfig.Configuration.GetValue("EMailApprovalType", "plaintext");
      this._emaRegExp = theConfig.Configuration.GetValue("EMailApprovalRegExp", "");
      this._emaRegExpGroups = theConfig.Configuration.GetValue("EMailApprovalRegExpGroups", "1");
      this._emaBody = theConfig.Configuration.GetValue("EMailApprovalBody", "");
      this._emaBoundaryRegExp = theConfig.Configuration.GetValue("EMailApprovalBoundaryRegExp", "[-]+original message[-]+");

      if (this._emaServer == null) {
        throw new Exception(_rm.GetString("Service.EMailApprovalExecutor.MissingEmailApprovalParameters"));
      }

      // The reschedule time may be whole minutes or a TimeSpan string. '15' gives 15. '01:30:00'
      // fails Int32.Parse, and TimeSpan.Parse turns it into 90 through TotalMinutes, with any
      // fraction truncated by the cast. A missing or unparsable value fails both parsers and falls
      // back to 1 minute.
      string rescheduleTime = theConfig.Configuration.GetValue("EMailApprovalRescheduleTime");

      try {
        this._emaNextRun  = Int32.Parse(rescheduleTime);
      } catch (Exception ) {
        try {
          TimeSpan ts = TimeSpan.Parse(rescheduleTime);
          this._emaNextRun = (int) ts.TotalMinutes;
        } catch (Exception ) {
          this._emaNextRun = 1;
        }
      }

      this._smtpImplementation = theConfig.Configuration.GetValue("SmtpImplementation");
      this._smtpAuthMethod = theConfig.Configuration.GetValue("SmtpAuthMethod");
      this._smtpLoginDomain = theConfig.Configuration.GetValue("SmtpLoginDomain");
      this._smtpUsername = theConfig.Configuration.GetValue("SmtpUsername");
      this._smtpPassword = theConfig.Configuration.GetValue("SmtpPassword");
      // SmtpPort defaults to the string '0' and is passed unchanged into the receipt XML.
      this._smtpPort = theConfig.Configuration.GetValue("SmtpPort", "0");
      this._smtpServer = theConfig.Configuration.GetValue("SmtpHost");

      this._AdminEmailReturnAddress = theConfig.Configuration.GetValue("AdminEmailReturnAddress");
      if ((this._AdminEmailReturnAddress == null) || this._AdminEmailReturnAddress.Length.Equals(0)) {
        this._AdminEmailReturnAddress = "admin@yourcompany.com";
      }

      // When no SmtpHost is configured, the farm-level outbound SMTP server exposed by
      // SPGlobalAdmin is used. Reading it needs elevated privileges, so the lookup runs in a
      // delegate that writes the field through the closure.
      if ((this._smtpServer == null) || this._smtpServer.Length.Equals(0)) {
        SPSecurity.CodeToRunElevated codeToRun = delegate() {
          using (SPGlobalAdmin admin = new SPGlobalAdmin()) {
            _smtpServer = admin.OutboundSmtpServer;
          }
        };
        SVCoreUtility.RunWithElevatedPrivileges(codeToRun);
      }

      // A new array on every pass keeps the POP3 delete list limited to the messages of this pass.
      this._sa = new StringArray();

      //
      // Display the initial values
      //
      if (logger.IsDebugEnabled) {
        // Both passwords are left out of this debug dump.
        logger.Debug("Server: {0}", this._emaServer);
        logger.Debug("Username: {0}", this._emaUser);
        logger.Debug("Port: {0}", this._emaMailServerPort);
        logger.Debug("Server Type: {0}", this._emaMailServerType);
        logger.Debug("Reschedule Time: {0}", this._emaNextRun);
        logger.Debug("SMTP Implementation: {0}", this._smtpImplementation);
        logger.Debug("SMTP Auth Method: {0}", this._smtpAuthMethod);
        logger.Debug("SMTP Login Domain: {0}", this._smtpLoginDomain);
        logger.Debug("SMTP User Name: {0}", this._smtpUsername);
        logger.Debug("SMTP Port: {0}", this._smtpPort);
        logger.Debug("SMTP Server: {0}", this._smtpServer);
        logger.Debug("AdminEmailReturnAddress: {0}", this._AdminEmailReturnAddress);
      }

      trace_logger.Exiting();
    }

    #endregion Private Methods

    #region IServiceExecutor Members

    /// <summary>
    /// Runs one polling pass. Dispatch is by exact, case-sensitive match: 'owa' uses WebDAV, 'imap'
    /// uses IMAP, and anything else, including 'pop3' and null, uses POP3. An exception from a
    /// mailbox method becomes an Error result that still carries the next run time, so the service
    /// runs again later instead of stopping.
    /// </summary>
    public virtual ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig) {

      trace_logger.Entering();

      ServiceExecutorReturn ser = null;
      // Init must come first, because each mailbox method and Server read the fields it sets.
      Init(theConfig);

      try {
        //
        // Go ahead and switch the constructors out
        //
        if (this._emaMailServerType == "owa") {
          ser = WebDAVServer(theConfig);
        }
        else if (this._emaMailServerType == "imap") {
          ser = ImapServer(theConfig);
        }
        else {
          ser = Pop3Server(theConfig);
        }
      } catch (Exception e) {
        logger.Error("Exception thrown (sending reschedule): {0}", e.ToString());
        ser = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, e.ToString(), this.SetNextRun());
      }

      trace_logger.Exiting();

      return ser;
    }

    #endregion IServiceExecutor Members

    //
    // Returns the command - APPROVED or REJECTED or COMPLETED
    //
    private string ProcessHtmlReply(string theFrom, string theSubject, string theBody) {

      // Handles replies whose body is HTML. The command word comes from the reply subject, and the
      // reference token comes from a mailto link in the quoted original whose subject parameter
      // holds 'Approved:', 'Rejected:' or 'Completed:' text. Returns that subject text with %20
      // turned into spaces, or null when there is no command word or no fitting link. Server then
      // parses the result as if it were the subject.
      trace_logger.Entering();

      if (logger.IsDebugEnabled) {
        logger.Debug("From: {0}", theFrom);
        logger.Debug("Subject: {0}", theSubject);
        logger.Debug("Body: {0}", theBody);
      }

      string retval = null;

      //
      // This is a workaround for issue - GMAIL does not reply in plain text
      // mode. So, it does not give you a localized reply header.
      // 
      // FIND THE COMMAND, IT'S THE SECOND WORD!
      //
      string[] parts = theSubject.ToLower().Split(' ');
      bool bHaveCommand = false;
      string command = "";
      foreach (string part in parts) {
        string tempCommand = part.Trim();
        
        if (tempCommand == "yes" || 
            tempCommand == "no" || 
            tempCommand == "approved" || 
            tempCommand == "reject" || 
            tempCommand == "complete" || 
            tempCommand == "approve" || 
            tempCommand == "rejected" || 
            tempCommand == "completed" || 
            tempCommand == "yes:" || 
            tempCommand == "no:" || 
            tempCommand == "approved:" || 
            tempCommand == "reject:" || 
            tempCommand == "complete:" || 
            tempCommand == "approve:" ||
            tempCommand == "rejected:" || 
            tempCommand == "completed:") {
          
          bHaveCommand = true;
          command = tempCommand;
          if (!command.EndsWith(":")) {
            // No colon
            break;
          }
          else {
            command = command.Substring(0, command.Length - 1); // remove colon
            break;
          }
        }
      }

      if(logger.IsDebugEnabled) {
        logger.Debug("Command Token: {0}", command);
      }

      if (bHaveCommand) {
        logger.Info("Command was found.");
        // Every command other than yes, approve(d) and complete(d) counts as a rejection, that is
        // no, reject and rejected.
        bool bApproved = (command == "yes" || 
                          command == "approved" || 
                          command == "approve" ||
                          command == "complete" ||
                          command == "completed");

        // Here's a neat way - get the subject from the mailto: href
        string regex = @"<mailto:[^>]*>";
        // Each '<mailto:...>' span in the body is checked in order. The subject runs from just
        // after 'subject=' to one character before the end of the match, which drops the closing
        // '>': '<mailto:x?subject=Approved:a;b;7>' gives 'Approved:a;b;7'. The search for
        // 'subject=' ignores case, but the checks for 'Approved:' and the other markers do not.
        Regex r = new Regex(regex);
        MatchCollection mc = r.Matches(theBody);
        string subjectText = "subject=";
        foreach (Match m in mc) {
          int index = m.Groups[0].ToString().ToLower().IndexOf("subject=");
          if (index != -1) {
            string retsubj = m.Groups[0].ToString().Substring(index+subjectText.Length,
                                                  m.Groups[0].ToString().Length - (index+subjectText.Length+1));
            if (logger.IsDebugEnabled) {
              logger.Debug("Found a subject: {0}", retsubj);
            }
            // A link is taken only if its kind fits the command. An approving command skips
            // 'Rejected:' links and a rejecting one skips 'Approved:' and 'Completed:' links, so
            // when the original offered both choices the one the user picked is returned.
            if (retsubj.IndexOf("Approved:") != -1 || 
                retsubj.IndexOf("Completed:") != -1) {
              if (!bApproved) {
                continue;
              }
              retval = retsubj;
              break;
            }
            else if (retsubj.IndexOf("Rejected:") != -1) {
              if (bApproved) {
                continue;
              }
              retval = retsubj;
              break;
            }
            else {
              if(logger.IsDebugEnabled) {
                logger.Debug("Subject '{0}' did not have 'Approved', 'Rejected', or 'Completed.", retsubj);
              }
            }
          }
        } //end foreach
      }

      if (retval != null) {
        // %20 is the only URL escape undone here; other escaped characters stay as they are.
        retval = retval.Replace("%20", " ");
      }

      trace_logger.Exiting();

      return retval;
    }

    //
    // Returns the command - APPROVED or REJECTED or COMPLETED
    //
    private string replyFromATextClient(ServiceExecutorConfig theConfig,
                                         string from, 
                                         string subject, 
                                         string inBody) {

      // Handles plain-text replies. It takes the command word from the subject like
      // ProcessHtmlReply, but also accepts German and Spanish words, and then reads the numeric id
      // after the '[Assignment ID]:' tag in the body. When the assignment and its process are
      // found, it builds the marker followed by getContext2, getContext and the assignment id
      // joined by ';', the three-part form Server expects. It returns null when the command, the
      // tag or the assignment is missing.
      trace_logger.Entering();

      if(logger.IsDebugEnabled) {
        logger.Debug("From: {0}", from);
        logger.Debug("Subject: {0}", subject);
        logger.Debug("Body: {0}", inBody);
      }

      string retval = null;

      string body = inBody;

      //
      // FIND THE COMMAND, IT'S THE SECOND WORD!
      //
      string[] parts = subject.ToLower().Split(' ');
      bool bHaveCommand = false;
      string command = "";
      foreach (string part in parts) {
        string tempCommand = part.Trim();

        if (tempCommand == "yes" ||
            tempCommand == "no" ||
            tempCommand == "approved" ||
            tempCommand == "reject" ||
            tempCommand == "complete" ||
            tempCommand == "approve" ||
            tempCommand == "rejected" ||
            tempCommand == "completed" ||
            tempCommand == "yes:" ||
            tempCommand == "no:" ||
            tempCommand == "approved:" ||
            tempCommand == "reject:" ||
            tempCommand == "complete:" ||
            tempCommand == "approve:" ||
            tempCommand == "rejected:" ||
            tempCommand == "completed:"
            // German
            ||
            tempCommand == "ja" ||
            tempCommand == "nein" ||
            tempCommand == "genehmigt" || 
            tempCommand == "abgelehnt" || 
            // Spanish
            tempCommand == "sí" || 
            tempCommand == "aprobada" || 
            tempCommand == "rechazada"
           ) {

          bHaveCommand = true;
          command = tempCommand;
          if (!command.EndsWith(":")) {
            // No colon
            break;
          }
          else {
            command = command.Substring(0, command.Length - 1); // remove colon
            break;
          }
        }
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("Command Token: {0}", command);
      }

      if (!bHaveCommand) {
        logger.Info("No command was found.");
          if (logger.IsDebugEnabled) {
          logger.Debug("Token was not found in subject: {0}", subject);
          }
        }
      else {
        //
        // Process this email...
        //

        //
        // Or is it a valid email?
        //
        // Start by looking for the tag:
        //
        // [Assignment ID]:unknown
        //
        string targetText = "[Assignment ID]:";
        // Digits are collected from the character right after the tag up to the first non-digit.
        // '[Assignment ID]:1234 rest' gives '1234', while '[Assignment ID]: 1234' gives an empty
        // string because of the space.
        int aidIndex = body.IndexOf(targetText);
        if (aidIndex != -1) {
          int addLength = aidIndex + targetText.Length;
          string tempBody = body.Substring(aidIndex);
          string idstr = "";
          char[] chars = body.ToCharArray();
          for(int i=addLength;i<body.Length;i++) {
            char c = chars[i];
            if(c < '0' || c > '9') {
              break;
            }
            idstr += c;
          };

          //
          // Now, go ahead and process as though that ID was the
          // id in the subject line.
          //
          using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfig.ConfigurationContext)) {
            WFContext wfContext = cw.GetContext();
            long aid;
            // An empty or overflowing digit string fails TryParse and is treated as an unknown
            // assignment instead of throwing.
            WFAssignment a = Int64.TryParse(idstr, out aid) ? WFAssignment.fetch(wfContext, aid, theConfig.ConfigurationContext.svDT) : null;
            WFProcess p = null;
            if (a != null) {
              p = WFProcess.fetch(wfContext, a.getProcessId(), theConfig.ConfigurationContext.svDT);
            }

            if ((a != null) && (p != null)) {
              // Only Approval activities tell approve from reject. Every other activity type is
              // reported as 'Completed:' whatever the command word was, so even a 'no' reply
              // completes it.
              retval = "Completed:";
              if (p.getDefinition().getActivityDef(a.getInternalTag()).getType() == WFActivityType.Approval) {
                if (command == "yes" ||
                  command == "approved" ||
                  command == "approve" ||
                  command == "complete" ||
                  command == "completed" ||
                  command == "ja" ||
                  command == "genehmigt" || 
                  command == "sí" || 
                  command == "aprobada"
                  ) {
                  retval = "Approved:";
                }
                else {
                  retval = "Rejected:";
                }
              }
              // For example, an approving reply to assignment 57 of an Approval activity gives
              // 'Approved:' + getContext2 + ';' + getContext + ';57'.
              retval += p.getDefinition().getContext2() + ";" + p.getDefinition().getContext() + ";" + a.getId();
            }
            else {
              logger.Info("The assignment was not found.");
              logger.Debug("Unrecognized text Approval EMail From:" + from + " Subject:" + subject + " Body:" + body);
              retval = null;
            }
          }
        }
        else {
          logger.Info("The [Assignment ID] tag was not found.");
          logger.Debug("Unrecognized Approval EMail From:" + from + " Subject:" + subject + " Body:" + body);
          retval = null;
        }
      }

      if(logger.IsDebugEnabled) {
        logger.Debug("About to return: {0}", retval);
      }

      trace_logger.Exiting();

      return retval;
    }

    //
    // Used to send receipts back to the sender.
    //
    private void SendReceipt(ServiceExecutorConfig theConfig, string theTo, string theSubject, string theBody) {

      // Reports the outcome of a processed reply to its sender without opening an SMTP connection.
      // It writes the message and the SMTP settings into an XML document and inserts a 'sendemail'
      // service entry due now, which a separate send-email executor then runs.
      trace_logger.Entering();

      if (logger.IsDebugEnabled) {
        logger.Debug("SMTP Server: {0}", this._smtpServer);
        logger.Debug("SMTP Implementation: {0}", this._smtpImplementation);
        logger.Debug("SMTP Auth Method: {0}", this._smtpAuthMethod);
        logger.Debug("SMTP Login Domain: {0}", this._smtpLoginDomain);
        logger.Debug("SMTP Username: {0}", this._smtpUsername);
        logger.Debug("SMTP Port: {0}", this._smtpPort);
        logger.Debug("To: {0}", theTo);
        logger.Debug("Subject: {0}", theSubject);
        logger.Debug("Body: {0}", theBody);
      }

      // Null SMTP settings are replaced in the fields themselves, so the defaults stay for the
      // rest of the pass. A null implementation is set to 'dotnet', which ends up with the default
      // executor.
      if (this._smtpImplementation == null) {
        this._smtpImplementation = "dotnet";
      }
      if (this._smtpAuthMethod == null) {
        this._smtpAuthMethod = "";
      }
      if (this._smtpLoginDomain == null) {
        this._smtpLoginDomain = "";
      }
      if (this._smtpUsername == null) {
        this._smtpUsername = "";
      }
      if (this._smtpPassword == null) {
        this._smtpPassword = "";
      }

      string returnAddress = this._AdminEmailReturnAddress;

      StringWriter sw = new StringWriter();
      XmlTextWriter w = new XmlTextWriter(sw);
      w.WriteStartDocument();

      // The root element name is also the executor class named in the queued entry, so the two
      // must match. 'chilkat' and 'sharepoint' select their own implementations, and every other
      // value keeps SendEmailExecutor.
      string executorName = "SendEmailExecutor";
      if (this._smtpImplementation == "chilkat") {
        logger.Info("BRANCH: SMTP implementation is chilkat.");
        executorName = "SendEmailExecutorChilkatImpl";
      }
      else if (this._smtpImplementation == "sharepoint") {
        logger.Info("BRANCH: SMTP implementation is sharepoint.");
        executorName = "SendEmailExecutorSharePointImpl";
      }
      w.WriteStartElement(executorName);
      w.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
      w.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
      w.WriteElementString("Server", this._smtpServer);
      w.WriteElementString("To", theTo);
      w.WriteElementString("From", returnAddress);
      w.WriteElementString("ReplyTo", returnAddress);
      w.WriteElementString("Subject", theSubject);
      w.WriteElementString("Body", theBody);
      w.WriteElementString("SmtpAuthMethod", this._smtpAuthMethod);
      w.WriteElementString("SmtpLoginDomain", this._smtpLoginDomain);
      w.WriteElementString("SmtpUsername", this._smtpUsername);
      w.WriteElementString("SmtpPassword", this._smtpPassword);
      w.WriteElementString("SmtpPort", this._smtpPort);
      w.WriteElementString("Format", "");
      w.WriteElementString("HostName", theConfig.ConfigurationContext.Url);
      w.WriteElementString("RelativeUrl", "");

      w.WriteEndElement();
      w.WriteEndDocument();
      w.Close();

      string retVal = sw.ToString();
      // nextRun is the current time, so the queued message is due at once.
      DateTime nextRun = DateTime.Now;

      // The entry is inserted on the workflow context's own connection and transaction.
      using(ContextWrapper cw = SVUtility.GetContextWrapper(theConfig.ConfigurationContext)) {
        WFContext wfContext = cw.GetContext();

        SVServiceContext newCtx = new SVServiceContext(wfContext.getConn(), wfContext.getTransaction());

        SVServiceUtility.InsertServiceEntry(newCtx,
                                            nextRun,
                                            "sendemail",
                                            retVal, 
                                            SVCoreUtility.ZenteVexAssemblyName, 
                                            "ZenteVex.Service." + executorName, 
                                            0);
      }

      trace_logger.Exiting();
    }

    /// <summary>
    /// Polls the mailbox through the WebDAV client used for 'owa' servers. A failed authentication
    /// or a null inbox listing is only logged, and the pass still returns a normal reschedule. When
    /// deletion is on, messages are deleted after all of them have passed through Server, and every
    /// listed message is deleted whether Server acted on it or not.
    /// </summary>
    public ServiceExecutorReturn WebDAVServer(ServiceExecutorConfig theConfig) {

      trace_logger.Entering();

      IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
      SVConfigurationContext ctx = theConfig.ConfigurationContext;

      IConfiguration confConfig = factory.GetConfiguration(ctx);

      // Read from a freshly fetched configuration, so a change to the setting applies on the next
      // pass.
      this._bDeleteMessage = SVUtility.IsAffirmative(confConfig.GetValue("EMailApprovalDeleteMessage", "false"));

      Server server = new Server(this._emaServer, this._emaUser, this._emaPassword);

      if (server.IsAuthenticated) {

        //
        // Get the emails and do something with them
        //
        XmlNodeList xnlEmailBundle = server.GetAllEmailsFromInbox();

        if (xnlEmailBundle != null) {

          if (xnlEmailBundle.Count > 0) {

            for (int i = 0; i < xnlEmailBundle.Count; i++) {

              // Each listed node is fetched as a MIME message, and its sender, subject and text
              // body become Server's inputs.
              MimeMessage mm = server.GetEmail(xnlEmailBundle[i]);

              Server(theConfig, mm.GetFrom(), mm.GetSubject(), mm.GetText());
            }

            if (this._bDeleteMessage) {

              //Now that we processed the emails, let's delete'em
              logger.Info("DELETING {0} EMAILS!!!", xnlEmailBundle.Count);

              for (int i = 0; i < xnlEmailBundle.Count; i++) {

                if (server.DeleteEmail(xnlEmailBundle[i])) {
                  logger.Info("SUCCESS! Deleted email #{0}", i);
                }
                else {
                  logger.Error("FAILED! Did NOT delete email #{0}", i);
                }
              }
  
            }
            else {
              logger.Info("_bDeleteMessages = false. NOT deleting emails");
            }
          }
          else {
            logger.Info("There were no emails to retrieve.");
          }
        }
        else {
          logger.Error("WebDAV.Server() authenticated *BUT* xnlEmailBundle was returned as NULL.");
        }
      }
      else {
        logger.Error("WebDAV.Server({0}, {1}) failed to authenticate", this._emaServer, this._emaUser);
      }

      // Gives the same time as SetNextRun.
      DateTime nextRun = DateTime.Now;
      nextRun = nextRun.AddMinutes(this._emaNextRun);

      ServiceExecutorReturn ser = new ServiceExecutorReturn(nextRun);

      trace_logger.Exiting();

      return ser;

    }

    /// <summary>
    /// Polls a POP3 mailbox with the Chilkat MailMan component. All messages are transferred in one
    /// bundle with ImmediateDelete off, so nothing is removed until the optional DeleteMultiple at
    /// the end. A null bundle means there is nothing to process, and the method just reschedules.
    /// </summary>
    public ServiceExecutorReturn Pop3Server(ServiceExecutorConfig theConfig) {

      trace_logger.Entering();

      //
      // Set this every time so that we can allow the user to change
      // it for testing, without having to have them reboot.
      //
      IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
      SVConfigurationContext ctx = theConfig.ConfigurationContext;

      IConfiguration confConfig = factory.GetConfiguration(ctx);

      this._bDeleteMessage = SVUtility.IsAffirmative(confConfig.GetValue("EMailApprovalDeleteMessage", "false"));
      this._bUseSSL = SVUtility.IsAffirmative(confConfig.GetValue("EMailApprovalUseSSL", "false"));

      if (logger.IsDebugEnabled) {
        logger.Debug("Delete message: {0}", this._bDeleteMessage);
        logger.Debug("Use SSL: {0}", this._bUseSSL);
      }

      // A 'regexp' type without a pattern or group list falls back to 'plaintext', so Server never
      // runs an empty pattern. The change lasts until Init reloads the type on the next pass.
      if (this._emaType == "regexp") {
        if ((this._emaRegExp.Length == 0) || (this._emaRegExpGroups.Length == 0)) {
          this._emaType = "plaintext";
        }
      }

      logger.Info("About to create MailMan.");
      MailMan mailman = new MailMan();
      if (mailman != null) {
        mailman.UnlockComponent("CHILKAT_MAILMAN_UNLOCK_CODE");
      }
      logger.Info("Created MailMan.");

      logger.Info("About to configure the MailMan.");
      mailman.MailHost = this._emaServer;
      // Int32.Parse throws on a missing or non-numeric port. Execute catches that and returns an
      // Error result with the usual next run time.
      mailman.MailPort = Int32.Parse(this._emaMailServerPort);
      mailman.PopSsl = this._bUseSSL;
      mailman.PopUsername = this._emaUser;
      mailman.PopPassword = this._emaPassword;
      mailman.ImmediateDelete = false;
      logger.Info("Configured the MailMan.");

      logger.Info("About to get the bundle.");
      EmailBundle bundle = mailman.TransferMail();
      logger.Info("Got the bundle.");
      if (bundle == null) {
        //
        // There was nothing to process.  Let's just 
        // reschedule ourselves.
        //
        logger.Info("BRANCH: The bundle was null.");
        DateTime nextRun = DateTime.Now;
        nextRun = nextRun.AddMinutes(this._emaNextRun);
        ServiceExecutorReturn ser = new ServiceExecutorReturn(nextRun);

        trace_logger.Exiting();

        return ser;
      }


      logger.Info("About to process the messages.");
      for (int i = 0; i < bundle.MessageCount; i++) {
        logger.Info("About to process a message.");
        Email email = bundle.GetEmail(i);
        // UIDLs are collected only when the type is exactly 'pop3'. When POP3 was chosen because
        // the type was null or unknown, _sa stays empty and the delete step below is skipped even
        // with deletion on.
        if (this._emaMailServerType == "pop3") {
          logger.Info("BRANCH: Type is pop3.");
          logger.Info("About to append the UIDL.");
          this._sa.Append(email.Uidl);
          logger.Info("Appended the UIDL.");
        }

        string from = email.FromAddress;
        string subject = email.Subject;
        string body = email.Body;

        Server(theConfig, from, subject, body);
      }
      logger.Info("Processed the messages.");

      if (this._bDeleteMessage) {

        //Now that we processed the emails, let's delete'em
        logger.Info("Delete message is true.");

        if (this._sa.Count > 0) {

          bool bRetVal = false;

          logger.Info("About to delete processed messages.");
          // DeleteMultiple removes the messages whose UIDLs were collected in this pass, and
          // Pop3EndSession follows it before any further POP3 use.
          bRetVal = mailman.DeleteMultiple(this._sa);

          // NOTE: The caution says that you should
          //       call Pop3EndSession() after calling
          //       DeleteMultiple() before any further POP3
          //       operations; otherwise you risk losing data.

          bRetVal = mailman.Pop3EndSession();

          if (!bRetVal) {
            logger.Info("Mail delete failed.");
          }
        }
      }

      bundle.Dispose();

      DateTime nextRun2 = DateTime.Now;
      nextRun2 = nextRun2.AddMinutes(this._emaNextRun);
      ServiceExecutorReturn ser2 = new ServiceExecutorReturn(nextRun2);

      trace_logger.Exiting();

      return ser2;

    }

    /// <summary>
    /// Polls the IMAP Inbox with the Chilkat Imap component. Each step (unlock, connect, login,
    /// select, search, fetch) is checked. A failed step logs the component's error text,
    /// disconnects once a connection exists, and returns a normal reschedule, not an Error result.
    /// Only messages without the Seen flag are searched.
    /// </summary>
    public ServiceExecutorReturn ImapServer(ServiceExecutorConfig theConfig) {

      trace_logger.Entering();

      //
      // Set this every time so that we can allow the user to change
      // it for testing, without having to have them reboot.
      //
      IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
      SVConfigurationContext ctx = theConfig.ConfigurationContext;

      IConfiguration confConfig = factory.GetConfiguration(ctx);

      this._bDeleteMessage = SVUtility.IsAffirmative(confConfig.GetValue("EMailApprovalDeleteMessage", "false"));
      this._bUseSSL = SVUtility.IsAffirmative(confConfig.GetValue("EMailApprovalUseSSL", "false"));

      if (logger.IsDebugEnabled) {
        logger.Debug("Type: {0}", this._emaType);
        logger.Debug("RegExp: {0}", this._emaRegExp);
        logger.Debug("RegExp Groups: {0}", this._emaRegExpGroups);
        logger.Debug("Body: {0}", this._emaBody);
        logger.Debug("Use SSL: {0}", this._bUseSSL);
      }

      if (this._emaType == "regexp") {
        if ((this._emaRegExp.Length == 0) || (this._emaRegExpGroups.Length == 0)) {
          this._emaType = "plaintext";
        }
      }

      logger.Info("About to create IMAP processor.");
      Imap imap = new Imap();
      logger.Info("Created IMAP processor.");

      logger.Info("About to unlock component.");
      bool bRetVal = imap.UnlockComponent("CHILKAT_IMAP_UNLOCK_CODE");
      if (!bRetVal) {
        logger.Error("Error: {0}", imap.LastErrorText);
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Unlocked component.");

      //
      // Connect to the IMAP server.
      //
      logger.Info("About to connect to the server.");
      if (logger.IsDebugEnabled) {
        logger.Debug("Server: {0}", this._emaServer);
        logger.Debug("Port: {0}", this._emaMailServerPort);
        logger.Debug("SSL: {0}", this._bUseSSL);
      }
      // Int32.Parse throws on a missing or non-numeric port. The exception reaches Execute, which
      // turns it into an Error result.
      imap.Port = Int32.Parse(this._emaMailServerPort);
      imap.Ssl = this._bUseSSL;
      bRetVal = imap.Connect(this._emaServer);
      if (bRetVal != true) {
        logger.Error("Error: {0}", imap.LastErrorText);
        logger.Error("Response: {0}", imap.LastResponse);
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Connected to the server.");

      logger.Info("About to log in to the server.");
      if (logger.IsDebugEnabled) {
        logger.Debug("User name: {0}", this._emaUser);
      }
      bRetVal = imap.Login(this._emaUser, this._emaPassword);
      if (bRetVal != true) {
        logger.Error("Error: {0}", imap.LastErrorText);
        logger.Error("Response: {0}", imap.LastResponse);
        imap.Disconnect();
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Logged in to the server.");

      logger.Info("About to select the Inbox.");
      bRetVal = imap.SelectMailbox("Inbox");
      if (bRetVal == false) {
        logger.Error("Error: {0}", imap.LastErrorText);
        imap.Disconnect();
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Selected the Inbox.");

      // Get the unread emails.
      // To get all emails, pass "ALL" instead of "UNSEEN"
      logger.Info("About to read unseen messages.");
      // The second argument asks for UIDs. The same messageSet is used later to flag messages for
      // deletion, so exactly the fetched messages are affected.
      MessageSet messageSet = imap.Search("UNSEEN", true);
      if (messageSet == null) {
        // error occurred..
        imap.Disconnect();
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Read unseen messages.");

      logger.Info("About to fetch the message bundle.");
      EmailBundle emails = imap.FetchBundle(messageSet);
      if (emails == null) {
        imap.Disconnect();
        ServiceExecutorReturn ser = new ServiceExecutorReturn(this.SetNextRun());

        trace_logger.Exiting();

        return ser;
      }
      logger.Info("Fetched the message bundle.");

      if (logger.IsDebugEnabled) {
        logger.Debug("Message count in bundle: {0}", emails.MessageCount);
      }
      for (int i = 0; i < emails.MessageCount; i++) {
        Chilkat.Email email = emails.GetEmail(i);

        string from = email.FromAddress;
        string subject = email.Subject;
        string body = email.Body;

        Server(theConfig, from, subject, body);
      }

      if (this._bDeleteMessage) {
        logger.Info("About to delete the processed messages.");
        // Deletion takes two steps: the messages get the Deleted flag, then ExpungeAndClose
        // removes them and closes the mailbox. The expunge is tried only when flagging succeeded.
        bRetVal = imap.SetFlags(messageSet, "Deleted", 1);
        if (bRetVal) {
          logger.Info("About to ExpungeAndClose.");
          bRetVal = imap.ExpungeAndClose();
          if (!bRetVal) {
            logger.Warn("ExpungeAndClose failed.");
          }
        }
        else {
          logger.Warn("Setting of the 'Deleted' flag failed.");
        }
      }

      imap.Disconnect();

      ServiceExecutorReturn ser2 = new ServiceExecutorReturn(this.SetNextRun());

      trace_logger.Exiting();

      return ser2;

    }

    /// <summary>
    /// Processes one message. It finds the reference token in the subject and splits it into its
    /// three parts, extracts the comment according to _emaType, and completes the assignment in the
    /// site and web named by the first two parts. An unrecognized message, a missing comment
    /// section, a sender who is not the performer, or an exception ends the method without
    /// completing anything, and each can send a receipt.
    /// </summary>
    private void Server(ServiceExecutorConfig theConfig, string from, string subject, string body) {

      trace_logger.Entering();

      if (logger.IsDebugEnabled) {
        logger.Debug("From: {0}", from);
        logger.Debug("Subject: {0}", subject);
        logger.Debug("Body: {0}", body);
      }

      //
      // Should this send back receipts?
      //
      bool bSendReceipts = SVUtility.IsAffirmative(theConfig.Configuration.GetValue("EMailApprovalReceipt", "false"));

      //
      // Stash one off for the legacy code.
      //
      bool bSendReceipt = bSendReceipts;

      //
      // Look for a regular expression match for the subject...
      //
      string subjectRegexp = theConfig.Configuration.GetValue("EMailApprovalSubjectRegExp", "");
      // When EMailApprovalSubjectRegExp is set and matches, the subject is replaced by the first
      // group that matched non-empty text, in the order given by EMailApprovalSubjectRegExpGroups;
      // with '2,1', group 2 is tried first. A group number beyond the pattern gives an empty group
      // and is skipped. A non-numeric entry makes Convert.ToInt32 throw out of Server.
      if (subjectRegexp != null && subjectRegexp.Length > 0) {
        //
        // Subject RegExp is set
        //
        logger.Info("BRANCH: Subject regular expression was specified.");
        Match m = Regex.Match(subject, subjectRegexp);
        if (m.Success) {
          logger.Info("BRANCH: Subject match was successful.");
          String[] parts = theConfig.Configuration.GetValue("EMailApprovalSubjectRegExpGroups", "1").Split(',');
          foreach (String part in parts) {
            String groupStr = part.Trim();
            if (groupStr != null && groupStr.Length > 0) {
              int groupIndex = Convert.ToInt32(groupStr);
              String groupMatched = m.Groups[groupIndex].Value;
              if (groupMatched != null && groupMatched.Length > 0) {
                logger.Info("BRANCH: Subject group was matched.  Breaking.");
                subject = groupMatched;
                break;
              }
            }
          }
        }
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("Modified subject: {0}", subject);
      }

      //
      // Is this a reply sent from MOST Text clients?
      //
      bool bParseDelimited = false;
      // The text-client parser runs first, then the HTML parser, and whichever returns non-null
      // replaces the subject. If both return null the original subject is kept, so a subject that
      // already holds the token is still processed. bParseDelimited records that a reply parser
      // succeeded, and later enables boundary trimming in 'plaintext' mode.
      string newtype = this.replyFromATextClient(theConfig, from, subject, body);
      if (newtype == null) {
        logger.Info("BRANCH: replyFromATextClient returned null.");

        //
        // Is this a reply sent from an HTML Email client.
        // with Talberen comments?
        //
        newtype = this.ProcessHtmlReply(from, subject, body);
        if (newtype == null) {
          logger.Info("Received null from ProcessHtmlReply.");
        }
        else {
          //
          // Wow! A talberen email response
          //
          bParseDelimited = true;
          subject = newtype;
        }
      }
      else {
        logger.Info("BRANCH: replyFromATextClient returned non-null.");
        bParseDelimited = true;
        subject = newtype;
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("Subject after reply processing: {0}", subject);
      }

      //
      // Process the process instance, if it exists.
      //
      bool bApproved = true;
      string referenceId = null;
      string messageType = null;
      int ndx = -1;

      // The checks run in the order Approved, Rejected, Completed, and each looks for the last
      // occurrence. A subject containing both 'Approved:' and 'Rejected:' is therefore treated as
      // approved. The offsets 9 and 10 are the marker lengths: for 'RE: Approved: g1;g2;57' the
      // reference id is 'g1;g2;57'.
      if ((ndx = subject.LastIndexOf("Approved:")) != -1) {
        logger.Info("BRANCH: Found 'Approved:'.");
        referenceId = subject.Substring(ndx + 9).Trim();
        messageType = "Approved:";
      }
      else if ((ndx = subject.LastIndexOf("Rejected:")) != -1) {
        logger.Info("BRANCH: Found 'Rejected:'.");
        bApproved = false;
        referenceId = subject.Substring(ndx + 9).Trim();
        messageType = "Rejected:";
      }
      else if ((ndx = subject.LastIndexOf("Completed:")) != -1) {
        logger.Info("BRANCH: Found 'Completed:'.");
        referenceId = subject.Substring(ndx + 10).Trim();
        messageType = "Completed:";
      }
      else {
        logger.Info("BRANCH: The reference id section could not be found.");
        logger.Debug("Unrecognized Approval EMail From:" + from + " Subject:" + subject + " Body:" + body);
        //
        // Don't think it's a valid match, lets get out of here.
        //
        if (bSendReceipt) {
          logger.Info("BRANCH: About to send receipt.");
          this.SendReceipt(theConfig, 
                           from, 
                           _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                           string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptUnrecognizedEmail"), from, subject, body));
        }
        //
        // return
        //
        trace_logger.Exiting();
        return;
      }

      if (logger.IsDebugEnabled) {
        logger.Debug("Type: {0}", messageType);
        logger.Debug("Reference ID: {0}", referenceId);
      }

      // A valid id has exactly three ';'-separated parts: two GUIDs and an assignment id. Any
      // other count gets the same unrecognized-email receipt and nothing else happens.
      string[] parsed = referenceId.Split(';');

      if (parsed.Length != 3) {

        logger.Info("BRANCH: ReferenceId split resulted in not 3 elements.");

        //
        // Don't think it's a valid match, lets get out of here.
        //
        if (logger.IsDebugEnabled) {
          logger.Debug("Unrecognized Approval EMail From:" + from + " Subject:" + subject + " Body:" + body);
        }
        if (bSendReceipts) {
          logger.Info("BRANCH: About to send receipt.");
          this.SendReceipt(theConfig, 
                           from, 
                           _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                           string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptUnrecognizedEmail"), from, subject, body));
        }
      }
      else {
        //
        // VALID MESSAGE!
        //

        string userComments = "";

        // The comment lies between a begin marker and an end marker. Each marker is searched in
        // three spellings: plain, and two quoted-printable forms in which =3D stands for '=' and
        // =20 for a trailing space. The second marker family is tried only when the first was not
        // found. Begin and end are looked up separately, so they may come from different families.
        if (_emaType == "delimited") {
          //
          // Get the "Delimited" message that was sent.
          //

          logger.Info("BRANCH: About to process 'delimited' email.");
          string startCmtSection = "===Talberen Begin Comment===";
          logger.Info("BRANCH: About to look for Talberen begin comment format.");
          int startCmtSectionIndex = body.IndexOf(startCmtSection);
          if (startCmtSectionIndex == -1) {
            logger.Info("BRANCH: About to look for second Talberen begin comment format.");
            startCmtSection = "=3D=3D=3DTalberen Begin Comment=3D=3D=3D=20";
            startCmtSectionIndex = body.IndexOf(startCmtSection);
            if (startCmtSectionIndex == -1) {
              logger.Info("BRANCH: About to look for third Talberen begin comment format.");
              startCmtSection = "=3D=3D=3DTalberen Begin Comment=3D=3D=3D";
              startCmtSectionIndex = body.IndexOf(startCmtSection);
            }
          }

          int endCmtSectionIndex = body.IndexOf("===Talberen End Comment===");
          logger.Info("BRANCH: About to look for Talberen End comment format.");
          if (endCmtSectionIndex == -1) {
            logger.Info("BRANCH: About to look for second Talberen end comment format.");
            endCmtSectionIndex = body.IndexOf("=3D=3D=3DTalberen End Comment=3D=3D=3D=20");
            if (endCmtSectionIndex == -1) {
              logger.Info("BRANCH: About to look for third Talberen end comment format.");
              endCmtSectionIndex = body.IndexOf("=3D=3D=3DTalberen End Comment=3D=3D=3D");
            }
          }

          // check for zentevex tags if talberen tags are missing
          if ((startCmtSectionIndex == -1)) {
            logger.Info("BRANCH: About to look for zentevex begin comment as talberen begin comment doesn't exist.");
            startCmtSection = "===ZenteVex Begin Comment===";
            startCmtSectionIndex = body.IndexOf(startCmtSection);
            if (startCmtSectionIndex == -1) {
              logger.Info("BRANCH: About to look for second zentevex begin comment format.");
              startCmtSection = "=3D=3D=3DZenteVex Begin Comment=3D=3D=3D=20";
              startCmtSectionIndex = body.IndexOf(startCmtSection);
              if (startCmtSectionIndex == -1) {
                logger.Info("BRANCH: About to look for third zentevex begin comment format.");
                startCmtSection = "=3D=3D=3DZenteVex Begin Comment=3D=3D=3D";
                startCmtSectionIndex = body.IndexOf(startCmtSection);
              }
            }
          }

          if (endCmtSectionIndex == -1) {
            endCmtSectionIndex = body.IndexOf("===ZenteVex End Comment===");
            if (endCmtSectionIndex == -1) {
              logger.Info("BRANCH: About to look for second zentevex end comment format.");
              endCmtSectionIndex = body.IndexOf("=3D=3D=3DZenteVex End Comment=3D=3D=3D=20");
              if (endCmtSectionIndex == -1) {
                logger.Info("BRANCH: About to look for third zentevex end comment format.");
                endCmtSectionIndex = body.IndexOf("=3D=3D=3DZenteVex End Comment=3D=3D=3D");
              }
            }
          }

          // Missing markers, or an end before the begin, fall back to GetComment. If that throws
          // as well, the sender gets the no-comment receipt and the assignment is left open.
          if ((startCmtSectionIndex == -1) || (endCmtSectionIndex == -1) || (endCmtSectionIndex < startCmtSectionIndex)) {
            logger.Info("BRANCH: At least one index was wrong. Going to try last attempt.");
            bool bTriedAgain = false;
            try {
              userComments = GetComment(body);
              bTriedAgain = true;
              logger.Info("Got comments in last try");
            } catch (Exception ee) {
              logger.Info("Failed in last attempt also. {0}", ee.ToString());
            }

            if (!bTriedAgain) {
              if (bSendReceipt) {
                logger.Info("BRANCH: About to send receipt.");
                this.SendReceipt(theConfig, 
                                 from, 
                                 _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                                 string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptNoCommentSection"), from, subject, body));
              }
              trace_logger.Exiting();
              return;
            }
          }
          else {
            // The comment is the text between the end of the begin marker and the start of the end
            // marker, trimmed.
            userComments = body.Substring(startCmtSectionIndex + startCmtSection.Length,
                                             endCmtSectionIndex - startCmtSectionIndex - startCmtSection.Length);
            userComments = userComments.Trim();
          }
          logger.Info("Processed 'delimited' email.");
          if (logger.IsDebugEnabled) {
            logger.Debug("Comments: {0}", userComments);
          }
        }
        else if (_emaType == "plaintext") {
          logger.Info("BRANCH: About to process 'plaintext' email.");
          // In plaintext mode the whole body is the comment. When a reply parser recognized the
          // message, everything from the first matching boundary pattern on is cut off, so the
          // quoted original does not end up in the comment. Patterns are tried in the listed
          // order, lowercased and matched against a lowercased copy. With the default, a line such
          // as '-----Original Message-----' and everything after it is dropped.
          userComments = body;
          if (bParseDelimited) { 
            // Rip off "original message" part...
            logger.Info("BRANCH: This is a reply.");

            _emaBoundaryRegExp = theConfig.Configuration.GetValue("EMailApprovalBoundaryRegExp", "[-]+original message[-]+");
            string[] boundaryRegExps = _emaBoundaryRegExp.Split(',');
            if (logger.IsDebugEnabled) {
              logger.Debug("Body: {0}", body);
            }
            for (int ibre = 0; ibre < boundaryRegExps.Length; ibre++) {
              if (logger.IsDebugEnabled) {
                logger.Debug("Processing regular expression: {0}", boundaryRegExps[ibre]);
              }
              Regex r = new Regex(boundaryRegExps[ibre].ToLower());
              Match m = r.Match(userComments.ToLower());
              if (m.Success) {
                logger.Info("Regular expression match.");
                userComments = userComments.Substring(0, m.Index);
                if (logger.IsDebugEnabled) {
                  logger.Debug("Matched index: {0}", m.Index);
                  logger.Debug("Comments: {0}", userComments);
                }
                break;
              }
            }
          }
          logger.Info("Processed 'plaintext' email.");
        }
        else if (_emaType == "regexp") {
          logger.Info("BRANCH: About to process 'regexp' email.");
          if (logger.IsDebugEnabled) {
            logger.Debug("Body: {0}", body);
            logger.Debug("RegExp: {0}", _emaRegExp);
          }
          // If the pattern fails or no listed group has text, the comment stays empty, and the
          // assignment is still completed with only the email note as disposition.
          Match m = Regex.Match(body, _emaRegExp);
          if (m.Success) {
            logger.Info("BRANCH: Match was successful.");
            String[] parts = _emaRegExpGroups.Split(',');
            foreach (String part in parts) {
              String groupStr = part.Trim();
              if (groupStr != null && groupStr.Length > 0) {
                int groupIndex = Convert.ToInt32(groupStr);
                String groupMatched = m.Groups[groupIndex].Value;
                if (groupMatched != null && groupMatched.Length > 0) {
                  userComments = groupMatched;
                  break;
                }
              }
            }
          }
          logger.Info("Processed 'regexp' email.");
        }

        //
        // The user comments portion contains unnecessary html tags by any filter,
        // that produces in error in the response to avoid that issue the html stuff 
        // gets removed
        //
        if (!string.IsNullOrEmpty(userComments)) {
            // This filter applies in every mode when the comment is not empty, and removes every
            // match of DelimitedCommentFilterRegex from it. An invalid pattern throws inside the
            // try; the error is logged and the comment is kept unchanged.
            logger.Info("About to remove html coding from comment");
            string filterRegex = theConfig.Configuration.GetValue("DelimitedCommentFilterRegex", string.Empty).Trim();
            if (!string.IsNullOrEmpty(filterRegex)) {
                logger.Info(string.Format("Got the regex {0}", filterRegex));
                try {
                    Match filterRegExMatch = Regex.Match(userComments, filterRegex);
                    if (filterRegExMatch.Success) {
                        logger.Info("Going to remove html code from comments");
                        userComments = Regex.Replace(userComments, filterRegex, string.Empty);
                        logger.Info(string.Format("Received following comment after removal: {0}", userComments));
                    }
                } catch (Exception e) {
                    logger.Error(string.Format("Following error occured while filtering delimited email: {0}", e.Message));
                }
            } else {
                logger.Info("key DelimitedCommentFilterRegex not defined");
            }
        }

        // Clean this stuff up ----

        userComments = SVUtility.SafeToString(userComments);
        userComments = userComments.Trim();

        // Leading and trailing '&nbsp;' entities are removed one at a time, six characters each,
        // before the final trim. After the first trim, '&nbsp;&nbsp;ok&nbsp;' becomes 'ok'.
        // Entities inside the text are left for HtmlDecode.
        while (userComments.Length > 0 && userComments.IndexOf("&nbsp;") == 0) {
          userComments = userComments.Substring(6);
        }

        while (userComments.Length > 0 && userComments.EndsWith("&nbsp;")) {
          userComments = userComments.Substring(0, userComments.Length - 6);
        }

        userComments = userComments.Trim();

        // Encoded NUL entities are removed and raw NUL characters become spaces before HtmlDecode
        // turns the remaining entities into characters.
        userComments = userComments.Replace("&#x0;", "");
        userComments = userComments.Replace('\x0', ' ');
        userComments = SPEncode.HtmlDecode(userComments);

        if (logger.IsDebugEnabled) {
          logger.Debug("Comments After Processing: {0}", userComments);
        }

        //
        // Now, look for the correct webID and SiteID
        // 
        try {

          // parsed[0] and parsed[1] must be GUIDs. A malformed one makes new Guid throw, and the
          // catch below turns that into the exception receipt. The site and web pair is disposed
          // when the block ends.
          using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(new Guid(parsed[0].Trim()), new Guid(parsed[1].Trim()))) {
            SPSite MySite = swp.Site;
            SPWeb MyWeb = swp.Web;

            if (logger.IsDebugEnabled) {
              logger.Debug("SPWeb: {0}", MyWeb);
              logger.Debug("SPWeb URL: {0}", MyWeb.Url);
            }

            //
            // Get the assignment Id
            //
            parsed[2] = parsed[2].Trim();
            // A single trailing '>' is removed before parsing, so '57>' gives 57. A value that is
            // not a valid Int64 throws into the catch below.
            if (parsed[2].EndsWith(">")) {
              parsed[2] = (parsed[2].Substring(0, parsed[2].Length - 1));
            }

            long assignmentId = Int64.Parse(parsed[2].Trim());

            if (logger.IsDebugEnabled) {
              logger.Debug("Assignment ID: {0}", assignmentId);
            }

            // An assignment id of 0 skips all processing, with no receipt.
            if (assignmentId != 0) {
              logger.Info("BRANCH: Assignment ID is non-zero.");
              //
              // First, get it out of the SVProcess and get the ReferenceID
              // from there.  GetElevatedContext strips the GUIDs from the 
              // URL, so we need an actual instance of the web.
              //
              // Once we have the reference ID, we can create what we need
              // to complete the process.
              //
              Guid SVListID = Guid.Empty;
              // The assignment is read twice. The first read, in the configuration's context, only
              // obtains the process reference id to learn the list GUID. The second opens a
              // context bound to that list and the web's URL and does the work. Both reads require
              // the status Assigned or Active, so an assignment that is already finished, for
              // example by a duplicate reply, is skipped without a receipt.
              bool bFoundIt = false;

              using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfig.ConfigurationContext)) {
                WFContext wfContext = cw.GetContext();

                logger.Info("About to get the assignment.");
                WFAssignment assignment = WFAssignment.fetch(wfContext, assignmentId, theConfig.ConfigurationContext.svDT);
                logger.Info("Got the assignment.");

                if (assignment != null) {
                  if (assignment.getStatus() == WFAssignmentState.Assigned ||
                      assignment.getStatus() == WFAssignmentState.Active) {
                    logger.Info("BRANCH: Assignment was non-null and has the correct status.");
                    WFProcess proc = WFProcess.fetch(wfContext, assignment.getProcessId(), theConfig.ConfigurationContext.svDT);
                    ReferenceId refId = new ReferenceId(proc.getReferenceId());
                    SVListID = new Guid(refId.GetListGuid());
                    bFoundIt = true;
                  }
                }
              }

              if (bFoundIt) {
                using (ContextWrapper cw2 = SVUtility.GetContextWrapper(SVListID, MyWeb.Url)) {
                  WFContext wfContext = cw2.GetContext();
                  WFAssignment assignment = WFAssignment.fetch(wfContext, assignmentId, theConfig.ConfigurationContext.svDT);

                  if (assignment != null) {
                    if (assignment.getStatus() == WFAssignmentState.Assigned ||
                        assignment.getStatus() == WFAssignmentState.Active) {
                      logger.Info("BRANCH: About to process the assignment.");
                      // The disposition stored with the completion is the cleaned comment followed
                      // by a fixed note that it came by email.
                      string disposition = userComments + "\n\r*** Disposition was rendered via Email ***";

                      WFProcess process2 = SVUtility.GetProcess(wfContext, wfContext.getHost(), assignment.getProcessId(), theConfig.ConfigurationContext.svDT);

                      if (process2 != null) {
                        logger.Info("BRANCH: About to process the process.");
                        // The process becomes the context's XML source. The assignment, its
                        // activity definition and the performer are then read again from this
                        // process object before completion.
                        wfContext.setXmlSource(new XmlSourceProcessImpl(process2.getId(), process2));
                        assignment = process2.getAssignmentById(assignment.getId());
                        WFActivityDef actDef = process2.getDefinition().getActivityDef(assignment.getInternalTag());
                        IPerformer performer = process2.getPerformerByKey(wfContext, actDef.getPerformer(), assignment.getActor());

                        // Verify that sender is the one... participant
                        if (from.ToLower() != performer.Email.ToLower()) {
                          logger.Warn(
                          "Sender is not assignee From:" + from +
                          " Subject:" + subject +
                          " Body:" + body + 
                          " Participant Email: "+ performer.Email);
                          if (bSendReceipt) {
                            logger.Info("BRANCH: About to send the receipt.");
                            this.SendReceipt(theConfig, 
                                             from,
                                             _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                                             string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptSenderIsNotAssignee"), assignmentId, from, subject, body));
                          }
                          trace_logger.Exiting();
                          return;
                        }

                        ReferenceId instanceRefId = new ReferenceId(process2.getReferenceId());
                        SPList instanceList = MyWeb.Lists[new Guid(instanceRefId.GetListGuid())];

                        // If signatures are enabled, verify that the salt generates the correct signature
                        // Reference Id formed as: #{WEBID}#, #{SITEID}#,  #{LISTID}#, #{Item ID}#
                        if (process2.getDefinition().isSignatureEnabled()) {

                          String sigGenerated = null;
                          byte[] salt = process2.getSalt();
                          SPWeb web = MyWeb;

                          SVUtility.SetContextUrl(wfContext, instanceList);

                          ISignatureCalculatorFactory factory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                          ISignatureCalculator signGen = factory.GetSignatureCalculator((int)instanceList.BaseTemplate);

                          if (signGen != null) {
                            sigGenerated = signGen.GetSignature(web.Url, instanceRefId, salt);

                            if (sigGenerated != process2.getSignature()) {
                              throw new Exception(_rm.GetString("Service.EMailApprovalExecutor.SignatureMismatch"));
                            }
                          }
                        }

                        logger.Info("About to set the license hook.");
                        // The license hook and the default context implementations are attached
                        // before CompleteAssignment. CompleteAssignment then receives the internal
                        // tag, the id, the approve flag from the subject marker and the
                        // disposition.
                        ILicenseHook licenseHook =
                        (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                        process2.setLicenseHook(licenseHook);
                        logger.Info("Set the license hook.");
                        SVUtility.AddDefaultContextImplementations(wfContext);

                        logger.Info("About to complete the assignment.");
                        process2.CompleteAssignment(wfContext, assignment.getInternalTag(), assignment.getId(), bApproved, disposition);
                        logger.Info("Completed the assignment.");

                        // After completion the list item is looked up again. If it exists, the
                        // performer's user record, found by email, gets item permissions. A
                        // failure there is logged and does not undo the completion, and the
                        // success receipt is sent from finally in both cases. When the item is not
                        // found, no success receipt goes out.
                        SPListItem instanceItem = SVUtility.GetListItem(process2.getReferenceId(), MyWeb);

                        if (instanceItem != null) {
                          //
                          // use info to add user to masterlist permission to the
                          // item just approved.
                          //
                          try {
                            SVUserCollection colSVUsers = SVUtility.GetUserCollection(MyWeb);
                            ISVUser svUser = colSVUsers.GetByEmail(performer.Email);

                            if (logger.IsDebugEnabled) {
                              logger.Debug("LoginName:{0},Name:{1},Email:{2}", svUser.LoginName, svUser.Name, svUser.Email);
                            }

                            SVUtility.ProcessItemPermissions(MyWeb.Site.ID, MyWeb.ID, new Guid(instanceRefId.GetListGuid()), instanceRefId.GetItemId(),
                                                             svUser.LoginName, svUser.Name, svUser.Email, actDef);

                          } catch (Exception eUpdatePermission) {
                            logger.Error("Continue. Error occurred on processing item permissions.{0}-{1}", eUpdatePermission.Message, eUpdatePermission.StackTrace);
                          }
                          finally {
                            if (bSendReceipt) {
                              logger.Info("BRANCH: About to send the receipt.");
                              this.SendReceipt(theConfig, 
                                               from, 
                                               _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                                               string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptSuccess"), SVUtility.GetListItemTitle(instanceItem), assignmentId, from, subject, body));
                            }
                          }
                        }

                        //
                        // Existing list - try updating the controls
                        //
                        if ((int)instanceList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS) {
                          // For forms lists, the item's FormXml is loaded and the form updates its
                          // assignment controls. The item is saved only when
                          // UpdateAssignmentControls returns true.
                          logger.Info("BRANCH: List is a form list.");
                          IForm t = FormUtility.GetForm(process2.getDefinition().getContext2(), process2.getDefinition().getContext(), process2.getReferenceId());

                          if (t != null) {
                            logger.Info("BRANCH: IForm is not null.");
                            if (instanceItem == null) {
                              instanceItem = SVUtility.GetListItem(process2.getReferenceId(), MyWeb);
                            }
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(instanceItem["FormXml"].ToString());
                            XmlNamespaceManager oNameSpace = FormUtility.LoadXmlNamespace(doc);

                            logger.Info("About to update the form's Assignment Controls.");
                            if (t.UpdateAssignmentControls(MyWeb, wfContext, process2, doc,
                                                            oNameSpace)) {

                              instanceItem["FormXml"] = SVUtility.GetString(doc);
                              instanceItem.Update();
                            }
                            logger.Info("Updated the form's Assignment Controls.");
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
        catch (Exception ee) {
          // Exceptions from GUID parsing, id parsing, the signature check or completion land here.
          // Each is logged as a warning, optionally reported with its text in a receipt, and not
          // rethrown, so the rest of the mailbox is still processed.
          logger.Warn("Exception thrown (continuing): {0}", ee.ToString());

          if (bSendReceipt) {
            logger.Info("BRANCH: About to send the receipt.");
            this.SendReceipt(theConfig, 
                             from, 
                             _rm.GetString("Service.EMailApprovalExecutor.ReceiptSubject"), 
                             string.Format(_rm.GetString("Service.EMailApprovalExecutor.ReceiptExceptionThrown"), from, subject, body, ee.ToString()));
          }
        }
      }

    trace_logger.Exiting();

    }

    /// <summary>
    /// Fallback extractor for comment markers that were altered, for example by HTML formatting.
    /// From the front it checks '===' pairs until the text between them reads
    /// 'zentevexbegincomment' once lowercased and stripped of spaces, CRLFs and tags, and keeps
    /// what follows. From the back it checks pairs until one reads 'zentevexendcomment', and keeps
    /// what precedes it. For 'a ===x=== b ===ZenteVex Begin Comment=== hi ===ZenteVex End
    /// Comment===' the front scan skips 'x' and 'b' and the result is 'hi'.
    /// </summary>
    private string GetComment(string pstrBody) {
      trace_logger.Entering();
      while (true) {
        int indexBegin = pstrBody.IndexOf("===");
        // When no '===' remains, both indexes are -1 and Substring throws; Server catches this as
        // the failure signal.
        int indexEnd = pstrBody.IndexOf("===", indexBegin + 1 );
        string commentSection = pstrBody.Substring(indexBegin + 3, indexEnd - indexBegin - 3).ToLower().Trim();
        commentSection = commentSection.Replace(Environment.NewLine, "");
        commentSection = commentSection.Replace(" ", "");
        string regexp = "<.*?>";
        Match htmlCodeMatch = Regex.Match(commentSection, regexp);
        if (htmlCodeMatch.Success) {
          logger.Info("Found html code in zentevex begin comment");
          commentSection = Regex.Replace(commentSection, regexp, string.Empty);
          logger.Info("Removed html code in zentevex begin comment");
        }
        if (commentSection.Equals("zentevexbegincomment", StringComparison.InvariantCultureIgnoreCase)) {
          pstrBody = pstrBody.Substring(indexEnd + 3);
          break;
        }
        else {
          // On a miss only the text before the closing '===' is dropped, so that '===' becomes the
          // opening one of the next pair.
          pstrBody = pstrBody.Substring(indexEnd);
        }
      }
      while (true) {
        int indexOfEND = pstrBody.LastIndexOf("===");
        // With no '===' left, LastIndexOf gives -1 and Substring throws, which again signals
        // failure to Server.
        int indexOfBEGIN = (pstrBody.Substring(0, indexOfEND)).LastIndexOf("===");
        string commentSection = pstrBody.Substring(indexOfBEGIN + 3, indexOfEND - indexOfBEGIN - 3).ToLower().Trim();
        commentSection = commentSection.Replace(Environment.NewLine, "");
        commentSection = commentSection.Replace(" ", "");
        string regexp = "<.*?>";
        Match htmlCodeMatch = Regex.Match(commentSection, regexp);
        if (htmlCodeMatch.Success) {
          logger.Info("Found html code in zentevex end comment");
          commentSection = Regex.Replace(commentSection, regexp, string.Empty);
          logger.Info("Found html code in zentevex end comment");
        }
        if (commentSection.Equals("zentevexendcomment", StringComparison.InvariantCultureIgnoreCase)) {
          pstrBody = pstrBody.Substring(0, indexOfBEGIN);
          break;
        } else {
          // On a miss the text is cut just after the opening '===', which becomes the closing one
          // of the next pair checked from the back.
          pstrBody = pstrBody.Substring(0, indexOfBEGIN+3);
        }
      }
      trace_logger.Exiting();
      return pstrBody.Trim();
    }

    /// <summary>
    /// Gives the next run for a normal reschedule: the current local time plus _emaNextRun minutes,
    /// so a reschedule setting of '01:30:00' puts the next pass 90 minutes ahead.
    /// </summary>
    private DateTime SetNextRun() { 
      return  DateTime.Now.AddMinutes(this._emaNextRun);
    }

  }
}
