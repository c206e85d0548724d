/*
 * Supplies cloneable files through a non-generic IEnumerator.
 */
namespace ZenteVex.Service
{
	using System.Collections;

	public interface ICloneFilesSource
	{
		IEnumerator GetEnumerator();
	}
}
