using System;
using System.Collections;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Compares actor infos by their user names, ignoring case.
    /// </summary>
    internal class UserComparer : IComparer
    {
        /// <summary>
        /// A no-arg constructor.
        /// </summary>
        public UserComparer()
        {
        }

        /// <summary>
        /// Compares two actor infos by user name.
        /// </summary>
        public int Compare( object x, object y )
        {
            ActorInfo first = (ActorInfo)x;
            ActorInfo second = (ActorInfo)y;

            // ToLower uses the current culture, so the order may differ between cultures. A null
            // UserName or a non-ActorInfo argument throws.
            return first.UserName.ToLower().CompareTo( second.UserName.ToLower() );
        }
    }
}
