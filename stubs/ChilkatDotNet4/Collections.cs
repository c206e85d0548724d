// Stand-in for the Chilkat collection classes that the mail calls hand back: EmailBundle,
// MessageSet and StringArray.
using System.Collections.Generic;
using MailKit;

namespace Chilkat
{
    public class EmailBundle
    {
        private readonly List<Email> emails = new List<Email>();

        internal void Add(Email theEmail) { emails.Add(theEmail); }

        public int MessageCount { get { return emails.Count; } }

        public Email GetEmail(int theIndex) { return emails[theIndex]; }

        public void Dispose() { emails.Clear(); }
    }

    public class MessageSet
    {
        internal MessageSet(IList<UniqueId> theUids) { Uids = theUids; }

        internal IList<UniqueId> Uids { get; private set; }
    }

    public class StringArray
    {
        private readonly List<string> strings = new List<string>();

        public bool Append(string theString) { strings.Add(theString); return true; }

        public int Count { get { return strings.Count; } }

        internal bool Contains(string theString) { return strings.Contains(theString); }
    }
}
