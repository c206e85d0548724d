/*
 * Holds one filter condition on a query field: an operator string, a negation flag, how it joins
 * to the next condition, a padding flag and a list of typed values. SetValueInCondition fills
 * value slots by index, growing the list with empty typed values built from the FieldInfo given at
 * construction, and GetValueType reads the same slots. GetDisplayableValueForInOperator joins all
 * values for display, and Clone copies the condition while rebuilding each value for a new data
 * type and size.
 */
using System;
using System.Collections.Generic;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;

namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
    /// <summary>
    /// Represent whole row in the Query Field List
    /// </summary>
    public class FieldCondition
    {
        /// <summary>
        /// Get concatenated values for correposnding operator
        /// e.g. value1; value2 for BETWEEN,
        /// value1; value2; value3 for IN Operator
        /// </summary>
        private List<BaseDataType> _values;

        private bool _notOperator;

        /// <summary>
        /// Type and size used to create empty value slots; a clone keeps the same FieldInfo
        /// reference because MemberwiseClone copies fields shallowly.
        /// </summary>
        private FieldInfo mobjFieldInfo;

        /// <summary>
        /// A new condition compares with "=" until Operator is set.
        /// </summary>
        private string _operator = "=";

        private ConditionJoinType _conditionJoin = ConditionJoinType.None;

        //_blnDoPadding Will be set to true by default if not specified explicitly
        private bool _blnDoPadding = true;

        #region [Constructor]

        public FieldCondition(FieldInfo pobjFieldInfo)
        {
            mobjFieldInfo = pobjFieldInfo;
        }

        #endregion [Constructor]

        #region [Properties]

        public List<BaseDataType> Values
        {
            get { return _values; }
            set { _values = value; }
        }

        public string Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        public bool NotOperator
        {
            get { return _notOperator; }
            set { _notOperator = value; }
        }

        public ConditionJoinType ConditionJoin
        {
            get { return _conditionJoin; }
            set { _conditionJoin = value; }
        }

        public bool DoPadding
        {
            get { return _blnDoPadding; }
            set { _blnDoPadding = value; }
        }
        #endregion [/Properties]

        #region [Methods]

        /// <summary>
        /// Clone the field contidion as well as datatype
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public FieldCondition Clone(QSDataTypes dataType, int pintFieldSize)
        {
            // MemberwiseClone would leave the clone sharing this condition's value list, so the
            // next line gives it a list of its own.
            FieldCondition lobjCondition = (FieldCondition)this.MemberwiseClone();
            lobjCondition._values = new List<BaseDataType>();

            if (this._values != null)
            {
                for (int index = 0; index < this._values.Count; ++index)
                {
                    // Each value is rebuilt from the old one with a FieldInfo for the target type
                    // and size, so changing the clone's values does not touch the original's.
                    lobjCondition._values.Add(
                        BaseDataType.GetDataTypeObjectWithValue(
                            new FieldInfo(dataType, pintFieldSize),
                            this._values[index]
                        )
                    );
                }
            }
            return lobjCondition;
        }

        public string GetDisplayableValueForInOperator()
        {
            if (_values == null)
            {
                return string.Empty;
            }

            string lstrValueToReturn = string.Empty;
            foreach (BaseDataType lobjValue in _values)
            {
                // Example: values 1, 2 and 3 build "1,2,3," here, which the steps below turn into
                // "(1,2,3)".
                lstrValueToReturn += lobjValue.GetUserDisplayableValue();
                lstrValueToReturn += ",";
            }

            if (lstrValueToReturn.Length > 0)
            {
                // Removes the trailing comma; an empty list never reaches this point, so it yields
                // an empty string rather than "()".
                lstrValueToReturn = lstrValueToReturn.Substring(0, lstrValueToReturn.Length - 1);

                // The first value's type decides the wrapping: when it is FileValue the list is
                // left without parentheses.
                if (GetValueType(false) != DataValueType.FileValue)
                {
                    lstrValueToReturn = "(" + lstrValueToReturn + ")";
                }
            }

            return lstrValueToReturn;
        }

        public bool SetValueInCondition(string pstrValue, DataValueType penumConditionValueType, bool pblnIsSecondCondition)
        {
            if (Values == null)
            {
                this.Values = new List<BaseDataType>();
            }

            // Slot 0 holds the first condition value and slot 1 the second.
            int lintValueIndexPosition = -1;
            if (pblnIsSecondCondition == true)
            {
                lintValueIndexPosition = 1;
            }
            else
            {
                lintValueIndexPosition = 0;
            }

            // Grows the list until the target slot exists; for example, with an empty list and the
            // second condition requested, two empty values are added so index 1 is valid.
            while (this.Values.Count < lintValueIndexPosition + 1)
            {
                this.Values.Add((BaseDataType.GetDataTypeObjectWithValue(mobjFieldInfo, null)));
            }

            return this.Values[lintValueIndexPosition].SetValue(pstrValue, penumConditionValueType);
        }

        public DataValueType GetValueType(bool pblnIsSecondCondition)
        {
            int lintValueIndexPosition = 0;
            if (pblnIsSecondCondition == true)
            {
                lintValueIndexPosition = 1;
            }

            // A missing list or slot reports UserDefined instead of throwing.
            if (Values == null || this.Values.Count < lintValueIndexPosition + 1)
            {
                return DataValueType.UserDefined;
            }
            else
            {
                return Values[lintValueIndexPosition].ValueType;
            }
        }
        #endregion [/Methods]

    }
}
