/*
 * Creates items, and queries them by type together with parallel key, date and long arrays.
 */
using System;
using ZenteVex.WorkFlow;

namespace ZenteVex.Item
{
	public interface IItemFactory
	{
		// Methods
		IItem CreateItem( WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, long[] theLongValues, string theValue);

		/// <summary>
		/// Dates and longs each come with a comparison string that is passed alongside their
		/// arrays.
		/// </summary>
		IItem[] Query(  WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, string theDateComparison, long[] theLongValues, string theLongComparison);

		/// <summary>
		/// QueryMax returns a single long for a type and keys, unlike Query, which returns items.
		/// </summary>
		long QueryMax(  WFContext theContext, string theType, string[] theKeys);

		IItemKey[] QueryKeysLessThan(  WFContext theContext, string theType, string[] theKeys, long theValue );
	}
}
