/*
 * Provides two non-generic comparers that order items by a name string, one from SharePoint users
 * and one from list-shaped rows, both using culture-sensitive string.CompareTo.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.ApplicationPages;

namespace ZenteVex.Form
{
    internal class UserComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            // Either cast throws InvalidCastException if an item is not an SPUser.
            SPUser x2 = (SPUser)x;
            SPUser y2 = (SPUser)y;

            // A null x2.Name throws, while a null y2.Name gives a positive result.
            return (x2.Name.CompareTo(y2.Name));
        }
    } 
     
    internal class UserComparer2 : IComparer
    {
        public int Compare(object x, object y)
        {
            System.Collections.IList p1 = (System.Collections.IList)x;
            System.Collections.IList p2 = (System.Collections.IList)y;

            // Each row needs a string or null at index 1. For example, rows {id, "Bob"} and {id,
            // "Ann"} compare positive, so Ann sorts first.
            string n1 = (string)p1[1];
            string n2 = (string)p2[1];
            return (n1.CompareTo(n2));
        }
    }
}
