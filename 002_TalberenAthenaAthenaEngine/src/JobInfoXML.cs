/*
 * Serializes a JobInfo to and from XML by way of a one-row DataTable whose column names are the
 * tag constants below. ToXML builds the table with InitializeJobInfoTable, copies each property
 * into row 0 with FillJobInfoTable, and writes the table with its inline schema. FromXML reads
 * that text into a DataSet, adds the two newest columns when older XML lacks them, and copies row
 * 0 back into the object with FillJobInfoObj. The weekday and month helpers convert enum arrays to
 * and from the three-letter, comma-separated lists that JobInfo places into and reads out of its
 * cron strings.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;

namespace Talberen.Athena.AthenaEngine
{
    public static class JobInfoXML
    {
        public static string ROOT_TAG = "JobInfo";
        /// <summary>
        /// Each constant is both a DataTable column name and, through WriteXml, the XML element
        /// name for one JobInfo property. Renaming one means XML already written under the old name
        /// no longer maps onto that column.
        /// </summary>
        public static string TASK_NAME = "TaskName";
        public static string QRY_FILE_NAME = "QryFileName";
        public static string SAP_CONN_STR = "SapConnStr";
        public static string SQL_CONN_STR = "SqlConnStr";
        public static string AUTH_USER_NAME = "UserName";
        public static string USER_PASS_STR = "UserPasswdStr";
        public static string USER_DOMAIN_NAME = "DomainName"; 
        public static string UTC_CREATION_TIME = "CreationTime";
        public static string UTC_LAST_RUN_TIME = "LastRunTime";
        public static string UTC_NEXT_RUN_TIME = "NextRunTime";
        public static string CURRENT_UTC_TIME = "CurrentUTCTime";
        public static string TRIGGER_TYPE = "TriggerType";
        public static string CRON_STRING_QTZ = "CronString";
        public static string EMAIL_NOTIFIERS = "EmailNotifiers";
        public static string TASK_STATUS_LAST_RUN = "LastRunStatus";
        public static string TASK_EXCEPTION_LAST_RUN = "LastRunExceptionMessage";
        public static string QUERY_TEXT_FOR_RUN = "SqlTextForRun";
        public static string ISQUERYFILE_WITH_ALF = "IsQueryFileWithAlf";
        public static string QUERY_EXECUTION_TIME = "QryExecTime";
        public static string MAX_NO_OF_REC = "MaxNoofRec";
        public static string NO_LIMIT_NOOF_REC = "NoLimitNoOfRec";
        public static string EXPECTED_CLIENT_VERSION = "ExpectedClientVersion";
        public static string SHARE_POINT_CONN_STR = "SharePointConnStr";
        public static string SHARE_POINT_USER_NAME = "SharePointUserName";
        public static string SHARE_POINT_USER_DOMAIN = "SharePointUserDomain";
        public static string SQLSHUTTLE_LOCATION = "SqlShuttleLocation";
        public static string APPLICATION_LANGUAGE = "ApplicationLanguage";
        public static string PRODUCT_NAME = "ProductName";
        public static string LICENSE_FEATURE = "LicenseFeature";
        public static string LICENSE_EXPIRYDATE = "LicenseExpiryDate";
        public static string WRITE_TRACE = "WriteTrace";
        public static string RUN_TIME_VAR = "RunTimeVar";
        public static string RUN_REASON = "RunReason";

        /// <summary>
        /// The schema is written along with the data so that FromXML gets typed DateTime, int and
        /// Boolean columns back; without it, ReadXml would infer every column as a string.
        /// </summary>
        public static string ToXML(JobInfo pobjJobInfo)
        {
            DataTable dtbl = null;
            dtbl = InitializeJobInfoTable();
            FillJobInfoTable(dtbl, pobjJobInfo);            
            
            StringWriter sw = new StringWriter();
            dtbl.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        /// <summary>
        /// Fills the passed object in place and returns that same object. The XML must yield at
        /// least one table, and the first table's first row is the one copied.
        /// </summary>
        public static JobInfo FromXML(JobInfo pobjJobInfo, string pstrJobInfoXml)
        {
            // ReadXml applies the inline schema written by ToXML, so the JobInfo table comes back
            // with the column types from InitializeJobInfoTable and is Tables[0].
            DataSet dsetJobInfo = new DataSet();
            StringReader sw = new StringReader(pstrJobInfoXml);
            dsetJobInfo.ReadXml(sw);
            
            // XML written before the RunReason and RunTimeVar columns existed lacks them. Adding
            // them here with an empty value lets FillJobInfoObj look them up by name, where
            // indexing a missing column name would throw.
            if (!dsetJobInfo.Tables[0].Columns.Contains(RUN_REASON))
            {
                //backward compatability
                dsetJobInfo.Tables[0].Columns.Add(RUN_REASON, typeof(string));
                dsetJobInfo.Tables[0].Rows[0][RUN_REASON] = string.Empty;
            }

            if (!dsetJobInfo.Tables[0].Columns.Contains(RUN_TIME_VAR))
            {
                //backward compatability
                dsetJobInfo.Tables[0].Columns.Add(RUN_TIME_VAR, typeof(string));
                dsetJobInfo.Tables[0].Rows[0][RUN_TIME_VAR] = string.Empty;
            }

            FillJobInfoObj(dsetJobInfo.Tables[0], pobjJobInfo);
            return pobjJobInfo;
        }
       
        /// <summary>
        /// The column order here sets the element order in the written XML, and the types set the
        /// schema that FromXML reads back. TriggerType is a string column, so the enum number
        /// stored by FillJobInfoTable is kept as its digit text.
        /// </summary>
        public static DataTable InitializeJobInfoTable()
        {
            DataTable dtblJobInfo = new DataTable("JobInfo")
            {
                Columns =
                {
                    //basic settings for query file, sql and sap connection strings and authentication details
                    {TASK_NAME, typeof (string)},
                    {QRY_FILE_NAME, typeof (string)},
                    {SAP_CONN_STR, typeof (string)},
                    {SQL_CONN_STR, typeof (string)},
                    {AUTH_USER_NAME, typeof (string)},
                    {USER_PASS_STR, typeof (string)}, 
                    {USER_DOMAIN_NAME,typeof(string)},

                    //execution timings
                    {UTC_CREATION_TIME, typeof (DateTime)},
                    {UTC_NEXT_RUN_TIME, typeof (DateTime)},
                    {UTC_LAST_RUN_TIME, typeof (DateTime)},

                    //email notifiers
                    {EMAIL_NOTIFIERS, typeof (string)},

                    //last run status and exception messages
                    {TASK_STATUS_LAST_RUN, typeof (string)},
                    {TASK_EXCEPTION_LAST_RUN, typeof (string)},
                    
                    //settings for quartz.net
                    {TRIGGER_TYPE, typeof (string)},
                    {CRON_STRING_QTZ, typeof (string)},

                    //Execution specific                        
                    {QUERY_TEXT_FOR_RUN, typeof (string)}, //final sql string extracted from the query file (only select statement excluding from)                                                
                    {ISQUERYFILE_WITH_ALF, typeof (Boolean)},
                    {QUERY_EXECUTION_TIME, typeof (int)},
                    {MAX_NO_OF_REC, typeof (int)},
                    {NO_LIMIT_NOOF_REC, typeof (Boolean)},

                    //Client Version
                    {EXPECTED_CLIENT_VERSION, typeof (int)},

                    //for Utc Calculation comparison
                    {CURRENT_UTC_TIME, typeof(DateTime)},

                    //SharePoint Connection String
                    {SHARE_POINT_CONN_STR, typeof(string)},
                    //SharePoint Name - may be useful for future
                    {SHARE_POINT_USER_NAME, typeof(string)},
                    {SHARE_POINT_USER_DOMAIN, typeof(string)},

                    //SQL Shuttle location
                    {SQLSHUTTLE_LOCATION, typeof (string)},

                    //whether to use english or other language (raw data is in english, ex: SQL exceptions)
                    {APPLICATION_LANGUAGE, typeof(string)},

                    //For license
                    {PRODUCT_NAME, typeof (string)},
                    {LICENSE_FEATURE, typeof (string)},
                    {LICENSE_EXPIRYDATE, typeof (DateTime)},

                    //Trace
                    {WRITE_TRACE, typeof(Boolean)},

                    //Runtime variables
                    {RUN_TIME_VAR, typeof (string) },

                    //Run reason
                    {RUN_REASON, typeof (string) }
                }
            };
            return dtblJobInfo;
        }

        public static void FillJobInfoTable(DataTable pdtblJobInfo, JobInfo pobjJobInfo)
        {
            // Clearing first keeps the table at exactly one row, so Rows[0] below is always the
            // new row, even when a table is filled more than once.
            pdtblJobInfo.Rows.Clear();
            DataRow dtr = pdtblJobInfo.NewRow();
            pdtblJobInfo.Rows.Add(dtr);

            pdtblJobInfo.Rows[0][TASK_NAME] = pobjJobInfo.TaskName;
            pdtblJobInfo.Rows[0][QRY_FILE_NAME] = pobjJobInfo.QueryFileName;
            pdtblJobInfo.Rows[0][SAP_CONN_STR] = pobjJobInfo.SapConnStr;
            pdtblJobInfo.Rows[0][SQL_CONN_STR] = pobjJobInfo.SqlConnStr;
            pdtblJobInfo.Rows[0][AUTH_USER_NAME] = pobjJobInfo.UserName;
            pdtblJobInfo.Rows[0][USER_PASS_STR] = pobjJobInfo.UserPasswd;
            pdtblJobInfo.Rows[0][USER_DOMAIN_NAME] = pobjJobInfo.DomainName;

            pdtblJobInfo.Rows[0][UTC_CREATION_TIME] = pobjJobInfo.CreationTimeInUTC;
            pdtblJobInfo.Rows[0][UTC_NEXT_RUN_TIME] = pobjJobInfo.NextRunTimeInUTC;
            pdtblJobInfo.Rows[0][UTC_LAST_RUN_TIME] = pobjJobInfo.LastRunTimeInUTC;

            pdtblJobInfo.Rows[0][EMAIL_NOTIFIERS] = pobjJobInfo.EmailAddresses;
            pdtblJobInfo.Rows[0][TASK_STATUS_LAST_RUN] = pobjJobInfo.LastRunStatus;
            pdtblJobInfo.Rows[0][TASK_EXCEPTION_LAST_RUN] = pobjJobInfo.LastRunExceptionMessage;
            
            // The enum is stored as its number and converted to text by the string column. For
            // example, Weekly, the third member, is stored as "2" and turned back by
            // FillJobInfoObj with Convert.ToInt32 and a cast, so reordering CronTriggerType
            // members would change the meaning of XML already saved.
            pdtblJobInfo.Rows[0][TRIGGER_TYPE] = (int)pobjJobInfo.TriggerType;
            pdtblJobInfo.Rows[0][CRON_STRING_QTZ] = pobjJobInfo.CronString;

            pdtblJobInfo.Rows[0][QUERY_TEXT_FOR_RUN] = pobjJobInfo.SqlTextForRun;
            pdtblJobInfo.Rows[0][ISQUERYFILE_WITH_ALF] = pobjJobInfo.IsQueryFileWithAlf;
            pdtblJobInfo.Rows[0][QUERY_EXECUTION_TIME] = pobjJobInfo.QryExecTime;
            pdtblJobInfo.Rows[0][MAX_NO_OF_REC] = pobjJobInfo.MaxNoOfRec;
            pdtblJobInfo.Rows[0][NO_LIMIT_NOOF_REC] = pobjJobInfo.NoLimitOnNoOfRec;

            pdtblJobInfo.Rows[0][EXPECTED_CLIENT_VERSION] = pobjJobInfo.ExpectedClientVersion;

            pdtblJobInfo.Rows[0][CURRENT_UTC_TIME] = pobjJobInfo.CurrentUTCTime;

            pdtblJobInfo.Rows[0][SHARE_POINT_CONN_STR] = pobjJobInfo.SPConnStr;
            pdtblJobInfo.Rows[0][SHARE_POINT_USER_NAME] = pobjJobInfo.SPUserName;
            pdtblJobInfo.Rows[0][SHARE_POINT_USER_DOMAIN] = pobjJobInfo.SPDomainName;

            pdtblJobInfo.Rows[0][SQLSHUTTLE_LOCATION] = pobjJobInfo.SqlShuttleLocation;
            
            pdtblJobInfo.Rows[0][APPLICATION_LANGUAGE] = pobjJobInfo.ApplicationCulture;

            pdtblJobInfo.Rows[0][PRODUCT_NAME] = pobjJobInfo.ProductName;
            pdtblJobInfo.Rows[0][LICENSE_FEATURE] = pobjJobInfo.LicenseFeature;
            pdtblJobInfo.Rows[0][LICENSE_EXPIRYDATE] = pobjJobInfo.LicenseExpiryDateUTC;

            pdtblJobInfo.Rows[0][WRITE_TRACE] = pobjJobInfo.WriteTrace;
            pdtblJobInfo.Rows[0][RUN_TIME_VAR] = pobjJobInfo.RunTimeVar;
            pdtblJobInfo.Rows[0][RUN_REASON] = pobjJobInfo.RunReason;

        }

        /// <summary>
        /// Copies row 0 back into the object; an empty table leaves the object unchanged. String
        /// fields go through ToString, so an empty cell (DBNull) becomes an empty string, while the
        /// Convert calls for dates, numbers and flags throw InvalidCastException on DBNull, so
        /// those elements must be present.
        /// </summary>
        public static void FillJobInfoObj(DataTable pdtblJobInfo, JobInfo pobjJobInfo)
        {
            if (pdtblJobInfo.Rows.Count > 0)
            {
                pobjJobInfo.TaskName = pdtblJobInfo.Rows[0][TASK_NAME].ToString();
                pobjJobInfo.QueryFileName = pdtblJobInfo.Rows[0][QRY_FILE_NAME].ToString();
                pobjJobInfo.SapConnStr = pdtblJobInfo.Rows[0][SAP_CONN_STR].ToString();
                pobjJobInfo.SqlConnStr = pdtblJobInfo.Rows[0][SQL_CONN_STR].ToString();
                pobjJobInfo.UserName = pdtblJobInfo.Rows[0][AUTH_USER_NAME].ToString();
                pobjJobInfo.UserPasswd = pdtblJobInfo.Rows[0][USER_PASS_STR].ToString();
                pobjJobInfo.DomainName = pdtblJobInfo.Rows[0][USER_DOMAIN_NAME].ToString();

                // These columns come back typed from the embedded schema, so Convert.ToDateTime
                // receives DateTime values rather than text to parse.
                pobjJobInfo.CreationTimeInUTC = Convert.ToDateTime(pdtblJobInfo.Rows[0][UTC_CREATION_TIME]);
                pobjJobInfo.NextRunTimeInUTC = Convert.ToDateTime(pdtblJobInfo.Rows[0][UTC_NEXT_RUN_TIME]);
                pobjJobInfo.LastRunTimeInUTC = Convert.ToDateTime(pdtblJobInfo.Rows[0][UTC_LAST_RUN_TIME]);

                pobjJobInfo.EmailAddresses = pdtblJobInfo.Rows[0][EMAIL_NOTIFIERS].ToString();
                pobjJobInfo.LastRunStatus = pdtblJobInfo.Rows[0][TASK_STATUS_LAST_RUN].ToString();
                pobjJobInfo.LastRunExceptionMessage = pdtblJobInfo.Rows[0][TASK_EXCEPTION_LAST_RUN].ToString();

                // Convert.ToInt32 turns the stored text, such as "2", back into a number. The cast
                // does not check the range, so a number outside CronTriggerType is kept as is and
                // then matches no case in JobInfo.GetCronTriggerInfoStruct.
                pobjJobInfo.TriggerType = (JobInfo.CronTriggerType)Convert.ToInt32(pdtblJobInfo.Rows[0][TRIGGER_TYPE]);
                pobjJobInfo.CronString = pdtblJobInfo.Rows[0][CRON_STRING_QTZ].ToString();

                // Assigning through the properties applies their setters, which trim
                // SqlTextForRun, RunTimeVar and RunReason, so leading and trailing whitespace in
                // these values is not kept across a round trip.
                pobjJobInfo.SqlTextForRun = pdtblJobInfo.Rows[0][QUERY_TEXT_FOR_RUN].ToString();
                pobjJobInfo.IsQueryFileWithAlf = Convert.ToBoolean(pdtblJobInfo.Rows[0][ISQUERYFILE_WITH_ALF]);
                pobjJobInfo.QryExecTime = Convert.ToInt32(pdtblJobInfo.Rows[0][QUERY_EXECUTION_TIME]);
                pobjJobInfo.MaxNoOfRec = Convert.ToInt32(pdtblJobInfo.Rows[0][MAX_NO_OF_REC]);
                pobjJobInfo.NoLimitOnNoOfRec = Convert.ToBoolean(pdtblJobInfo.Rows[0][NO_LIMIT_NOOF_REC]);

                pobjJobInfo.ExpectedClientVersion = Convert.ToInt32(pdtblJobInfo.Rows[0][EXPECTED_CLIENT_VERSION]);

                pobjJobInfo.CurrentUTCTime = Convert.ToDateTime(pdtblJobInfo.Rows[0][CURRENT_UTC_TIME]);

                pobjJobInfo.SPConnStr = pdtblJobInfo.Rows[0][SHARE_POINT_CONN_STR].ToString();
                pobjJobInfo.SPUserName = pdtblJobInfo.Rows[0][SHARE_POINT_USER_NAME].ToString();
                pobjJobInfo.SPDomainName = pdtblJobInfo.Rows[0][SHARE_POINT_USER_DOMAIN].ToString();

                pobjJobInfo.SqlShuttleLocation = pdtblJobInfo.Rows[0][SQLSHUTTLE_LOCATION].ToString();

                pobjJobInfo.ApplicationCulture = pdtblJobInfo.Rows[0][APPLICATION_LANGUAGE].ToString();

                pobjJobInfo.ProductName = pdtblJobInfo.Rows[0][PRODUCT_NAME].ToString();
                pobjJobInfo.LicenseFeature = pdtblJobInfo.Rows[0][LICENSE_FEATURE].ToString();
                pobjJobInfo.LicenseExpiryDateUTC = Convert.ToDateTime(pdtblJobInfo.Rows[0][LICENSE_EXPIRYDATE]);

                pobjJobInfo.WriteTrace = Convert.ToBoolean(pdtblJobInfo.Rows[0][WRITE_TRACE]);

                pobjJobInfo.RunTimeVar = pdtblJobInfo.Rows[0][RUN_TIME_VAR].ToString();
                pobjJobInfo.RunReason = pdtblJobInfo.Rows[0][RUN_REASON].ToString();
            }
        }

        #region Read Write Weekday/Month enum Values
        /// <summary>
        /// Builds a comma-separated list in array order; for example, {Monday, Friday} gives
        /// "MON,FRI". Each name is appended with a trailing space, and the final Trim and Replace
        /// turn those spaces into commas. A value outside the seven cases adds nothing, and an
        /// empty array gives an empty string. JobInfo.SetWeeklyCron inserts its "/N" step by
        /// replacing these commas, so the output must keep exactly one comma between names.
        /// </summary>
        public static string ConvertToStringFromDaysOfWeek(DaysOfWeek[] days)
        {
            string str = string.Empty;
            for (int i = 0; i < days.Length; ++i)
            {
                switch (days[i])
                {
                    case DaysOfWeek.Monday:
                        str += "MON ";
                        break;
                    case DaysOfWeek.Tuesday:
                        str += "TUE ";
                        break;
                    case DaysOfWeek.Wednesday:
                        str += "WED ";
                        break;
                    case DaysOfWeek.Thursday:
                        str += "THU ";
                        break;
                    case DaysOfWeek.Friday:
                        str += "FRI ";
                        break;
                    case DaysOfWeek.Saturday:
                        str += "SAT ";
                        break;
                    case DaysOfWeek.Sunday:
                        str += "SUN ";
                    break;
                }
            }
            
            return str.Trim().Replace(" ", ",");
        }

        /// <summary>
        /// The numbers follow the mapping in the comment below, with Sunday as 0. A value that
        /// matches no case is left at 0 and so reads the same as Sunday.
        /// </summary>
        public static int[] ConvertToIntFromDaysOfWeek(DaysOfWeek[] days)
        {
            //Monday - 1, Tuesday - 2, Wednesday - 3, Thursday - 4, Friday - 5, Saturday - 6, Sunday - 0 
            int[] arrDaysInInt = new int[days.Length];
            for (int i = 0; i < days.Length; ++i)
            {
                switch (days[i])
                {
                    case DaysOfWeek.Monday:
                        arrDaysInInt[i] = 1;
                        break;
                    case DaysOfWeek.Tuesday:
                        arrDaysInInt[i] = 2;
                        break;
                    case DaysOfWeek.Wednesday:
                        arrDaysInInt[i] = 3;
                        break;
                    case DaysOfWeek.Thursday:
                        arrDaysInInt[i] = 4;
                        break;
                    case DaysOfWeek.Friday:
                        arrDaysInInt[i] = 5;
                        break;
                    case DaysOfWeek.Saturday:
                        arrDaysInInt[i] = 6;
                        break;
                    case DaysOfWeek.Sunday:
                        arrDaysInInt[i] = 0;
                        break;
                }
            }

            return arrDaysInInt;
        }

        /// <summary>
        /// Uses the same scheme as the weekday version; for example, {January, October} gives
        /// "JAN,OCT". JobInfo places this list in the second space-separated field of both monthly
        /// cron forms, and GetCronTriggerInfoStruct reads it back from that field.
        /// </summary>
        public static string ConvertToStringFromMonthsOfTheYear(MonthsOfTheYear[] mos)
        {
            string str = string.Empty;
            for (int i = 0; i < mos.Length; ++i)
            {                
                switch (mos[i])
                {
                    case MonthsOfTheYear.January:
                        str += "JAN ";
                        break;
                    case MonthsOfTheYear.February:
                        str += "FEB ";
                        break;
                    case MonthsOfTheYear.March:
                        str += "MAR ";
                        break;
                    case MonthsOfTheYear.April:
                        str += "APR ";
                        break;
                    case MonthsOfTheYear.May:
                        str += "MAY ";
                        break;
                    case MonthsOfTheYear.June:
                        str += "JUN ";
                        break;
                    case MonthsOfTheYear.July:
                        str += "JUL ";
                        break;
                    case MonthsOfTheYear.August:
                        str += "AUG ";
                        break;
                    case MonthsOfTheYear.September:
                        str += "SEP ";
                        break;
                    case MonthsOfTheYear.October:
                        str += "OCT ";
                        break;
                    case MonthsOfTheYear.November:
                        str += "NOV ";
                        break;
                    case MonthsOfTheYear.December:
                        str += "DEC ";
                        break;
                }
            }
            
            return str.Trim().Replace(" ", ",");
        }

        /// <summary>
        /// Inverse of ConvertToStringFromMonthsOfTheYear. Tokens are matched exactly, in upper case
        /// and without spaces, so "JAN, OCT" leaves the second entry unmatched. An unmatched token
        /// keeps the enum's default value in its slot, and an empty input yields a one-element
        /// array because Split returns one empty token.
        /// </summary>
        public static MonthsOfTheYear[] GetMonthsOfYearArrFromString(string pstrMonthlyCron)
        {
            //JAN,OCT,DEC
            string[] listMonths = pstrMonthlyCron.Split(',');
            MonthsOfTheYear[] arrVals = new MonthsOfTheYear[listMonths.Length];
            for (int i = 0; i < listMonths.Length; ++i)
            {
                switch (listMonths[i])
                {
                    case "JAN":
                        arrVals[i] = MonthsOfTheYear.January;
                        break;
                    case "FEB":
                        arrVals[i] = MonthsOfTheYear.February;
                        break;
                    case "MAR":
                        arrVals[i] = MonthsOfTheYear.March;
                        break;
                    case "APR":
                        arrVals[i] = MonthsOfTheYear.April;
                        break;
                    case "MAY":
                        arrVals[i] = MonthsOfTheYear.May;
                        break;
                    case "JUN":
                        arrVals[i] = MonthsOfTheYear.June;
                        break;
                    case "JUL":
                        arrVals[i] = MonthsOfTheYear.July;
                        break;
                    case "AUG":
                        arrVals[i] = MonthsOfTheYear.August;
                        break;
                    case "SEP":
                        arrVals[i] = MonthsOfTheYear.September;
                        break;
                    case "OCT":
                        arrVals[i] = MonthsOfTheYear.October;
                        break;
                    case "NOV":
                        arrVals[i] = MonthsOfTheYear.November;
                        break;
                    case "DEC":
                        arrVals[i] = MonthsOfTheYear.December;
                        break;
                    
                }

            }
            return arrVals;
        }

        /// <summary>
        /// Inverse of ConvertToStringFromDaysOfWeek, with the same exact-match rules. For the
        /// weekly form, JobInfo strips the "/N" step first, turning "MON/14,WED/14" into "MON,WED",
        /// because a token such as "MON/14" would match no case.
        /// </summary>
        public static DaysOfWeek[] GetDaysOfWeekArrFromString(string pstrWeeklyCron)
        {
            //"MON,WED,SUN"
            string[] listDays = pstrWeeklyCron.Split(',');
            DaysOfWeek[] arrVals = new DaysOfWeek[listDays.Length];
            for (int i = 0; i < listDays.Length; ++i)
            {
                switch (listDays[i])
                {
                    case "MON":
                        arrVals[i] = DaysOfWeek.Monday;
                        break;
                    case "TUE":
                        arrVals[i] = DaysOfWeek.Tuesday;
                        break;
                    case "WED":
                        arrVals[i] = DaysOfWeek.Wednesday;
                        break;
                    case "THU":
                        arrVals[i] = DaysOfWeek.Thursday;
                        break;
                    case "FRI":
                        arrVals[i] = DaysOfWeek.Friday;
                        break;
                    case "SAT":
                        arrVals[i] = DaysOfWeek.Saturday;
                        break;
                    case "SUN":
                        arrVals[i] = DaysOfWeek.Sunday;
                        break;
                }

            }
            return arrVals;
        }

        #endregion Read Write Weekday/Month enum Values
        /// <summary>
        /// Searches every descendant of elemParent, not only its direct children, and returns the
        /// trimmed text of the first match in document order. A null result means no element has
        /// that tag, while an empty element gives an empty string.
        /// </summary>
        public static string GetFirstElementValue(XmlElement elemParent, string tagName)
        {
            XmlNodeList nodeList = elemParent.GetElementsByTagName(tagName);
                if (nodeList.Count == 0)
                {
                    return null;
                }
                XmlElement elem = (XmlElement)nodeList.Item(0);
                string strVal = elem.InnerText.Trim();

            return strVal;
        
        }
    }    
}
