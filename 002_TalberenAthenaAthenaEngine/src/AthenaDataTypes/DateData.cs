/*
 * Handles a date operand in three forms: a raw eight-digit yyyyMMdd string used for queries, a
 * formatted string the user sees and types, and a date-constant expression evaluated through
 * DateConstantManipulator. ApplicationOptions decides which formatted layout applies. With
 * regional settings the OS culture's short date is used; otherwise the input layout is inferred
 * from separator positions by GetAppOptDateCulture, and output uses the configured DD/MM/YYYY
 * pattern. SetValue decides which form is stored, and GetRunnableValue later returns the stored
 * raw value or evaluates the constant. Several conversions temporarily swap the thread culture and
 * then put it back.
 */
using System;
using System.Globalization;
using System.Threading;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{    
    public class DateData : BaseDataType
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DateData));

        /// <summary>
        /// Built by SetValue or InitializeDateConstantObject; GetRunnableValue dereferences it for
        /// any value type other than UserDefined and FileValue, so one of those two must run first.
        /// </summary>
        DateConstantManipulator mobjDateConstant = null;
        /// <summary>
        /// Left null by the parameterless constructor; GetRunnableValue reads its FieldSize for
        /// user-defined and file values.
        /// </summary>
        FieldInfo mobjFieldInfo = null;
        /// <summary>
        /// Order matters: each index is tied to one separator position tested in
        /// GetAppOptDateCulture, e.g. index 0 belongs to a '.' last found at position 5.
        /// </summary>
        string[] _astrAppOptDateFormats = { "dd.MM.yyyy", "yyyy.MM.dd", "yyyy/MM/dd", "MM/dd/yyyy", "yyyy-MM-dd", "MM-dd-yyyy" };

        /// <summary>
        /// Constructor
        /// </summary>
        public DateData()
        {
        }

        public DateData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
        }

        /// <summary>
        /// Returns the date format currently in use (regional or application option)
        /// </summary>
        public static string DateFormat
        {
            get
            {
                return GetCurrentDateFormat();
            }
        }

        #region Implementation of abstract methods

            /// <summary>
            /// Converts formatted date time to raw date time
            /// </summary>
            /// <example>
            /// 20/11/2009 to 20091120
            /// </example>
            /// <param name="pstrFormattedValue">The formatted date time</param>
            /// <returns>The raw date time</returns>
            public override string ConvertFormattedToRaw(string pstrFormattedValue)
            {
                // All-zero dates in any of the supported layouts are passed through unchanged, so
                // ValidateData counts them as valid without parsing them.
                if (pstrFormattedValue == "00000000" || pstrFormattedValue == "0000-00-00" || pstrFormattedValue == "00-00-0000" ||
                    pstrFormattedValue == "00/00/0000" || pstrFormattedValue == "0000/00/00" || pstrFormattedValue == "0000.00.00" ||
                    pstrFormattedValue == "00.00.0000")
                {
                    return pstrFormattedValue;
                }
                if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings) 
                {                
                    // The layout is guessed from where the last separator sits; for empty input no
                    // culture is looked up at all.
                    CultureInfo applicationOptionsViewsCulture = string.IsNullOrEmpty(pstrFormattedValue) ? null : GetAppOptDateCulture(pstrFormattedValue);

                    if (!string.IsNullOrEmpty(pstrFormattedValue))
                    {
                        if (applicationOptionsViewsCulture != null)
                        {
                            try
                            {
                                // Parses with the chosen culture's overridden short date pattern,
                                // so "20.11.2009" read as dd.MM.yyyy gives day 20, month 11 and
                                // year 2009, returned as "20091120".
                                DateTime dt = Convert.ToDateTime(pstrFormattedValue, applicationOptionsViewsCulture);

                                string strDay = dt.Day.ToString();
                                string strMonth = dt.Month.ToString();
                                string strYear = dt.Year.ToString();

                                SetDayAndMonth(ref strDay, ref strMonth);
                                SetYear(ref strYear);

                                return strYear + strMonth + strDay;
                            }
                            catch (Exception ex)
                            {
                                _log.Error(string.Format("Error in converting formatted data {0} to raw format : ", pstrFormattedValue), ex);
                                // Unparsable text, an unrecognised layout and empty input all end
                                // in an empty string, which ValidateData reads as invalid.
                                return string.Empty;
                            }
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    CultureInfo previousCulture = Thread.CurrentThread.CurrentCulture;
                    try
                    {
                        //Changes made to fix the US Date overflow issue
                        Thread.CurrentThread.CurrentCulture = OSCulture;
                        // Convert.ToDateTime without a provider parses with the current thread
                        // culture, which is why OSCulture is installed just above.
                        DateTime toBeReturned = Convert.ToDateTime(pstrFormattedValue);
                        //End Changes
                        
                        string _strUserCultureStr = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
                        // The thread culture is then set from the default language option; the
                        // earlier culture is put back when this branch finishes.
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(_strUserCultureStr);                        
                        string strDay = toBeReturned.Day.ToString();
                        string strMonth = toBeReturned.Month.ToString();
                        string strYear = toBeReturned.Year.ToString();

                        SetDayAndMonth(ref strDay, ref strMonth);
                        SetYear(ref strYear);

                        return strYear + strMonth + strDay;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(string.Format("Error in converting formatted data {0} to raw format : ", pstrFormattedValue), ex);
                        return string.Empty;
                    }
                    finally
                    {
                        // Restores the caller's culture on every exit path, including the catch
                        // branch.
                        Thread.CurrentThread.CurrentCulture = previousCulture;
                    }
                    
                }
            }

            /// <summary>
            /// Converts raw date time to formatted  date time
            /// </summary>
            /// <example>
            /// 20090623 to 23-06-2009
            /// </example>
            /// <param name="pstrDateTime">The raw date time</param>
            /// <returns></returns>
            public override string ConvertRawToFormatted(string pstrDateTime)
            {            
                try
                {
                    // The fixed positions assume a yyyyMMdd string; shorter or non-numeric input
                    // throws, and the catch below returns it unchanged.
                    string _strDate = pstrDateTime.Substring(6, 2);
                    string _strMonth = pstrDateTime.Substring(4, 2);
                    string _strYear = pstrDateTime.Substring(0, 4);
                    string _daytToReturn = null;
                    // Building the DateTime also rejects impossible dates such as month 13, which
                    // likewise returns the raw text unchanged, even in the branch that later uses
                    // only the substrings.
                    DateTime dtStandardDate = new DateTime(Convert.ToInt32(_strYear), Convert.ToInt32(_strMonth), Convert.ToInt32(_strDate), 0, 0, 0);
                    //Check out the regional settings
                    if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                    {                    
                        // Tokens are replaced case-sensitively, so the configured format must use
                        // DD, MM and YYYY; e.g. "DD.MM.YYYY" with 20090623 gives "23.06.2009".
                        _daytToReturn = GetCurrentDateFormat();
                        _daytToReturn = _daytToReturn.Replace("DD", _strDate);
                        _daytToReturn = _daytToReturn.Replace("MM", _strMonth);
                        _daytToReturn = _daytToReturn.Replace("YYYY", _strYear);

                        return _daytToReturn;
                    }
                    else
                    {
                        //Save current user UI culture info
                        CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;

                        //Changes made to fix the US Date overflow issue
                        Thread.CurrentThread.CurrentCulture = OSCulture;                                      
                        // ToShortDateString formats with the current thread culture, so OSCulture
                        // decides the layout here.
                        _daytToReturn = dtStandardDate.Date.ToShortDateString();
                    
                        //Reset the user's UI culture info
                        Thread.CurrentThread.CurrentCulture = currentCulture;
                        //End Changes

                        return _daytToReturn;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Error in converting raw data {0} to formatted data : ", pstrDateTime), ex);
                    return pstrDateTime;
                }   
            }

            /// <summary>
            /// For user-defined values the stored raw date is converted to the display layout;
            /// other value types, such as constant expressions, are left to the base
            /// implementation.
            /// </summary>
            public override string GetUserDisplayableValue()
            {
                switch (ValueType)
                {
                    case DataValueType.UserDefined:
                        //Return Formatted value only
                        string _strFormattedValue = ConvertRawToFormatted(Value);
                        
                        // this has been done to handle the wrongly formatted date exports present from old Athena Vs.
                        if (_strFormattedValue.Length == 0)
                            return Value;
                        else
                            return _strFormattedValue;
                    
                    default:
                        return base.GetUserDisplayableValue();
                }
            }

            /// <summary>
            /// Sets the value of object
            /// </summary>
            /// <param name="pstrValueToSet">Value to be set</param>
            /// <param name="penumConditionValueType">Type of Value</param>
            /// <returns>True if Valid else false</returns>
            public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
            {
                // ValueType is recorded before validation, so it changes even when false is
                // returned.
                ValueType = penumConditionValueType;

                switch (penumConditionValueType)
                {
                    case DataValueType.UserDefined:                        
                        string _strResult = string.Empty;
                        if (ValidateData(pstrValueToSet, ref _strResult))
                        {
                            Value = _strResult;
                            return true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(pstrValueToSet))
                            {
                                Value = string.Empty;
                                return true;
                            }
                            else    return false;
                        }
                    case DataValueType.FileValue:
                        Value = pstrValueToSet;
                        return true;
                    default:
                        // Any other value type is taken as a constant expression. It is parsed
                        // now, so an unknown constant name throws from here, while Value keeps the
                        // expression text.
                        mobjDateConstant = new DateConstantManipulator(pstrValueToSet);
                        Value = pstrValueToSet;
                        return true;
                }
            }
            
            /// <summary>
            /// Validates input date should be in specified format (Current Culture Date Format)
            /// </summary>
            /// <param name="pstrDataToValidate">Date to be validated</param>
            /// <param name="pstrResult">Out ConvertFormattedToRaw result</param>
            /// <returns>True if valid else False</returns>
            public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
            {
                // A non-empty conversion result means the input parsed or was an all-zero date;
                // the raw yyyyMMdd form is returned through pstrResult.
                pstrResult = ConvertFormattedToRaw(pstrDataToValidate);
                if (pstrResult.Length > 0)
                    return true;
                else return false;
            }

            public override string GetRunnableValue(bool pblnAddQuotes)
            {
                switch (ValueType)
                {
                    case DataValueType.UserDefined:
                    case DataValueType.FileValue:
                        return GetActualValue(mobjFieldInfo.FieldSize, false , pblnAddQuotes);
                    default:
                        // Constants are evaluated on every call against today's date, so the same
                        // condition yields different runnable values on different days.
                        if (pblnAddQuotes)
                            return BaseDataType.AddQuotesToValue(mobjDateConstant.ConvertConstExpToValue());
                        else
                            return mobjDateConstant.ConvertConstExpToValue();
                }
            }
            
            public override string GetUserDisplayableValueWithQuotes()
            {
                return BaseDataType.AddQuotesToValue(GetUserDisplayableValue());
            }
        #endregion

        /// <summary>
        /// Parses a yyyyMMdd string into a DateTime at midnight without consulting any culture.
        /// Malformed input is logged and DateTime.MinValue is returned, so callers can test for
        /// that value.
        /// </summary>
        public static DateTime ConvertRawToRegionalAsDate(string pstrDateTime)
        {
            DateTime _localdt = DateTime.MinValue;
            //Check out the regional settings
            try
            {
                _localdt = new DateTime(
                    Convert.ToInt32(pstrDateTime.Substring(0, 4)),
                    Convert.ToInt32(pstrDateTime.Substring(4, 2)),
                    Convert.ToInt32(pstrDateTime.Substring(6, 2)), 0, 0, 0
                    );
                return _localdt;
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Error in converting raw data {0} to Regional date format : ", pstrDateTime), ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Parses with the current thread culture, then writes the padded parts into the DD, MM and
        /// YYYY tokens of the current date format; parse errors are not caught here and reach the
        /// caller.
        /// </summary>
        public static string ConvertRegionalToAppOptDate(string pstrDateTime)
        {
            DateTime dt = DateTime.MinValue;
            
            dt = Convert.ToDateTime(pstrDateTime);
            string strDay, strMonth, strYear;
                                    
            strDay = dt.Day.ToString();
            strMonth = dt.Month.ToString();
            strYear = dt.Year.ToString();

            string _dtFormat = GetCurrentDateFormat();

            SetDayAndMonth(ref strDay, ref strMonth);
            SetYear(ref strYear);

            _dtFormat = _dtFormat.Replace("DD", strDay);
            _dtFormat = _dtFormat.Replace("MM", strMonth);
            _dtFormat = _dtFormat.Replace("YYYY", strYear);

            return _dtFormat;
        }

        /// <summary>
        /// Infers the layout from the index of the last '.', '/' or '-', which requires a two-digit
        /// day and month. At index 5 the year comes last ("11/20/2009" is MM/dd/yyyy), and at index
        /// 7 it comes first ("2009-11-20" is yyyy-MM-dd). Each culture serves only as a base whose
        /// short date pattern is replaced. Any other position, such as "1.2.2009" with its last dot
        /// at 3, yields null.
        /// </summary>
        public CultureInfo GetAppOptDateCulture(string pstrCondition)
        {
            CultureInfo applicationOptionsViewsCulture = null;

            if (pstrCondition.LastIndexOf(".") == 5)
            {
                applicationOptionsViewsCulture = new CultureInfo("de-DE");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[0];
            }
            else if (pstrCondition.LastIndexOf(".") == 7)
            {
                applicationOptionsViewsCulture = new CultureInfo("pt-BR");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[1];
            }
            else if (pstrCondition.LastIndexOf("/") == 7)
            {
                applicationOptionsViewsCulture = new CultureInfo("en-AU");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[2];
            }
            else if (pstrCondition.LastIndexOf("/") == 5)
            {
                applicationOptionsViewsCulture = new CultureInfo("en-ZW");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[3];
            }
            else if (pstrCondition.LastIndexOf("-") == 7)
            {
                applicationOptionsViewsCulture = new CultureInfo("fr-FR");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[4];
            }
            else if (pstrCondition.LastIndexOf("-") == 5)
            {
                applicationOptionsViewsCulture = new CultureInfo("es-SV");
                applicationOptionsViewsCulture.DateTimeFormat.ShortDatePattern = _astrAppOptDateFormats[5];
            }

            return applicationOptionsViewsCulture;
        }

        /// <summary>
        /// Unlike ConvertFormattedToRaw, an unrecognised layout returns the input unchanged rather
        /// than empty, and parse errors are not caught.
        /// </summary>
        public string ConvertAppOptionsDateToRAWDate(string pstrAppOptionsDate)
        {
            CultureInfo applicationOptionsViewsCulture = GetAppOptDateCulture(pstrAppOptionsDate);

            if (!string.IsNullOrEmpty(pstrAppOptionsDate))
            {
                if (applicationOptionsViewsCulture != null)
                {
                    DateTime dt = Convert.ToDateTime(pstrAppOptionsDate, applicationOptionsViewsCulture);

                    string strDay = dt.Day.ToString();
                    string strMonth = dt.Month.ToString();
                    string strYear = dt.Year.ToString();

                    SetDayAndMonth(ref strDay, ref strMonth);
                    SetYear(ref strYear);

                    return strYear + strMonth + strDay;
                }
                else
                {
                    return pstrAppOptionsDate;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        public void InitializeDateConstantObject()
        {
            // Uses the same token-count rule as DateConstantManipulator: a Value of 1 or 3
            // space-separated tokens gets a new manipulator, and any other shape leaves the
            // current one in place.
            string[] _strsplitText = this.Value.Split(' ');
            if (_strsplitText.Length == 1 || _strsplitText.Length == 3)
            {
                // The first token of Value must be a DateConstants name; otherwise Enum.Parse
                // throws.
                object _objResult = Enum.Parse(typeof(DateConstants), _strsplitText[0]);
                if (_objResult != null)
                {
                    mobjDateConstant = new DateConstantManipulator(this.Value);
                }
            }
        }

        /// <summary>
        /// Same padding rule as in DateConstantManipulator: a one-digit day and a one-digit month
        /// each gain a leading zero.
        /// </summary>
        private static void SetDayAndMonth(ref string pstrDay, ref string pstrMonth)
        {
            if (pstrDay.Length == 1)
            {
                pstrDay = "0" + pstrDay;
                if (pstrMonth.Length == 1)
                    pstrMonth = "0" + pstrMonth;
            }
            else if (pstrMonth.Length == 1)
            {
                pstrMonth = "0" + pstrMonth;
            }
        }

        /// <summary>
        /// Left-pads the year to four digits, e.g. "987" becomes "0987"; years of four or more
        /// digits are left as they are.
        /// </summary>
        private static void SetYear(ref string pstrYear)
        {
            int intYearLength = pstrYear.Trim().Length;

            if (intYearLength <= 4)
            {
                for (int i = 0; i < (4 - intYearLength); i++)
                {
                    pstrYear = "0" + pstrYear;
                }
            }            
        }

        /// <summary>
        /// This should only be called to replace DD MM and YYYY from the current dateformat.
        /// </summary>
        /// <returns></returns>
        private static string GetCurrentDateFormat()
        {
            //Check out the regional settings
            if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                return System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            else
                return ApplicationOptions.Instance.SAPDefault.DateFormat;
        }

    }
}
