/*
 * Converts values between the raw forms exchanged with SAP and their display forms. Raw numbers
 * use '.' for decimals and may carry a trailing minus, raw dates are yyyyMMdd and raw times are
 * hhmmss. Each conversion first reads the UseRegionalSettings option. When it is off, separators
 * and date layout come from the application's NumberFormat and DateFormat options; when it is on,
 * they come from OSCulture or the thread culture. Criteria dates arrive wrapped in quote-and-hash
 * markers; the markers are stripped, GetDateValueCulture infers the layout from separator
 * positions, and the date is parsed and written back out. The class holds one writable static
 * field, behind OSCulture, shared by all callers; one date method briefly swaps the thread culture
 * and restores it.
 */
using System;
using System.Globalization;
using System.Threading;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// Class Containing all methods to format the data received from SAP
    /// </summary>
    public class DataFormatting
    {
        /// <summary>
        /// Shared logger; the date conversions write caught parse failures here before returning
        /// their fallback value.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DataFormatting));

        //  To display culture specific date
        static CultureInfo _mOSCulture;
        /// <summary>
        /// OS culture set by Desktop / WSI Core
        /// </summary>
        public static CultureInfo OSCulture
        {
            // Returns the assigned culture when one was set, otherwise the calling thread's
            // current culture at the moment of the read, so assigning null restores that fallback.
            // The value sits in a static field, so a set affects every later regional conversion
            // on every thread.
            get
            {
                if (_mOSCulture != null)
                {
                    return _mOSCulture;
                }
                return CultureInfo.CurrentCulture;
            }
            set
            {
                _mOSCulture = value;
            }
        }   

        #region Number Formatting Methods

        /// <summary>
        /// Converts the number received from SAP to the number as per the options set.
        /// </summary>
        /// <param name="pstrRawDataValue">The raw data number.</param>
        /// <param name="pblnDisplayMinusInFront">if set to <c>true</c> [PBLN display minus in front].</param>
        /// <returns></returns>
        public static string ConvertRawToFormatted(string pstrRawDataValue, bool pblnDisplayMinusInFront)
        {
            // Trim runs before the empty check, so whitespace-only input returns an empty string;
            // a null argument throws here instead.
            pstrRawDataValue = pstrRawDataValue.Trim();
            string strDecimalSeprator = string.Empty;
            string strThousandSeperator = string.Empty;

            //  To display culture specific numbers
            if (string.IsNullOrEmpty(pstrRawDataValue) == false)
            {
                // The option is read on every call, so a change applies to the next conversion.
                // When regional settings are off, separators come from the application's
                // number-format option; when on, from OSCulture further below.
                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings == false)
                {
                    // Both outputs stay empty for a number-format value the helper does not
                    // handle, which lands in the pass-through branch that follows.
                    GetThousandDecimalSeprator(out strDecimalSeprator, out strThousandSeperator);

                    // An empty thousand separator comes from None_Decimal or an unhandled number
                    // format; here the raw '.' is kept as the decimal mark and only a trailing
                    // minus may move, e.g. "250.75-" with minus in front becomes "-250.75".
                    if (string.IsNullOrEmpty(strThousandSeperator))
                    {
                        if (pblnDisplayMinusInFront)
                        {
                            if (pstrRawDataValue.EndsWith("-"))
                            {
                                return "-" + pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                            }
                            else
                            {
                                return pstrRawDataValue;
                            }
                        }
                        else
                        {
                            return pstrRawDataValue;
                        }
                    }
                    else
                    {
                        // Every number-format case that sets a thousand separator also sets a
                        // decimal separator, so both are present when this call is reached.
                        return GetRawToFormattedValue(strDecimalSeprator, strThousandSeperator, pstrRawDataValue, pblnDisplayMinusInFront);
                    }

                }
                else
                {

                    // Regional path: the four branches below cover each combination of empty and
                    // non-empty OS separators.
                    strDecimalSeprator = OSCulture.NumberFormat.NumberDecimalSeparator;
                    strThousandSeperator = OSCulture.NumberFormat.NumberGroupSeparator;
                    string strOnlyValue = string.Empty;
                    // With neither separator defined the '.' is removed altogether, so "12.50-"
                    // with the minus moved to the front yields "-1250".
                    if (string.IsNullOrEmpty(strThousandSeperator) && string.IsNullOrEmpty(strDecimalSeprator))
                    {
                        if (pblnDisplayMinusInFront)
                        {
                            if (pstrRawDataValue.EndsWith("-"))
                            {
                                strOnlyValue = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                                return "-" + strOnlyValue.Replace(".", string.Empty);
                            }
                            else
                            {
                                return pstrRawDataValue.Replace(".", string.Empty);
                            }
                        }
                        else
                        {
                            return pstrRawDataValue.Replace(".", string.Empty);
                        }
                    }
                    else if (string.IsNullOrEmpty(strThousandSeperator) && !string.IsNullOrEmpty(strDecimalSeprator))
                    {
                        // Only a decimal separator is defined: the '.' is swapped for it and no
                        // grouping is applied, e.g. with "," the value "1234.5-" becomes "-1234,5"
                        // when moved. When the flag is off the trailing '-' stays where the raw
                        // value had it.
                        if (pblnDisplayMinusInFront)
                        {
                            if (pstrRawDataValue.EndsWith("-"))
                            {
                                strOnlyValue = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                                return "-" + strOnlyValue.Replace(".", strDecimalSeprator);
                            }
                            else
                            {
                                return pstrRawDataValue.Replace(".", strDecimalSeprator);
                            }
                        }
                        else
                        {
                            return pstrRawDataValue.Replace(".", strDecimalSeprator);
                        }
                    }
                    else if (!string.IsNullOrEmpty(strThousandSeperator) && string.IsNullOrEmpty(strDecimalSeprator))
                    {
                        // Only a group separator is defined: the trailing minus is stripped and
                        // remembered first, so FormatThousandSeprator sees digits only; it is
                        // re-attached in front or behind according to the flag.
                        bool blnMinusSignFound = false;
                        if (pstrRawDataValue.EndsWith("-"))
                        {
                            strOnlyValue = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                            blnMinusSignFound = true;
                        }
                        else
                        {
                            strOnlyValue = pstrRawDataValue;
                            blnMinusSignFound = false;
                        }

                        int intDecimalIndex = strOnlyValue.IndexOf(".");
                        string strDecimalAfter = string.Empty;
                        string strBeforeDecimal = string.Empty;
                        if (intDecimalIndex != -1)
                        {
                            strBeforeDecimal = strOnlyValue.Substring(0, intDecimalIndex);
                            strDecimalAfter = strOnlyValue.Substring(intDecimalIndex + 1);
                            if (pblnDisplayMinusInFront)
                            {
                                if (blnMinusSignFound)
                                {
                                    return "-" + FormatThousandSeprator(strBeforeDecimal, strThousandSeperator) + strDecimalAfter;
                                }
                                else
                                {
                                    return FormatThousandSeprator(strBeforeDecimal, strThousandSeperator) + strDecimalAfter;
                                }
                            }
                            else
                            {
                                if (blnMinusSignFound)
                                {
                                    return FormatThousandSeprator(strBeforeDecimal, strThousandSeperator) + strDecimalAfter + "-";
                                }
                                else
                                {
                                    return FormatThousandSeprator(strBeforeDecimal, strThousandSeperator) + strDecimalAfter;
                                }
                            }
                        }
                        else
                        {
                            // Without a '.', the whole value is grouped, e.g. "1234567" with ","
                            // gives "1,234,567", and the remembered minus is placed according to
                            // the flag.
                            if (pblnDisplayMinusInFront)
                            {
                                if (blnMinusSignFound)
                                {
                                    return "-" + FormatThousandSeprator(strOnlyValue, strThousandSeperator);
                                }
                                else
                                {
                                    return FormatThousandSeprator(strOnlyValue, strThousandSeperator);
                                }
                            }
                            else
                            {
                                if (blnMinusSignFound)
                                {
                                    return FormatThousandSeprator(strOnlyValue, strThousandSeperator) + "-";
                                }
                                else
                                {
                                    return FormatThousandSeprator(strOnlyValue, strThousandSeperator);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Both OS separators are defined, so the shared formatter splits at the
                        // '.', groups the integer part and replaces the decimal mark.
                        return GetRawToFormattedValue(strDecimalSeprator, strThousandSeperator, pstrRawDataValue, pblnDisplayMinusInFront);
                    }
                }
            }
            else
            {
                // Reached for empty or whitespace-only input.
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts the formatted number to CL or System function.
        /// </summary>
        /// <param name="pstrFormattedValue">The PSTR formatted value.</param>
        /// <returns></returns>
        public static string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            string strDecimalSeprator = string.Empty;
            string strThousandSeperator = string.Empty;
            // Only null or empty input gets the empty-string result; unlike ConvertRawToFormatted,
            // the value is not trimmed first.
            if (string.IsNullOrEmpty(pstrFormattedValue) == false)
            {
                // Ex - 123,456,789.345
                //  WILL BE CHANGED INTO 123456789.345

                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings == false)
                {
                    GetThousandDecimalSeprator(out strDecimalSeprator, out strThousandSeperator);

                    // With no thousand separator the value is returned as typed, including
                    // whatever decimal mark it already uses.
                    if (string.IsNullOrEmpty(strThousandSeperator))
                    {
                        return pstrFormattedValue;
                    }
                    else
                    {
                        // GetFormattedToRawValue removes the group separator before converting the
                        // decimal mark, so under Decimal_Comma "1.234.567,89" becomes
                        // "1234567.89".
                        return GetFormattedToRawValue(strDecimalSeprator, strThousandSeperator, pstrFormattedValue);
                    }

                }
                else
                {
                    // The regional path always goes through GetFormattedToRawValue, using the
                    // separators of OSCulture.
                    strDecimalSeprator = OSCulture.NumberFormat.NumberDecimalSeparator;
                    strThousandSeperator = OSCulture.NumberFormat.NumberGroupSeparator;
                    return GetFormattedToRawValue(strDecimalSeprator, strThousandSeperator, pstrFormattedValue);
                }

            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the type of the result data format SAP_ sorting.
        /// </summary>
        /// <param name="pstrFieldSAPType">Type of the PSTR field SAP.</param>
        /// <returns></returns>
        public static ResultDataFormat GetResultDataFormat_SapType_Sorting(string pstrFieldSAPType)
        {
            // Matching is case-insensitive through ToUpper, and a null type throws. This mapping
            // differs from GetResultDataFormat_SapType only for FLTP, which returns Double here
            // and Number there.
            switch (pstrFieldSAPType.ToUpper())
            {
                // ABAP
                case "INT2":
                case "PREC":
                case "ACCP":
                case "INT4":
                case "INT1":
                case "CURR":
                case "DEC":
                case "QUAN":
                // RFC
                case "I":
                case "P":
                case "F":
                    return ResultDataFormat.Number;

                // ABAP
                case "FLTP":
                    return ResultDataFormat.Double;

                // ABAP
                case "CHAR":
                case "CLNT":
                case "CUKY":
                case "LANG":
                case "LCHR":
                case "RAW":
                case "RAWSTRING":
                case "SSTRING":
                case "STRING":
                case "VARC":
                case "UNIT":
                case "LRAW":
                case "NUMC":
                // RFC
                case "C":
                case "X":
                case "N":
                    // Character, code and NUMC fields are all classed as text, so this mapping
                    // does not treat NUMC digit strings as numbers.
                    return ResultDataFormat.None;

                // ABAP
                case "TIMS":
                // RFC
                case "T":
                    return ResultDataFormat.Time;

                // ABAP
                case "DATS":
                // RFC
                case "D":
                    return ResultDataFormat.Date;
                // Any unrecognised type, including an empty string, falls back to None, the same
                // result as a text field.
                default:
                    return ResultDataFormat.None;
            }
        }

        /// <summary>
        /// Gets the type of the result data format SAP_.
        /// </summary>
        /// <param name="pstrFieldSAPType">Type of the PSTR field SAP.</param>
        /// <returns></returns>
        public static ResultDataFormat GetResultDataFormat_SapType(string pstrFieldSAPType)
        {
            // Same case-insensitive mapping as the sorting variant, except that FLTP is grouped
            // with the other numeric types as Number.
            switch (pstrFieldSAPType.ToUpper())
            {
                // ABAP
                case "INT2":
                case "PREC":
                case "ACCP":
                case "INT4":
                case "INT1":
                case "CURR":
                case "DEC":
                case "QUAN":
                case "FLTP":
                // RFC
                case "I":
                case "P":
                case "F":
                    return ResultDataFormat.Number;

                // ABAP
                case "CHAR":
                case "CLNT":
                case "CUKY":
                case "LANG":
                case "LCHR":
                case "RAW":
                case "RAWSTRING":
                case "SSTRING":
                case "STRING":
                case "VARC":
                case "UNIT":
                case "LRAW":
                case "NUMC":
                // RFC
                case "C":
                case "X":
                case "N":
                    return ResultDataFormat.None;

                // ABAP
                case "TIMS":
                // RFC
                case "T":
                    return ResultDataFormat.Time;

                // ABAP
                case "DATS":
                // RFC
                case "D":
                    return ResultDataFormat.Date;
                default:
                    return ResultDataFormat.None;
            }
        }

        /// <summary>
        /// Gets the type of the result data format. _ dot net.
        /// </summary>
        /// <param name="pstrFieldDotNetType">Type of the PSTR field dot net.</param>
        /// <returns></returns>
        public static ResultDataFormat GetResultDataFormat_DotNet(string pstrFieldDotNetType)
        {
            // Matching is exact and case-sensitive on the type name, so "double" or "DateTime"
            // fall through to the default None.
            switch (pstrFieldDotNetType)
            {
                case "Double":
                case "Int16":
                case "Int32":
                case "Int64":
                case "Decimal":
                case "Byte":
                    return ResultDataFormat.Number;
                case "Date":
                    return ResultDataFormat.Date;
                case "String":
                    return ResultDataFormat.None;
                case "Time":
                    return ResultDataFormat.Time;
                default:
                    return ResultDataFormat.None;
            }
        }

        #endregion
	
        #region Date Formatting Methods

        /// <summary>
        /// Converts the raw format date to formatted date based on Regional Settings and Selected Culture
        /// </summary>
        /// <param name="pstrDateTime">The PSTR date time.</param>
        /// <param name="pstrDateFormat">The PSTR date format.</param>
        /// <returns></returns>
        public static string ConvertRAWToFormattedDate(string pstrDateTime, string pstrDateFormat)
        {
            // Expects at least eight characters in yyyyMMdd order, e.g. "20040301". Short input,
            // non-digits or an impossible date such as "20040231" throw inside the try, and after
            // logging the method returns an empty string.
            try
            {
                // Ex : formatted data valeu in raw format 20040301
                // Day
                string strDay = pstrDateTime.Substring(6, 2);
                // Month
                string strMonth = pstrDateTime.Substring(4, 2);
                // Year
                string strYear = pstrDateTime.Substring(0, 4);

                // Building the DateTime validates the parts even on the options path, although
                // that path only uses the substrings.
                DateTime dtDateTime = new DateTime(Convert.ToInt32(strYear), Convert.ToInt32(strMonth), Convert.ToInt32(strDay), 0, 0, 0);

                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings == false)
                {
                    // Tokens are replaced in DD, MM, YYYY order with the raw two- and four-digit
                    // substrings, so "DD.MM.YYYY" with "20040301" gives "01.03.2004". A format
                    // lacking a token simply omits that part.
                    pstrDateFormat = pstrDateFormat.Replace("DD", strDay);
                    pstrDateFormat = pstrDateFormat.Replace("MM", strMonth);
                    pstrDateFormat = pstrDateFormat.Replace("YYYY", strYear);
                    return pstrDateFormat;
                }
                else
                {
                    // ToShortDateString uses the thread's current culture, so the thread is
                    // switched to OSCulture for that one call and then switched back, leaving the
                    // caller's culture as it was.
                    CultureInfo currentFormat = Thread.CurrentThread.CurrentCulture;

                    Thread.CurrentThread.CurrentCulture = OSCulture;

                    //  To display culture specific date
                    string strFormattedDate = dtDateTime.Date.ToShortDateString();

                    Thread.CurrentThread.CurrentCulture = currentFormat;

                    return strFormattedDate;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in coverting a date in raw format {0} to specific format : ", pstrDateTime), ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts the Regional date to Formatted date as specified in the Options
        /// </summary>
        /// <param name="pstrDateTime">The PSTR date time.</param>
        /// <param name="pstrDateFormat">The PSTR date format.</param>
        /// <returns></returns>
        public static string ConvertREGIONALToAppOptionsDate(string pstrDateTime, string pstrDateFormat)
        {
            DateTime dtDate = DateTime.MinValue;

            // Parses with the thread's current culture; there is no try, so an unparseable string
            // throws FormatException to the caller.
            dtDate = Convert.ToDateTime(pstrDateTime);

            string strDay;
            string strMonth;
            string strYear;

            strDay = dtDate.Day.ToString();
            strMonth = dtDate.Month.ToString();
            strYear = dtDate.Year.ToString();

            // Converting the integers to text gives unpadded parts such as "5" and "3". Padding
            // makes them match the two- and four-digit tokens, so 5 March 2004 with "DD.MM.YYYY"
            // gives "05.03.2004".
            SetDayAndMonth(ref strDay, ref strMonth);
            SetYear(ref strYear);

            pstrDateFormat = pstrDateFormat.Replace("DD", strDay);
            pstrDateFormat = pstrDateFormat.Replace("MM", strMonth);
            pstrDateFormat = pstrDateFormat.Replace("YYYY", strYear);

            return pstrDateFormat;
        }

        /// <summary>
        /// Converts the Regional date to Raw format as required by SAP
        /// </summary>
        /// <param name="pstrRegionalDate">The Regional date value.</param>
        /// <returns></returns>
        public static string ConvertREGIONALToRAWDate(string pstrRegionalDate)
        {
            DateTime dtDate;
            string strDay;
            string strMonth;
            string strYear;

            try
            {
                // Parsed with the thread's current culture, so the same text can yield a different
                // day and month under another culture.
                dtDate = Convert.ToDateTime(pstrRegionalDate);

                strDay = dtDate.Day.ToString();
                strMonth = dtDate.Month.ToString();
                strYear = dtDate.Year.ToString();

                SetDayAndMonth(ref strDay, ref strMonth);
                SetYear(ref strYear);

                // Concatenating year, month and day gives the eight-digit raw form, e.g. 1 March
                // 2004 becomes "20040301".
                return strYear + strMonth + strDay;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in converting a date in regional format {0} to raw format : ", pstrRegionalDate), ex);
                // On any failure the input text is passed back unchanged rather than an empty
                // string.
                return pstrRegionalDate;
            }
        }

        /// <summary>
        /// Converts the raw data format receieved from SAP in to a DateTime in regional format
        /// </summary>
        /// <param name="pstrDateTime">The PSTR date time.</param>
        /// <returns></returns>
        public static DateTime ConvertRAWToREGIONALDate(string pstrDateTime)
        {
            DateTime dtDateTime = DateTime.MinValue;

            try
            {
                // Year
                // Month
                // Day
                dtDateTime = new DateTime(Convert.ToInt32(pstrDateTime.Substring(0, 4)), Convert.ToInt32(pstrDateTime.Substring(4, 2)), Convert.ToInt32(pstrDateTime.Substring(6, 2)), 0, 0, 0);
                return dtDateTime;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in converting a date in raw format {0} to Regional format :", pstrDateTime), ex);
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Converts the raw format date to Regional date if the Use regional settings option is set from Options
        /// </summary>
        /// <param name="pstrDateTime">The raw format date.</param>
        /// <returns>Regional Date</returns>
        public static string ConvertRAWToREGIONALDateString(string pstrDateTime)
        {
            DateTime dtDateTime = DateTime.MinValue;
            string formatdata = pstrDateTime;
            // Quote and hash markers are stripped before slicing, so both "20040301" and
            // "'#20040301#'" are accepted.
            formatdata = formatdata.Replace("'", string.Empty).Replace("#", string.Empty);
            string strFormattedDate;
            if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
            {
                // Ex : raw data valeu is 20040301
                // Year
                // Month
                // Day
                try
                {
                    dtDateTime = new DateTime(Convert.ToInt32(formatdata.Substring(0, 4)),
                        Convert.ToInt32(formatdata.Substring(4, 2)), Convert.ToInt32(formatdata.Substring(6, 2)), 0, 0,
                        0);
                    // The output is re-wrapped in the quote-and-hash markers. This branch formats
                    // with the thread's current culture, not with OSCulture.
                    return "'#" + dtDateTime.Date.ToShortDateString() + "#'";
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Error in converting a date string {0} from raw format to regional format",
                                            pstrDateTime), ex);
                    // On failure the original argument comes back with its markers intact.
                    return pstrDateTime;
                }
            }
            // With regional settings off, ConvertRAWToFormattedDate takes its token branch and
            // uses the DateFormat option.
            strFormattedDate = ConvertRAWToFormattedDate(formatdata, ApplicationOptions.Instance.SAPDefault.DateFormat);
            if (!string.IsNullOrEmpty(strFormattedDate))
            {
                return "'#" + strFormattedDate + "#'";
            }
            // An empty result from ConvertRAWToFormattedDate signals an invalid raw date, so the
            // original argument is returned instead.
            return pstrDateTime;
        }

        /// <summary>
        /// Converts the dates available in the criteria, to the specific regional or formatted date depending upon the left assigned to it.
        /// </summary>
        /// <param name="pstrAppOptionsDate">The app options date.</param>
        /// <returns></returns>
        public static string ConvertAppOptionsToRegional(string pstrAppOptionsDate)
        {
            // An Item in the Criteria is passed, Date is received within # #
            string strDate = pstrAppOptionsDate;
            // The markers are removed so that separator positions can be measured on the bare
            // date.
            strDate = strDate.Replace("'", string.Empty).Replace("#", string.Empty);
            // Culture detection runs before the option check. A null culture means the text is not
            // one of the six recognised layouts, and both branches then return it untouched.
            CultureInfo cultureInfo = GetDateValueCulture(strDate);

            if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
            {
                string strRegionalDate;

                if (cultureInfo != null)
                {
                    try
                    {
                        // Parsed with the detected culture, so "01.03.2004" reads as 1 March; the
                        // output then uses the thread's current culture.
                        DateTime dtNewRegionalDate = Convert.ToDateTime(strDate, cultureInfo);

                        strRegionalDate = "'#" + dtNewRegionalDate.Date.ToShortDateString() + "#'";
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Error in converting App Options date {0} present in criteria to Regional Date :", pstrAppOptionsDate), ex);
                        // The fallback strips separators from the original argument but keeps its
                        // markers, e.g. "'#31.02.2004#'" becomes "'#31022004#'".
                        strRegionalDate = pstrAppOptionsDate.Replace("/", string.Empty).Replace(".", string.Empty).Replace("-", string.Empty);
                    }
                }
                else
                {
                    return pstrAppOptionsDate;
                }
                return strRegionalDate;
            }
            else
            {
                string strFormattedDate;
                if (cultureInfo != null)
                {
                    string strDay;
                    string strMonth;
                    string strYear;

                    try
                    {
                        DateTime dtNewDate = Convert.ToDateTime(strDate, cultureInfo);

                        strDay = dtNewDate.Day.ToString();
                        strMonth = dtNewDate.Month.ToString();
                        strYear = dtNewDate.Year.ToString();

                        SetDayAndMonth(ref strDay, ref strMonth);
                        SetYear(ref strYear);

                        // The parsed date is padded into raw yyyyMMdd and passed through
                        // ConvertRAWToFormattedDate, so "2004-03-01" with option "DD.MM.YYYY"
                        // yields "'#01.03.2004#'".
                        strFormattedDate = "'#" + ConvertRAWToFormattedDate(strYear + strMonth + strDay, ApplicationOptions.Instance.SAPDefault.DateFormat) + "#'";
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Error in converting App Options date {0} present in criteria to Formatted Date : ", pstrAppOptionsDate), ex);
                        string strFormat = ApplicationOptions.Instance.SAPDefault.DateFormat;
                        // On failure every D, M and Y in the option format becomes '0', so
                        // "DD.MM.YYYY" yields "'#00.00.0000#'", keeping the layout but carrying no
                        // date.
                        strFormat = strFormat.Replace("D", "0");
                        strFormat = strFormat.Replace("M", "0");
                        strFormat = strFormat.Replace("Y", "0");
                        strFormattedDate = "'#" + strFormat + "#'";
                    }
                }
                else
                {
                    return pstrAppOptionsDate;
                }
                return strFormattedDate;
            }
        }

        /// <summary>
        /// Checks if date is App Option date.
        /// </summary>
        /// <param name="pstrDate">The PSTR culture.</param>
        /// <returns></returns>
        public static bool CheckIfDateIsAppOptionDate(string pstrDate)
        {
            // An Item in the Criteria is passed, Date is received within # #
            if (pstrDate.IndexOf(".") != -1 || pstrDate.IndexOf("/") != -1 || pstrDate.IndexOf("-") != -1)
            {
                // Any '.', '/' or '-' counts as a separated date, e.g. "01.03.2004", while an
                // eight-digit raw date such as "20040301" returns false. Positions are not tested,
                // so this check is looser than GetDateValueCulture, and a null argument throws.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the dates available in the criteria, to the specific regional or formatted date depending upon the left assigned to it.
        /// </summary>
        /// <param name="pstrAppOptionsDate">The app options date.</param>
        /// <returns></returns>
        public static string ConvertAppOptionsDateToRAWDate(string pstrAppOptionsDate)
        {
            // An Item in the Criteria is passed, Date is received within # #
            // Date can be in regional, raw or formatted date format

            string strDate = pstrAppOptionsDate.Replace("'", string.Empty).Replace("#", string.Empty);
            // Detection works on the stripped text. An empty argument gets no culture and reaches
            // the empty-string result below.
            CultureInfo cultureInfo = GetDateValueCulture(strDate);

            if (string.IsNullOrEmpty(pstrAppOptionsDate) == false)
            {
                if (cultureInfo != null)
                {
                    // There is no try here, so a recognised layout that is not a real date, such
                    // as "31.02.2004", throws to the caller.
                    DateTime dtCurrentDate = Convert.ToDateTime(strDate, cultureInfo);

                    string strDay = dtCurrentDate.Day.ToString();
                    string strMonth = dtCurrentDate.Month.ToString();
                    string strYear = dtCurrentDate.Year.ToString();

                    SetDayAndMonth(ref strDay, ref strMonth);
                    SetYear(ref strYear);

                    // Padding gives fixed-width yyyyMMdd, e.g. "03/01/2004" in MM/DD/YYYY layout
                    // becomes "20040301".
                    return strYear + strMonth + strDay;
                }
                else
                {
                    // Unrecognised layouts, including dates that are already raw, come back
                    // exactly as passed, markers included.
                    return pstrAppOptionsDate;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the date value culture using the format in which string date is returned
        /// </summary>
        /// <param name="pstrCondition">The PSTR condition.</param>
        /// <returns></returns>
        public static CultureInfo GetDateValueCulture(string pstrCondition)
        {
            // The layout is inferred only from the position of the last '.', '/' or '-', checked
            // in that order, so only zero-padded ten-character forms match. A separator at index 5
            // means the year comes last (e.g. "01.03.2004"); at index 7 the year comes first (e.g.
            // "2004.03.01"). An unpadded "1.3.2004" has its last '.' at 3 and yields null.
            CultureInfo cultureInfo = null;

            // Check for De time format
            if (pstrCondition.LastIndexOf(".") == 5)
            {
                // A new writable instance is created each time, so overriding ShortDatePattern
                // touches no shared culture object. The pattern comes from GetDateFormatForCulture
                // converted to .NET letters, e.g. "DD.MM.YYYY" becomes "dd.MM.yyyy".
                cultureInfo = new CultureInfo("de-DE");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("de-DE"));
            }
            else if (pstrCondition.LastIndexOf(".") == 7)
            {
                cultureInfo = new CultureInfo("pt-BR");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("pt-BR"));
            }
            else if (pstrCondition.LastIndexOf("/") == 7)
            {
                cultureInfo = new CultureInfo("en-AU");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("en-AU"));
            }
            else if (pstrCondition.LastIndexOf("/") == 5)
            {
                // The slash layouts map year-first text to en-AU with "yyyy/MM/dd" and month-first
                // text to en-ZW with "MM/dd/yyyy"; the dash layouts map the same way to fr-FR and
                // es-SV.
                cultureInfo = new CultureInfo("en-ZW");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("en-ZW"));
            }
            else if (pstrCondition.LastIndexOf("-") == 7)
            {
                cultureInfo = new CultureInfo("fr-FR");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("fr-FR"));
            }
            else if (pstrCondition.LastIndexOf("-") == 5)
            {
                cultureInfo = new CultureInfo("es-SV");
                cultureInfo.DateTimeFormat.ShortDatePattern = GetCultureDatePattern(GetDateFormatForCulture("es-SV"));
            }

            // Null when no separator sits at index 5 or 7, which the calling methods treat as
            // leaving the value as it is.
            return cultureInfo;
        }

        /// <summary>
        /// Gets the minus prefixed value.
        /// </summary>
        /// <param name="pstrValue">The PSTR value.</param>
        /// <returns></returns>
        public static string GetMinusInFront(string pstrValue)
        {
            // Only a trailing '-' is moved, e.g. "123,456,789.345-" becomes "-123,456,789.345",
            // and the result is trimmed. A whitespace-only argument is returned untrimmed, and
            // null throws.
            string strValue = pstrValue.Trim();

            if (string.IsNullOrEmpty(strValue) == false)
            {
                // Ex - 123,456,789.345-
                //  WILL BE CHANGED INTO -123,456,789.345
                if (strValue[strValue.Length - 1].Equals('-'))
                {
                    return "-" + strValue.Substring(0, strValue.Length - 1);
                }
                else
                {
                    return strValue;
                }
            }
            else
            {
                return pstrValue;
            }
        }

        /// <summary>
        /// Converts the time received in raw format to the time format as sent by SAP
        /// Ex - Raw Time 235959 will be converted to 23:59:59
        /// </summary>
        /// <param name="pstrRawTime">The raw time received from SAP.</param>
        /// <returns></returns>
        public static string ConvertRawTimeToFormattedTime(string pstrRawTime)
        {
            // Only a value whose trimmed length is six is split into hh:mm:ss pairs, e.g. "235959"
            // becomes "23:59:59", while any other length such as "2359" comes back unchanged. The
            // pairs are not checked as valid hours, minutes or seconds.
            if (pstrRawTime.Trim().Length == 6)
            {
                // hh:mm:ss
                return pstrRawTime.Substring(0, 2) + ":" + pstrRawTime.Substring(2, 2) + ":" + pstrRawTime.Substring(4);
            }
            else
            {
                return pstrRawTime;
            }
        }



        /// <summary>
        /// Method to Get culture object for en-US using new object so that user/system culture not changed but it
        /// gets the number format as per the selected culture.
        /// </summary>
        /// <returns></returns>
        public static CultureInfo GetENUSCulture()
        {
            // Each call returns a fresh writable instance, so setting separators here never alters
            // the thread or system culture. The explicit '.' and ',' apply even if user overrides
            // for en-US define other separators.
            CultureInfo cultureInfo = new CultureInfo("en-US");

            cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            cultureInfo.NumberFormat.NumberGroupSeparator = ",";

            return cultureInfo;
        }


        #endregion

        #region Private Methods for Data Formatting
        /// <summary>
        /// Formats the thousands sepration.
        /// </summary>
        /// <param name="strBeforeDecimal">The PSTR before decimal.</param>
        /// <param name="pstrThousandSeprator">The PSTR thousand seprator.</param>
        /// <returns></returns>
        private static string FormatThousandSeprator(string strBeforeDecimal, string pstrThousandSeprator)
        {
            // Walks from the right: i starts four from the end and a separator is inserted after
            // index i, then every three characters leftward. Each insertion lies to the right of
            // the next index used, so later indices stay valid. For "1234567", i=3 inserts at 4
            // giving "1234,567", then i=0 inserts at 1 giving "1,234,567". Three or fewer
            // characters get no separator. A sign would be counted as a digit, which is why
            // callers remove the minus first.
            for (int i = (strBeforeDecimal.Length - 4); i >= 0; i -= 3)
            {
                strBeforeDecimal = strBeforeDecimal.Insert(i + 1, pstrThousandSeprator);
            }

            return strBeforeDecimal;
        }

        /// <summary>
        /// Converts the number formatted according to the Desktop option to raw data required by SAP
        /// Ex : 123,456,789.345 will be changed to 123456789.345
        /// </summary>
        /// <param name="pstrDecimalSeprator">The PSTR decimal seprator.</param>
        /// <param name="pstrThousandSeprator">The PSTR thousand seprator.</param>
        /// <param name="pstrFormattedValue">The PSTR formatted value.</param>
        /// <returns></returns>
        private static string GetFormattedToRawValue(string pstrDecimalSeprator, string pstrThousandSeprator, string pstrFormattedValue)
        {
            // The group separator must go first: under Decimal_Comma "1.234,5" becomes "1234,5"
            // and then "1234.5". In the reverse order the new '.' would be stripped as a group
            // mark.
            pstrFormattedValue = pstrFormattedValue.Replace(pstrThousandSeprator, string.Empty);
            pstrFormattedValue = pstrFormattedValue.Replace(pstrDecimalSeprator, ".");

            return pstrFormattedValue;
        }

        /// <summary>
        /// Sets the year as per length required.
        /// </summary>
        /// <param name="pstrYear">The PSTR year.</param>
        private static void SetYear(ref string pstrYear)
        {
            int intYearLength;
            // Left-pads with zeros to four characters, e.g. year 987 becomes "0987"; a value
            // already four or more long is left unchanged.
            intYearLength = pstrYear.Trim().Length;

            if (intYearLength <= 4)
            {
                for (int intCounter = 0; intCounter < (4 - intYearLength); intCounter++)
                {
                    pstrYear = "0" + pstrYear;
                }
            }
        }

        /// <summary>
        /// Sets the day and month values in the format expected.
        /// </summary>
        /// <param name="pstrDay">The PSTR day.</param>
        /// <param name="pstrMonth">The PSTR month.</param>
        private static void SetDayAndMonth(ref string pstrDay, ref string pstrMonth)
        {
            // Day and month are padded independently to two characters, e.g. day "5" and month
            // "12" become "05" and "12". Both branches pad the month the same way, and
            // two-character values are untouched.
            if (pstrDay.Length == 1)
            {
                pstrDay = "0" + pstrDay;
                if (pstrMonth.Length == 1)
                {
                    pstrMonth = "0" + pstrMonth;
                }
            }
            else
            {
                if (pstrMonth.Length == 1)
                {
                    pstrMonth = "0" + pstrMonth;
                }
            }
        }

        /// <summary>
        /// Gets the date format for culture.
        /// </summary>
        /// <param name="pstrCulture">The PSTR culture.</param>
        /// <returns></returns>
        private static string GetDateFormatForCulture(string pstrCulture)
        {
            // Returns the option-style token layout that GetDateValueCulture pairs with each
            // culture name. Each layout puts its last separator at index 5 or 7, matching that
            // detection. Any other name gives an empty string.
            switch (pstrCulture)
            {
                case "fr-FR":
                    return "YYYY-MM-DD";
                case "es-SV":
                    return "MM-DD-YYYY";
                case "en-ZW":
                    return "MM/DD/YYYY";
                case "en-AU":
                    return "YYYY/MM/DD"; ;
                case "pt-BR":
                    return "YYYY.MM.DD";
                case "de-DE":
                    return "DD.MM.YYYY";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the date format for culture.
        /// </summary>
        /// <param name="pstrDateFormat">The PSTR date format.</param>
        /// <returns></returns>
        private static string GetCultureDatePattern(string pstrDateFormat)
        {
            // Only Y and D are lowered, because .NET patterns use "yyyy" and "dd" but uppercase
            // "MM" for month; a lowercase "mm" would mean minutes.
            pstrDateFormat = pstrDateFormat.Replace('Y', 'y');
            pstrDateFormat = pstrDateFormat.Replace('D', 'd');

            return pstrDateFormat;
        }

        /// <summary>
        /// Gets the decimal seprator and thousand seprator depending upon the option selected by the user.
        /// </summary>
        /// <param name="strDecimalSeprator">The PSTR decimal seprator.</param>
        /// <param name="strThousandSeperator">The PSTR thousand seperator.</param>
        private static void GetThousandDecimalSeprator(out string strDecimalSeprator, out string strThousandSeperator)
        {
            // Both outputs start empty, so a NumberFormat value not covered by the switch yields
            // two empty separators. ConvertRawToFormatted and ConvertFormattedToRaw then take
            // their no-thousand-separator pass-through branches.
            strDecimalSeprator = string.Empty;
            strThousandSeperator = string.Empty;

            switch (ApplicationOptions.Instance.SAPDefault.NumberFormat)
            {
                case NumberFormatTypes.Decimal_Comma:
                    strThousandSeperator = ".";
                    strDecimalSeprator = ",";
                    break;

                case NumberFormatTypes.Comma_Decimal:
                    strThousandSeperator = ",";
                    strDecimalSeprator = ".";
                    break;

                case NumberFormatTypes.Space_Comma:
                    strThousandSeperator = " ";
                    strDecimalSeprator = ",";
                    break;

                case NumberFormatTypes.None_Decimal:
                    strThousandSeperator = string.Empty;
                    strDecimalSeprator = ".";
                    break;
            }
        }

        /// <summary>
        /// Gets the raw to formatted value.
        /// </summary>
        /// <param name="pstrDecimalSeprator">The PSTR decimal seprator.</param>
        /// <param name="pstrThousandSeprator">The PSTR thousand seprator.</param>
        /// <param name="pstrRawData">The PSTR raw data.</param>
        /// <returns></returns>
        private static string GetRawToFormattedValue(string pstrDecimalSeprator, string pstrThousandSeprator, string pstrRawData, bool pblnIsMinusInFront)
        {
            // The '.' is located before the sign check. Removing a trailing '-' leaves that index
            // valid, but removing a leading '-' shifts it, hence the recomputation. The input must
            // be non-empty because its last character is read, which ConvertRawToFormatted
            // ensures. A minus at either end is accepted and then placed according to the flag.
            int intDecimalIndex = pstrRawData.IndexOf('.');
            string strDecimalAfter = string.Empty;
            string strBeforeDecimal = string.Empty;
            bool isMinus = false;
            if (pstrRawData[pstrRawData.Length - 1] == '-')
            {
                isMinus = true;
                pstrRawData = pstrRawData.Substring(0, pstrRawData.Length - 1);
            }
            else if (pstrRawData[0] == '-')
            {
                isMinus = true;
                pstrRawData = pstrRawData.Substring(1);
                intDecimalIndex = pstrRawData.IndexOf('.');
            }

            if (intDecimalIndex != -1)
            {
                // The fraction keeps its leading '.', which is then swapped for the decimal
                // separator, so ".89" becomes ",89" under Decimal_Comma.
                strDecimalAfter = pstrRawData.Substring(intDecimalIndex);
                strDecimalAfter = strDecimalAfter.Replace(".", pstrDecimalSeprator);
                strBeforeDecimal = pstrRawData.Substring(0, intDecimalIndex);
                strBeforeDecimal = FormatThousandSeprator(strBeforeDecimal, pstrThousandSeprator);

                // Tracing "1234567.89-" with "," and "." and minus in front: the sign is stripped
                // and the value split at index 7, giving "1,234,567" and ".89", so the result is
                // "-1,234,567.89"; with the flag off it is "1,234,567.89-".
                if (isMinus)
                {
                    if (pblnIsMinusInFront)
                    {
                        return "-" + strBeforeDecimal + strDecimalAfter;
                    }
                    else
                    {
                        return strBeforeDecimal + strDecimalAfter + "-";
                    }
                }
                else
                {
                    return strBeforeDecimal + strDecimalAfter;
                }
            }
            else
            {
                // Without a '.', the whole remaining value is grouped, and the minus, if one was
                // removed, is re-attached according to the flag.
                if (isMinus)
                {
                    if (pblnIsMinusInFront)
                    {
                        return "-" + FormatThousandSeprator(pstrRawData, pstrThousandSeprator);
                    }
                    else
                    {
                        return FormatThousandSeprator(pstrRawData, pstrThousandSeprator) + "-";
                    }
                }
                else
                {
                    return FormatThousandSeprator(pstrRawData, pstrThousandSeprator);
                }
            }
        }

        #endregion

    }
}
