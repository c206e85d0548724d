/*
 * Holds a byte-valued condition operand. Formatted and raw text are the same string. User-defined
 * input is checked with Byte.TryParse and stored in its parsed form, and every other value type is
 * stored unchecked. The field info passed to the constructor supplies the size used when the
 * runnable value is built.
 */
using System;
using Talberen.Athena.AthenaEngine.QueryFieldList;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    public class ByteData : BaseDataType
    {
          FieldInfo mobjFieldInfo = null;

        public ByteData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
        }

        public override string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            return pstrFormattedValue;
        }

        public override string ConvertRawToFormatted(string pstrRawValue)
        {
            return pstrRawValue;
        }

        /// <summary>
        /// User-defined input goes through ValidateData, so " 007" is stored as "7". Null or empty
        /// input is accepted as an empty value, while any other unparsable text leaves Value
        /// untouched and returns false. ValueType is assigned before any check, so it changes even
        /// when false is returned.
        /// </summary>
        public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
        {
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
                        else
                            return false;
                    }


                default:
                    Value = pstrValueToSet;
                    return true;
            }
        }

        /// <summary>
        /// When parsing fails the out value is zero, so pstrResult becomes "0" even though false is
        /// returned; callers must check the return value before using it.
        /// </summary>
        public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
        {
            Byte _btyParsedValue;
            bool _blnParsed = Byte.TryParse(pstrDataToValidate, out _btyParsedValue);
            pstrResult = _btyParsedValue.ToString();
            return _blnParsed;
        }

        /// <summary>
        /// Reads FieldSize from the field info given to the constructor, so that info must not be
        /// null.
        /// </summary>
        public override string GetRunnableValue(bool pblnAddQuotes)
        {
            return base.GetActualValue(mobjFieldInfo.FieldSize, false, pblnAddQuotes);
        }

        public override string GetUserDisplayableValueWithQuotes()
        {
            return BaseDataType.AddQuotesToValue(GetUserDisplayableValue());
        }
    }
}
