/*
 * Pairs one lock object with a reference count that starts at 1, counting the first requester.
 */
namespace ZenteVex.Core
{
	internal class SynchronizationInfo
	{
		private object lockObject;
		internal int count;

		internal SynchronizationInfo()
		{
			lockObject = new object();
			count = 1;
		}

		internal object GetLockObject()
		{
			return lockObject;
		}
	}
}
