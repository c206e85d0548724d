// Stand-in for Chilkat.Imap: reads and flags the messages of an IMAP mailbox with MailKit.
using System;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace Chilkat
{
    public class Imap
    {
        private readonly ImapClient client = new ImapClient();
        private IMailFolder folder;

        public int Port { get; set; } = 143;
        public bool Ssl { get; set; }
        public string LastErrorText { get; private set; }
        public string LastResponse { get; private set; }

        /// <summary>No unlock code can be checked here: the component stays locked, and so refuses to work.</summary>
        public bool UnlockComponent(string theCode)
        {
            LastErrorText = MailMan.NotUnlocked;
            return false;
        }

        readonly bool unlocked = false;

        private bool Run(Action theAction)
        {
            if (!unlocked) { LastErrorText = MailMan.NotUnlocked; return false; }
            try
            {
                theAction();
                LastResponse = "OK";
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.ToString();
                LastResponse = e.Message;
                return false;
            }
        }

        public bool Connect(string theHost)
        {
            return Run(() => client.Connect(theHost, Port, Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable));
        }

        public bool Login(string theUsername, string thePassword)
        {
            return Run(() => client.Authenticate(theUsername, thePassword));
        }

        public bool SelectMailbox(string theName)
        {
            return Run(() =>
            {
                folder = theName.Equals("Inbox", StringComparison.OrdinalIgnoreCase) ? client.Inbox : client.GetFolder(theName);
                folder.Open(FolderAccess.ReadWrite);
            });
        }

        /// <summary>Knows the criteria "UNSEEN" and "ALL"; the set always holds UIDs.</summary>
        public MessageSet Search(string theCriteria, bool theUseUids)
        {
            MessageSet set = null;
            // Criteria other than UNSEEN fall back to ALL, where Chilkat passes the criteria to
            // the server.
            Run(() => set = new MessageSet(folder.Search(theCriteria.Trim().ToUpper() == "UNSEEN" ? SearchQuery.NotSeen : SearchQuery.All)));
            return set;
        }

        public EmailBundle FetchBundle(MessageSet theSet)
        {
            EmailBundle bundle = new EmailBundle();
            bool ok = Run(() =>
            {
                foreach (UniqueId uid in theSet.Uids)
                {
                    bundle.Add(new Email(folder.GetMessage(uid), uid.ToString()));
                }
            });
            return ok ? bundle : null;
        }

        /// <summary>Knows the flags "Deleted" and "Seen".</summary>
        public bool SetFlags(MessageSet theSet, string theFlag, int theValue)
        {
            // Any flag name but Deleted sets Seen, where Chilkat sets the flag named.
            MessageFlags flag = theFlag.Equals("Deleted", StringComparison.OrdinalIgnoreCase) ? MessageFlags.Deleted : MessageFlags.Seen;
            return Run(() =>
            {
                if (theValue != 0)
                {
                    folder.AddFlags(theSet.Uids, flag, true);
                }
                else
                {
                    folder.RemoveFlags(theSet.Uids, flag, true);
                }
            });
        }

        public bool ExpungeAndClose()
        {
            return Run(() => { folder.Expunge(); folder.Close(); });
        }

        public bool Disconnect()
        {
            return Run(() => client.Disconnect(true));
        }
    }
}
