using System;

namespace ZenteVex.Core
{
	/// <summary>
	/// Read access to named values, a key possibly holding several.
	/// </summary>
	public interface IKeyValuePairCollection
	{
		String[] GetValues(String theKey);
		String GetValue(String theKey);
		string GetFormattedValue(string theKey);
		String[] GetKeys();
	}
}
