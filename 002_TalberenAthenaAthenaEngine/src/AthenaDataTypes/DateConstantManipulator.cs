/*
 * Turns a relative date expression, such as a period boundary optionally shifted by a number of
 * days, into an eight-character yyyyMMdd string computed from the current date at the moment of
 * evaluation. The constructor splits the expression into a DateConstants member, an operator flag
 * and a day count. These are held in three fields that the public properties also expose and let
 * callers overwrite. ConvertConstExpToValue picks a base date for the constant, shifts it through
 * SetDate when the count is non-zero, and pads day and month with SetDayAndMonth. Because the
 * clock is read on each call, the same object can give different results on different days.
 */
using System;
using log4net;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes 
{
    public class DateConstantManipulator
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DateConstantManipulator));

        /// <summary>
        /// When the expression is empty or has an unsupported token count, these keep their
        /// defaults: default(DateConstants), subtraction, and an offset of zero.
        /// </summary>
        private DateConstants _enmDateConstant;
        private bool _blnIsAdditionOperator;
        /// <summary>
        /// A plain count whose direction comes only from _blnIsAdditionOperator, so "Today - 3"
        /// stores 3 here with the flag false.
        /// </summary>
        private int _intExpValue;

        /// <summary>
        /// Parses accepted date expression 
        /// </summary>
        /// <example>
        /// Today
        /// Today + 3
        /// StartOfWeek + 5
        /// </example>
        public DateConstantManipulator(string pstrDateConstExpression)
        {
            // Parsing happens once here; evaluation later works only from the stored fields.
            ParseDateConstExpression(pstrDateConstExpression);
        }

        #region Properties

            /// <summary>
            /// Specified constant name like (EndOfMonth)
            /// </summary>
            public DateConstants DateConstantName
            {
                get { return _enmDateConstant; }
                set { _enmDateConstant = value; }
            }

            /// <summary>
            /// Should Expression value be added to date constant
            /// </summary>
            public bool IsAdditionOperator
            {
                get { return _blnIsAdditionOperator; }
                set { _blnIsAdditionOperator = value; }
            }

            /// <summary>
            /// Value added or substracted from date constant (Today + 3; Today - 3; Today)
            /// </summary>
            public int ExpValue
            {
                get { return _intExpValue; }
                set { _intExpValue = value; }
            }
        #endregion

        /// <summary>
        /// Converts date constant and expression value to date
        /// </summary>
        /// <returns> raw date</returns>
        public string ConvertConstExpToValue()
        {
            // The result is the year's digits followed by a two-digit month and a two-digit day;
            // if _enmDateConstant matches none of the cases below, null is returned.
            string _strresult = null;
            string _strDay = null;
            string _strMonth = null;
            // Only the date part of the local clock is used, so the time of day never affects the
            // result.
            DateTime currentDate = DateTime.Now.Date;
            DateTime toBeReturned;
            
            // A zero offset takes this branch, where the year and month bounds are written as
            // literal strings instead of DateTime values; the result is the same as shifting by
            // zero days.
            if (_intExpValue == 0)
            {
                switch (_enmDateConstant)
                {
                    case DateConstants.StartOfYear:
                        _strDay = "01";
                        _strMonth = "01";
                        SetDayAndMonth(ref _strDay ,ref _strMonth);
                        _strresult = currentDate.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.EndOfYear:
                        _strDay = "31";
                        _strMonth = "12";
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = currentDate.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.StartOfMonth:
                        _strDay = "01";
                        // The month comes from the clock and may have one digit, e.g. "3", which
                        // SetDayAndMonth pads to "03".
                        _strMonth = currentDate.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = currentDate.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.EndOfMonth:
                        // The month after the current one is built, rolling December into January
                        // of next year; the result is the day before the first of that month, e.g.
                        // in March 2024 this gives 20240331.
                        if (currentDate.Month == 12)
                        {
                            toBeReturned = new DateTime(currentDate.Year + 1, 1, 1).AddDays(-1);
                            _strDay = toBeReturned.Day.ToString();
                            _strMonth = toBeReturned.Month.ToString();
                            SetDayAndMonth(ref _strDay, ref _strMonth);
                            _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        }
                        else
                        {
                            toBeReturned = new DateTime(currentDate.Year, currentDate.Month + 1, 1).AddDays(-1);
                            _strDay = toBeReturned.Day.ToString();
                            _strMonth = toBeReturned.Month.ToString();
                            SetDayAndMonth(ref _strDay, ref _strMonth);
                            _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        }
                        break;
                    case DateConstants.StartOfWeek:
                        // DayOfWeek counts Sunday as 0, so subtracting it lands on the Sunday of
                        // the current week: on a Wednesday (3) this goes three days back, and on a
                        // Sunday it keeps the date itself.
                        toBeReturned = currentDate.AddDays(-((Double)currentDate.DayOfWeek));
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.EndOfWeek:
                        // Six days after that Sunday gives the Saturday of the current week; on a
                        // Wednesday this is -3 + 6 = 3 days ahead.
                        toBeReturned = currentDate.AddDays(-((Double)currentDate.DayOfWeek) + 6D);
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.Today:
                        _strDay = currentDate.Day.ToString();
                        _strMonth = currentDate.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = currentDate.Year.ToString() + _strMonth + _strDay;
                        break;
                }
            }
            else
            {
                // With a non-zero offset, each case first builds its base date as a DateTime and
                // then shifts it through SetDate, so the shift can cross month and year bounds;
                // e.g. EndOfYear + 1 gives the 1st of January of the next year.
                switch (_enmDateConstant)
                {
                    case DateConstants.StartOfYear:
                        toBeReturned = new DateTime(currentDate.Year, 1, 1);
                        toBeReturned = SetDate(toBeReturned);
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;                                    
                        break;
                    case DateConstants.EndOfYear:
                        toBeReturned = new DateTime(currentDate.Year, 12, 31);
                        toBeReturned = SetDate(toBeReturned);
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.StartOfMonth:
                        toBeReturned = new DateTime(currentDate.Year, currentDate.Month, 1);
                        toBeReturned = SetDate(toBeReturned);
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        break;
                    // This matches the zero-offset branch: the base date is the last day of the
                    // current month before the offset is applied.
                    case DateConstants.EndOfMonth:
                        if (currentDate.Month == 12)
                        {
                            int month = 1;
                            int year = currentDate.Year + 1;
                            toBeReturned = new DateTime(year, month, 1);
                        }
                        else
                        {
                            toBeReturned = new DateTime(currentDate.Year, currentDate.Month + 1, 1);
                        }
                        // The day before the first of the following month is the last day of this
                        // month, and the offset is applied only after that step, so EndOfMonth - 1
                        // gives the second-to-last day.
                        toBeReturned = SetDate(toBeReturned.AddDays(-1));
                        _strDay = toBeReturned.Day.ToString();
                        _strMonth = toBeReturned.Month.ToString();
                        SetDayAndMonth(ref _strDay, ref _strMonth);
                        _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        break;
                    case DateConstants.StartOfWeek:
                        {
                            toBeReturned = currentDate.AddDays(-((Double)currentDate.DayOfWeek));
                            toBeReturned = SetDate(toBeReturned);
                            _strDay = toBeReturned.Day.ToString();
                            _strMonth = toBeReturned.Month.ToString();
                            SetDayAndMonth(ref _strDay, ref _strMonth);
                            _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        }
                        break;
                    case DateConstants.EndOfWeek:
                        {
                            toBeReturned = currentDate.AddDays(-((Double)currentDate.DayOfWeek) + 6d);
                            toBeReturned = SetDate(toBeReturned);
                            _strDay = toBeReturned.Day.ToString();
                            _strMonth = toBeReturned.Month.ToString();
                            SetDayAndMonth(ref _strDay, ref _strMonth);
                            _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        }
                        break;
                    case DateConstants.Today:
                        {
                            toBeReturned = currentDate;
                            toBeReturned = SetDate(toBeReturned);
                            _strDay = toBeReturned.Day.ToString();
                            _strMonth = toBeReturned.Month.ToString();
                            SetDayAndMonth(ref _strDay, ref _strMonth);
                            _strresult = toBeReturned.Year.ToString() + _strMonth + _strDay;
                        }
                        break;
                }
            }
            return _strresult;
        }

        /// <summary>
        /// Shifts the base date by the stored day count in the direction the operator flag gives.
        /// AddDays throws when the result falls outside the range a DateTime can hold, for instance
        /// with a very large count. That error is logged and reported as an AthenaQueryException
        /// carrying the out-of-range resource message.
        /// </summary>
        private DateTime SetDate(DateTime pdtConst)
        {
            try
            {
                pdtConst = _blnIsAdditionOperator ? pdtConst.AddDays(_intExpValue) : pdtConst.AddDays(-_intExpValue);
            }
            catch(Exception expexc)
            {
                _log.Error(@"Error while adding days : ", expexc);
                throw new AthenaQueryException(AthenaEngineResource.IDM_DateOutOfRange);                
            }            
            return pdtConst;
        }

        #region  Expression Handling
            /// <summary>
            /// Expects tokens separated by single spaces: one token is the constant alone, and
            /// three tokens are constant, operator and day count, e.g. "StartOfWeek + 5" gives
            /// StartOfWeek, addition and 5. Any other token count leaves the fields as they were,
            /// including the extra empty tokens that a doubled space produces.
            /// </summary>
            private void ParseDateConstExpression(string pstrDateConstExpression)
            {
                // Null or empty expressions keep the default field values.
                if (string.IsNullOrEmpty(pstrDateConstExpression))
                    return;
                
                string[] _strsplitText = pstrDateConstExpression.Split(' ');
                if (_strsplitText.Length == 1)
                    _enmDateConstant = (DateConstants)Enum.Parse(typeof(DateConstants), _strsplitText[0]);

                else if (_strsplitText.Length == 3)
                {
                    // Enum.Parse is case-sensitive here and throws on a name that is not a
                    // DateConstants member. Convert.ToInt32 below throws on non-numeric text, so a
                    // bad expression fails at construction rather than at evaluation.
                    _enmDateConstant = (DateConstants)Enum.Parse(typeof(DateConstants), _strsplitText[0]);
                    // Only a literal "+" means addition; any other middle token, not just "-", is
                    // treated as subtraction.
                    _blnIsAdditionOperator = _strsplitText[1].Equals("+");
                    _intExpValue = Convert.ToInt32(_strsplitText[2]);
                }
            }
        #endregion

        /// <summary>
        /// Left-pads a one-digit day and a one-digit month to two digits each, and the nesting
        /// covers all four combinations: "5" and "3" become "05" and "03", while "12" and "9"
        /// become "12" and "09".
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
    }
}
