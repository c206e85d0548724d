/*
 * Returns the form source for a site given as a string.
 */
namespace ZenteVex.Form
{
	public interface IFormSourceFactory
	{
		IFormSource GetFormSource( string theSite );
	}
}
