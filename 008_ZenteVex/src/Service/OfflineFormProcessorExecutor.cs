/*
 * Polls a mailbox over POP3, IMAP or Exchange WebDAV (OWA) for emailed InfoPath forms. Each valid
 * form is submitted into the SharePoint site named inside it, and an HTML receipt is queued back
 * to each sender. Execute reads every setting from the service configuration, stores the SMTP and
 * receipt settings in instance fields, creates a per-run temporary directory and hands control to
 * one of three mailbox readers. Each reader passes every fetched message to ProcessEmail or
 * ProcessWebDAVEmail, which save the attachments to the temporary directory, separate InfoPath
 * forms from plain files, validate and submit the forms, empty the directory and call SendReceipt.
 * SendReceipt does not talk to a mail server; it serializes the receipt, whose HTML comes from
 * GetEmailMessage and MergeMessage, into a "sendemail" service entry. Execute must run first in
 * each pass, because the receipt paths read the fields it fills.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Resources;
using System.Reflection;
using System.Xml;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.Plugin;
using ZenteVex.WebDAV;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SharePoint.Page;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;

namespace ZenteVex.Service
{
    /// <summary>
    /// Scheduled service executor: the scheduler calls Execute, and the ServiceExecutorReturn it
    /// gets back carries the time of the next run. It also carries the error text when the run
    /// failed.
    /// </summary>
    public class OfflineFormProcessorExecutor : ExecutorCommon, IServiceExecutor
    {
        // logger
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Separate logger, named with a "Trace." prefix, that records only the Entering/Exiting
        /// markers around each method, so call tracing can be switched on apart from the ordinary
        /// log.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Source of every user-facing text in this class: the missing-parameter error, the default
        /// receipt message and each failure message placed in a receipt. Several of these are
        /// format strings filled with string.Format.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The fields below are overwritten by Execute on every run and read later in the same run
        /// by the email processors and ToString. from is the admin return address used as the
        /// receipt's sender, not the address of the person who sent the form. message is the
        /// default receipt text that every email starts from before a failure replaces it or a note
        /// is appended.
        /// </summary>
        private string from;
        private string smtpServer;
        private string smtpImplementation;
        private string smtpAuthMethod;
        private string smtpLoginDomain;
        private string smtpUsername;
        private string smtpPassword;
        /// <summary>
        /// Stays 0 when the SmtpPort key is missing or empty; SendReceipt then writes "0" into the
        /// queued email description.
        /// </summary>
        private int smtpPort;
        private string message;

        public OfflineFormProcessorExecutor()
        {
        }

        /// <summary>
        /// Returns a string representation of the class.
        /// </summary>
        /// <returns>A string representation of the class.</returns>
        public override string ToString()
        {
            // Reports the configured mail settings after the base description for logging.
            // smtpPassword is deliberately the one field left out of this string.
            return base.ToString() +
              ", From: " + from +
              ", SMTP Server: " + smtpServer +
              ", SMTP Implementation: " + smtpImplementation +
              ", SMTP Auth Method: " + smtpAuthMethod +
              ", SMTP Login Domain: " + smtpLoginDomain +
              ", SMTP User Name: " + smtpUsername +
              ", SMTP Port: " + smtpPort +
              ", Message: " + message;
        }

        /// <summary>
        /// Starts the OfflineFormProcessorExecutor
        /// </summary>
        /// <param name="theConfig">Service Executor Configuration</param>
        /// <returns>Service Executor Result</returns>
        public virtual ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();
            bool useSSL = false;

            ServiceExecutorReturn result = null;

            // The mail server, user name and password are required. A missing key throws the same
            // resource message for all three. Because these checks sit before the try block, the
            // exception leaves Execute instead of producing a Reschedule result. An empty string
            // passes, because only null is tested.
            string Server = theConfig.Configuration.GetValue("OfflineFormProcessorMailServer");
            if (Server == null)
            {
                throw new Exception(rm.GetString("Service.EMailApprovalExecutor.MissingOfflineFormProcessorParameters"));
            }

            string Username = theConfig.Configuration.GetValue("OfflineFormProcessorUser");
            if (Username == null)
            {
                throw new Exception(rm.GetString("Service.EMailApprovalExecutor.MissingOfflineFormProcessorParameters"));
            }

            string Password = theConfig.Configuration.GetPValue("OfflineFormProcessorPassword");
            if (Password == null)
            {
                throw new Exception(rm.GetString("Service.EMailApprovalExecutor.MissingOfflineFormProcessorParameters"));
            }
            string Port = theConfig.Configuration.GetValue("OfflineFormProcessorMailServerPort");
            // A missing or non-numeric port leaves port at 0, which the defaulting step below
            // replaces. For example, "abc" makes Convert.ToInt32 throw a FormatException; the
            // warning is logged and a POP3 setup then connects on 110.
            int port = 0;
            if (Port != null)
            {
                try
                {
                    port = Convert.ToInt32(Port);
                }
                catch (Exception)
                {
                    logger.Warn("There is something wrong with the 'OfflineFormProcessorMailServerPort' key in zentevex.config.  Setting to the default.");
                    port = 0;
                }
            }

            // Chooses the mailbox reader further down: exactly "imap" or "owa" (case-sensitive
            // string equality). Anything else, including a missing key, means POP3.
            string serverType = theConfig.Configuration.GetValue("OfflineFormProcessorMailServerType");

            string Reschedule = theConfig.Configuration.GetValue("OfflineFormProcessorRescheduleTime");
            // TimeSpan(0, 0, 1, 0, 0) is zero days, zero hours and one minute, the interval used
            // when the key is absent or unparsable. For example, "00:05:00" parses to five
            // minutes, while a bare "5" is read by TimeSpan.Parse as five days.
            TimeSpan reschedule = new TimeSpan(0, 0, 1, 0, 0);
            if (Reschedule != null)
            {
                try
                {
                    reschedule = TimeSpan.Parse(Reschedule);
                }
                catch (Exception e)
                {
                    logger.Warn("There is something wrong with the 'OfflineFormProcessorRescheduleTime' key.  Setting to the default.  Exception: {0}", e.ToString());
                    reschedule = new TimeSpan(0, 0, 1, 0, 0);
                }
            }

            // SSL stays off unless the key is present and SVUtility.IsAffirmative accepts its
            // value. The choice does not affect the default port picked below.
            string UseSSL = theConfig.Configuration.GetValue("OfflineFormProcessorUseSSL");
            if (UseSSL != null)
            {
                useSSL = SVUtility.IsAffirmative(UseSSL);
            }

            // Only a port of 0 is replaced: IMAP gets 143 and every other type gets 110. The OWA
            // path never uses the port at all.
            if (port == 0)
            {
                if (serverType == "imap")
                {
                    port = 143;
                }
                else
                {
                    port = 110;
                }
            }

            string itsSmtpImplementation = null;
            string itsSmtpAuthMethod = null;
            string itsSmtpLoginDomain = null;
            string itsSmtpUsername = null;
            string itsSmtpPassword = null;
            int itsSmtpPort = 0;

            // The SMTP settings are read without defaults here; SendReceipt replaces any null with
            // "dotnet" or an empty string when it builds the receipt.
            itsSmtpImplementation = theConfig.Configuration.GetValue("SmtpImplementation");
            itsSmtpAuthMethod = theConfig.Configuration.GetValue("SmtpAuthMethod");
            itsSmtpLoginDomain = theConfig.Configuration.GetValue("SmtpLoginDomain");
            itsSmtpUsername = theConfig.Configuration.GetValue("SmtpUsername");
            itsSmtpPassword = theConfig.Configuration.GetValue("SmtpPassword");
            string stp = theConfig.Configuration.GetValue("SmtpPort");
            // The SMTP port is converted only when the key is non-empty. Unlike the mail server
            // port, the conversion is not wrapped in a try, so a non-numeric value throws out of
            // Execute before the temporary directory is created.
            if (stp != null && stp.Length > 0)
            {
                itsSmtpPort = Convert.ToInt32(stp);
            }

            from = theConfig.Configuration.GetValue("AdminEmailReturnAddress");
            // When AdminEmailReturnAddress is missing or empty, a fixed built-in address becomes
            // the From and ReplyTo of every receipt in this run.
            if (from == null || from.Length == 0)
            {
                from = "admin@yourcompany.example";
            }

            message = theConfig.Configuration.GetValue("OfflineFormProcessorReceiptMessage");
            // An empty configured receipt message also falls back to the localized default, so
            // message is normally non-empty when the processors copy it.
            if (message == null || message.Length == 0)
            {
                message = rm.GetString("Service.OfflineFormProcessorExecutor.OfflineFormProcessorReceiptMessage");
            }

            string itsSmtpServer = theConfig.Configuration.GetValue("SmtpHost");
            // Without a configured SmtpHost, the farm's outbound SMTP server is read from
            // SPGlobalAdmin inside RunWithElevatedPrivileges. The using block disposes the admin
            // object before the delegate returns, and the assignment reaches the outer local
            // because the anonymous delegate captures it.
            if (itsSmtpServer == null || itsSmtpServer.Length == 0)
            {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SPGlobalAdmin Admin = new SPGlobalAdmin())
                    {
                        itsSmtpServer = Admin.OutboundSmtpServer;
                    }
                });
            }

            // The overload with a default of "false" means mailbox messages are deleted only when
            // the key is present and affirmative.
            bool DeleteMessage = SVUtility.IsAffirmative(theConfig.Configuration.GetValue("OfflineFormProcessorDeleteMessage", "false"));

            // The values are copied into fields only after all reads above have completed. This
            // lets ProcessEmail and ProcessWebDAVEmail, which receive no SMTP parameters, forward
            // them to SendReceipt.
            smtpServer = itsSmtpServer;
            smtpImplementation = itsSmtpImplementation;
            smtpAuthMethod = itsSmtpAuthMethod;
            smtpLoginDomain = itsSmtpLoginDomain;
            smtpUsername = itsSmtpUsername;
            smtpPassword = itsSmtpPassword;
            smtpPort = itsSmtpPort;

            try
            {
                // Every run appends a new GUID to the base directory, so each run's attachments
                // land in their own folder. The default base is a root-relative path on the
                // current drive.
                string TempDirectory = theConfig.Configuration.GetValue("TempDirectory");
                if (TempDirectory == null || TempDirectory.Length == 0)
                {
                    TempDirectory = @"\Program Files\ZenteVex\temp";
                }
                TempDirectory += @"\" + Guid.NewGuid().ToString();

                logger.Info(@"About to create the temporary directory.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Directory: {0}", TempDirectory);
                }
                // Directory.CreateDirectory also creates any missing parent folders, so a fresh
                // install needs no pre-created temp tree.
                Directory.CreateDirectory(TempDirectory);
                logger.Info(@"Created the temporary directory.");

                // All three readers share the same temporary directory and delete flag. Only IMAP
                // and POP3 receive the port and SSL setting.
                if (serverType == "imap")
                {
                    ProcessImap(theConfig, Server, Username, Password, port, useSSL, TempDirectory, DeleteMessage);
                }
                else if (serverType == "owa")
                {
                    ProcessWebDAV(theConfig, Server, Username, Password, TempDirectory, DeleteMessage);
                }
                else
                {
                    ProcessPop3(theConfig, Server, Username, Password, port, useSSL, TempDirectory, DeleteMessage);
                }

                // The recursive delete is reached only when the reader returns normally. An
                // exception skips it and leaves the GUID folder, and any files still inside it, on
                // disk.
                Directory.Delete(TempDirectory, true);

                // A normal result schedules the next run at now plus the interval; with the
                // default, a run finishing at 10:00 asks to run again at 10:01.
                result = new ServiceExecutorReturn(DateTime.Now.Add(reschedule));
            }
            catch (Exception e)
            {
                // Catches anything thrown from directory handling or a reader, including a failed
                // Chilkat attachment save, and returns a Reschedule result with the exception text
                // and the same interval. Receipts already queued for earlier messages stay queued.
                // A POP3 run that throws never reaches its delete step, so those messages stay on
                // the server.
                logger.Error("Exception thrown (sending reschedule): {0}", e.ToString());
                DateTime theReschedule = DateTime.Now;
                theReschedule = theReschedule.Add(reschedule);
                result = new ServiceExecutorReturn(ServiceExecutorReturnResult.Reschedule, e.ToString(), theReschedule);
            }

            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Handles the validity of the sender
        /// </summary>
        /// <param name="pobjSPWeb">Web Object</param>
        /// <param name="pstrSenderLoginName">Login Name of the sender</param>
        private bool HandleSenderValidity(SPWeb pobjSPWeb, string pstrSenderLoginName)
        {
            // Thin logged wrapper: the result is exactly what SVUtility.IsUserAllowedToLaunchForm
            // returns for the sender's SharePoint login name, which the callers take from the site
            // user matched by email address.
            trace_logger.Entering();
            bool returnValue = true;
            logger.Info("Input is:" + pstrSenderLoginName);
            if (!SVUtility.IsUserAllowedToLaunchForm(pobjSPWeb, pstrSenderLoginName))
            {
                returnValue = false;
            }
            logger.Info("Returning:" + returnValue.ToString());
            trace_logger.Exiting();
            return returnValue;
        }

        /// <summary>
        /// Queues the receipt rather than sending it. theTo is the address of the person who
        /// emailed the form and theFrom is the configured admin address. theProcessId, theWebUrl,
        /// theListName and theReferenceId only feed MergeMessage, and theMessage becomes the HTML
        /// body.
        /// </summary>
        private void SendReceipt(
          ServiceExecutorConfig theConfig,
          string theSmtpImplementation,
          string theSmtpAuthMethod,
          string theSmtpLoginDomain,
          string theSmtpUsername,
          string theSmtpPassword,
          int theSmtpPort,
          string theServer,
          string theTo,
          string theFrom,
          string theSubject,
          long theProcessId,
          string theWebUrl,
          string theListName,
          string theReferenceId,
          string theMessage)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("SMTP Implementation: {0}", theSmtpImplementation);
                logger.Debug("SMTP Auth Method: {0}", theSmtpAuthMethod);
                logger.Debug("SMTP Login Domain: {0}", theSmtpLoginDomain);
                logger.Debug("SMTP Username: {0}", theSmtpUsername);
                logger.Debug("SMTP Port: {0}", theSmtpPort);
                logger.Debug("Server: {0}", theServer);
                logger.Debug("To: {0}", theTo);
                logger.Debug("From: {0}", theFrom);
                logger.Debug("Subject: {0}", theSubject);
                logger.Debug("Process ID: {0}", theProcessId);
                logger.Debug("Web URL: {0}", theWebUrl);
                logger.Debug("List Name: {0}", theListName);
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("Message: {0}", theMessage);
            }

            // A null implementation means "dotnet", which falls through to the default element
            // below. The other nulls become empty strings so every element written later has a
            // string value.
            if (theSmtpImplementation == null)
            {
                theSmtpImplementation = "dotnet";
            }
            if (theSmtpAuthMethod == null)
            {
                theSmtpAuthMethod = "";
            }
            if (theSmtpLoginDomain == null)
            {
                theSmtpLoginDomain = "";
            }
            if (theSmtpUsername == null)
            {
                theSmtpUsername = "";
            }
            if (theSmtpPassword == null)
            {
                theSmtpPassword = "";
            }

            // From here on theMessage holds the full HTML document: the GetMailHeader markup, the
            // merged body row and the closing tags.
            theMessage = GetEmailMessage(theMessage, theWebUrl, theProcessId, theListName, theReferenceId);

            // XmlTextWriter over a StringWriter writes an XML declaration naming utf-16, since
            // that is the StringWriter's encoding. The result is kept as a string and never
            // written to a file.
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.WriteStartDocument();

            // The element name is chosen once, and the same string names both the root element and
            // the executor type passed to InsertServiceEntry, so the two always match. "chilkat"
            // and "sharepoint" pick their own variants; any other value, "dotnet" included, keeps
            // the default.
            string element = "SendEmailExecutor";
            if (theSmtpImplementation == "chilkat")
            {
                logger.Info("BRANCH: SMTP implementation is chilkat.");
                element = "SendEmailExecutorChilkatImpl";
            }
            else if (theSmtpImplementation == "sharepoint")
            {
                logger.Info("BRANCH: SMTP implementation is sharepoint.");
                element = "SendEmailExecutorSharePointImpl";
            }

            xtw.WriteStartElement(element);
            // The XML Schema and schema-instance namespaces are declared explicitly on the root
            // element, so the serialized email description carries both prefixes.
            xtw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xtw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xtw.WriteElementString("Server", theServer);
            xtw.WriteElementString("To", theTo);
            xtw.WriteElementString("From", theFrom);
            // ReplyTo repeats the admin From address, so a reply to the receipt goes to the admin
            // address rather than back to the form sender.
            xtw.WriteElementString("ReplyTo", theFrom);
            xtw.WriteElementString("Subject", theSubject);
            xtw.WriteElementString("Body", theMessage);
            xtw.WriteElementString("SmtpAuthMethod", theSmtpAuthMethod);
            xtw.WriteElementString("SmtpLoginDomain", theSmtpLoginDomain);
            xtw.WriteElementString("SmtpUsername", theSmtpUsername);
            xtw.WriteElementString("SmtpPassword", theSmtpPassword);
            xtw.WriteElementString("SmtpPort", theSmtpPort.ToString());
            xtw.WriteElementString("Format", "");
            // HostName is taken from the configuration context URL of this service run. Format and
            // RelativeUrl are always written empty.
            xtw.WriteElementString("HostName", theConfig.ConfigurationContext.Url);
            xtw.WriteElementString("RelativeUrl", "");
            xtw.WriteEndElement();
            xtw.WriteEndDocument();
            xtw.Close();

            string xml = sw.ToString();
            DateTime dateTime = DateTime.Now;

            // The entry is inserted with the connection and transaction of the wrapped workflow
            // context and stamped with the current time. The using block disposes the wrapper once
            // the insert call returns.
            using (ContextWrapper context = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
            {
                WFContext wfContext = context.GetContext();
                SVServiceContext serviceContext = new SVServiceContext(wfContext.getConn(), wfContext.getTransaction());
                SVServiceUtility.InsertServiceEntry(serviceContext, dateTime, "sendemail", xml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service."+element, 0);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Opening half of the receipt HTML: doctype, head, the ms-notif-* style classes and an
        /// opened body table and TBODY. MergeMessage's row, which uses ms-notif-detail, goes
        /// between this and GetMailEnd.
        /// </summary>
        public string GetMailHeader()
        {
            return
                "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">" +
                "<HTML dir=ltr><HEAD>\r\n" +
                "<TITLE>Message</TITLE>\r\n" +
                "<STYLE type=text/css>\r\n" +
                ".ms-notif-detail {\r\n" +
                "\tFONT-SIZE: 8pt; COLOR: black; FONT-FAMILY: verdana\r\n" +
                "}\r\n" +
                ".ms-notif-header {\r\n" +
                "\tFONT-WEIGHT: bold; FONT-SIZE: 8pt; VERTICAL-ALIGN: top; FONT-FAMILY: verdana; BACKGROUND-COLOR: #f2f2f2; TEXT-ALIGN: left; TEXT-DECORATION: none\r\n" +
                "}\r\n" +
                ".ms-notif-titlearea {\r\n" +
                "\tFONT-SIZE: 9pt; FONT-FAMILY: verdana\r\n" +
                "}\r\n" +
                ".ms-notif-pagetitle {\r\n" +
                "\tFONT-WEIGHT: normal; FONT-SIZE: 14pt; COLOR: black; FONT-FAMILY: arial\r\n" +
                "}\r\n" +
                ".ms-notif-sectionline {\r\n" +
                "\tBACKGROUND-COLOR: #2254b1\r\n" +
                "}\r\n" +
                "</STYLE>" +
                "<META content=\"MSHTML 6.00.2800.1226\" name=GENERATOR></HEAD>" +
                "<BODY text=#000000 vLink=#bb1cff aLink=#ff1c2c link=#1b55fb leftMargin=0 topMargin=0 " +
                "marginwidth=\"5%\" marginheight=\"0\">" +
                "<TABLE cellSpacing=0 cellPadding=0 width=\"100%\" border=0>" +
                "<TBODY>";
        }

        /// <summary>
        /// Closes the TBODY, TABLE and HTML elements opened by GetMailHeader; GetEmailMessage
        /// appends it last.
        /// </summary>
        private string GetMailEnd()
        {
            return "</TBODY></TABLE></HTML>";
        }

        /// <summary>
        /// Turns a plain-text receipt body into one HTML table row. When a reference ID and a full
        /// URL are supplied, it first runs the body through PluginCommon argument parsing with the
        /// submitted item's process, list and item context.
        /// </summary>
        public string MergeMessage(string theBody, string theWebUrl, long theProcessId, string theListName, string theReferenceId)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Body: {0}", theBody);
                logger.Debug("Web URL: {0}", theWebUrl);
                logger.Debug("Process ID: {0}", theProcessId);
                logger.Debug("List Name: {0}", theListName);
                logger.Debug("Reference ID: {0}", theReferenceId);
            }

            // theBody and theReferenceId must not be null, since Length and Replace are called on
            // them. The receipt paths pass "" when no form was submitted, which skips the parsing
            // block.
            string listId = "";
            int itemId = 0;

            // Parse the 'Reference ID' into 'ListID' and 'ItemID'
            if (theReferenceId.Length > 0)
            {
                // The reference ID must have at least 37 characters. The first 36 are the list ID
                // and everything after index 36 must parse as an integer. For example, a
                // 36-character ID, one separator character and "12" gives itemId 12. A shorter
                // non-empty value makes Substring throw, and a non-numeric tail makes
                // Convert.ToInt32 throw.
                listId = theReferenceId.Substring(0, 36);
                itemId = Convert.ToInt32(theReferenceId.Substring(37));

                // The Web URL contains the host name too.  I have to parse it.
                string InternalRelativeUrl = "";
                string HostName = "";
                int k = theWebUrl.IndexOf("://");
                if (k != -1)
                {
                    k = theWebUrl.IndexOf("/", k + 3);
                    if (k == -1)
                    {
                        HostName = theWebUrl;
                        InternalRelativeUrl = "/";
                    }
                    else
                    {
                        HostName = theWebUrl.Substring(0, k);
                        InternalRelativeUrl = theWebUrl.Substring(k);
                    }

                    PluginCommon pc = new PluginCommon();
                    pc.processId = theProcessId;
                    // Every comma in the body is swapped for "&comma;" before it is packed into
                    // the single body= argument and swapped back after parsing. The text
                    // ParseArguments sees therefore contains no commas from the message itself.
                    pc.arguments = "body=" + theBody.Replace(",", "&comma;");
                    pc.hostName = HostName;
                    pc.relativeURL = InternalRelativeUrl;
                    pc.listName = theListName;
                    pc.listId = listId;
                    pc.itemId = itemId;
                    Hashtable args = pc.ParseArguments(pc.arguments, true);
                    // Parsing with the second argument true returns a Hashtable whose "body" entry
                    // replaces the original text; the cast assumes that entry is a string.
                    theBody = ((string)args["body"]).Replace("&comma;", ",");
                }
            }

            // The order matters: "\r\n" is replaced first so a Windows line break becomes one
            // <br>. For "a\r\nb", this gives "a<br>b", whereas replacing "\r" first would produce
            // "a<br><br>b".
            theBody = theBody.Replace("\r\n", "<br>");
            theBody = theBody.Replace("\r", "<br>");
            theBody = theBody.Replace("\n", "<br>");

            // The finished body is one row in the ms-notif-detail style, ready to sit inside the
            // TBODY opened by GetMailHeader.
            theBody =
                "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>" +
                theBody + "</TD></TR>";

            trace_logger.Exiting();
            return theBody;
        }

        /// <summary>
        /// Builds the full receipt document in fixed order: header, merged body row, then closing
        /// tags.
        /// </summary>
        private string GetEmailMessage(string theBody, string theWebUrl, long theProcessId, string theListName, string theReferenceId)
        {
            string htmlString = GetMailHeader();
            htmlString += MergeMessage(theBody, theWebUrl, theProcessId, theListName, theReferenceId);
            htmlString += GetMailEnd();
            return htmlString;
        }

        /// <summary>
        /// Process an email
        /// </summary>
        /// <param name="theConfig">Executor Config</param>
        /// <param name="theEmail">Email</param>
        /// <param name="theTempDirectory">Temp directory</param>
        private void ProcessEmail(ServiceExecutorConfig theConfig, Chilkat.Email theEmail, string theTempDirectory)
        {
            trace_logger.Entering();

            // This local from is the form sender's address and hides the field of the same name;
            // the admin return address is reached as this.from when the receipt is queued.
            string from = theEmail.FromAddress;
            string subject = theEmail.Subject;
            string body = theEmail.Body;
            string returnMessage = this.message;
            // Replies always prefix the original subject, so "Expense" becomes "re: Expense"; an
            // existing "re:" is not checked for.
            subject = "re: " + subject;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("From: {0}", (object)from);
                logger.Debug("Subject: {0}", (object)subject);
                logger.Debug("Body: {0}", (object)body);
            }

            logger.Info("About to process attachments.");
            // A failed save throws out of ProcessEmail and the mailbox reader, into Execute's
            // catch. Later messages in the same bundle are not processed in that run, and the
            // temporary directory is not emptied.
            bool success = theEmail.SaveAllAttachments(theTempDirectory);
            if (!success)
            {
                throw new Exception("Chilkat Exception: " + theEmail.LastErrorText);
            }

            // Directory.GetFiles lists the top-level files in the shared temporary directory. The
            // split below therefore relies on EmptyDirectory having cleared the previous message's
            // files at the end of its processing.
            string[] fileArray = Directory.GetFiles(theTempDirectory);

            // Hold onto the InfoPath forms
            ArrayList infoPathFormList = new ArrayList();
            // Hold onto the attachments
            ArrayList attachmentList = new ArrayList();
            // Loop through the files
            for (int i = 0; i < fileArray.Length; i++)
            {
                // Files are split by name and content: an ".xml" name in any letter case whose
                // text contains the InfoPath progid marker is a form. "Form.XML" with the marker
                // is a form; "data.xml" without it and "a.pdf" are both plain attachments.
                bool isAttachment = true;
                // If a XML file
                if (fileArray[i].ToLower().EndsWith(".xml"))
                {
                    // Get the text, look for the InfoPath signature
                    string fileText = SVUtility.ReadFile(fileArray[i]);
                    if (fileText.IndexOf("progid=\"InfoPath.Document\"") != -1)
                    {
                        // It's an InfoPath form,
                        isAttachment = false;
                        infoPathFormList.Add(fileArray[i]);
                    }
                }
                if (isAttachment)
                {
                    attachmentList.Add(fileArray[i]);
                }
            }

            // Set this here in case there is no InfoPath form
            bool isAttachmentControlPresent = false;
            // success2 starts true and stays false once any form fails. returnMessage keeps only
            // the most recent outcome, so with two failing forms the receipt reports just the
            // second failure.
            bool success2 = true;

            #region returning the result of the InfoPath form launch to the user.

            // These four values come from the last form that reached the site or was submitted,
            // and feed the receipt merge. They stay 0 or "" when no form got that far, which makes
            // MergeMessage skip its parsing block.
            long processId = 0;
            string webUrl = "";
            string listName = "";
            string referenceId = "";

            #endregion

            // Loop through the forms, process each one.
            for (int i = 0; i < infoPathFormList.Count; i++)
            {
                string xml = SVUtility.ReadFile((string)infoPathFormList[i]);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Form XML: {0}", xml);
                }

                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With XmlResolver set to null, LoadXml does not fetch external DTDs or
                    // entities referenced by the emailed document.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(xml);
                    XmlNamespaceManager nsmgr = SVCoreUtility.LoadXmlNamespace(xmlDoc);

                    #region Look for the Site URL node

                    // Finds the prefixed SVSiteUrl element in the raw text: "<my:SVSiteUrl>"
                    // captures "my:SVSiteUrl". [^\?] consumes the first prefix character and the
                    // class after it needs at least one more, so the prefix must be at least two
                    // characters long.
                    Match m = Regex.Match(xml, @"<([^\?][A-Za-z0-9]+\:SVSiteUrl)>");
                    if (m != null && m.Groups.Count > 1)
                    {
                        string xpath = m.Groups[1].Captures[0].Value;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Site URL XPath from form: {0}", xpath);
                        }

                        // The captured name becomes the XPath "//my:SVSiteUrl". If
                        // LoadXmlNamespace did not register the captured prefix, SelectSingleNode
                        // throws an XPathException, which the per-form catch turns into an
                        // ExceptionThrown receipt.
                        XmlNode node = xmlDoc.SelectSingleNode("//" + xpath, nsmgr);
                        if (node != null)
                        {
                            string siteUrl = node.InnerText;

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Site URL: {0}", siteUrl);
                            }

                            if (siteUrl != null && siteUrl.Length > 0)
                            {
                                // The site named in the form, not the service's own site, decides
                                // where the form is submitted. The SiteWebPair is disposed when
                                // the using block ends, after submission and process lookup have
                                // finished.
                                using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(siteUrl))
                                {
                                    SPSite site = swp.Site;
                                    SPWeb web = swp.Web;
                                    SVConfigurationContext context = new SVConfigurationContext(site.ID, web.ID);

                                    // Get the web url
                                    webUrl = web.Url;

                                    SVUserCollection users = SVUtility.GetUserCollection(web);

                                    // The sender is matched by the message's From address among
                                    // the site's users. An address with no matching user leads to
                                    // the UserMissing receipt, with no permission check.
                                    ISVUser sender = users.GetByEmail(from);
                                    if (sender != null)
                                    {
                                        // Check for permission to launch the form here.
                                        bool shouldLaunchForm = HandleSenderValidity(web, sender.LoginName);
                                        if (!shouldLaunchForm)
                                        {

                                            returnMessage = string.Format(rm.GetString("RouterPage.LaunchFormPermissionDenied"), from, web.Url);
                                            success2 = false;
                                        }
                                        else
                                        {
                                            // Takes the first href attribute anywhere in the form
                                            // text. After URL decoding, that value names the form
                                            // template to look up.
                                            m = Regex.Match(xml, @"href=""([^""]+)""");
                                            if (m.Groups.Count > 1)
                                            {
                                                string href = SPEncode.UrlDecodeAsUrl(m.Groups[1].Captures[0].Value);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("HRef: {0}", href);
                                                }

                                                if (href != null && href.Length > 0)
                                                {
                                                    // The emailed solutionVersion is only required and
                                                    // reported in the mismatch message; whether the form
                                                    // is accepted is decided by the schema comparison
                                                    // below.
                                                    m = Regex.Match(xml, @"solutionVersion=""([^""]+)""");
                                                    if (m.Groups.Count > 1)
                                                    {
                                                        string emailedSolutionVersion = m.Groups[1].Captures[0].Value;

                                                        IFormSourceFactory formSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                                                        logger.Info("About to get the form source.");
                                                        IFormSource formSource = formSourceFactory.GetFormSource(web.Url);
                                                        logger.Info("Got the form source.");

                                                        // The template path is cut after the last backslash
                                                        // and every ".xsn" is removed.
                                                        // "C:\Forms\Expense%20Report.xsn" decodes to
                                                        // "C:\Forms\Expense Report.xsn" and ends as "Expense
                                                        // Report", which becomes the library and list name.
                                                        // A path with only forward slashes has no backslash,
                                                        // so LastIndexOf gives -1 and the whole string is
                                                        // kept.
                                                        href = href.Substring(href.LastIndexOf(@"\") + 1);
                                                        href = href.Replace(".xsn", "");
                                                        listName = href;

                                                        logger.Info("About to get the form.");
                                                        IForm form = formSource.GetForm(context, href);
                                                        logger.Info("Got the form.");

                                                        logger.Info("About to get the form view.");
                                                        // The offline view is tried first for this sender.
                                                        // Failing that, the pre-process view is requested
                                                        // with the flag set to true. If both return null,
                                                        // view.Viewname throws and the per-form catch
                                                        // handles it.
                                                        FormView view = form.GetViewCollection().GetView("ZenteVexOfflineView", sender.LoginName, web.Site.ID, web.ID, false, "OfflineForm");
                                                        if (view == null)
                                                        {
                                                            logger.Info("ZenteVexOfflineView was null.  About to get the ZenteVexPreProcessView or the default view.");
                                                            view = form.GetViewCollection().GetView("ZenteVexPreProcessView", sender.LoginName, web.Site.ID, web.ID, true, "OfflineForm");
                                                        }
                                                        logger.Info("Got the form view.");

                                                        // The FormZombie supplies the server template XML,
                                                        // the server solution version and the attachment
                                                        // control list used below.
                                                        FormZombie formZombie = (FormZombie)form.GetFormZombie(view.Viewname);

                                                        logger.Info("About to compare solution versions.");
                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Server solution version: {0}", formZombie.SolutionVersion);
                                                            logger.Debug("Email solution version: {0}", emailedSolutionVersion);
                                                        }

                                                        // SVSiteUrl is removed from both the server template
                                                        // and the parsed emailed form before comparison, so
                                                        // the site address never counts as a schema
                                                        // difference. Both lookups use the fixed "my"
                                                        // prefix. Only the parsed copy is changed; the
                                                        // submitted form comes from the original xml string
                                                        // and still carries the site URL.
                                                        XmlDocument serverSchemaXmlDocument = new XmlDocument();
                                                        serverSchemaXmlDocument.LoadXml(formZombie.TemplateXml);
                                                        XmlNamespaceManager nsmgrServer = SVCoreUtility.LoadXmlNamespace(serverSchemaXmlDocument);
                                                        XmlNode serverNode = serverSchemaXmlDocument.SelectSingleNode("//my:SVSiteUrl", nsmgrServer);
                                                        if (serverNode != null)
                                                        {
                                                            serverNode.ParentNode.RemoveChild(serverNode);
                                                        }

                                                        nsmgrServer = SVCoreUtility.LoadXmlNamespace(xmlDoc);
                                                        serverNode = xmlDoc.SelectSingleNode("//my:SVSiteUrl", nsmgrServer);
                                                        if (serverNode != null)
                                                        {
                                                            serverNode.ParentNode.RemoveChild(serverNode);
                                                        }

                                                        if (FormUtility.AreSchemasEqual(serverSchemaXmlDocument, xmlDoc))
                                                        {
                                                            #region Cooking up the request Hashtable to pass to FillOutFormPage

                                                            // The Hashtable imitates the request fields
                                                            // FillOutFormPage expects from its web page.
                                                            // Identifiers left empty start a new form with no
                                                            // parent process, and "approve" is the operation
                                                            // requested.
                                                            Hashtable p = new Hashtable();
                                                            p["SVLibraryName"] = href;
                                                            p["Operation"] = "approve";
                                                            p["AssignmentId"] = "";
                                                            p["ReferenceId"] = "";
                                                            p["SVParentProcessId"] = "0";
                                                            p["SVCopyForm"] = "";
                                                            p["SVInheritanceLabel"] = "";
                                                            p["SVState"] = "";
                                                            // A fresh GUID serves as the form ID and as the key
                                                            // prefix under which the unmodified emailed XML is
                                                            // handed over.
                                                            string guid = Guid.NewGuid().ToString();
                                                            p["SVFormId"] = guid;
                                                            p[guid + "_xml"] = xml;
                                                            p["CurrentUserName"] = sender.Name;
                                                            p["CurrentUserID"] = sender.ID;
                                                            p["CurrentUserLoginName"] = sender.LoginName;
                                                            p["CurrentUserEmail"] = sender.Email;
                                                            // The plain-text email body is passed on as the
                                                            // submission's comments.
                                                            p["SVComments"] = body;
                                                            p["SVFormName"] = "";
                                                            p["SVFormCompletionDelegator"] = "";
                                                            p["ProcessDefinitionId"] = "";
                                                            p["Source"] = "";
                                                            p["SVFormReference"] = form.GetFormIdentifier().ToString();
                                                            p["SVPreferredView"] = "ZenteVexOfflineView";

                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("Hashtable: {0}", LogUtility.GetString(p));
                                                            }

                                                            #endregion

                                                            IList fileList = null;
                                                            // Attachments go only to the first form whose
                                                            // template has an attachment control. Once
                                                            // isAttachmentControlPresent is true, later forms in
                                                            // the same email get a null file list. A form
                                                            // without an attachment control leaves the flag
                                                            // false for the next form.
                                                            if (!isAttachmentControlPresent)
                                                            {
                                                                if (attachmentList.Count > 0)
                                                                {
                                                                    ArrayList ids = formZombie.AttachmentControls;
                                                                    if (ids.Count > 0)
                                                                    {
                                                                        // Ugly code: just use the first attachment control
                                                                        // The Attachment Control Hashtable has these attributes: id, xd:binding
                                                                        Hashtable attachmentControlHashtable = (Hashtable)(formZombie.AttachmentControls[0]);
                                                                        if (logger.IsDebugEnabled)
                                                                        {
                                                                            logger.Debug("Attachment Control Hashtable: {0}", LogUtility.GetString(attachmentControlHashtable));
                                                                        }

                                                                        isAttachmentControlPresent = true;

                                                                        // Every saved file is bound to the first control
                                                                        // with index "0". Files "a.pdf" and "b.png" produce
                                                                        // SVFilename_0_0 = "a.pdf", SVFilename_0_1 = "b.png"
                                                                        // and the same SVBinding value for both. fileList
                                                                        // carries the full paths.
                                                                        for (int j = 0; j < attachmentList.Count; j++)
                                                                        {
                                                                            FileInfo file = new FileInfo((string)attachmentList[j]);
                                                                            p["SVFilename_0_" + j] = file.Name;
                                                                            p["SVBinding_0_" + j] = attachmentControlHashtable["xd:binding"];
                                                                            p["SVIndex_0_" + j] = "0";
                                                                        }

                                                                        // Set the file list
                                                                        fileList = attachmentList;
                                                                    }
                                                                }
                                                            }

                                                            FillOutFormPage page = new FillOutFormPage(web, sender);
                                                            // ProcessFormLoad returns the new item's reference
                                                            // ID, in the list-ID-then-item-ID form that
                                                            // MergeMessage splits. The process ID is then looked
                                                            // up from it for the receipt.
                                                            referenceId = page.ProcessFormLoad(new KeyValuePairCollectionHashtableImpl(p), true, false, web, fileList);

                                                            processId = SVUtility.GetLastProcessId(referenceId, context);
                                                        }
                                                        else
                                                        {
                                                            // ******************************
                                                            // The schemas don't match
                                                            // ******************************
                                                            logger.Warn("The XML schemas differ.");

                                                            // The mismatch receipt shows the server and emailed
                                                            // solution versions, although the decision itself
                                                            // came from the schema comparison.
                                                            returnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.SolutionVersionMismatch"), formZombie.SolutionVersion, emailedSolutionVersion);
                                                            success2 = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // ******************************
                                                        // The XML solutionVersion attribute is missing
                                                        // ******************************
                                                        logger.Warn("The XML does not contain the expected 'solutionVersion' attribute: {0}", xml);
                                                        // Reached when an href was found but no
                                                        // solutionVersion attribute exists anywhere in the
                                                        // form text.
                                                        returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SolutionAttributeMissing");
                                                        success2 = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // ******************************
                                                    // The XML href attribute is missing
                                                    // ******************************
                                                    logger.Warn("The XML does not contain the expected href attribute: {0}", xml);
                                                    // Reached when the href attribute exists but decodes
                                                    // to an empty string.
                                                    returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.HrefMissing");
                                                    success2 = false;
                                                }
                                            }
                                            else
                                            {
                                                // ******************************
                                                // The XML href attribute is missing
                                                // ******************************
                                                logger.Warn("The XML does not contain the expected href: {0}", xml);
                                                // Reached when no href attribute occurs anywhere in
                                                // the form text.
                                                returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.HrefMissing");
                                                success2 = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // ******************************
                                        // The user is missing
                                        // ******************************
                                        logger.Warn("The user with email '{0}' could not be found in the site with URL '{1}'.", from, web.Url);
                                        // Sender not found among this site's users: the receipt
                                        // names both the address and the site URL.
                                        returnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.UserMissing"), from, web.Url);
                                        success2 = false;
                                    }
                                }
                            }
                            else
                            {
                                // ******************************
                                // The Site URL Node is blank
                                // ******************************
                                logger.Warn("The XML contains a blank SVSiteUrl field: {0}", xml);

                                // The SVSiteUrl element exists but holds no text, so no site can
                                // be opened.
                                returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlBlank");
                                success2 = false;
                            }
                        }
                        else
                        {
                            // ******************************
                            // There's no 'SVSiteUrl' node
                            // ******************************
                            logger.Warn("The XML does not contain the expected SVSiteUrl field: {0}", xml);
                            // The element name was found in the text, but the XPath built from it
                            // selected no node.
                            returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlMissing");
                            success2 = false;
                        }
                    }
                    else
                    {
                        // ******************************
                        // There's no 'SVSiteUrl' node
                        // ******************************
                        logger.Warn("The XML does not contain the expected SVSiteUrl field: {0}", xml);
                        // The text scan found no prefixed SVSiteUrl element at all.
                        returnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlMissing");
                        success2 = false;
                    }

                    #endregion
                }
                catch (Exception e)
                {
                    // Any exception while handling one form is logged and its full text goes into
                    // the receipt. The loop then continues with the next form in the same email.
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    returnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.ExceptionThrown"), e.ToString());
                    success2 = false;
                }
            }

            // The missing-attachment-control note is appended only when no form failed, no form
            // took the attachments and plain files exist. This includes an email with attachments
            // but no InfoPath form.
            if (success2 && !isAttachmentControlPresent && attachmentList.Count > 0)
            {
                returnMessage += @"<br><br>";
                returnMessage += rm.GetString("Service.OfflineFormProcessorExecutor.AttachmentControlMissing");
            }

            // The temporary files are removed before the receipt is queued, so the next message
            // starts with an empty directory. The receipt goes to the sender's address from the
            // admin return address.
            EmptyDirectory(theTempDirectory);
            SendReceipt(theConfig, smtpImplementation, smtpAuthMethod, smtpLoginDomain, smtpUsername, smtpPassword, smtpPort, smtpServer, from, this.from, subject, processId, webUrl, listName, referenceId, returnMessage);

            logger.Info("Processed attachments.");

            trace_logger.Exiting();
        }

        /// <summary>
        /// Process Pop3 Server
        /// </summary>
        /// <param name="theConfig">Executor Config</param>
        /// <param name="theServer">POP3 server</param>
        /// <param name="theUsername">Username</param>
        /// <param name="thePassword">Password</param>
        /// <param name="thePort">Port</param>
        /// <param name="useSSL">Use SSL</param>
        /// <param name="theTempDirectory">Temp directory</param>
        /// <param name="shouldDeleteMessage">Should delete the emails from the server?</param>
        private void ProcessPop3(ServiceExecutorConfig theConfig, string theServer, string theUsername, string thePassword, int thePort, bool useSSL, string theTempDirectory, bool shouldDeleteMessage)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Server: {0}", theServer);
                logger.Debug("Username: {0}", theUsername);
                logger.Debug("Password: {0}", "*************");
                logger.Debug("Port: {0}", thePort);
                logger.Debug("Use SSL: {0}", useSSL);
                logger.Debug("Temporary Directory: {0}", theTempDirectory);
            }

            // The connection settings come straight from Execute; the POP3 reader uses them only
            // for the TransferMail download.
            Chilkat.MailMan mailman = new Chilkat.MailMan();
            mailman.UnlockComponent("CHILKAT_MAIL_UNLOCK_CODE");
            mailman.MailHost = theServer;
            mailman.MailPort = thePort;
            mailman.PopSsl = useSSL;
            mailman.PopUsername = theUsername;
            mailman.PopPassword = thePassword;
            // A null bundle skips processing, and with no UIDLs collected, the delete step below
            // does nothing.
            Chilkat.EmailBundle emailBundle = mailman.TransferMail();

            Chilkat.StringArray uidlList = new Chilkat.StringArray();
            if (emailBundle != null)
            {
                for (int i = 0; i < emailBundle.MessageCount; i++)
                {
                    logger.Info(@"About to process an email.");

                    Chilkat.Email email = emailBundle.GetEmail(i);

                    // Each UIDL is recorded before its message is processed. If ProcessEmail
                    // throws, the exception leaves this method and DeleteMultiple is never called
                    // for any message.
                    uidlList.Append(email.Uidl);
                    ProcessEmail(theConfig, email, theTempDirectory);

                    logger.Info(@"Processed an email.");
                }
            }

            // Messages are deleted only when configured, after every message in the bundle has
            // been processed. A failed DeleteMultiple is only logged.
            if (shouldDeleteMessage)
            {
                logger.Info(@"Delete message is true.");
                if (uidlList.Count > 0)
                {
                    logger.Info("About to delete processed messages.");
                    bool success = mailman.DeleteMultiple(uidlList);
                    if (!success)
                    {
                        logger.Info(@"DeleteMultiple failed.");
                    }
                }
            }

            trace_logger.Exiting();
        }


        /// <summary>
        /// Process IMAP Server
        /// </summary>
        /// <param name="theConfig">Executor Config</param>
        /// <param name="theServer">Imap server</param>
        /// <param name="theUsername">Username</param>
        /// <param name="thePassword">Password</param>
        /// <param name="thePort">Port</param>
        /// <param name="useSSL">Use SSL</param>
        /// <param name="theTempDirectory">Temp directory</param>
        /// <param name="shouldDeleteMessage">Should delete the emails from the server?</param>
        private void ProcessImap(ServiceExecutorConfig theConfig, string theServer, string theUsername, string thePassword, int thePort, bool useSSL, string theTempDirectory, bool shouldDeleteMessage)
        {
            trace_logger.Entering();

            // Connection, login and mailbox-selection failures are logged and the method returns
            // without throwing, so Execute still reports a normal run and reschedules.
            Chilkat.Imap imap = new Chilkat.Imap();
            imap.UnlockComponent("CHILKAT_IMAP_UNLOCK_CODE");
            imap.Port = thePort;
            imap.Ssl = useSSL;

            bool success = imap.Connect(theServer);
            if (!success)
            {
                logger.Error("Error: {0}", imap.LastErrorText);
                logger.Error("Response: {0}", imap.LastResponse);
            }
            else
            {
                success = imap.Login(theUsername, thePassword);
                if (!success)
                {
                    imap.Disconnect();
                    logger.Error("Error: " + imap.LastErrorText);
                    logger.Error("Response: {0}", imap.LastResponse);
                }
                else
                {
                    success = imap.SelectMailbox("Inbox");
                    if (!success)
                    {
                        imap.Disconnect();
                        logger.Error("Error: " + imap.LastErrorText);
                        logger.Error("Response: {0}", imap.LastResponse);
                    }
                    else
                    {
                        // Only unseen messages in "Inbox" are searched. The same message set is
                        // reused for FetchBundle and SetFlags, so flagging acts on exactly the
                        // messages that were fetched.
                        Chilkat.MessageSet emailIdSet = imap.Search("UNSEEN", true);
                        if (emailIdSet == null)
                        {
                            logger.Info("Message Set was null.  Exiting.");
                            imap.Disconnect();
                        }
                        else
                        {
                            Chilkat.EmailBundle emailBundle = imap.FetchBundle(emailIdSet);
                            if (emailBundle == null)
                            {
                                logger.Info("Email Bundle was null.  Exiting.");
                                imap.Disconnect();
                            }
                            else
                            {
                                for (int i = 0; i < emailBundle.MessageCount; i++)
                                {
                                    logger.Info(@"About to process an email.");

                                    Chilkat.Email email = emailBundle.GetEmail(i);

                                    ProcessEmail(theConfig, email, theTempDirectory);
                                }

                                if (shouldDeleteMessage)
                                {
                                    logger.Info("About to delete the processed messages.");

                                    // Every fetched message gets the Deleted flag, and
                                    // ExpungeAndClose removes them. A failure at either step is
                                    // logged as a warning and the connection is still closed
                                    // below.
                                    success = imap.SetFlags(emailIdSet, "Deleted", 1);
                                    if (success)
                                    {
                                        logger.Info("About to ExpungeAndClose.");

                                        success = imap.ExpungeAndClose();
                                        if (!success)
                                        {
                                            logger.Warn("ExpungeAndClose failed.");
                                        }
                                    }
                                    else
                                    {
                                        logger.Warn("Setting of the 'Deleted' flag failed.");
                                    }
                                }

                                imap.Disconnect();
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Process email via WebDAV from an MS Exchange mail server.
        /// </summary>
        /// <param name="theConfig">Executor Config.</param>
        /// <param name="theServer">Mail Server.</param>
        /// <param name="theUsername">MS Exchange mail username.</param>
        /// <param name="thePassword">MS Exchange mail password.</param>
        /// <param name="theTempDirectory">Temporary storage directory for attachments</param>
        /// <param name="shouldDeleteMessage">Delete messages once complete?</param>
        private void ProcessWebDAV(ServiceExecutorConfig theConfig, string theServer, string theUsername, string thePassword, string theTempDirectory, bool shouldDeleteMessage)
        {
            trace_logger.Entering();

            logger.Info("Connecting to the OWA server via WebDAV. Server: {0}, Username: {1}, Password: *****.", theServer, theUsername);
            // The Server object is built with the credentials and reports the outcome through
            // IsAuthenticated. A failed authentication is only logged.
            WebDAV.Server WEBDAV = new Server(theServer, theUsername, thePassword);

            if (WEBDAV.IsAuthenticated)
            {
                logger.Info("OWA server authenticated via WebDAV. Grabbing emails to process.");

                // Each node in the returned list identifies one inbox message. The same node is
                // passed to GetEmail and later to DeleteEmail.
                XmlNodeList xnlEmailBundle = WEBDAV.GetAllEmailsFromInbox();
                if (xnlEmailBundle != null && xnlEmailBundle.Count > 0)
                {
                    logger.Info("There are {0} emails to process.", xnlEmailBundle.Count);

                    for (int intPosition = 0; intPosition < xnlEmailBundle.Count; intPosition++)
                    {
                        logger.Info("Fetching email #{0}...", intPosition);
                        ZenteVex.MIME.MimeMessage mimeEmail = WEBDAV.GetEmail(xnlEmailBundle[intPosition]);

                        // A message whose fetch returns null is logged and skipped, and its
                        // receipt is not queued.
                        if (mimeEmail != null)
                        {
                            logger.Info("SUCCESS! Email #{0} fetched. Attempting to process...", intPosition);
                            ProcessWebDAVEmail(theConfig, mimeEmail, theTempDirectory);
                        }
                        else logger.Error("FAILURE! Couldn't fetch email #{0}. URL: {1}", intPosition, xnlEmailBundle[intPosition]);
                    }

                    // Delete the emails.
                    if (shouldDeleteMessage)
                    {
                        logger.Info("DELETING {0} EMAILS!!!", xnlEmailBundle.Count);
                        // Deletion walks the whole list after processing, so it also deletes
                        // messages whose fetch returned null. Each result is logged per message.
                        for (int intPosition = 0; intPosition < xnlEmailBundle.Count; intPosition++)
                        {
                            if (WEBDAV.DeleteEmail(xnlEmailBundle[intPosition]))
                            {
                                logger.Info("SUCCESS! Deleted email #{0}", intPosition);
                            }
                            else logger.Error("FAILED! Did NOT delete email #{0}", intPosition);
                        }
                    }
                    else { logger.Info("_bDeleteMessages = false. NOT deleting emails"); }


                }
                else if (xnlEmailBundle == null) logger.Error("WebDAV.Server() authenticated *BUT* xnlEmailBundle was returned as NULL.");
                else logger.Info("There were no emails to retrieve.");
            }
            else logger.Error("WebDAV.Server({0}, {1}, {2}) failed to authenticate", theServer, theUsername, "*****");

            trace_logger.Exiting();
        }

        /// <summary>
        /// Same form-processing flow as ProcessEmail, fed by a parsed MIME message instead of a
        /// Chilkat email. Attachments are written by walking the MIME body parts.
        /// </summary>
        private void ProcessWebDAVEmail(ServiceExecutorConfig theConfig, ZenteVex.MIME.MimeMessage theEmail, string theTempDirectory)
        {
            trace_logger.Entering();

            string strFrom = theEmail.GetFrom();
            string strSubject = theEmail.GetSubject();
            string strBody = theEmail.GetText();
            string strReturnMessage = this.message;
            // As with the Chilkat path, the reply subject is the original subject with "re: "
            // prepended.
            strSubject = "re: " + strSubject;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("From: {0}", strFrom);
                logger.Debug("Subject: {0}", strSubject);
                logger.Debug("Body: {0}", strBody);
                logger.Debug("Temp Dir: {0}", theTempDirectory);
            }

            logger.Info("About to save attachments, if any.");
            // Save attachments
            try
            {
                // Only parts that report themselves as attachments are written, each under its own
                // filename in the temporary directory. Any save error is logged and swallowed
                // rather than thrown, so processing continues with whatever files were written.
                ArrayList alParts = new ArrayList();
                theEmail.GetBodyPartList(alParts);
                foreach (ZenteVex.MIME.MimeBody theBody in alParts)
                {
                    if (theBody.IsAttachment())
                    {
                        logger.Info("There's an attachment! Saving file {0} to {1}.", (theBody.GetFilename()), (theTempDirectory));
                        theBody.WriteToFile(Path.Combine(theTempDirectory, theBody.GetFilename()));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Error saving attachments: " + e.Message);
            }


            // As in ProcessEmail, this listing assumes the directory holds only this message's
            // files, which EmptyDirectory at the end of the previous message provides.
            string[] astrFileNames = Directory.GetFiles(theTempDirectory);

            // Hold onto the InfoPath forms
            ArrayList alInfoPathForms = new ArrayList();
            // Hold onto the attachments
            ArrayList alAttachments = new ArrayList();
            // Loop through the files
            for (int intPosition = 0; intPosition < astrFileNames.Length; intPosition++)
            {
                bool booIsAttachment = true;
                // If a XML file
                if (astrFileNames[intPosition].ToLower().EndsWith(".xml"))
                {
                    // Get the text, look for the InfoPath signature
                    string strFileText = SVUtility.ReadFile(astrFileNames[intPosition]);
                    if (strFileText.IndexOf("progid=\"InfoPath.Document\"") != -1)
                    {
                        // It's an InfoPath form,
                        booIsAttachment = false;
                        alInfoPathForms.Add(astrFileNames[intPosition]);
                    }
                }
                if (booIsAttachment)
                {
                    alAttachments.Add(astrFileNames[intPosition]);
                }
            }

            // Set this here in case there is no InfoPath form
            bool booIsAttachmentControlPresent = false;
            // booSuccess2 and strReturnMessage follow the same rule as in ProcessEmail: any failed
            // form clears the flag and the last outcome wins the message.
            bool booSuccess2 = true;

            long lngProcessId = 0;
            string strWebUrl = "";
            string strListName = "";
            string strReferenceId = "";

            // Loop through the forms, process each one.
            for (int intPosition1 = 0; intPosition1 < alInfoPathForms.Count; intPosition1++)
            {
                string strXML = SVUtility.ReadFile((string)alInfoPathForms[intPosition1]);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Form XML: {0}", strXML);
                }

                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(strXML);
                    XmlNamespaceManager xnmXML = SVCoreUtility.LoadXmlNamespace(xmlDoc);

                    #region Look for the Site URL node

                    // The prefixed SVSiteUrl element is located in the raw text, needing a prefix
                    // of at least two characters. A prefix unknown to the namespace manager makes
                    // the XPath below throw into the per-form catch.
                    Match m = Regex.Match(strXML, @"<([^\?][A-Za-z0-9]+\:SVSiteUrl)>");
                    if (m != null && m.Groups.Count > 1)
                    {
                        string strXPath = m.Groups[1].Captures[0].Value;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Site URL XPath from form: {0}", strXPath);
                        }

                        XmlNode xnSite = xmlDoc.SelectSingleNode("//" + strXPath, xnmXML);
                        if (xnSite != null)
                        {
                            string siteUrl = xnSite.InnerText;

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Site URL: {0}", siteUrl);
                            }

                            if (siteUrl != null && siteUrl.Length > 0)
                            {
                                using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(siteUrl))
                                {
                                    SPSite site = swp.Site;
                                    SPWeb web = swp.Web;
                                    SVConfigurationContext context = new SVConfigurationContext(site.ID, web.ID);

                                    // Get the web url
                                    strWebUrl = web.Url;

                                    SVUserCollection users = SVUtility.GetUserCollection(web);

                                    // The sender lookup uses the MIME From value as returned by
                                    // GetFrom; it must equal a site user's email for the form to
                                    // go further.
                                    ISVUser sender = users.GetByEmail(strFrom);
                                    if (sender != null)
                                    {
                                        // Check for permission to launch the form here.
                                        bool shouldLaunchForm = HandleSenderValidity(web, sender.LoginName);
                                        if (!shouldLaunchForm)
                                        {

                                            strReturnMessage = string.Format(rm.GetString("RouterPage.LaunchFormPermissionDenied"), strFrom, web.Url);
                                            booSuccess2 = false;
                                        }
                                        else
                                        {
                                            m = Regex.Match(strXML, @"href=""([^""]+)""");
                                            if (m.Groups.Count > 1)
                                            {
                                                string href = SPEncode.UrlDecodeAsUrl(m.Groups[1].Captures[0].Value);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("HRef: {0}", href);
                                                }

                                                if (href != null && href.Length > 0)
                                                {
                                                    m = Regex.Match(strXML, @"solutionVersion=""([^""]+)""");
                                                    if (m.Groups.Count > 1)
                                                    {
                                                        string strEmailedSolutionVersion = m.Groups[1].Captures[0].Value;

                                                        IFormSourceFactory iFSF = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                                                        logger.Info("About to get the form source.");
                                                        IFormSource iFS = iFSF.GetFormSource(web.Url);
                                                        logger.Info("Got the form source.");

                                                        // The template name is cut after the last backslash
                                                        // with ".xsn" removed, and becomes the library name,
                                                        // form name and receipt list name.
                                                        href = href.Substring(href.LastIndexOf(@"\") + 1);
                                                        href = href.Replace(".xsn", "");
                                                        strListName = href;

                                                        logger.Info("About to get the form.");
                                                        IForm iForm = iFS.GetForm(context, href);
                                                        logger.Info("Got the form.");

                                                        logger.Info("About to get the form view.");
                                                        FormView objFormView = iForm.GetViewCollection().GetView("ZenteVexOfflineView",
                                                                                                                    sender.LoginName, web.Site.ID, web.ID, false, "OfflineForm");
                                                        if (objFormView == null)
                                                        {
                                                            logger.Info("ZenteVexOfflineView was null.  About to get the ZenteVexPreProcessView or the default view.");
                                                            objFormView = iForm.GetViewCollection().GetView("ZenteVexPreProcessView", sender.LoginName,
                                                                                                    web.Site.ID, web.ID, true, "OfflineForm");
                                                        }
                                                        logger.Info("Got the form view.");

                                                        FormZombie fz = (FormZombie)iForm.GetFormZombie(objFormView.Viewname);

                                                        logger.Info("About to compare solution versions.");
                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Server solution version: {0}", fz.SolutionVersion);
                                                            logger.Debug("Email solution version: {0}", strEmailedSolutionVersion);
                                                        }

                                                        // SVSiteUrl is removed from both documents before
                                                        // AreSchemasEqual, while the original strXML, still
                                                        // holding the site URL, is what gets submitted.
                                                        XmlDocument xmlDocServer = new XmlDocument();
                                                        xmlDocServer.LoadXml(fz.TemplateXml);
                                                        XmlNamespaceManager xnmXMLServer = SVCoreUtility.LoadXmlNamespace(xmlDocServer);
                                                        XmlNode xnSiteServer = xmlDocServer.SelectSingleNode("//my:SVSiteUrl", xnmXMLServer);
                                                        if (xnSiteServer != null)
                                                        {
                                                            xnSiteServer.ParentNode.RemoveChild(xnSiteServer);
                                                        }

                                                        xnmXMLServer = SVCoreUtility.LoadXmlNamespace(xmlDoc);
                                                        xnSiteServer = xmlDoc.SelectSingleNode("//my:SVSiteUrl", xnmXMLServer);
                                                        if (xnSiteServer != null)
                                                        {
                                                            xnSiteServer.ParentNode.RemoveChild(xnSiteServer);
                                                        }

                                                        if (FormUtility.AreSchemasEqual(xmlDocServer, xmlDoc))
                                                        {
                                                            #region Cooking up the request Hashtable to pass to FillOutFormPage

                                                            Hashtable p = new Hashtable();
                                                            p["SVLibraryName"] = href;
                                                            p["Operation"] = "approve";
                                                            p["AssignmentId"] = "";
                                                            p["ReferenceId"] = "";
                                                            p["SVParentProcessId"] = "0";
                                                            p["SVCopyForm"] = "";
                                                            p["SVInheritanceLabel"] = "";
                                                            p["SVState"] = "";
                                                            string strGuid = Guid.NewGuid().ToString();
                                                            p["SVFormId"] = strGuid;
                                                            p[strGuid + "_xml"] = strXML;
                                                            p["CurrentUserName"] = sender.Name;
                                                            p["CurrentUserID"] = sender.ID;
                                                            p["CurrentUserLoginName"] = sender.LoginName;
                                                            p["CurrentUserEmail"] = sender.Email;
                                                            p["SVComments"] = strBody;
                                                            p["SVFormName"] = "";
                                                            p["SVFormCompletionDelegator"] = "";
                                                            p["ProcessDefinitionId"] = "";
                                                            p["Source"] = "";
                                                            p["SVFormReference"] = iForm.GetFormIdentifier().ToString();
                                                            p["SVPreferredView"] = "ZenteVexOfflineView";

                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("Hashtable: {0}", LogUtility.GetString(p));
                                                            }

                                                            #endregion

                                                            // Attachments go only to the first form with an
                                                            // attachment control. All files bind to that
                                                            // control's xd:binding with index "0".
                                                            IList fileList = null;
                                                            if (!booIsAttachmentControlPresent)
                                                            {
                                                                if (alAttachments.Count > 0)
                                                                {
                                                                    ArrayList ids = fz.AttachmentControls;
                                                                    if (ids.Count > 0)
                                                                    {
                                                                        // Ugly code: just use the first attachment control
                                                                        // The Attachment Control Hashtable has these attributes: id, xd:binding
                                                                        Hashtable attachmentControlHashtable = (Hashtable)(fz.AttachmentControls[0]);
                                                                        if (logger.IsDebugEnabled)
                                                                        {
                                                                            logger.Debug("Attachment Control Hashtable: {0}", LogUtility.GetString(attachmentControlHashtable));
                                                                        }

                                                                        booIsAttachmentControlPresent = true;

                                                                        for (int i = 0; i < alAttachments.Count; i++)
                                                                        {
                                                                            FileInfo file = new FileInfo((string)alAttachments[i]);
                                                                            p["SVFilename_0_" + i] = file.Name;
                                                                            p["SVBinding_0_" + i] = attachmentControlHashtable["xd:binding"];
                                                                            p["SVIndex_0_" + i] = "0";
                                                                        }

                                                                        // Set the file list
                                                                        fileList = alAttachments;
                                                                    }
                                                                }
                                                            }

                                                            FillOutFormPage page = new FillOutFormPage(web, sender);
                                                            // The reference ID returned here is the one later
                                                            // split by MergeMessage, and it is also used to
                                                            // fetch the process ID for the receipt.
                                                            strReferenceId = page.ProcessFormLoad(new KeyValuePairCollectionHashtableImpl(p), true, false, web, fileList);

                                                            lngProcessId = SVUtility.GetLastProcessId(strReferenceId, context);
                                                        }
                                                        else
                                                        {
                                                            // ******************************
                                                            // The schemas don't match
                                                            // ******************************
                                                            logger.Warn("The XML schemas differ.");

                                                            strReturnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.SolutionVersionMismatch"), fz.SolutionVersion, strEmailedSolutionVersion);
                                                            booSuccess2 = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // ******************************
                                                        // The XML solutionVersion attribute is missing
                                                        // ******************************
                                                        logger.Warn("The XML does not contain the expected 'solutionVersion' attribute: {0}", strXML);
                                                        strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SolutionAttributeMissing");
                                                        booSuccess2 = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // ******************************
                                                    // The XML href attribute is missing
                                                    // ******************************
                                                    logger.Warn("The XML does not contain the expected href attribute: {0}", strXML);
                                                    strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.HrefMissing");
                                                    booSuccess2 = false;
                                                }
                                            }
                                            else
                                            {
                                                // ******************************
                                                // The XML href attribute is missing
                                                // ******************************
                                                logger.Warn("The XML does not contain the expected href: {0}", strXML);
                                                strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.HrefMissing");
                                                booSuccess2 = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // ******************************
                                        // The user is missing
                                        // ******************************
                                        logger.Warn("The user with email '{0}' could not be found in the site with URL '{1}'.", strFrom, web.Url);
                                        strReturnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.UserMissing"), strFrom, web.Url);
                                        booSuccess2 = false;
                                    }
                                }
                            }
                            else
                            {
                                // ******************************
                                // The Site URL Node is blank
                                // ******************************
                                logger.Warn("The XML contains a blank SVSiteUrl field: {0}", strXML);

                                strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlBlank");
                                booSuccess2 = false;
                            }
                        }
                        else
                        {
                            // ******************************
                            // There's no 'SVSiteUrl' node
                            // ******************************
                            logger.Warn("The XML does not contain the expected SVSiteUrl field: {0}", strXML);
                            strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlMissing");
                            booSuccess2 = false;
                        }
                    }
                    else
                    {
                        // ******************************
                        // There's no 'SVSiteUrl' node
                        // ******************************
                        logger.Warn("The XML does not contain the expected SVSiteUrl field: {0}", strXML);
                        strReturnMessage = rm.GetString("Service.OfflineFormProcessorExecutor.SVSiteUrlMissing");
                        booSuccess2 = false;
                    }

                    #endregion
                }
                catch (Exception e)
                {
                    // An exception in one form is logged, its full text becomes the receipt
                    // message, and the next form is still tried.
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    strReturnMessage = string.Format(rm.GetString("Service.OfflineFormProcessorExecutor.ExceptionThrown"), e.ToString());
                    booSuccess2 = false;
                }
            }

            // The note about a missing attachment control is added under the same conditions as in
            // ProcessEmail.
            if (booSuccess2 && !booIsAttachmentControlPresent && alAttachments.Count > 0)
            {
                strReturnMessage += @"<br><br>";
                strReturnMessage += rm.GetString("Service.OfflineFormProcessorExecutor.AttachmentControlMissing");
            }

            // Emptying comes before queueing the receipt, keeping the shared directory clear for
            // the next message in the bundle.
            EmptyDirectory(theTempDirectory);
            SendReceipt(theConfig, smtpImplementation, smtpAuthMethod, smtpLoginDomain, smtpUsername, smtpPassword, smtpPort, smtpServer, strFrom, this.from, strSubject, lngProcessId, strWebUrl, strListName, strReferenceId, strReturnMessage);

            logger.Info("Processed attachments.");

            trace_logger.Exiting();
        }

        /// <summary>
        /// Deletes only the files directly inside the directory; subdirectories and the directory
        /// itself remain. A file that cannot be deleted is logged and skipped, and may then be
        /// picked up by the next message's listing. Execute removes the whole folder recursively
        /// once the reader returns.
        /// </summary>
        private void EmptyDirectory(string strDirectoryPath)
        {
            trace_logger.Entering();

            DirectoryInfo dirInfo = new DirectoryInfo(strDirectoryPath);

            foreach (FileInfo file in dirInfo.GetFiles())
            {
                try
                {
                    logger.Info("Going to delete file:" + file.FullName);
                    file.Delete();
                    logger.Info("Deleted the file.");
                }
                catch (Exception e)
                {
                    logger.Error("Failed to delete the file:" + e.StackTrace);
                }
            }
            logger.Info("Deleted Processed attachments.");

            trace_logger.Exiting();
        }
    }
}
