/*
 * Handles a decimal operand kept in a raw form whose decimal mark is '.' with no grouping, and
 * converts between that form and the text the user sees. SetSeprators fixes the separators once in
 * the constructor. Without regional settings there is no group separator and the mark stays '.';
 * otherwise both come from OSCulture. ConvertFormattedToRaw strips and swaps separators,
 * ValidateData parses and normalises the result, and ConvertRawToFormatted rebuilds the display
 * text through the helpers at the end. The minus sign goes in front or behind according to
 * IsMinusInFront.
 */
using System;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    public class DecimalData : BaseDataType
    {
        /// <summary>
        /// Both separators are read once at construction, so a later change to the
        /// regional-settings option is not reflected until a new object is built.
        /// </summary>
        string _strThousandSeprator;
        string _strDecimalSeprator;
        bool _blnIsMinusInFront;
        FieldInfo mobjFieldInfo = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public DecimalData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
            SetSeprators();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pblnIsMinusInFront">Set minus in Front</param>
        public DecimalData(FieldInfo pobjFieldInfo, bool pblnIsMinusInFront)
        {
            mobjFieldInfo = pobjFieldInfo;
            SetSeprators();
            // The one-argument constructor leaves this flag false.
            _blnIsMinusInFront = pblnIsMinusInFront;
        }

        /// <summary>
        /// Thousand Seprator for Culture in which Decimal is 
        /// </summary>
        public string ThousandSeprator
        {
            get { return _strThousandSeprator; }
        }

        /// <summary>
        /// Decimal Seprator for Culture in which Decimal is 
        /// </summary>
        public string DecimalSeprator
        {
            get { return _strDecimalSeprator; }
        }

        /// <summary>
        /// Is minus in front
        /// </summary>
        public bool IsMinusInFront
        {
            get { return _blnIsMinusInFront; }
            set { _blnIsMinusInFront = value; }
        }

        #region Implementation of methods

            /// <summary>
            /// Converts formatted decimal value to Raw Decimal value
            /// </summary>
            /// <example>
            /// 1,234.4 to 1234.4 or 1.234,4 to 1234.4 or 1 234,4 to 1234.4
            /// </example>
            /// <param name="pstrFormattedValue">The formatted decima value</param>
            /// <returns>The raw decimal value</returns>
            public override string ConvertFormattedToRaw(string pstrFormattedValue)
            {
                if (!string.IsNullOrEmpty(pstrFormattedValue))
                {
                    if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                    {
                        // With regional settings off, SetSeprators leaves the group separator
                        // empty, so the text is returned unchanged and '.' must already be its
                        // decimal mark.
                        if (string.IsNullOrEmpty(_strThousandSeprator))
                        {
                            return pstrFormattedValue;
                        }
                        else
                        {
                            // Group separators are removed before the decimal separator becomes
                            // '.', because the opposite order would let a '.' group separator
                            // strip the new decimal point; e.g. "1.234,5" becomes "1234,5" and
                            // then "1234.5".
                            pstrFormattedValue = pstrFormattedValue.Replace(_strThousandSeprator, string.Empty);
                            pstrFormattedValue = pstrFormattedValue.Replace(_strDecimalSeprator, ".");
                            return pstrFormattedValue;
                        }
                    }
                    else
                    {
                        pstrFormattedValue = pstrFormattedValue.Replace(_strThousandSeprator, string.Empty);
                        pstrFormattedValue = pstrFormattedValue.Replace(_strDecimalSeprator, ".");
                        return pstrFormattedValue;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Converts raw decimal to formatted decimal value
            /// </summary>
            /// <example>
            /// 1234.4 to 1,234.4 or 1.234,4 or 1 234,4
            /// </example>
            /// <param name="pstrRawDataValue">The raw decimal value</param>
            /// <returns></returns>
            public override string ConvertRawToFormatted(string pstrRawDataValue)
            {
                if (!string.IsNullOrEmpty(pstrRawDataValue))
                {
                    // Surrounding white space is dropped before the sign checks below, which look
                    // at the first and last characters.
                    pstrRawDataValue = pstrRawDataValue.Trim();
                    if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                    {
                        //IF US return old value formatting
                        return PerformDecimalSepratorFormatting(pstrRawDataValue);                 
                    }
                    else  // Check out the regional settings
                    {
                        // IF US - No seprators could had been found, Retrun Old formatting
                        if (_strThousandSeprator.Length == 0)
                        {
                            return PerformDecimalSepratorFormatting(pstrRawDataValue);                            
                        }
                        else
                        {
                            // For a culture with a group separator but no decimal separator, the
                            // integer part is grouped and the fraction digits are appended
                            // directly after it, with a trailing minus placed according to
                            // IsMinusInFront.
                            if (_strDecimalSeprator.Length == 0)
                            {       // Thousand Seprator is present but no decimal seprator                               
                                bool _blnNegative = false;
                                String _strReal;
                                // Only a trailing minus is recognised in this branch; a leading
                                // one stays part of the digits that get grouped.
                                if (pstrRawDataValue.EndsWith("-"))
                                {
                                    _strReal = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                                    _blnNegative = true;
                                }
                                else
                                {
                                    _strReal = pstrRawDataValue;
                                    _blnNegative = false;
                                }

                                int _intDecimalIndex = _strReal.IndexOf(".");
                                if (_intDecimalIndex != -1)
                                {
                                    return PerformThousandSepratorFormatting(_strReal.Substring(0, _intDecimalIndex), _strReal.Substring(_intDecimalIndex + 1) , _blnNegative);
                                }                                
                                else
                                {
                                    return PerformThousandSepratorFormatting(_strReal, String.Empty , _blnNegative);   
                                }
                            }
                            else
                            {
                                // With both separators known, the value gets full grouping plus
                                // the decimal-mark swap.
                                return GetRawToFormattedValue(pstrRawDataValue);
                            }                            
                        }                                                
                    }                    
                }
                else
                {
                    return string.Empty;
                }
            }

            public override string GetUserDisplayableValue()
            {
                switch (ValueType)
                {
                    case DataValueType.UserDefined:
                        return ConvertRawToFormatted(Value);
                    default:
                        return base.GetUserDisplayableValue();
                }
            }
          
            /// <summary>
            /// Sets the Value of current object
            /// </summary>
            /// <param name="pstrValueToSet">Value to be set</param>
            /// <param name="penumConditionValueType">Value type value, constant etc</param>
            /// <returns>True if Valid else false</returns>
            public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
            {
                // ValueType is recorded before validation, so it changes even when false is
                // returned; accepted user input is stored in the normalised form ValidateData
                // produces.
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
                            else return false;
                        }
                    default:
                        Value = pstrValueToSet;
                        return true;
                }
            }


            /// <summary>
            /// Check the integity of decimal should contain only digits, '.' and '-'
            /// </summary>
            /// <param name="pstrDataToValidate">Data to be validated</param>
            /// <returns>True if Valid</returns>
            public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
            {
                // The converted text is parsed with StandardEnUsCulture. The parse allows a
                // leading or trailing sign, a decimal point, an exponent and surrounding white
                // space, but no group separators, so a group separator left over from conversion
                // fails. The result is the decimal re-printed in that culture; with '.' as its
                // decimal mark, "12.50-" becomes "-12.50". On failure pstrResult is "0" and false
                // is returned.
                decimal _decParsedResult;
                bool _blnParsed = Decimal.TryParse(ConvertFormattedToRaw(pstrDataToValidate), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowTrailingSign, StandardEnUsCulture, out _decParsedResult);
                pstrResult = _decParsedResult.ToString(StandardEnUsCulture);
                return _blnParsed;
            }

            public override string GetRunnableValue(bool pblnAddQuotes)
            {
                return base.GetActualValue(mobjFieldInfo.FieldSize, false, pblnAddQuotes);
            }
            
            public override string GetUserDisplayableValueWithQuotes()
            {
                return BaseDataType.AddQuotesToValue(GetUserDisplayableValue());
            }
        #endregion

        #region Formatting Helpers

        /// <summary>
        /// Joins the grouped integer part and the fraction digits, then places a minus sign before
        /// or after the whole according to _blnIsMinusInFront; no decimal separator is put between
        /// the two parts.
        /// </summary>
        private string PerformThousandSepratorFormatting(string strBeforeDecimal, string strAfterDecimal , bool pblnValueHasMinus)
        {
            if (_blnIsMinusInFront)
            {
                if (pblnValueHasMinus)
                {
                    return '-' + FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal;
                }
                else
                {
                    return (FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal);
                }
            }
            else
            {
                if (pblnValueHasMinus)
                {
                    return FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal + "-";
                }
                else
                {
                    return (FormatThousandSeprator(strBeforeDecimal) + strAfterDecimal);
                }
            }
        }

        /// <summary>
        /// Without regional settings the raw '.' form is also the display form; with them, the OS
        /// culture's group and decimal separators are used for both directions of conversion.
        /// </summary>
        private void SetSeprators()
        {
            if (!ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
            {
                _strThousandSeprator = string.Empty;
                _strDecimalSeprator = ".";
                return;
            }                  
            
            _strThousandSeprator = OSCulture.NumberFormat.NumberGroupSeparator;
            _strDecimalSeprator = OSCulture.NumberFormat.NumberDecimalSeparator;
                        
        }
        /// <summary>
        /// Used when there is no group separator: swaps '.' for the decimal separator and, only
        /// when IsMinusInFront is set, moves a trailing minus to the front, so "12.5-" with ','
        /// gives "-12,5". Otherwise the sign stays where it already is.
        /// </summary>
        private string PerformDecimalSepratorFormatting(string pstrRawDataValue)
        {
            string _strtobeReturned = null;

            if (_blnIsMinusInFront)
            {
                if (pstrRawDataValue.EndsWith("-"))
                {
                    _strtobeReturned = pstrRawDataValue.Substring(0, pstrRawDataValue.Length - 1);
                    _strtobeReturned = _strtobeReturned.Replace(".", _strDecimalSeprator);
                    return "-" + _strtobeReturned;
                }
                else
                {
                    return pstrRawDataValue.Replace(".", _strDecimalSeprator);
                }
            }
            else
            {
                return pstrRawDataValue.Replace(".", _strDecimalSeprator);
            }
        }        
        
        /// <summary>
        /// Strips one minus sign, checking the trailing position first and then the leading one,
        /// formats the integer and fraction parts, and puts the sign back according to
        /// IsMinusInFront. With '.' for grouping and ',' as the decimal mark, "-1234567.89" becomes
        /// "1.234.567,89", then "-1.234.567,89" with the sign in front or "1.234.567,89-" behind.
        /// </summary>
        private string GetRawToFormattedValue(string pstrRawData)
        {
            int _intDecimalIdx = pstrRawData.IndexOf('.');
            string _strAfterDecimal = string.Empty;
            string _strjudgement = string.Empty;
            bool _blnContainsMinusSign = false;
            if (pstrRawData[pstrRawData.Length - 1] == '-')
            {
                _blnContainsMinusSign = true;
                // Removing the last character leaves the '.' index found above valid, while
                // removing a leading one shifts every index by one, hence the fresh search in the
                // next branch.
                pstrRawData = pstrRawData.Substring(0, pstrRawData.Length - 1);
            }
            else if (pstrRawData[0] == '-')
            {
                _blnContainsMinusSign = true;
                pstrRawData = pstrRawData.Substring(1);
                _intDecimalIdx = pstrRawData.IndexOf('.');
            }

            if (_intDecimalIdx != -1)
            {
                // The fraction keeps its leading '.', which is then swapped for the decimal
                // separator.
                _strAfterDecimal = pstrRawData.Substring(_intDecimalIdx);
                _strAfterDecimal = _strAfterDecimal.Replace(".", _strDecimalSeprator);
                _strjudgement = pstrRawData.Substring(0, _intDecimalIdx);
                _strjudgement = FormatThousandSeprator(_strjudgement);
                if (_blnContainsMinusSign)
                {
                    if (_blnIsMinusInFront)
                    {
                        return '-' + _strjudgement + _strAfterDecimal;
                    }
                    else
                    {
                        return _strjudgement + _strAfterDecimal + '-';
                    }
                }
                else
                {
                    return _strjudgement + _strAfterDecimal;
                }
            }
            else
            {
                if (_blnContainsMinusSign)
                {
                    if (_blnIsMinusInFront)
                    {
                        return '-' + FormatThousandSeprator(pstrRawData);
                    }
                    else
                    {
                        return FormatThousandSeprator(pstrRawData) + '-';
                    }
                }
                else
                {
                    return FormatThousandSeprator(pstrRawData);
                }
            }
        }

        /// <summary>
        /// Inserts the group separator every three digits counting from the right, and walking from
        /// right to left keeps the indices still to be visited valid. For "1234567" with ',', i=3
        /// inserts after "1234" to give "1234,567", then i=0 gives "1,234,567". Strings of three or
        /// fewer characters are returned unchanged.
        /// </summary>
        private string FormatThousandSeprator(string pstrBeforeDecimal)
        {
            for (int i = pstrBeforeDecimal.Length - 4; i >= 0; i -= 3)
            {
                pstrBeforeDecimal = pstrBeforeDecimal.Insert(i + 1, _strThousandSeprator);
            }
            return pstrBeforeDecimal;
        }        

        #endregion
    }        
}
