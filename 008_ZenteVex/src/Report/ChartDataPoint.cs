using System;

namespace ZenteVex.Report
{
	/// <summary>
	/// One finished process or task for the charts: when it started and ended, the duration in
	/// days it was given, and the name it is grouped under.
	/// </summary>
	public class ChartDataPoint
	{
		private DateTime startDate;
		private DateTime endDate;
		private int duration;
		private string groupBy;

		public ChartDataPoint(DateTime theStartDate, DateTime theEndDate, int theDuration)
			: this(theStartDate, theEndDate, theDuration, null)
		{
		}

		public ChartDataPoint(DateTime theStartDate, DateTime theEndDate, int theDuration, string theGroupBy)
		{
			startDate = theStartDate;
			endDate = theEndDate;
			duration = theDuration;
			groupBy = theGroupBy;
		}

		public DateTime StartDate
		{
			get { return startDate; }
		}

		public DateTime EndDate
		{
			get { return endDate; }
		}

		public int Duration
		{
			get { return duration; }
		}

		public string GroupBy
		{
			get { return groupBy; }
		}
	}
}
