/*
 * Orders users held as lists by the string at index 1, after SafeToString, using string.CompareTo;
 * an argument that is not an IList or holds a non-string there throws on the cast.
 */
using System;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
	internal class RMUserComparer : IComparer
	{
		#region Comparer

		public int Compare( object x, object y )
		{
			IList userX = ( IList ) x;
			IList userY = ( IList ) y;

			return SVUtility.SafeToString( ( string ) userX[ 1 ] ).CompareTo( SVUtility.SafeToString( ( string ) userY[ 1 ] ) );
		}

		#endregion
	}
}
