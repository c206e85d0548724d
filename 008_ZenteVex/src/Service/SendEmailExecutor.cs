/*
 * Sends one email for a workflow service entry, then completes the entry's assignment once the
 * mail has gone out. Execute builds a System.Web.Mail.MailMessage from the fields. It can attach a
 * file taken from a SharePoint item, or a form package built from a form-list item, and writes
 * these to temporary files. A body containing the alternative-separator marker is sent through
 * ZenteVex.Smtp.SmtpClient; any other body is sent through the static SmtpMail with CDO
 * configuration fields. If a send fails, it is retried once on the server that getPop3Server
 * reports, provided that server differs. Temporary files, directories and the package result are
 * released after the attempt. An empty To list skips sending but still completes the assignment.
 */
using System;
using System.Collections;

using System.IO;
using System.Reflection;
using System.Resources;

using ZenteVex.Core;
using ZenteVex.Package;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

using Microsoft.SharePoint;

namespace ZenteVex.Service
{
    /// <summary>
    /// The SendEmailExecutor
    /// </summary>
    public class SendEmailExecutor : ExecutorCommon,
                                     IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(
           MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(
              "Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger(
              "Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Message and SMTP settings, filled by the constructor or the properties; Execute reads
        /// the fields directly.
        /// </summary>
        private String server;
        private String to;
        private String from;
        private String subject;
        private String body;
        private String attachment;
        private String formView;
        private String cc;
        private String bcc;
        private String replyto;
        private String smtpAuthMethod;
        private String smtpLoginDomain;
        private String smtpUsername;
        private String smtpPassword;
        /// <summary>
        /// Chooses the form packager, for example "mhtml" or "hdl"; when empty, Execute uses
        /// "mhtml".
        /// </summary>
        private String format;

        /// <summary>
        /// Passed to the form packager so that the form's own attachments are included in the
        /// package.
        /// </summary>
        private bool includeAttachments;

        /// <summary>
        /// Zero keeps the sender's default port; any other value overrides it on either send path.
        /// </summary>
        private int smtpPort;

        #region Constructors

        /// <summary>
        /// Create an empty instance of SendEmailExecutor
        /// </summary>
        public SendEmailExecutor()
        {

        }


        ///<summary>
        /// Create an instance of SendEmailExecutor
        ///</summary>
        public SendEmailExecutor(String theServer,
                                 String theTo,
                                 String theFrom,
                                 String theSubject,
                                 String theBody,
                                 String theAttachment,
                                 String theFormView,
                                 String theCc,
                                 String theBcc,
                                 bool   theIncludeAttachments)
        {
            // ReplyTo, the SMTP account settings, Format and SmtpPort are not covered by this
            // constructor and keep their defaults unless set through properties.
            server = theServer;
            to = theTo;
            from = theFrom;
            subject = theSubject;
            body = theBody;
            attachment = theAttachment;
            formView = theFormView;
            cc = theCc;
            bcc = theBcc;
            includeAttachments = theIncludeAttachments;
        }
        #endregion

        #region Properties
        ///<summary>
        /// ToString override.
        ///</summary>
        public override string ToString()
        {
            // Lists every setting, including the full body, except SmtpPassword.
            return base.ToString() +
                   ", Server: " + this.Server +
                   ", To: " + this.To +
                   ", From: " + this.From  +
                   ", Reply To: " + this.ReplyTo +
                   ", Subject: " + this.Subject +
                   ", Body: " + this.Body +
                   ", Attachment: " + this.Attachment +
                   ", Form View: " + this.FormView +
                   ", Cc: " + this.Cc +
                   ", Bcc: " + this.Bcc +
                   ", Include Attachments: " + this.IncludeAttachments +
                   ", SMTP Auth Method: " + this.SmtpAuthMethod +
                   ", SMTP Login Domain: " + this.SmtpLoginDomain +
                   ", SMTP User Name: " + this.SmtpUsername +
                   ", Format: " + this.Format +
                   ", SMTP Port: " + this.SmtpPort;
        }

        ///<summary>
        /// The server name
        ///</summary>
        public String Server
        {
            set
            {
                this.server = value;
            }
            get
            {
                return this.server;
            }
        }

        ///<summary>
        /// The To list.
        ///</summary>
        public String To
        {
            set
            {
                this.to = value;
            }
            get
            {
                return this.to;
            }
        }

        ///<summary>
        /// The From list.
        ///</summary>
        public String From
        {
            set
            {
                this.from = value;
            }
            get
            {
                return this.from;
            }
        }

        ///<summary>
        /// The Reply To list.
        ///</summary>
        public String ReplyTo
        {
            // Execute adds a Reply-To header only when this is non-empty and differs from From by
            // exact, case-sensitive comparison.
            set
            {
                this.replyto = value;
            }
            get
            {
                return this.replyto;
            }
        }
        ///<summary>
        /// The Subject value.
        ///</summary>
        public String Subject
        {
            set
            {
                this.subject = value;
            }
            get
            {
                return this.subject;
            }
        }

        ///<summary>
        /// The Body value.
        ///</summary>
        public String Body
        {
            set
            {
                this.body = value;
            }
            get
            {
                return this.body;
            }
        }

        ///<summary>
        /// The Attachment value.
        ///</summary>
        public String Attachment
        {
            // Expected as "siteGuid;webGuid;listGuid;itemId", split on ';' by Execute; parts
            // beyond the fourth are ignored.
            set
            {
                this.attachment = value;
            }
            get
            {
                return this.attachment;
            }
        }

        ///<summary>
        /// The Form View value.
        ///</summary>
        public String FormView
        {
            // Base name of the view used to package a form; for formats other than hdl, Execute
            // tries "<view> Attachment", then "<view>Attachment", then "<view>".
            set
            {
                this.formView = value;
            }
            get
            {
                return this.formView;
            }
        }


        ///<summary>
        /// The Cc list.
        ///</summary>
        public String Cc
        {
            set
            {
                this.cc = value;
            }
            get
            {
                return this.cc;
            }
        }

        ///<summary>
        /// The Bcc list.
        ///</summary>
        public String Bcc
        {
            set
            {
                this.bcc = value;
            }
            get
            {
                return this.bcc;
            }
        }

        ///<summary>
        /// The include attachments flag.
        ///</summary>
        public bool IncludeAttachments
        {
            set
            {
                this.includeAttachments = value;
            }
            get
            {
                return this.includeAttachments;
            }
        }

        ///<summary>
        /// The SmtpAuthMethod.
        ///</summary>
        public String SmtpAuthMethod
        {
            set
            {
                this.smtpAuthMethod = value;
            }
            get
            {
                return this.smtpAuthMethod;
            }
        }
        ///<summary>
        /// The SmtpLoginDomain.
        ///</summary>
        public String SmtpLoginDomain
        {
            set
            {
                this.smtpLoginDomain = value;
            }
            get
            {
                return this.smtpLoginDomain;
            }
        }
        ///<summary>
        /// The SmtpUsername.
        ///</summary>
        public String SmtpUsername
        {
            set
            {
                this.smtpUsername = value;
            }
            get
            {
                return this.smtpUsername;
            }
        }
        

        ///<summary>
        /// The SmtpPassword.
        ///</summary>
        public String SmtpPassword
        {
            // Passed as is to SmtpClient.Send; on the SmtpMail path it is used only when
            // SmtpUsername is non-empty.
            set
            {
                this.smtpPassword = value;
            }
            get
            {
                return this.smtpPassword;
            }
        }

        ///<summary>
        /// The Format.
        ///</summary>
        public String Format
        {
            // Compared without regard to case: "hdl" turns off the view-name fallbacks, and a
            // value starting with "mht" stops the package's extra attachments from being added.
            set
            {
                this.format = value;
            }
            get
            {
                return this.format;
            }
        }

        ///<summary>
        /// The SmtpPort.
        ///</summary>
        public int SmtpPort
        {
            set
            {
                this.smtpPort = value;
            }
            get
            {
                return this.smtpPort;
            }
        }

        #endregion


        /// <summary>
        /// Execute the Email process.
        /// </summary>
        public virtual ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            // Cleanup of temporary files only happens inside the non-empty To branch, because
            // attachments are created only there.
            trace_logger.Entering();
            ServiceExecutorReturn ret = null;
            try
            {
                // A null or empty To skips building and sending the mail and goes straight to
                // completing the assignment in the else branch.
                if (to != null && to.Length > 0)
                {
                    // fileStack and dirStack collect the temporary files and directories to delete
                    // after sending, and fpr keeps the package result so it can be disposed. They
                    // are declared outside the try so that cleanup runs even when sending fails.
                    ArrayList fileStack = new ArrayList();
                    FormPackagerResults fpr = null;

                    ArrayList dirStack = new ArrayList();

                    try
                    {
                        logger.Info("About to create the MailMessage.");

                        System.Web.Mail.MailMessage mail = new System.Web.Mail.MailMessage();

                        mail.To = this.to;
                        mail.Cc = this.cc;
                        mail.Bcc = this.bcc;
                        mail.From = this.from;
                        mail.Subject = this.subject;
                        if ((replyto != null) && (replyto.Length > 0) && (replyto != from))
                        {
                            mail.Headers.Add("Reply-To", replyto);
                        }

                        mail.Body = this.body;

                        // HTML is chosen only when both "<html" and "<body" appear, in any case;
                        // "<HTML><BODY>Hi" is sent as Html, while "<p>Hi</p>" alone is sent as
                        // Text.
                        String bodyLower = body.ToLower();
                        if (bodyLower.IndexOf("<html") != -1 &&
                            bodyLower.IndexOf("<body") != -1)
                        {
                            mail.BodyFormat = System.Web.Mail.MailFormat.Html;
                        }
                        else
                        {
                            mail.BodyFormat = System.Web.Mail.MailFormat.Text;
                        }
                        
                        // UTF-8 is set for both formats, so non-ASCII body text is encoded the
                        // same way either way.
                        mail.BodyEncoding = System.Text.Encoding.UTF8;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("To: {0}", mail.To);
                            logger.Debug("Cc: {0}", mail.Cc);
                            logger.Debug("Bcc: {0}", mail.Bcc);
                            logger.Debug("From: {0}", mail.From);
                            logger.Debug("Subject: {0}", mail.Subject);
                            logger.Debug("Body: {0}", mail.Body);
                            logger.Debug("BodyFormat: {0}", mail.BodyFormat);
                            logger.Debug("BodyEncoding: {0}", mail.BodyEncoding);
                        }

                        if (attachment != null && attachment.Length > 0)
                        {
                            logger.Info("Attachment is NON-NULL.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Attachment: {0}", attachment);
                            }

                            char[] separators = { ';' };
                            // For example "g1;g2;g3;7" gives four parts: the site Guid, the web
                            // Guid, the list Guid and the item id. With fewer parts an index
                            // throws, and the catch below sends the mail without an attachment.
                            String[] attachmentParts = attachment.Split(separators);

                            // Every failure while loading the attachment is caught below, so the
                            // mail is still sent, just without it.
                            try
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("SPSite Guid: {0}", attachmentParts[0]);
                                    logger.Debug("SPWeb Guid: {0}", attachmentParts[1]);
                                }
                                logger.Info("Created the SPSite.");

                                using (SiteWebPair sw = SVCoreUtility.GetSiteWebPair(
                                        new Guid(attachmentParts[0]),
                                        new Guid(attachmentParts[1])))
                                {
                                    SPSite site = sw.Site;
                                    SPWeb web = sw.Web;

                                    logger.Info("Created the SPWeb.");

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Web URL: {0}", web.Url);
                                    }

                                    // Joins the list Guid and item id back into "listGuid;itemId",
                                    // the reference id that the form packager takes.
                                    String refId = attachmentParts[2] + ";" + attachmentParts[3];
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Reference ID: {0}", refId);
                                    }

                                    SPList list = web.Lists[new Guid(attachmentParts[2])];
                                    // A non-numeric item id makes int.Parse throw, which the
                                    // attachment catch handles.
                                    SPListItem item = list.GetItemById(int.Parse(attachmentParts[3]));

                                    // Items that carry a file are attached as that file; other
                                    // items are packaged only when they come from a ZenteVex form
                                    // list, and any other item adds nothing.
                                    if (item.File != null)
                                    {
                                        logger.Info("Item has a file.");
                                        byte[] bits = item.File.OpenBinary();
                                        String name = item.File.Name;

                                        if (name != null && name.Length > 0)
                                        {
                                            String cleanedTo = to.Replace("@", ".");

                                            // GetPathInside throws when the recipient text or the
                                            // file name would resolve outside the temp path, for
                                            // example a name like "..\a.txt"; the attachment catch
                                            // handles it.
                                            String dirName = GetPathInside(System.IO.Path.GetTempPath(), cleanedTo);
                                            String filePath = GetPathInside(dirName, name);

                                            DirectoryInfo dirInfo =
                                                new DirectoryInfo(dirName);

                                            if (!dirInfo.Exists)
                                            {
                                                Directory.CreateDirectory(dirName);
                                            }

                                            // Written and closed before the MailAttachment is
                                            // created, so the attachment reads a complete file
                                            // from disk.
                                            FileStream outFs =
                                                new FileStream(filePath,
                                                FileMode.OpenOrCreate,
                                                FileAccess.Write);
                                            outFs.Write(bits, 0, bits.Length);
                                            outFs.Close();

                                            mail.Attachments.Add(new System.Web.Mail.MailAttachment(filePath));
                                            // Only the file is queued for deletion; the recipient
                                            // folder created above is not added to dirStack.
                                            fileStack.Add(filePath);
                                        }
                                    }
                                    else if (SVCoreUtility.IsFormExList(list))
                                    {
                                        logger.Info("Item is from a ZenteVex form list.");
                                        String url = web.Url;

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Url: {0}", url);
                                        }

                                        String vw = "";

                                        // A null or empty Format falls back to "mhtml".
                                        String form = this.Format;
                                        if ((form == null) || (form.Length == 0))
                                        {
                                            form = "mhtml";
                                        }

                                        bool isHdl = form.ToLowerInvariant().Equals("hdl");

                                        // With FormView "Summary", hdl uses "Summary" and other
                                        // formats first try "Summary Attachment"; an empty
                                        // FormView leaves vw as "".
                                        if (this.FormView != null && this.FormView.Length > 0)
                                        {
                                            if (isHdl)
                                            {
                                                vw = this.FormView;
                                            }
                                            else
                                            {
                                                vw = this.FormView + " Attachment";
                                            }
                                        }

                                        IFormPackager packager = FormPackagerFactory.GetInstance().GetFormPackager(form);

                                        // The first two attempts pass true, false, true as the
                                        // trailing flags; the last fallback passes true, true,
                                        // true.
                                        fpr = packager.CreatePackageFromListItem(url, refId, vw, IncludeAttachments, true, false, true);

                                        // A null result from a non-hdl packager triggers up to two
                                        // retries, "Summary" then "SummaryAttachment" and finally
                                        // "Summary"; hdl gets a single attempt.
                                        if (fpr == null && (!isHdl))
                                        {
                                            vw = this.FormView + "Attachment";

                                            fpr = packager.CreatePackageFromListItem(url, refId, vw, IncludeAttachments, true, false, true);

                                            if (fpr == null)
                                            {
                                                vw = this.FormView;
                                                fpr = packager.CreatePackageFromListItem(url, refId, vw, IncludeAttachments, true, true, true);
                                            }
                                        }
                                        
                                        // If every attempt returned null, this line throws and the
                                        // attachment catch logs it, so the mail goes out without
                                        // the form.
                                        String fileName = fpr.MainFile;

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("FormPackagerResults: {0}", fpr);
                                        }

                                        DirectoryInfo dirInfo =
                                                    new DirectoryInfo(System.IO.Path.GetTempPath());

                                        // A fresh Guid-named folder under the temp path keeps the
                                        // renamed package file of this run apart from files of
                                        // other runs.
                                        DirectoryInfo subDirInfo = dirInfo.CreateSubdirectory(Guid.NewGuid().ToString());
                                        
                                        FileInfo fileInfo = new FileInfo(fileName);
                                        IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                                        IConfiguration config = configFactory.GetConfiguration(theConfig.ConfigurationContext);

                                        // The extension is looked up under
                                        // "FormAttachmentExtension" for the list's site, web and
                                        // list IDs, with the packager's default extension as the
                                        // fallback.
                                        String ext = config.GetValue("FormAttachmentExtension", packager.GetDefaultExt(),
                                                                     list.ParentWeb.Site.ID.ToString(),
                                                                     list.ParentWeb.ID.ToString(),
                                                                     list.ID.ToString());

                                        // A configured value such as "pdf" becomes ".pdf"; ".pdf"
                                        // is kept as it is.
                                        if (!ext.StartsWith("."))
                                        {
                                            ext = "." + ext;
                                        }

                                        // Uses the list title unless the column that
                                        // IListDisplayNameMap gives for the list's base template
                                        // holds a value on this item.
                                        String attachmentName = list.Title;
                                        IListDisplayNameMap d = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
                                        String columnName = d.GetDisplayName((Int32)list.BaseTemplate);
                                        if (item[columnName] != null)
                                        {
                                            attachmentName = item[columnName].ToString();
                                        }

                                        attachmentName = SVUtility.MakeFileSystemSafe(attachmentName);

                                        // For example subDir\Invoice 12.mht, after
                                        // MakeFileSystemSafe has adjusted the name.
                                        String newName = subDirInfo.FullName + "\\" + attachmentName + ext;

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Destination Filename: {0}", newName);
                                        }

