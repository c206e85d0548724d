using System;
using Talberen.Athena.AthenaEngine.QueryFieldList;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
    /// <summary>
    /// This class represents the String class of datatype, USING the member object - FieldInfo.
    /// Hence everytime it refers the member object of FieldInfo, in case of Padding etc
    /// </summary>
	public class StringData : BaseDataType
	{
        /// <summary>
        /// This field info supplies the size that is used when the runnable value is padded.
        /// </summary>
        FieldInfo mobjFieldInfo;

        public StringData(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
        }

        #region BaseDataType Overrides
        public override string ConvertFormattedToRaw(string pstrFormattedValue)
        {
            //In String there cant be any conversion
            return pstrFormattedValue;
        }

        public override string ConvertRawToFormatted(string pstrRawValue)
        {
            //In String there cant be any conversion
            return pstrRawValue;
        }

        /// <summary>
        /// Every input is accepted, including null and empty, and it is stored exactly as given.
        /// </summary>
        public override bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType)
        {
            this.ValueType = penumConditionValueType;
            
            //Validation is not there for string
            this.Value = pstrValueToSet;
            return true;
        }

        public override bool ValidateData(string pstrDataToValidate, ref string pstrResult)
        {
            //validation is obsolete for strings
            return true;
        }

        public override string GetRunnableValue(bool pblnAddQuotes)
        {
            // Strings are padded to the field size by default, unlike the numeric types.
            return GetActualValue(mobjFieldInfo.FieldSize, true, pblnAddQuotes);
        }

        /// <summary>
        /// Lets the caller turn padding off, for example where a padded value would not match.
        /// </summary>
        public override string GetRunnableValue(bool pblnAddQuotes, bool pblnDoPadding)
        {
            return GetActualValue(mobjFieldInfo.FieldSize, pblnDoPadding, pblnAddQuotes);
        }

        public override string GetUserDisplayableValueWithQuotes()
        {
            return AddQuotesToValue(GetUserDisplayableValue());
        }
        #endregion
	}
}
