using System;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    /// <summary>
    /// This class represents the Time class of datatype - TIME (8), USING the following member objects
    /// 1. Value property
    /// </summary>
    public class TimeData : BaseDataType
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TimeData));

        FieldInfo mobjFieldInfo;

        public TimeData()
        {
        }

        public TimeData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
        }

        #region BaseDataType Overrides

        /// <summary>
        /// Converts user specified values (hh:mm:ss) to raw format (hhmmss)
        /// </summary>
        /// <param name="pstrFormattedValue"></param>
        /// <returns></returns>
        public override string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            // A null value throws here, before the try block, so it is neither logged nor wrapped.
            string[] hhmmss = pstrFormattedValue.Split(':');

            try
            {
                // The empty input mask "  :  :" has three parts and would pass the length check,
                // so it is turned down explicitly.
                if ((hhmmss.Length < 3) || (string.Equals(pstrFormattedValue, "  :  :")))
                {
                    throw new BaseDataTypeException(AthenaEngineResource.IDM_IncorrectFormat);
                }

                // Convert.ToByte throws on text that is not a number or lies outside 0-255; the
                // catch logs it and rethrows it to the caller. Any part past the third is ignored.
                if (Convert.ToByte(hhmmss[0]) < 24 && Convert.ToByte(hhmmss[1]) < 60 && Convert.ToByte(hhmmss[2]) < 60)
                {
                    int loopCnt;
                    for (loopCnt = 0; loopCnt <= 2; loopCnt++)
                    {
                        // Each part is padded to two digits, so "9:5:7" becomes "090507".
                        hhmmss[loopCnt] = hhmmss[loopCnt].Trim();
                        if (hhmmss[loopCnt].Length == 1)
                            hhmmss[loopCnt] = "0" + hhmmss[loopCnt];
                    }

                    pstrFormattedValue = hhmmss[0] + hhmmss[1] + hhmmss[2];

                    pstrFormattedValue = pstrFormattedValue.Replace(":", string.Empty);

                    int val = -1;
                    // After Convert.ToByte passed this check cannot fail, but a three-digit part
                    // such as "009" still gives a raw value longer than six characters.
                    if (int.TryParse(pstrFormattedValue, out val) == true)
                    {
                        return pstrFormattedValue;
                    }
                    else
                    {
                        throw new BaseDataTypeException(AthenaEngineResource.IDM_IncorrectFormat);
                    }
                }
                else
                {
                    throw new BaseDataTypeException(AthenaEngineResource.IDM_IncorrectFormat);
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in converting time data {0} to raw format : ", pstrFormattedValue), ex);
                // "throw ex" resets the stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// Converts the raw value into user displayable form ie - 10:59:49 form
        /// RULE - If UD, use the raw value of 6 characters to convert to time display format
        /// else the base class display value
        /// </summary>
        /// <param name="pstrRawValue"></param>
        /// <returns></returns>
        public override string ConvertRawToFormatted(string pstrRawValue)
        {
            switch (this.ValueType)
            {
                case DataValueType.UserDefined:
                    {
                        // Only an exact six-character raw value gets colons; anything else is
                        // shown unchanged.
                        if (!string.IsNullOrEmpty(pstrRawValue) && pstrRawValue.Trim().Length==6 )
                        {
                            return pstrRawValue.Substring(0, 2) + ":" + pstrRawValue.Substring(2, 2) + ":" + pstrRawValue.Substring(4);
                        }
                        else
                        {
                            return pstrRawValue;
                        }
                    }

                default:
                    {
                        // Non-user values ignore the argument and use the base display value.
                        return base.GetUserDisplayableValue();
                    }
            }
        }

        /// <summary>
        /// Returns the value in user displayable format
        /// </summary>
        /// <returns></returns>
        public override string GetUserDisplayableValue()
        {
            return ConvertRawToFormatted(this.Value);
        }

        /// <summary>
        /// Sets the value in the current context, in a data type format
        /// </summary>
        /// <param name="pstrValueToSet"></param>
        /// <param name="penumConditionValueType"></param>
        /// <returns></returns>
        public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
        {
            this.ValueType = penumConditionValueType;
            switch (penumConditionValueType)
            {
                case DataValueType.UserDefined:
                    {
                        string strData = string.Empty;

                        //Just a safe check, sometimes mask comes in
                        if (pstrValueToSet == "  :  :")
                        {
                            pstrValueToSet = string.Empty;
                        }

                        if (this.ValidateData(pstrValueToSet, ref strData))
                        {
                            // A successful parse always gives non-empty text, so this check never
                            // skips the assignment.
                            if (!string.IsNullOrEmpty(strData))
                            {
                                this.Value = strData;
                            }
                            return true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(pstrValueToSet))
                            {
                                this.Value = string.Empty;
                                return true;
                            }
                            return false;
                        }
                    }

                default:
                    {
                        this.Value = pstrValueToSet;
                        return true;
                    }
            }
        }

        public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
        {
            try
            {
                pstrResult = this.ConvertFormattedToRaw(pstrDataToValidate);

                if (string.IsNullOrEmpty(pstrResult))
                    return false;

                return true;
            }
            //If ConvertFormattedToRaw fails, it throws BaseDataTypeException which we want to catch here
            catch (Exception ex)
            {
                log.Error(string.Format("Error in validating data {0} : ", pstrDataToValidate), ex);
                pstrResult = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// If the data is variant, we need varianted value, and so on
        /// </summary>
        /// <returns></returns>
        public override string GetRunnableValue(bool pblnAddQuotes)
        {
            return GetActualValue(mobjFieldInfo.FieldSize, false, pblnAddQuotes);
        }

        public override string GetUserDisplayableValueWithQuotes()
        {
            return AddQuotesToValue(GetUserDisplayableValue());
        }

        #endregion
    }
}
