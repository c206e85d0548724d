/*
 * Keeps one timer stack per managed thread in a static table guarded by a single lock. Initialize
 * must run on a thread before Start and Stop do anything there. Start pushes a started timer and
 * Stop pops and stops the latest one. GetPerformanceData reports from the thread's root timer, or
 * returns an empty string when the thread was never initialized.
 */
using System;
using System.Collections;
using System.Threading;

namespace ZenteVex.SVCore
{
	public class SVTimerManager
	{

		private static Hashtable timers = new Hashtable();
		private static Object lockObject = new Object();

		public static void Initialize()
		{
			lock (lockObject)
			{
				// Replacing the entry discards any timings left from an earlier run on the same
				// thread id.
				timers.Remove(Thread.CurrentThread.ManagedThreadId);
				timers[Thread.CurrentThread.ManagedThreadId] = new SVTimerStack();
			}
		}

		public static void Start(string theMethodName)
		{
			lock (lockObject)
			{
				SVTimerStack timerStack = (SVTimerStack)timers[Thread.CurrentThread.ManagedThreadId];
				if (timerStack != null)
				{
					SVTimer t = new SVTimer(theMethodName);
					t.Start();
					timerStack.Push(t);
				}
			}
		}

		/// <summary>
		/// Stop the SVTimer
		/// </summary>
		public static void Stop()
		{
			lock (lockObject)
			{
				SVTimerStack timerStack = (SVTimerStack)timers[Thread.CurrentThread.ManagedThreadId];
				if (timerStack != null)
				{
					SVTimer t = timerStack.Pop();
					t.Stop();
				}
			}
		}

		public static string GetPerformanceData()
		{
			lock (lockObject)
			{
				string data = "";
				SVTimerStack timerStack = (SVTimerStack)timers[Thread.CurrentThread.ManagedThreadId];
				if (timerStack != null)
				{
					SVTimer rootTimer = timerStack.RootTimer;
					data = rootTimer.GetPerformanceData();
				}
				return data;
			}
		}
	}
}
