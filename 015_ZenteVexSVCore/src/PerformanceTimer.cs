using System.Diagnostics;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Measures the time between Start and Stop.
	/// </summary>
	public class PerformanceTimer
	{
		private Stopwatch stopwatch = new Stopwatch();

		public void Start()
		{
			stopwatch.Reset();
			stopwatch.Start();
		}

		public void Stop()
		{
			stopwatch.Stop();
		}

		public double DurationSeconds
		{
			get { return stopwatch.Elapsed.TotalSeconds; }
		}
	}
}
