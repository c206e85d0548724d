using System;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    /// <summary>
    /// This class represents the Integer class of datatype - Integer, USING the following members
    /// 1. _strThousandSeprator
    /// 2. _blnIsMinusInFront
    /// 3. mobjFieldInfo
    /// </summary>
    public class IntegerData : BaseDataType
    {
        /// <summary>
        /// Empty when regional settings are off, so no grouping is inserted then.
        /// </summary>
        private string _strThousandSeprator;
        //represents the default option - '-' is set to the end of the number
        private bool _blnIsMinusInFront = false;  
        FieldInfo mobjFieldInfo;

        public IntegerData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
            SetSeprators();
        }

        public IntegerData(FieldInfo pobjFieldInfo, bool pblnIsMinusInFront)
        {
            mobjFieldInfo = pobjFieldInfo;
            SetSeprators();
            // Assigned after SetSeprators, which does not touch it.
            _blnIsMinusInFront = pblnIsMinusInFront;
        }

        public string ThousandSeprator
        {
            get { return _strThousandSeprator; }
        }

        /// <summary>
        /// Property is set from user's settings, which will either
        /// show - in front or at end of data
        /// </summary>
        public bool IsMinusInFront
        {
            get { return _blnIsMinusInFront; }
            set { _blnIsMinusInFront = value; }
        }

        #region BaseDataType overrides

        /// <summary>
        /// Client will give data to pstrFormattedValue in formatted form
        /// This function removes the thousand seprators, so that raw data is passed.
        /// </summary>
        /// <param name="pstrFormattedValue"></param>
        /// <returns></returns>
        public override string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            if (!string.IsNullOrEmpty(pstrFormattedValue))
            {
                // In this branch the separator is always empty because of SetSeprators, so the
                // value is returned unchanged.
                if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                {
                    if (string.IsNullOrEmpty(_strThousandSeprator))
                    {
                        return pstrFormattedValue.ToString();
                    }
                    else
                    {
                        pstrFormattedValue = pstrFormattedValue.Replace(_strThousandSeprator, string.Empty);
                        return pstrFormattedValue.ToString();
                    }
                }

                // Every group separator is removed. "1,234,567" becomes "1234567".
                pstrFormattedValue = pstrFormattedValue.Replace(_strThousandSeprator, string.Empty);
                return pstrFormattedValue.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Inserts the thousand seprators into the raw value and places the minus
        /// according to the user's setting
        /// </summary>
        /// <param name="pstrRawDataValue"></param>
        /// <returns></returns>
        public override string ConvertRawToFormatted(string pstrRawDataValue)
        {
            if (!string.IsNullOrEmpty(pstrRawDataValue))
            {
                pstrRawDataValue = pstrRawDataValue.Trim();

                // Without regional settings the raw value is shown as is, with its minus at the
                // end.
                if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                {
                    return pstrRawDataValue;
                }

                //there is no seprator required
                if (string.IsNullOrEmpty(_strThousandSeprator))
                {
                    return pstrRawDataValue;
                }

                bool pblnMinusPresent = false;

                //In raw data the minus is at the end
                string strRawDataValue = string.Empty;
                // Raw values carry the sign at the end or in front; it is split off so the digit
                // grouping below counts only digits.
                if (pstrRawDataValue.EndsWith("-"))
                {
                    strRawDataValue = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                    pblnMinusPresent = true;
                }
                else if (pstrRawDataValue.StartsWith("-"))
                {
                    strRawDataValue = pstrRawDataValue.Substring(1);
                    pblnMinusPresent = true;
                }
                else
                {
                    strRawDataValue = pstrRawDataValue;
                    pblnMinusPresent = false;
                }

                // Only the integer part is grouped. The "." itself is not put back, so "1234.5" is
                // rebuilt as "1,2345" with a "," separator.
                int intIndexOfDecimal = strRawDataValue.IndexOf(".");
                if (intIndexOfDecimal != -1)
                {
                    return PerformThousandSepratorFormatting(strRawDataValue.Substring(0, intIndexOfDecimal),
                                                            strRawDataValue.Substring(intIndexOfDecimal + 1),
                                                            pblnMinusPresent);
                }
                else
                {
                    return PerformThousandSepratorFormatting(strRawDataValue,
                                                            string.Empty,
                                                            pblnMinusPresent);
                }
            }
            else
            {
                return string.Empty;
            }
        }

        public override string GetUserDisplayableValue()
        {
            switch (this.ValueType)
            {
                case DataValueType.UserDefined:

                    //Cast it to user's preferred view
                    //and convert to user's view, with commas if thousand seprator is set
                    return ConvertRawToFormatted(this.Value);

                case DataValueType.Constant:
                    return base.GetUserDisplayableValue();

                default:
                    return base.GetUserDisplayableValue();
            }
        }

        /// <summary>
        /// Sets the actual value that has to be stored/processed
        /// IN - pstrValueToSet - Should be in UserView (User-defined, Variant, Constant) or in RAW Value
        /// Constant values should be always Raw - from Constant parser
        /// Variant values are in RAW                           
        /// </summary>
        /// <param name="pstrValueToSet">
        /// Value to Set
        /// </param>
        /// <param name="penumConditionValueType">
        /// Type of value 
        /// </param>
        /// <returns></returns>
        public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
        {
            this.ValueType = penumConditionValueType;

            switch (penumConditionValueType)
            {
                case DataValueType.UserDefined:
                    {
                        string strData = string.Empty;
                        if (this.ValidateData(pstrValueToSet, ref strData))
                        {
                            this.Value = strData;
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
            int num;
            //we need culture, because 23,456.0 gives error, with default culture
            bool isNum = int.TryParse(ConvertFormattedToRaw(pstrDataToValidate), System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowTrailingSign
                , StandardEnUsCulture, out num);

            // On success the result is the parsed number re-printed, so "007" is stored as "7". On
            // failure num is 0 and the result is "0", but SetValue does not use it then.
            pstrResult = num.ToString();
            return isNum;
        }

        public override string GetRunnableValue(bool pblnAddQuotes)
        {
            return GetActualValue(mobjFieldInfo.FieldSize, false, pblnAddQuotes);
        }

        public override string GetUserDisplayableValueWithQuotes()
        {
            return AddQuotesToValue(GetUserDisplayableValue());
        }
        #endregion

        /// <summary>
        /// Inserts the seprator at each position, if seprator is set
        /// </summary>
        /// <param name="strBeforeDecimal"></param>
        /// <returns></returns>
        private string PerformThousandSepratorFormatting(string strBeforeDecimal, string strAfterDecimal, bool pblnValueHasMinus)
        {
            // The group separators are inserted first and the minus is placed last, so the sign is
            // never counted as a digit.
            if (_blnIsMinusInFront)
            {
                if (pblnValueHasMinus == true)
                {
                    return "-" + this.FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal;
                }
                else
                {
                    return this.FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal;
                }
            }
            else
            {
                //minus stays at the end
                if (pblnValueHasMinus == true)
                {
                    return this.FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal + "-";
                }
                else
                {
                    return this.FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal;
                }
            }
        }

        /// <summary>
        /// Inserts the thousand seprator at right positions in STR, STR HAS NO . (DECIMAL) - Only the number BEFORE the decimal is present in 
        /// this string
        /// </summary>
        /// <param name="pstrBeforeDecimal"></param>
        /// <returns></returns>
        private string FormatThousandSeprator(string pstrBeforeDecimal)
        {
            // Works from the right in steps of three, so earlier inserts do not shift the
            // positions still to be used. "1234567" gives "1,234" after the first pass and
            // "1,234,567" after the second; three digits or fewer get no separator.
            for (int i = (pstrBeforeDecimal.Length - 1) - 3; i >= 0; i -= 3)
            {
                pstrBeforeDecimal = pstrBeforeDecimal.Insert(i + 1, _strThousandSeprator);
            }
            return pstrBeforeDecimal;
        }

        void SetSeprators()
        {
            if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
            {
                _strThousandSeprator = string.Empty;
                
                return;
            }

            _strThousandSeprator = OSCulture.NumberFormat.NumberGroupSeparator;
        }
    }
}
