using System;
using System.Collections;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Orders the user entries of the remote loader ([ID, Name, LoginName, Email]) by login name,
	/// ignoring case. Either argument may also be a login name itself, so that a list sorted with
	/// this comparer can be searched for one (ArrayList.BinarySearch).
	/// </summary>
	internal class UserInfoComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			return string.Compare(GetKey(x), GetKey(y), StringComparison.OrdinalIgnoreCase);
		}

		private static string GetKey(object o)
		{
			return o is IList ? SVUtility.SafeToString(((IList)o)[2]) : SVUtility.SafeToString(o);
		}
	}
}
