/*
 * Orders summary rows, which are string arrays whose second element holds a number as text, by
 * that number ascending; SVTimer reverses the result when it wants the longest first.
 */
using System;
using System.Collections;

namespace ZenteVex.SVCore
{
	//http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpguide/html/cpconSortingNETFrameworkArrays.asp
	public class SummaryComparer : IComparer
	{
		public int Compare( Object x, Object y )
		{
			// Convert the two objects to an array of strings.
			string[] a = (string[]) x;
			string[] b = (string[]) y;
			double d1 = Convert.ToDouble(a[1]);
			double d2 = Convert.ToDouble(b[1]);
			if (d1 < d2)
			{
				return -1;
			}
			else if (d1 != d2)
			{
				return 1;
			}
			return 0;
		}
	}
}
