using System;
using System.IO;
using System.Linq;
using System.Security;
using Talberen.Athena.AthenaEngine;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// Job settings for one scheduled run. The schedule lives in two fields that must agree:
    /// TriggerType picks how CronString is split when it is read back. Saved and loaded as XML
    /// through JobInfoXML.
    /// </summary>
    public class JobInfo
	{
        #region JobInfo Declarations
        /// <summary>
        /// Input and output of the schedule converters. IntInterval means something different for
        /// each TriggerType, and fields that the chosen type does not use are left at their
        /// defaults.
        /// </summary>
        public struct CronTriggerInfo
        {
            /// <summary>
            /// Interval value stored as int. 
            /// 
            /// if Trigger Type = Daily then it stores Daily Interval
            /// if Trigger Type = Weekly then it stores Weekly Interval (multiple of 1 week)
            /// if Trigger Type = Monthly_Day then it stores day of the month
            /// if Trigger Type = Monthly_DayOfWeek then it stores Nth value of DaysOfWeek array present in the selected MonthsOfTheYear array. Single value only.
            /// </summary>
            public int IntInterval;
            
            /// <summary>
            /// This property is applicable only when TriggerType is Monthly.
            /// </summary>
            public MonthsOfTheYear[] MonthsOfYear;
            
            /// <summary>
            /// This property is applicable only when TriggerType is Weekly OR when TriggerType is Monthly and IntInterval is used to store Nth DaysOfWeek.
            /// It contains the list of DaysOfWeek On which job needs to be executed. 
            /// In Crons, it follows this format - MON,TUE,WED,THU,FRI,SAT,SUN or MON,WED,FRI etc
            /// </summary>
            public DaysOfWeek[] Weekdays;
            
            /// <summary>
            /// Daily, weekly, Monthly_Day(e.g 2nd of a month), Monthly_DayOfWeek (e.g. 2nd Wednesday of the month)
            /// </summary>
            public CronTriggerType TriggerType; 
        }
        /// <summary>
        /// The integer value of each member is what ToXML writes to the TriggerType column and what
        /// FromXML casts back. Reordering or inserting members changes how jobs that are already
        /// saved are read.
        /// </summary>
        public enum CronTriggerType
        {
            /// <summary>
            /// SetCronTrigger and GetCronTriggerInfoStruct have no case for Once. For Once,
            /// CronString is left as it is and the struct comes back with only default fields.
            /// </summary>
            Once,
            Daily,
            Weekly,
            Monthly_Day,
            Monthly_DayOfWeek
        }

        private string _taskName = string.Empty;
        /// <summary>
        /// Task Name for unique identification
        /// </summary>
        public string TaskName
        {
            set { _taskName = value; }
            get { return _taskName; }
        }

        private string _queryFileName = string.Empty;
        /// <summary>
        /// Absolute path of .sqx or .alf (as of v5.8.1+ with "UseExcelSQX" on) mapped query file
        /// </summary>
        public string QueryFileName
        {
            set { _queryFileName = value; }
            get { return _queryFileName; }
        }

        private string _sapConnStr = string.Empty;
        /// <summary>
        /// SAP connection string from sqx or alf (as of v5.8.1+ with "UseExcelSQX" on) file
        /// </summary>
        public string SapConnStr
        {
            set { _sapConnStr = value; }
            get { return _sapConnStr; }
        }

        private string _sqlConnStr = string.Empty;
        /// <summary>
        /// SQL connection string (database first - to query data into the datatable)
        /// </summary>
        public string SqlConnStr
        {
            set { _sqlConnStr = value; }
            get { return _sqlConnStr; }
        }

        private string _userName = string.Empty;
        /// <summary>
        /// SAP username
        /// </summary>
        public string UserName
        {
            set { _userName = value; }
            get { return _userName; }
        }

        private string _userPasswd = string.Empty;
        /// <summary>
        /// SAP password
        /// </summary>
        public string UserPasswd
        {
            set { _userPasswd = value; }
            get { return _userPasswd; }
        }

        private string _domainName = string.Empty;
        /// <summary>
        /// SAP Domain Name
        /// </summary>
        public string DomainName
        {
            set { _domainName = value; }
            get { return _domainName; }
        }

        private int _qryExecTime = 0;
        /// <summary>
        /// This MS SQL query execution time. The same value will be used in SQL query to execute.
        /// There is a proper SQL exception handling mechanism if this query takes larger time to execute.
        /// </summary>
        public int QryExecTime
        {
            set { _qryExecTime = value; }
            get { return _qryExecTime; }
        }

        private int _maxNoOfRec = 0;
        /// <summary>
        /// Maximum number of records to be processed in a single run as specified by user through User Interface.
        /// </summary>
        public int MaxNoOfRec
        {
            set { _maxNoOfRec = value; }
            get { return _maxNoOfRec; }
        }

        private bool _noLimitOnNoOfRec = false;
        /// <summary>
        /// If user checked the NoLimitNoOfRec in User Interface, then the MaxNoOfRec is not taken into consideration.
        /// In this case number of records to be processed shall determine the SQL Exec Time to be used.
        /// In this case the SQL Exec Time shall not be less than the current default value.
        /// </summary>
        public bool NoLimitOnNoOfRec
        {
            set { _noLimitOnNoOfRec = value; }
            get { return _noLimitOnNoOfRec; }
        }

        private DateTime _creationTimeInUTC = DateTime.MinValue;
        /// <summary>
        /// This is the start time associated with the job.
        /// It is in UTC format.
        /// </summary>
        public DateTime CreationTimeInUTC
        {
            set { _creationTimeInUTC = value; }
            get { return _creationTimeInUTC; }
        }

        /// <summary>
        /// This separator is applied only when the stored list is split. It is public and not
        /// readonly, so changing it at runtime changes how every job's address list is split.
        /// </summary>
        public static char EMAIL_ADDRESS_SEPERATOR = ',';
        /// <summary>
        /// This field starts as null, unlike the string fields around it.
        /// GetAllEmailAddressesToBeNotified throws if nothing has been assigned. A job loaded by
        /// FromXML always holds at least an empty string here.
        /// </summary>
        private string _emailAddresses;
        /// <summary>
        /// Email addresses of the notifiers
        /// </summary>
        public string EmailAddresses
        {
            set { _emailAddresses = value; }
            get { return _emailAddresses; }
        }

        private DateTime _lastRunTimeInUTC = DateTime.MinValue;
        /// <summary>
        /// Last run time of the job instance (in UTC)
        /// </summary>
        public DateTime LastRunTimeInUTC
        {
            set { _lastRunTimeInUTC = value; }
            get { return _lastRunTimeInUTC; }
        }

        private DateTime _nextRunTimeInUTC = DateTime.MinValue;
        /// <summary>
        /// Next run time of the job instance (in UTC)
        /// </summary>
        public DateTime NextRunTimeInUTC
        {
            set { _nextRunTimeInUTC = value; }
            get { return _nextRunTimeInUTC; }
        }

        private DateTime _currentUTCTime = DateTime.MinValue;
        /// <summary>
        /// Current UTC Time of the System
        /// </summary>
        public DateTime CurrentUTCTime
        {
            set { _currentUTCTime = value; }
            get { return _currentUTCTime; }
        }

        private string _sPConnStr = string.Empty;
        /// <summary>
        /// Share Point Connection String
        /// </summary>
        public string SPConnStr
        {
            set { _sPConnStr = value; }
            get { return _sPConnStr; }
        }

        private string _sPUserName = string.Empty;
        /// <summary>
        /// Share Point User Name
        /// </summary>
        public string SPUserName
        {
            set { _sPUserName = value; }
            get { return _sPUserName; }
        }

        private string _sPDomainName = string.Empty;
        /// <summary>
        /// Share Point DomainName
        /// </summary>
        public string SPDomainName
        {
            set { _sPDomainName = value; }
            get { return _sPDomainName; }
        }

        private string _sqlShuttleLocation = string.Empty;
        /// <summary>
        /// SQL Shuttle installation location for forwarding SQL Exceptions.
        /// </summary>
        public string SqlShuttleLocation
        {
            set { _sqlShuttleLocation = value; }
            get { return _sqlShuttleLocation; }
        }

        private string _productName = string.Empty;
        /// <summary>
        /// Identifies the product (for example Workbench, Boomi, Workflow Genie etc.,)
        /// If at all license checks are enabled, the respective product license will be validated.
        /// If this is left blank, 
        /// then no license validation will be performed at engine level but the license for Workbench will be performed at the UI (if UI is used) 
        /// and individual methods called with data.
        /// </summary>
        public string ProductName
        {
            set { _productName = value; }
            get { return _productName; }
        }

        private string _licenseFeature = string.Empty;
        /// <summary>
        /// Identifies the license check that performed when the caller calls methods with data.
        /// This is pertinent for both driver program and also for UI. The only difference is 
        /// the UI performs license validation at application start as against for each call.
        /// If this is left blank, license will be validated based on the methods
        /// called only. For example if user calls ExecuteScript() then the SAPAutomation feature 
        /// shall be validated.
        /// </summary>
        public string LicenseFeature
        {
            set { _licenseFeature = value; }
            get { return _licenseFeature; }
        }

        /// <summary>
        /// The default is DateTime.MaxValue, so a job that never sets this value keeps it. FromXML
        /// always overwrites it with the stored value.
        /// </summary>
        private DateTime _licenseExpiryDateUTC = DateTime.MaxValue;
        /// <summary>
        /// License expiry date is set when product and feature are provided (in the job XML).
        /// License will be validated for expiry date and license values when the caller calls methods
        /// with data. This is mandatory when product is for Azure cloud services.
        /// </summary>
        public DateTime LicenseExpiryDateUTC
        {
            set { _licenseExpiryDateUTC = value; }
            get { return _licenseExpiryDateUTC; }
        }
        
        /// <summary>
        /// Once is the default, and neither cron converter handles it, so a new job has no cron
        /// text built from a struct.
        /// </summary>
        private CronTriggerType _triggerType = CronTriggerType.Once;
        /// <summary>
        /// Daily, weekly, Monthly_Day(e.g 2nd of a month), Monthly_DayOfWeek (e.g. 2nd Wednesday of the month)
        /// </summary>
        public CronTriggerType TriggerType
        {
            set { _triggerType = value; }
            get { return _triggerType; }
        }

        private string _cronString = string.Empty;
        /// <summary>
        /// The Quartz.NET framework provides built-in TriggerTypes. 
        /// Each of the built-in types has a corresponding TriggerBuilder to aid in their configuration.
        /// One of the most powerful built in TriggerTypes, is CronTrigger. 
        /// The CronTrigger uses "cron expressions" to create triggers that can have complex scheduling.
        /// For more information, please read this link 
        /// - http://quartznet.sourceforge.net/tutorial/index.html#cron-expressions
        /// </summary>
        public string CronString
        {
            set { _cronString = value; }
            get { return _cronString; }
        }

        private bool _writeTrace = false;
        /// <summary>
        /// Trace shall be written to Temp Folder for each thread (automation job).
        /// </summary>
        public bool WriteTrace
        {
            set { _writeTrace = value; }
            get { return _writeTrace; }
        }

        private string _lastRunStatus = string.Empty;
        /// <summary>
        /// Status of the last run
        /// </summary>
        public string LastRunStatus
        {
            set { _lastRunStatus = value; }
            get { return _lastRunStatus; }
        }

        private string _lastRunExceptionMessage = string.Empty;
        /// <summary>
        /// Exception in the last run
        /// </summary>
        public string LastRunExceptionMessage
        {
            set { _lastRunExceptionMessage = value; }
            get { return _lastRunExceptionMessage; }
        }

        private string _sqlTextForRun = string.Empty;
        /// <summary>
        /// The final Sql text to be executed. If Query File in JobInfo is .sqx extension, 
        /// then the SQL (without aliases) is parsed from the query file and stored here.
        /// If the Query File in JobInfo is .alf (when .alf mapped query files is used), 
        /// then the query file contains SQL + SAP Automation script. In this case the SQL text 
        /// (without aliases) is parsed from the alf (+ autmation script)
        /// </summary>
        public string SqlTextForRun
        {
            // Assigning null throws here because Trim is called on the value. FromXML always
            // passes a string, so null can only come from other callers.
            set { _sqlTextForRun = value.Trim(); }
            get { return _sqlTextForRun; }
        }

        private bool _isQueryFileWithAlf = false;
        /// <summary>
        /// Defines if the Query File is ALF (containing SQL + SAP Automation script)
        /// </summary>
        public bool IsQueryFileWithAlf
        {
            set { _isQueryFileWithAlf = value; }
            get { return _isQueryFileWithAlf; }
        }

        private int _expectedClientVersion = 0;
        /// <summary>
        /// Defines the Expected Client (Excel AddIn) Verison to be used for processing of ALF files
        /// </summary>
        public int ExpectedClientVersion
        {
            set { _expectedClientVersion = value; }
            get { return _expectedClientVersion; }
        }

        /// <summary>
        /// Null by default, like _emailAddresses. After FromXML it holds a string, which may be
        /// empty.
        /// </summary>
        private string _applicationCulture;
        /// <summary>
        /// Identifies application culture (language). If nothing specified, uses the culture from .NET
        /// </summary>
        public string ApplicationCulture
        {
            set { _applicationCulture = value; }
            get { return _applicationCulture; }
        }

        private string _runTimeVar = string.Empty;
        /// <summary>
        /// This XML is interpreted within the Talberen metalanguage (in the ALF or SQX) as Runtime variables the same way they are done in the Talberen Remote Execution Service
        /// </summary>
        public string RunTimeVar
        {
            // Trimmed on assignment, so null throws here as well. FromXML adds this column with an
            // empty value for older XML so that loading such files does not fail.
            set { _runTimeVar = value.Trim(); }
            get { return _runTimeVar; }
        }

        private string _runReason = string.Empty;
        /// <summary>
        /// This XML is interpreted with the Talberen metalanguage (in the ALF or SQX) as ‘ReasonForChange’ for workflows the same way it is done in the Talberen Remote Execution Service
        /// </summary>
        public string RunReason
        {
            set { _runReason = value.Trim(); }
            get { return _runReason; }
        }
        #endregion

        /// <summary>
        /// Returns all the email addresses specified, in an array and is seperated by the EMAIL_ADDRESS_SEPERATOR. Which internally uses comma as seperator
        /// </summary>
        public string[] GetAllEmailAddressesToBeNotified()
        {
            // An empty EmailAddresses gives an array with one empty entry, not an empty array.
            // Whitespace around each address is kept, and empty entries from ",," are kept too.
            return this.EmailAddresses.Split(JobInfo.EMAIL_ADDRESS_SEPERATOR);
        }

        public string ToXML()
        {
            return JobInfoXML.ToXML(this);
        }

        public void FromXML(string xmlStr)
        {
            JobInfoXML.FromXML(this, xmlStr);
        }

        /// <summary>
        /// Sets _triggerType and _cronString together, so GetCronTriggerInfoStruct can later split
        /// the text the same way. A Once trigger, or any value with no case, leaves both fields
        /// unchanged.
        /// </summary>
        public void SetCronTrigger(CronTriggerInfo pstructTriggerInfo)
        {
            switch (pstructTriggerInfo.TriggerType)
            {
                case CronTriggerType.Daily:
                    _triggerType = CronTriggerType.Daily;
                    // The daily text is aligned to NextRunTimeInUTC.Day, so that value must be set
                    // before this call. For example, day 14 with an interval of 2 gives "2/2 *
                    // ?".
                    SetDailyCron(pstructTriggerInfo.IntInterval);
                    break;
                case CronTriggerType.Weekly:
                    _triggerType = CronTriggerType.Weekly;
                    SetWeeklyCron(pstructTriggerInfo.Weekdays, pstructTriggerInfo.IntInterval);
                    break;
                case CronTriggerType.Monthly_Day:
                    _triggerType = CronTriggerType.Monthly_Day;
                    SetMonthlyCron(pstructTriggerInfo.MonthsOfYear, pstructTriggerInfo.IntInterval);
                    break;
                case CronTriggerType.Monthly_DayOfWeek:
                    _triggerType = CronTriggerType.Monthly_DayOfWeek;
                    SetMonthlyCron(pstructTriggerInfo.MonthsOfYear, pstructTriggerInfo.IntInterval,
                        pstructTriggerInfo.Weekdays);
                    break;
            }
        }

        //Reverse of SetCronTrigger
        //This is used in the UI, so that, the cron string can be broken down to 
        //the individual properties and populated in the UI
        public CronTriggerInfo GetCronTriggerInfoStruct()
        {
            CronTriggerInfo structTriggerInfo = new CronTriggerInfo();
            string[] arrCronFragments = _cronString.Split(' ');
            switch (_triggerType) 
            {
                case CronTriggerType.Daily:
                    structTriggerInfo.TriggerType = CronTriggerType.Daily;
                    string day = arrCronFragments[0];
                    string[] dayArr = day.Split('/');
                    // This reads the part after "/" in the first field. For example, "14/2 * ?"
                    // gives an interval of 2. The start day is not returned.
                    structTriggerInfo.IntInterval = Convert.ToInt32(dayArr[1]);
                    break;
                case CronTriggerType.Weekly:
                    structTriggerInfo.TriggerType = CronTriggerType.Weekly;
                    //weekly
                    string weeks = arrCronFragments[2];
                    string[] weeklyArr = weeks.Split(',');
                    // Every day carries the same "/N" suffix, so the first one gives N. Removing
                    // "/N" everywhere leaves a plain list such as "MON,FRI".
                    string weeklyInterval = weeklyArr[0].Split('/')[1];
                    weeks = weeks.Replace("/" + weeklyInterval, string.Empty);
                    
                    // The stored step is counted in days. For example, "/14" turns back into an
                    // interval of 2 weeks.
                    structTriggerInfo.IntInterval = Convert.ToInt32(weeklyInterval) / 7;
                    structTriggerInfo.Weekdays = JobInfoXML.GetDaysOfWeekArrFromString(weeks);
                    break;
                case CronTriggerType.Monthly_Day:
                    structTriggerInfo.TriggerType = CronTriggerType.Monthly_Day;
                    //monthly
                    structTriggerInfo.IntInterval = Convert.ToInt32(arrCronFragments[0]);
                    structTriggerInfo.MonthsOfYear = JobInfoXML.GetMonthsOfYearArrFromString(arrCronFragments[1]);
                    break;
                case CronTriggerType.Monthly_DayOfWeek:
                    structTriggerInfo.TriggerType = CronTriggerType.Monthly_DayOfWeek;
                    //monthly
                    structTriggerInfo.MonthsOfYear = JobInfoXML.GetMonthsOfYearArrFromString(arrCronFragments[1]);
                    // The third field has the form "DAYS#N". For example, "WED#2" gives Wednesday
                    // and N = 2. If there are several days, only the last one carries "#N".
                    string[] monthlyDayOfWeek = arrCronFragments[2].Split('#');
                    structTriggerInfo.IntInterval = Convert.ToInt32(monthlyDayOfWeek[1]);
                    structTriggerInfo.Weekdays = JobInfoXML.GetDaysOfWeekArrFromString(monthlyDayOfWeek[0]);
                    break;
            }
            return structTriggerInfo;
        }

        /// <summary>
        /// Produces three space-separated fields: start day with step, then "*", then "?".
        /// </summary>
        private void SetDailyCron(int dailyInterval)
        {
            _cronString = ((this.NextRunTimeInUTC.Day - 1) % dailyInterval + 1) + "/" + dailyInterval + " * ?";
        }

        private void SetWeeklyCron(DaysOfWeek[] days, int weeklyInterval)
        {
            // Every listed day gets the step in days appended. For example, MON and FRI every 2
            // weeks give "? * MON/14,FRI/14". An empty days array gives "? * /14", which
            // GetCronTriggerInfoStruct cannot read back.
            _cronString = "? * " +
                JobInfoXML.ConvertToStringFromDaysOfWeek(days).Replace(",", "/" + weeklyInterval * 7 + ",") + 
                "/" + weeklyInterval * 7 + string.Empty;
        }

        /// <summary>
        /// The day of the month comes first, then the months, then "?". For example, 15 with
        /// January and July gives "15 JAN,JUL ?". The value is not range-checked.
        /// </summary>
        private void SetMonthlyCron(MonthsOfTheYear[] mos, int dayOfMonth)
        {
            _cronString = dayOfMonth + " " +
                JobInfoXML.ConvertToStringFromMonthsOfTheYear(mos) + " ?";
        }

        /// <summary>
        /// Produces "? MONTHS DAYS#N". For example, January with the second Wednesday gives "? JAN
        /// WED#2".
        /// </summary>
        private void SetMonthlyCron(MonthsOfTheYear[] mos, int nthDay, DaysOfWeek[] weekdays)
        {
            _cronString = "? " +
                JobInfoXML.ConvertToStringFromMonthsOfTheYear(mos) + " " +
                JobInfoXML.ConvertToStringFromDaysOfWeek(weekdays) + "#" + nthDay;
        }
	}
}