                                        // The package's main file is moved into the new folder and
                                        // attached under its readable name; if the main file does
                                        // not exist, no form file is attached.
                                        if (fileInfo.Exists)
                                        {
                                            fileInfo.MoveTo(newName);
                                            mail.Attachments.Add(new System.Web.Mail.MailAttachment(newName));
                                            fileStack.Add(newName);
                                        }

                                        // Extra files from the package are attached only for
                                        // formats that do not start with "mht", such as "hdl";
                                        // they are not put on fileStack.
                                        if (fpr.Attachments != null &&
                                            (!form.ToLower().StartsWith("mht")))
                                        {
                                            for (int x = 0; x < fpr.Attachments.Length; x++)
                                            {
                                                mail.Attachments.Add(new System.Web.Mail.MailAttachment(fpr.Attachments[x]));
                                            }
                                        }

                                        // The folder is queued for removal, and the moved file in
                                        // it is queued on fileStack, which is cleaned first.
                                        dirStack.Add(subDirInfo);
                                    }
                                }
                            }
                            catch (Exception loadEx)
                            {
                                // The error is only logged, and the message continues to the send
                                // step without the failed attachment.
                                logger.Error("Exception thrown (continuing): {0}", loadEx.ToString());
                            }
                        }
                        else
                        {
                            logger.Info("Attachment is NULL.");
                        }

                        // The marker text in the body selects the ZenteVex SmtpClient path;
                        // without it the mail goes through SmtpMail.
                        if (body.IndexOf(">>>>>Alternative Seperator<<<<<") != -1)
                        {
                            logger.Info("Alternative separator was seen.");
                            ZenteVex.Smtp.SmtpClient smtp = new ZenteVex.Smtp.SmtpClient();
                            // Only null falls back to "localhost"; an empty string is passed
                            // through as the server name.
                            if (server == null)
                            {
                                smtp.SmtpServer = "localhost";
                            }
                            else
                            {
                                smtp.SmtpServer = server;
                            }

                            // The configured port and account are those of the mail server.
                            if (smtpPort != 0)
                            {
                                smtp.SmtpPort = smtpPort;
                            }

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Smtp Server: {0}", smtp.SmtpServer);
                            }
                            
                            bool sent = false;
                            logger.Info("About to send the message.");

                            // Send reports failure by returning false. The retry below happens
                            // only when getPop3Server names a different server; when it is the
                            // same, an exception is thrown and the outer catch of this block turns
                            // it into the result.
                            if (!smtp.Send(mail, smtpUsername, smtpPassword))
                            {
                                logger.Info("The send was not successful.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Server: {0}", smtp.SmtpServer);
                                }

                                logger.Info("About to check for a new SMTP server configuration.");
                                // so if we failed, we check the database to see if the 
                                // mail server has changed.
                                // this will allow us to avoid having to stop and start workflows
                                // when we switch between SMTP servers.
                                using(ContextWrapper contextWrapper = SVUtility.GetContextWrapper())
                                {
                                    if (smtp.SmtpServer != contextWrapper.GetContext().getPop3Server())
                                    {
                                        logger.Info("SMTP server is different.");
                                        // The new server is used only by this SmtpClient instance;
                                        // the Server field keeps its old value.
                                        smtp.SmtpServer = contextWrapper.GetContext().getPop3Server();

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("New Server: {0}", smtp.SmtpServer);
                                        }

                                        // try to send it again on the primary server.
                                        if (!smtp.Send(mail, smtpUsername, smtpPassword))
                                        {
                                            logger.Info("Still failed to send the message.");
                                            // A second failure yields an error result built from a
                                            // string, no exception is thrown, and sent stays
                                            // false, so the assignment stays open.
                                            ret = new ServiceExecutorReturn("SmtpClient Error");
                                        }
                                        else
                                        {
                                            sent = true;
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("SmtpClient Error");
                                    }
                                }
                            }
                            else
                            {
                                sent = true;
                            }

                            if (sent)
                            {
                                logger.Info("Sent the message.");
                                // The assignment is completed only when HostName and Arguments are
                                // non-empty and both ItemId and Tag are zero or greater; otherwise
                                // the result is still OK.
                                if (!string.IsNullOrEmpty(this.HostName) &&
                                    !string.IsNullOrEmpty(this.Arguments) &&
                                    (ItemId >= 0 && Tag >= 0))
                                {
                                    // The context is built from HostName plus Arguments, the same
                                    // address form RemoveItemPermissionsExecutor uses; no commit
                                    // call follows here.
                                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(this.HostName + this.Arguments))
                                    {
                                        WFContext context = wrapper.GetContext();
                                        this.CompleteAssignment(context, this.ProcessId, this.Tag);
                                    }
                                }
                                
                                ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                            }
                        }
                        else
                        {
                            logger.Info("NO alternative separator was seen.");
                            if (server == null)
                            {
                                // SmtpMail.SmtpServer is a static property, so this setting and
                                // the retry below also apply to any other SmtpMail sends in the
                                // process.
                                System.Web.Mail.SmtpMail.SmtpServer = "localhost";
                            }
                            else
                            {
                                System.Web.Mail.SmtpMail.SmtpServer = server;
                            }

                            // The configured port and account are those of the mail server.
                            if (smtpPort != 0)
                            {
                                // CDO configuration fields carry the port and account for
                                // SmtpMail, because SmtpMail has no properties for them.
                                mail.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserverport"] = smtpPort;
                            }
                            if (!string.IsNullOrEmpty(smtpUsername))
                            {
                                // Authentication fields are set only when a user name is given;
                                // with no user name the password is not sent at all.
                                mail.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"] = 1;
                                mail.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"] = smtpUsername;
                                mail.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"] = smtpPassword;
                            }

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Smtp Server: {0}", System.Web.Mail.SmtpMail.SmtpServer);
                            }

                            bool sent = false;

                            logger.Info("About to send the message.");
                            try
                            {
                                // attempt to send it on the primary server
                                System.Web.Mail.SmtpMail.Send(mail);
                                // sent is set only after Send returns without throwing.
                                sent = true;
                            }
                            catch (Exception primaryEx)
                            {
                                logger.Warn("Exception thrown (trying other server): {0}", primaryEx.ToString());
                                logger.Info("The send was not successful.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Old Server: {0}", System.Web.Mail.SmtpMail.SmtpServer);
                                }

                                logger.Info("About to check for a new SMTP server configuration.");
                                // so if we failed, we check the database to see if the 
                                // mail server has changed.
                                // this will allow us to avoid having to stop and start workflows
                                // when we switch between SMTP servers.
                                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper())
                                {
                                    if (System.Web.Mail.SmtpMail.SmtpServer !=
                                        contextWrapper.GetContext().getPop3Server())
                                    {
                                        logger.Info("SMTP server is different.");
                                        // Changes the process-wide SmtpMail server to the value
                                        // from getPop3Server before the single retry.
                                        System.Web.Mail.SmtpMail.SmtpServer = contextWrapper.GetContext().getPop3Server();

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("New Server: {0}", System.Web.Mail.SmtpMail.SmtpServer);
                                        }

                                        // try to send it again on the primary server.
                                        try
                                        {
                                            System.Web.Mail.SmtpMail.Send(mail);
                                            sent = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error("Exception thrown: {0}", ex.ToString());
                                            // The retry's exception becomes the result, and sent
                                            // stays false, so the assignment is not completed.
                                            ret = new ServiceExecutorReturn(ex);
                                        }
                                    }
                                    else
                                    {
                                        // The same server has already failed once, so no retry is
                                        // made; the catch below returns this exception as the
                                        // result.
                                        throw new Exception("SmtpClient Error");
                                    }
                                }
                            }

                            if (sent)
                            {
                                logger.Info("Sent the message.");
                                if (!string.IsNullOrEmpty(this.HostName) &&
                                    !string.IsNullOrEmpty(this.Arguments) &&
                                    (ItemId >= 0 && Tag >= 0))
                                {
                                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(this.HostName + this.Arguments))
                                    {
                                        WFContext context = wrapper.GetContext();
                                        this.CompleteAssignment(context, this.ProcessId, this.Tag);
                                    }
                                }
                                ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure in building or sending ends here; the exception becomes
                        // the result, and the cleanup loops below still run.
                        logger.Error("Exception thrown: {0}", ex.ToString());
                        ret = new ServiceExecutorReturn(ex);
                    }
                    // Files are deleted before directories, because DirectoryInfo.Delete() with no
                    // argument removes only an empty directory.
                    for (int i = 0, k = fileStack.Count; i < k; ++i)
                    {
                        String fileName = (String)fileStack[i];
                        if (File.Exists(fileName))
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("File to delete: {0}",
                                    fileName);
                            }
                            File.Delete(fileName);
                        }
                    }

                    // Each Guid folder is empty by now, since the moved package file was deleted
                    // in the loop above.
                    for (int i = 0, k = dirStack.Count; i < k; ++i)
                    {
                        DirectoryInfo dirInfo = (DirectoryInfo)dirStack[i];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Directory: {0}", dirInfo.FullName);
                        }
                        if (dirInfo.Exists)
                        {
                            dirInfo.Delete();
                        }
                    }

                    // The package result is disposed after the mail and its files are finished
                    // with, including when a send failed.
                    if (fpr != null)
                    {
                        fpr.Dispose();
                    }
                }
                else
                {
                    // An entry with no recipients is still treated as done: the assignment is
                    // completed if the same conditions hold, and OK is returned so the workflow
                    // can move on.
                    logger.Warn("The SVService entry for sending email does not have a valid 'to' field.");
                    if (!string.IsNullOrEmpty(this.HostName) &&
                        !string.IsNullOrEmpty(this.Arguments) &&
                        (ItemId >= 0 && Tag >= 0))
                    {
                        using (ContextWrapper wrapper = SVUtility.GetContextWrapper(this.HostName + this.Arguments))
                        {
                            WFContext context = wrapper.GetContext();
                            this.CompleteAssignment(context, this.ProcessId, this.Tag);
                        }
                    }

                    ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside the inner catch reach here, such as a failing
                // file deletion or assignment completion in the no-recipient branch. Unlike the
                // other executors, this method rethrows them, so Exiting is not logged on this
                // path.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw;
            }
            trace_logger.Exiting();
            return ret;
        }

        /// <summary>
        /// Resolves relative under baseDir and throws IOException unless the result lies strictly
        /// inside it. With base "C:\Temp" and relative "a.b.com" it returns "C:\Temp\a.b.com". The
        /// adjusted base "C:\Temp\" does not prefix "C:\Temp2\x", so that path is rejected. "..\x"
        /// resolves to "C:\x" and is rejected. An empty relative resolves to the base itself and is
        /// rejected by the length check.
        /// </summary>
        private static String GetPathInside(String baseDir, String relative)
        {
            String basePath = Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // GetFullPath collapses ".." segments before the prefix check, and a rooted relative
            // replaces the base entirely in Combine, so it fails the check too.
            String fullPath = Path.GetFullPath(Path.Combine(basePath, relative));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ||
                fullPath.Length == basePath.Length)
            {
                throw new IOException("Path is outside of the folder " + basePath);
            }
            return fullPath;
        }

    }
}
