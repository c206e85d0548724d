/*
 * One SharePoint field on a form: its display and internal names, type and value. It validates
 * submitted key-value pairs, renders markup with or without them, and marshals them into a
 * supplied list.
 */
namespace ZenteVex.SharePoint.Impl
{
	using System;
	using System.Collections;	
	using ZenteVex.Core;

	public interface ISharePointFieldFormElement
	{
		string Name { get; }
		string InternalName { get; }
		string Type { get; }
		string Value { get; }

		string Validate( IKeyValuePairCollection theKeyValuePairs );
		string GetMarkup();
		string GetMarkup( IKeyValuePairCollection theKeyValuePairs );
		void Marshall( IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList );
	}
}
