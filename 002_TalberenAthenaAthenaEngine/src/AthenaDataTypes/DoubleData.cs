using System;
using System.Linq;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    /// <summary>
    /// This class represents the double class of datatype - Double!8, USING the following members
    /// 1. _strDecimalSeprator
    /// 2. _blnIsMinusInFront
    /// 3. mobjFieldInfo
    /// </summary>
    public class DoubleData : BaseDataType
    {
        /// <summary>
        /// Holds "." when regional settings are off, otherwise the OS culture's decimal separator;
        /// set only in SetSeprators.
        /// </summary>
        private string _strDecimalSeprator;
        //represents the default option - '-' is set to the end of the number
        private bool _blnIsMinusInFront = false;  
        FieldInfo mobjFieldInfo;

        public DoubleData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
            // Separators are fixed at construction, so a later change to UseRegionalSettings does
            // not reach an existing instance.
            SetSeprators();
        }

        public DoubleData(FieldInfo pobjFieldInfo, bool pblnIsMinusInFront)
        {
            mobjFieldInfo = pobjFieldInfo;
            SetSeprators();
            // Assigned after SetSeprators, which never touches the minus position.
            _blnIsMinusInFront = pblnIsMinusInFront;
        }

        public string DecimalSeprator
        {
            get { return _strDecimalSeprator; }
        }

        /// <summary>
        /// Property is set from user's settings, which will either
        /// show -/+ in front or at end of data
        /// </summary>
        public bool IsMinusInFront
        {
            get { return _blnIsMinusInFront; }
            set { _blnIsMinusInFront = value; }
        }

        #region BaseDataType overrides
        /// <summary>
        /// Client will give data to pstrFormattedValue in formatted form
        /// IN THIS CASE, - IS ALWAYS AT END.
        /// OUT -
        /// This function replaces the regional decimal seprator with '.', so that raw data is passed.
        /// </summary>
        public override string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            // Null and empty both come back as an empty string, so callers never get null from
            // here.
            if (!string.IsNullOrEmpty(pstrFormattedValue))
            {
                // With regional settings off the separator is already ".", so the text passes
                // through unchanged.
                if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                {
                    return pstrFormattedValue.ToString();
                }

                // Only the decimal separator is swapped; group separators and the minus position
                // stay as typed. With a "," separator, "12,5-" becomes "12.5-".
                pstrFormattedValue = pstrFormattedValue.Replace(_strDecimalSeprator, ".");
                return pstrFormattedValue.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        //IN - - IS ALWAYS AT END.
        public override string ConvertRawToFormatted(string pstrRawDataValue)
        {
            if (!string.IsNullOrEmpty(pstrRawDataValue))
            {
                // The trim must come before formatting, because a trailing space would stop
                // EndsWith("-") from finding the sign.
                pstrRawDataValue = pstrRawDataValue.Trim();

                //PerformDecimalSepratorFormatting handles the formating
                return PerformDecimalSepratorFormatting(pstrRawDataValue);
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
                // Only user-typed values are stored raw and need reformatting; every other kind is
                // shown as the base class stores it.
                case DataValueType.UserDefined:

                    //Cast it to user's preferred view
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
            // The type is recorded even when validation then fails, so ValueType can change while
            // Value stays the old one.
            this.ValueType = penumConditionValueType;

            switch (penumConditionValueType)
            {
                case DataValueType.UserDefined:
                {
                        string strData = string.Empty;
                    // On success the stored value is the converted raw form that ValidateData
                    // hands back.
                    if (this.ValidateData(pstrValueToSet, ref strData))
                    {
                        this.Value = strData;
                        return true;
                    }
                    else
                    {
                        // Empty input fails the parse but is accepted here and clears the value.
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
                    // Non-user values are stored without any check.
                    this.Value = pstrValueToSet;
                    return true;
                }
            }
        }

        public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
        {
            Double Num;
            // The text is first brought to "." form and then parsed with the en-US culture, so the
            // parse does not depend on the OS culture. NumberStyles.Float allows a leading sign
            // and an exponent, AllowTrailingSign allows a trailing minus, but no group separators.
            bool isNum = Double.TryParse(ConvertFormattedToRaw(pstrDataToValidate), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowTrailingSign
                   , StandardEnUsCulture, out Num);

            pstrResult = ConvertFormattedToRaw(pstrDataToValidate);
            return isNum;
        }

        public override string GetRunnableValue(bool pblnAddQuotes)
        {
            // No padding for numbers; the value is sized to the field.
            return GetActualValue(mobjFieldInfo.FieldSize,false, pblnAddQuotes);
        }

        public override string GetUserDisplayableValueWithQuotes()
        {
            return AddQuotesToValue(GetUserDisplayableValue());
        }
        #endregion

        //IN - - IS ALWAYS AT END.
        private string PerformDecimalSepratorFormatting(string pstrRawDataValue)
        {
            string strRawDataValue = null;
            // Raw data carries the minus at the end; it moves to the front only when the user
            // asked for that. "12.5-" becomes "-12,5" with a "," separator.
            if (_blnIsMinusInFront)
            {
                if (pstrRawDataValue.EndsWith("-"))
                {
                    strRawDataValue = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                    strRawDataValue = strRawDataValue.Replace(".", _strDecimalSeprator);

                    return "-" + strRawDataValue;
                }
                else
                {
                    //There is no minus sign present
                    return pstrRawDataValue.Replace(".", _strDecimalSeprator);
                }
            }
            else
            {
                //Minus is at the end-ok
                return pstrRawDataValue.Replace(".", _strDecimalSeprator);
            }
        }

        void SetSeprators()
        {
            if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
            {
                _strDecimalSeprator = ".";
                return;
            }

            // Taken from the OS culture, so the stored raw value always uses ".", whatever the
            // user's region.
            _strDecimalSeprator = OSCulture.NumberFormat.NumberDecimalSeparator;
        }
    }
}
