// Stand-in for Chilkat.MailMan: sends through SMTP and reads a POP3 mailbox with MailKit, once unlocked; no unlock code can be checked here, so it stays locked.
using System;
using System.Collections.Generic;
using System.Net;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace Chilkat
{
    public class MailMan
    {
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpLoginDomain { get; set; }
        public string SmtpAuthMethod { get; set; }
        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public bool PopSsl { get; set; }
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public bool ImmediateDelete { get; set; }
        public string LastErrorText { get; private set; }

        /// <summary>No unlock code can be checked here: the component stays locked, and so refuses to work.</summary>
        public bool UnlockComponent(string theCode)
        {
            LastErrorText = NotUnlocked;
            return false;
        }

        internal const string NotUnlocked = "The component is not unlocked: its unlock code can't be checked here.";
        readonly bool unlocked = false;

        public bool SendEmail(Email theEmail)
        {
            if (!unlocked) { LastErrorText = NotUnlocked; return false; }
            try
            {
                using (SmtpClient client = new SmtpClient())
                {
                    client.Connect(SmtpHost, SmtpPort, SecureSocketOptions.Auto);
                    if (!string.IsNullOrEmpty(SmtpUsername))
                    {
                        // SmtpAuthMethod is ignored here, so MailKit picks the mechanism, where
                        // Chilkat uses the method set.
                        client.Authenticate(new NetworkCredential(SmtpUsername, SmtpPassword, SmtpLoginDomain));
                    }
                    client.Send(theEmail.ToMimeMessage());
                    client.Disconnect(true);
                }
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.ToString();
                return false;
            }
        }

        /// <summary>Each send opens its own connection, so there is nothing left open.</summary>
        public bool CloseSmtpConnection()
        {
            return true;
        }

        /// <summary>Each POP3 call opens and ends its own session, so none is left open.</summary>
        public bool Pop3EndSession()
        {
            return true;
        }

        private Pop3Client OpenPop3()
        {
            Pop3Client client = new Pop3Client();
            client.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
            client.Authenticate(PopUsername, PopPassword);
            return client;
        }

        /// <summary>All messages of the mailbox; null when it cannot be read.</summary>
        public EmailBundle TransferMail()
        {
            if (!unlocked) { LastErrorText = NotUnlocked; return null; }
            try
            {
                using (Pop3Client client = OpenPop3())
                {
                    EmailBundle bundle = new EmailBundle();
                    IList<string> uids = client.GetMessageUids();
                    for (int i = 0; i < client.Count; i++)
                    {
                        bundle.Add(new Email(client.GetMessage(i), uids[i]));
                    }
                    if (ImmediateDelete && client.Count > 0)
                    {
                        client.DeleteMessages(0, client.Count);
                    }
                    client.Disconnect(true);
                    return bundle;
                }
            }
            catch (Exception e)
            {
                LastErrorText = e.ToString();
                return null;
            }
        }

        public bool DeleteMultiple(StringArray theUidls)
        {
            if (!unlocked) { LastErrorText = NotUnlocked; return false; }
            try
            {
                using (Pop3Client client = OpenPop3())
                {
                    IList<string> uids = client.GetMessageUids();
                    for (int i = 0; i < uids.Count; i++)
                    {
                        if (theUidls.Contains(uids[i]))
                        {
                            client.DeleteMessage(i);
                        }
                    }
                    client.Disconnect(true);
                }
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.ToString();
                return false;
            }
        }
    }
}
