/*
 * Hands out one shared lock object per string key, so callers using the same key lock on the same
 * object. Each entry counts its holders: GetLockObject creates or increments it, and each such
 * call must be matched by a ReleaseLockObject that decrements it and drops the entry at zero. Both
 * methods lock the table itself while touching the Hashtable.
 */
using System.Collections;
using System.Reflection;

namespace ZenteVex.Core
{
	public class SynchronizationTable
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		private Hashtable ids = new Hashtable();

		public SynchronizationTable() { }

		public object GetLockObject( string theKey )
		{
			trace_logger.Entering();
			SynchronizationInfo si;
			lock ( this )
			{
				if ( logger.IsDebugEnabled )
				{
					logger.Debug( "Looking for key '{0}'.", theKey );
				}
				// Two gets for one key give count 2 and the same object; one release leaves 1 and
				// keeps the entry, the second removes it, so a later get makes a new object.
				si = (SynchronizationInfo) ids[theKey];
				if ( si == null )
				{
					logger.Info( "Did not find the key.  Creating a new one." );
					si = new SynchronizationInfo();
					ids[theKey] = si;
				}
				else
				{
					logger.Info( "Found the key.  Incrementing reference count." );
					++si.count;
				}
				if ( logger.IsDebugEnabled )
				{
					logger.Debug( "Returning the lock object '{0}'.", si.GetLockObject() );
				}
				trace_logger.Exiting();
				return si.GetLockObject();
			}
		}

		public void ReleaseLockObject( string theKey )
		{
			trace_logger.Entering();
			lock ( this )
			{
				// A key that is not in the table is ignored, so extra releases do nothing.
				SynchronizationInfo si = (SynchronizationInfo) ids[theKey];
				if ( si != null )
				{
					logger.Info( "Found the key.  Decrementing reference count." );
					if ( --si.count == 0 )
					{
						ids.Remove( theKey );
					}
				}
			}
			trace_logger.Exiting();
		}
	}
}
