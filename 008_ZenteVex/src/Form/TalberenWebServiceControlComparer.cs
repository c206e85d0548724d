/*
 * Orders Hashtables ascending by their "Ordinal" entry parsed as an integer, for sorting APIs that
 * take an IComparer.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Talberen.Solution;

using ZenteVex.SVCore;
using System.Reflection.Emit;

namespace ZenteVex.Form
{
	internal class TalberenWebServiceControlComparer : IComparer
	{
		/// <summary>
		/// A missing, empty or non-integer Ordinal gets Int32.MaxValue, so that entry is treated as
		/// having the largest possible ordinal.
		/// </summary>
		private int GetOrdinal(Hashtable h)
		{	
			int o;
			if ((h["Ordinal"] != null) && (((string) h["Ordinal"]).Length > 0))
			{
				try
				{
					o = Convert.ToInt32((string) h["Ordinal"]);
				}
				catch (Exception)
				{
					o = Int32.MaxValue;
				}
			}
			else
			{
				o = Int32.MaxValue;
			}

			return o;
		}

		public int Compare(object x, object y)
		{
			Hashtable hx = (Hashtable) x;
			Hashtable hy = (Hashtable) y;

			int ox = GetOrdinal(hx);
			int oy = GetOrdinal(hy);

			return ox - oy;
		}
	}
}
