/*
 * Gives a file's name and raw bytes, and its named properties, which are read by enumerating the
 * names and then fetching each value.
 */
namespace ZenteVex.Service
{
	using System.Collections;

	public interface ICloneableFile
	{
		string Name { get; }
		byte[] Contents { get; }
		IEnumerator GetPropertyNameEnumerator();
		object GetPropertyValue( string theName );
	}
}
