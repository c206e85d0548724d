// Stand-in for Chilkat.Email: a mail message built or received by the stand-in MailMan and Imap,
// kept as a MimeKit message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        private readonly List<MailboxAddress> to = new List<MailboxAddress>();
        private readonly List<MailboxAddress> cc = new List<MailboxAddress>();
        private readonly List<MailboxAddress> bcc = new List<MailboxAddress>();
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private readonly List<string> attachments = new List<string>();
        private MimeMessage received;
        private string htmlBody;
        private string textBody;

        public Email()
        {
            Charset = "utf-8";
        }

        internal Email(MimeMessage theMessage, string theUidl)
        {
            received = theMessage;
            Uidl = theUidl;
            From = theMessage.From.ToString();
            Subject = theMessage.Subject;
            textBody = theMessage.TextBody;
            htmlBody = theMessage.HtmlBody;
        }

        public string From { get; set; }
        public string Subject { get; set; }
        public string Charset { get; set; }
        public string Uidl { get; private set; }
        public string LastErrorText { get; private set; }

        /// <summary>The plain text body, else the HTML body.</summary>
        public string Body
        {
            get { return textBody ?? htmlBody; }
            set { textBody = value; htmlBody = null; }
        }

        public string FromAddress
        {
            get
            {
                MailboxAddress mailbox = received != null ? received.From.Mailboxes.FirstOrDefault() : null;
                return mailbox != null ? mailbox.Address : From;
            }
        }

        private static void Add(List<MailboxAddress> theList, string theName, string theAddresses)
        {
            if (string.IsNullOrEmpty(theAddresses))
            {
                return;
            }
            foreach (string address in theAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                theList.Add(new MailboxAddress(theName ?? "", address.Trim()));
            }
        }

        public bool AddTo(string theName, string theAddress) { Add(to, theName, theAddress); return true; }
        public bool AddCC(string theName, string theAddress) { Add(cc, theName, theAddress); return true; }
        public bool AddBcc(string theName, string theAddress) { Add(bcc, theName, theAddress); return true; }

        public string GetTo(int theIndex) { return theIndex < to.Count ? to[theIndex].ToString() : null; }
        public string GetCC(int theIndex) { return theIndex < cc.Count ? cc[theIndex].ToString() : null; }
        public string GetBcc(int theIndex) { return theIndex < bcc.Count ? bcc[theIndex].ToString() : null; }

        public void AddHeaderField(string theName, string theValue)
        {
            headers.Add(new KeyValuePair<string, string>(theName, theValue));
        }

        public bool AddHtmlAlternativeBody(string theHtml) { htmlBody = theHtml; return true; }
        public bool AddPlainTextAlternativeBody(string theText) { textBody = theText; return true; }
        public void SetHtmlBody(string theHtml) { htmlBody = theHtml; textBody = null; }

        /// <summary>Returns the attachment's content type, or null when the file is missing.</summary>
        public string AddFileAttachment(string thePath)
        {
            if (!File.Exists(thePath))
            {
                LastErrorText = "No such file: " + thePath;
                return null;
            }
            attachments.Add(thePath);
            return MimeTypes.GetMimeType(thePath);
        }

        /// <summary>
        /// The content type is ignored here and guessed from the file name, where Chilkat uses the
        /// type given.
        /// </summary>
        public bool AddFileAttachment2(string thePath, string theContentType)
        {
            return AddFileAttachment(thePath) != null;
        }

        /// <summary>Writes each attachment of a received message into theDirectory.</summary>
        public bool SaveAllAttachments(string theDirectory)
        {
            try
            {
                foreach (MimeEntity entity in received.Attachments)
                {
                    MimePart part = entity as MimePart;
                    if (part != null)
                    {
                        using (FileStream stream = File.Create(Path.Combine(theDirectory, Path.GetFileName(part.FileName))))
                        {
                            part.Content.DecodeTo(stream);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.ToString();
                return false;
            }
        }

        internal MimeMessage ToMimeMessage()
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(InternetAddress.Parse(From));
            message.To.AddRange(to);
            message.Cc.AddRange(cc);
            message.Bcc.AddRange(bcc);
            message.Subject = Subject ?? "";
            foreach (KeyValuePair<string, string> header in headers)
            {
                message.Headers.Add(header.Key, header.Value);
            }
            BodyBuilder builder = new BodyBuilder();
            builder.TextBody = textBody;
            builder.HtmlBody = htmlBody;
            foreach (string path in attachments)
            {
                builder.Attachments.Add(path);
            }
            message.Body = builder.ToMessageBody();
            return message;
        }
    }
}
