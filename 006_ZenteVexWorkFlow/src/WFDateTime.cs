namespace ZenteVex.WorkFlow
{
	using System;
	using System.Collections;
	using System.Resources;
	using ZenteVex.SVCore;


      /// <summary>
      /// This class is a utility class to provide time service to DateTimeSlipPlugin and others. 
      /// </summary>
      public class WFDateTime
      {

	private System.DateTime _datetime;

	/// <summary>
	/// The default construtor
	/// </summary>
	private WFDateTime() {
           _datetime = System.DateTime.UtcNow;
	}

	private WFDateTime( System.DateTime datetime) { _datetime = datetime;}

	/// <summary>This returns the time</summary>
	public System.DateTime getDateTime() { return _datetime;}

	/// <summary>This sets the time</summary>
	/// <param name="datetime">The time you wanted returned</param>
	public void setDateTime( System.DateTime datetime) { _datetime = datetime;}
		
	/// <summary>
	/// This function adds numbers of business day in hours to the provided baseDate. Theminum resolution is per hours
	/// </summary>
	/// <param name="baseDate">The date time representing the start date</param>
	/// <param name="hours">The number of hours (days * 24) to add</param>
	/// <param name="theConfigurationContext">The configuration context used to read the business calendar settings</param>
	/// <returns>The date time representing the end date after adding the numbers of business days</returns>
	public static DateTime addBusinessDays(DateTime baseDate, int hours, SVConfigurationContext theConfigurationContext){
	    Hashtable holidays = new Hashtable();
	    // The calendar works in local time so weekends and holidays fall on the local date; the
	    // result goes back to UTC.
	    System.DateTime localBaseDate = baseDate.ToLocalTime();
	    //Reading from the config file if buinesscalender=on
	    IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
	    String businessCalendar = configuration.GetValue("BusinessCalendar", "yes"); // by default we will use business days
	    // Any value other than yes, true or on turns the calendar off, and the hours are then
	    // added plainly. For example, 48 hours from Friday noon gives Sunday noon.
	    if ((businessCalendar != null) && (!businessCalendar.ToLower().Equals("yes")) && (!businessCalendar.ToLower().Equals("true")) && (!businessCalendar.ToLower().Equals("on"))) {
	      // no need to go through business days, simply return
	      DateTime endDate = localBaseDate.AddHours(hours);
	      return endDate.ToUniversalTime(); // return in UTC equivalent
	    }
	    
	    int numHolidays = 0;
	    String holiday = null;
	    // Holidays are read as Holiday0, Holiday1 and so on, stopping at the first missing key, so
	    // a gap in the numbering hides every later holiday. A value that fails to parse, or
	    // repeats a date already added, is skipped.
	    do{
	    	holiday = configuration.GetValue("Holiday" + numHolidays);
	    	if (holiday != null)
	    	{
	    		try{
	    		System.DateTime holidayDate = DateTime.Parse(holiday);
	    		String hols = holidayDate.Date.ToString();
	    		holidays.Add(hols, hols);
	    		}catch(Exception){}
	    	}
	    	numHolidays++;
	    }while (holiday != null);
	     
	    int direction = 1;
	    if (hours < 0) direction = -1;
	    // This is the absolute value of hours; the walk counts hours, not days.
	    int daysToMove = System.Math.Sign(hours) * hours;
	    int daysMoved = 0;
	    while (daysMoved < daysToMove) {
		    localBaseDate = localBaseDate.AddHours(direction);
		    String dateStr = localBaseDate.Date.ToString();
		    // Hours that land on a weekend or holiday are passed over without counting. For
		    // example, adding 24 hours from Friday 12:00 crosses the weekend and ends on Monday
		    // 12:00.
		    if (localBaseDate.DayOfWeek == DayOfWeek.Saturday || localBaseDate.DayOfWeek == DayOfWeek.Sunday || holidays.Contains(dateStr)) continue;
		    daysMoved++;
	    }
	    // For zero hours the loop never runs, and only the local-to-UTC round trip is applied to
	    // the date.
	    return localBaseDate.ToUniversalTime();
	}
      }
}
