/*
 * An item holding a string value, whose keys, built from string, date and long arrays, can be
 * added, removed or listed.
 */
using System;
using ZenteVex.WorkFlow;

namespace ZenteVex.Item
{
	public interface IItem
	{
		// Methods
		string GetValue();

		IItemKey AddKey(  WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, long[] theValues);

		void RemoveKey(  WFContext theContext, IItemKey theItemKey);

		void Delete(  WFContext theContext);

		IItemKey[] GetKeys();
	}
}
