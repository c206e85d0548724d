/*
 * Derives a form name string from a list URL.
 */
namespace ZenteVex.Form
{
	public interface IFormNameGenerator
	{
		// Methods
		string GetName( string theListUrl );
	}
}
