/*
 * Returns an ITreeFactory chosen by a type string.
 */
namespace ZenteVex.View
{
	public interface ITreeFactoryFactory
	{
		ITreeFactory GetFactory(string theType);
	}
}
