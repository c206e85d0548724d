/*
 * Sorts row indexes rather than rows: each compared object must be an Int32 index into the table's
 * Rows. The order follows the string form of each row's Context column, compared
 * culture-sensitively.
 */
using System;
using System.Data;
using System.Collections;

using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	///  Comparison utility for <see cref="DataRow"/> instances.
	/// </summary>
	public class DataRowComparer : IComparer
	{
		private DataTable table;

		/// <summary>Constructs a new 'DataRowComparer'.</summary>
		public DataRowComparer(DataTable theTable) { this.table = theTable; }

		public Int32 Compare(Object x,Object y) {
			Int32 indexX = (Int32)x;
			Int32 indexY = (Int32)y;

			DataRow rowX = this.table.Rows[indexX];
			DataRow rowY = this.table.Rows[indexY];

			Int32 theReturn = rowX["Context"].ToString().CompareTo(rowY["Context"].ToString());

			return theReturn;
		}
	}
}
