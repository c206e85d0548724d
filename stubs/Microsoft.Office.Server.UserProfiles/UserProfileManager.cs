// Stand-in for SharePoint Server user profiles: a profile is the site user (AccountName, PreferredName, WorkEmail)
// plus the farm properties named "UserProfile|<login>|<property>".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message) { }
    }

    public class UserProfileManager : IEnumerable
    {
        readonly SPServiceContext context;
        public UserProfileManager(SPServiceContext serviceContext) { context = serviceContext; }

        public UserProfile GetUserProfile(string accountName)
        {
            UserProfile p = Find(accountName);
            if (p == null) throw new UserNotFoundException("A user with the account name " + accountName + " could not be found.");
            return p;
        }

        UserProfile Find(string accountName)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string prefix = "UserProfile|" + accountName + "|";
            foreach (DictionaryEntry e in SPFarm.Local.Properties)
            {
                string key = (string)e.Key;
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) values[key.Substring(prefix.Length)] = e.Value;
            }
            SPUser user = null;
            if (context != null && context.Site != null)
                foreach (SPUser u in context.Site.RootWeb.SiteUsers) if (string.Equals(u.LoginName, accountName, StringComparison.OrdinalIgnoreCase)) user = u;
            if (user == null && values.Count == 0) return null;
            values["AccountName"] = user != null ? user.LoginName : accountName;
            if (user != null)
            {
                if (!values.ContainsKey("PreferredName")) values["PreferredName"] = user.Name;
                if (!values.ContainsKey("WorkEmail")) values["WorkEmail"] = user.Email;
            }
            return new UserProfile(values);
        }

        public IEnumerator GetEnumerator()
        {
            List<UserProfile> all = new List<UserProfile>();
            if (context != null && context.Site != null) foreach (SPUser u in context.Site.RootWeb.SiteUsers) all.Add(Find(u.LoginName));
            return all.GetEnumerator();
        }
    }

    public class UserProfileValueCollection : IEnumerable
    {
        readonly object value;
        internal UserProfileValueCollection(object value) { this.value = value; }
        /// <summary>
        /// Setting Value is ignored in this stub, unlike SharePoint Server, where it changes the
        /// property's value.
        /// </summary>
        public object Value { get { return value; } set { } }
        public int Count { get { return value == null ? 0 : 1; } }
        public override string ToString()
        {
            if (value == null) throw new NullReferenceException("The property has no value.");
            return value.ToString();
        }
        public IEnumerator GetEnumerator() { return (value == null ? new object[0] : new[] { value }).GetEnumerator(); }
    }

    public class UserProfile : IEnumerable
    {
        readonly Dictionary<string, object> values;
        internal UserProfile(Dictionary<string, object> values) { this.values = values; }
        public string DisplayName { get { return values.TryGetValue("PreferredName", out object v) ? Convert.ToString(v) : null; } }
        /// <summary>The values of one property; a property the profile does not hold has none.</summary>
        public UserProfileValueCollection this[string propertyName] { get { return new UserProfileValueCollection(values.TryGetValue(propertyName, out object v) ? v : null); } }
        public IDictionaryEnumerator GetEnumerator() { return new Hashtable(values.ToDictionary(p => p.Key, p => (object)new UserProfileValueCollection(p.Value))).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public override string ToString() { return Convert.ToString(values.TryGetValue("AccountName", out object v) ? v : ""); }
    }
}
