/*
 * Orders ISVUser objects by Name without regard to case, by lower-casing both names before
 * comparing; it plugs into non-generic sorting that takes an IComparer.
 */
using System;
using System.Collections.Generic;
using ZenteVex.Model;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System.Data.SqlClient;
using System.Collections;
using System.Data.SqlTypes;
using RaltaFen.DataAccessLayer;
using ZenteVex.SVConfig;


namespace ZenteVex.SharePoint.Impl
{
    class SVUserComparer : IComparer
    {
        #region IComparer Members

        public int Compare(object x, object y)
        {
            // Arguments that are not ISVUser throw on these casts, and a null user or null Name
            // throws when its name is read.
            ISVUser u1 = (ISVUser)x;
            ISVUser u2 = (ISVUser)y;
                       
            return u1.Name.ToLower().CompareTo(u2.Name.ToLower());            
        }

        #endregion
    }
}
