/*
 * Read-only view of one item key: its type and its string, date and long arrays; the key can also
 * be deleted.
 */
using System;
using ZenteVex.WorkFlow;

namespace ZenteVex.Item
{
	public interface IItemKey
	{
		// Methods
		string GetItemType();

		string[] GetKeys();

		DateTime[] GetDates();

		long[] GetLongs();

		void Delete(  WFContext theContext);
	}
}
