/*
 * Describes one field a user picked for a query and turns its list of FieldCondition objects into
 * where-clause text. The setters for Output, Criteria, FieldDescription, Required,
 * FieldSelectionType and FieldLookUpType raise the static AthenaQuery.FieldListChanged flag
 * whenever the new value differs from the old one, so other code can tell that the field list was
 * edited. AddNewCondition types each new condition from FieldType and FieldSize, so those two
 * should be set before conditions are added. GetFieldWhereClause builds a runnable clause in
 * "table~field" form from per-condition pieces, and GetFieldWhereClauseForDisplay builds a
 * readable "table.field" form. GetConditionWhereClauseForInfoSetQuery returns only the value part
 * of one condition, and Clone gives its copy a separate condition list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using Talberen.Athena.AthenaEngine.Resource;
using Exception = System.Exception;

namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
    /// <summary>
    /// This is query field list item class for every field selected by user.
    /// </summary>
    public class FieldDetail : ICloneable
    {
        #region Variables

        /// <summary>
        /// Member variable represetns Type of field. This is used for transactions having dynamic fields. When TypeOfRow = 1
        /// then that row will be taken as header. When Type of row = 2 then that row would be field with dynamic data.And datatype will be taken
        /// from PossibleEntries table and creates controls accordingly.
        /// </summary>
        private FieldDetailType _fieldDetailType = FieldDetailType.UserDefinedRow;
        private string _tableDisplayName = string.Empty; // represents table name
        private string _tableActualName = string.Empty;
        private string _fieldName = string.Empty; // name of the field
        private string _fieldDescription = string.Empty; // description of the field
        private string _fieldSapType = string.Empty; // mostly it will be char
        private QSDataTypes _fieldType = QSDataTypes.None; // type which is mapped after querying sap
        private string _mappedToColumn = string.Empty; // if the field is mapped to particular Excel column , then it will hold that value.
        private string _excelExpression = string.Empty; // EXCEL expression
        private bool _output = false; // this means that whether we need to bring this field or not,i.e. will be mapped to EXCEL column or not.
        private bool _criteria = false; // This means that whether it needs conditions on this field or not.
        private List<FieldCondition> _lstConditions; // holds addtional conditions of this field.
        private int _fieldSize; // size of the field.
        private string _parametername = string.Empty; //BAPI/RFC parameter name
        private string _ldbSelectionFieldType = string.Empty; //LDB selection screen field type 
        private string _parametertype = string.Empty; //BAPI/RFC parameter type
        private bool _required; // This means that mandatory
        private SelectionType? _selectionType; // selection type e.g Single value, Multiple values and no values
        private LookupType? _lookuptype; // lookup type where the value to the lookup is fetched from lookup table
        private bool _isOutputAllowed = true; // to allow/restrict the output field for display in user interface
        private string _rowKey = string.Empty; // represents unique id of the field which will be grouped into one row.
        private string _evaluateColumn = string.Empty; // represents name of the Excel comparison column to evaluate the retrived value and assigns the result in a new EXCEL column.
        private string _evaluateColumnDescription = string.Empty; // represents value of the comaparison excel column to evaluate the retrived value and assigns the result in a new EXCEL column.
        private bool _isPrimaryOrIndex;
        private RowType _typeOfRow;
        private List<BaseDataType> _lookupValues;
        private bool _low;
        private bool _high;
        private bool _multi;
        private bool _isObligatory;

        #endregion Variables

        #region Properties

        public bool IsSortField { get; set; } // denotes whether it is sort parameter or not

        public SortType FieldSortType { get; set; } // Sort type

        /// <summary>
        /// Setting the same value again leaves AthenaQuery.FieldListChanged untouched; only a real
        /// change raises the flag. The flag is never cleared here.
        /// </summary>
        public bool Output
        {
            get { return _output; }
            set
            {
                if (value != _output) AthenaQuery.FieldListChanged = true;
                _output = value;
            }
        }

        /// <summary>
        /// Follows the same change-detection rule as Output: the shared FieldListChanged flag is
        /// raised only when the stored value actually changes.
        /// </summary>
        public bool Criteria
        {
            get { return _criteria; }
            set
            {
                if (value != _criteria) AthenaQuery.FieldListChanged = true;
                _criteria = value;
            }
        }

        public FieldDetailType FieldDetailType
        {
            get { return _fieldDetailType; }
            set { _fieldDetailType = value; }
        }

        public string TableDisplayName
        {
            get { return _tableDisplayName; }
            set { _tableDisplayName = value; }
        }

        public string TableActualName
        {
            get { return _tableActualName; }
            set { _tableActualName = value; }
        }

        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; }
        }

        public string RowKey
        {
            get { return _rowKey; }
            set { _rowKey = value; }
        }

        public string EvaluatedColumn
        {
            get { return _evaluateColumn; }
            set { _evaluateColumn = value; }
        }

        /// <summary>
        /// The backing field _clearEvaluatedColumn is declared further down, in the Unexposed
        /// Methods region, rather than with the other variables.
        /// </summary>
        public bool ClearEvaluatedColumn
        {
            get { return _clearEvaluatedColumn; }
            set { _clearEvaluatedColumn = value; }
        }

        public string EvaluatedColumnDescription
        {
            get { return _evaluateColumnDescription; }
            set { _evaluateColumnDescription = value; }
        }

        /// <summary>
        /// The getter turns a null description into an empty string, so callers never get null. The
        /// setter compares against the raw field, so assigning an empty string over null still
        /// counts as a change and raises FieldListChanged.
        /// </summary>
        public string FieldDescription
        {
            get { return string.IsNullOrEmpty(_fieldDescription) ? string.Empty : _fieldDescription; }
            set
            {
                if (value != _fieldDescription) AthenaQuery.FieldListChanged = true;
                _fieldDescription = value;
            }
        }

        /// <summary>
        /// Stays null until AddNewCondition runs or a list is assigned here. GetFieldWhereClause
        /// and GetFieldWhereClauseForDisplay use the list without a null check, while
        /// DisplayableWhereClause checks first.
        /// </summary>
        public List<FieldCondition> Conditions
        {
            get { return _lstConditions; }
            set { _lstConditions = value; }
        }

        public int FieldSize
        {
            get { return _fieldSize; }
            set { _fieldSize = value; }
        }

        public string FieldSapType
        {
            get { return _fieldSapType; }
            set { _fieldSapType = value; }
        }

        public QSDataTypes FieldType
        {
            get { return _fieldType; }
            set { _fieldType = value; }
        }

        public string MappedToColumn
        {
            get { return _mappedToColumn; }
            set { _mappedToColumn = value; }
        }

        public string ExcelExpression
        {
            get { return _excelExpression; }
            set { _excelExpression = value; }
        }

        /// <summary>
        /// Setting this to true makes GetFieldWhereClause throw when a condition yields no clause,
        /// unless some condition in the list is joined with OR.
        /// </summary>
        public bool Required
        {
            get { return _required; }
            set
            {
                if (value != _required) AthenaQuery.FieldListChanged = true;
                _required = value;
            }
        }

        /// <summary>
        /// The nullable values are compared with lifted inequality, so switching between null and a
        /// value also raises FieldListChanged.
        /// </summary>
        public SelectionType? FieldSelectionType
        {
            get { return _selectionType; }
            set
            {
                if (value != _selectionType) AthenaQuery.FieldListChanged = true;
                _selectionType = value;
            }
        }

        public LookupType? FieldLookUpType
        {
            get { return _lookuptype; }
            set
            {
                if (value != _lookuptype) AthenaQuery.FieldListChanged = true;
                _lookuptype = value;
            }
        }

        public bool IsPrimaryOrIndex
        {
            get { return _isPrimaryOrIndex; }
            set { _isPrimaryOrIndex = value; }
        }

        public RowType TypeOfRow
        {
            get { return _typeOfRow; }
            set { _typeOfRow = value; }
        }

        public List<BaseDataType> LookUpValues
        {
            get { return _lookupValues; }
            set { _lookupValues = value; }
        }

        /// <summary>
        /// Guards against a null or empty condition list before calling
        /// GetFieldWhereClauseForDisplay, so a field without conditions shows an empty string.
        /// </summary>
        public string DisplayableWhereClause
        {
            get
            {
                return _lstConditions != null && _lstConditions.Count > 0 ? GetFieldWhereClauseForDisplay() : string.Empty;
            }
        }

        /// <summary>
        /// Joins table and field with a dot, the same separator the display clause uses. The
        /// runnable clause uses "~" instead.
        /// </summary>
        public string TechnicalName
        {
            get { return _tableDisplayName + "." + _fieldName; }
        }

        public string ParameterName
        {
            get { return _parametername; }
            set { _parametername = value; }
        }

        public string LDBSelectionFieldType
        {
            get { return _ldbSelectionFieldType; }
            set { _ldbSelectionFieldType = value; }
        }

        public string ParameterType
        {
            get { return _parametertype; }
            set { _parametertype = value; }
        }

        public bool Low
        {
            get { return _low; }
            set { _low = value; }
        }

        public bool High
        {
            get { return _high; }
            set { _high = value; }
        }

        public bool Multi
        {
            get { return _multi; }
            set { _multi = value; }
        }

        public bool IsObligatory
        {
            get { return _isObligatory; }
            set { _isObligatory = value; }
        }

        public bool IsOutputAllowed
        {
            get { return _isOutputAllowed; }
            set { _isOutputAllowed = value; }
        }

        /// <summary>
        /// The backing field _mappedColumnNumber is declared next to _clearEvaluatedColumn in the
        /// Unexposed Methods region.
        /// </summary>
        public int MappedColumnNumber
        {
            get { return _mappedColumnNumber; }
            set { _mappedColumnNumber = value; }
        }

        #endregion Properties

        #region Exposed Methods

        /// <summary>
        /// Creates new instance of FieldCondition class and adds to the conditions property.
        /// </summary>
        /// <returns></returns>
        public FieldCondition AddNewCondition()
        {
            // The list is created lazily, so the first call on a new field also allocates
            // Conditions.
            if (_lstConditions == null)
                _lstConditions = new List<FieldCondition>();

            // The condition takes the field's current type and size at creation time. Changing
            // FieldType later does not update conditions that were already added.
            var objSelectField = new FieldInfo(_fieldType, _fieldSize);
            _lstConditions.Add(new FieldCondition(objSelectField));

            // Returns the condition that was just appended, so the caller can fill in its operator
            // and values directly.
            return _lstConditions[_lstConditions.Count - 1];

        }

        /// <summary>
        /// This method is used to get where clause for this field in internal format.
        /// This is where we apply logic for applying brackets for OR conditions etc.
        /// Uses Internal representation of conditional column and conditional column value.
        /// </summary>
        /// <returns></returns>
        public string GetFieldWhereClause()
        {
            // Builds "(c1 c2 ... cn)" from each condition's runnable text. Each piece already
            // carries its own trailing join word, such as "T~F = v1 OR". Pieces that come back
            // empty are skipped, and the join word left dangling at the end is cut off before the
            // closing bracket. If the list is empty the loop does not run and the result is an
            // empty string.
            FieldCondition objFieldCondition = null;
            string whereClause = string.Empty;
            string conditionWhereClause = string.Empty;
            bool firstCondition = true;


            //i check if there any 'OR' condition , if there are any OR conditions in the list then there are no 
            // 'required' errors --bug fix no: 297
            var orCondition = _lstConditions.Where(joinCondition => joinCondition.ConditionJoin == ConditionJoinType.Or);
            // When any condition is joined with OR, empty conditions are skipped silently even for
            // a required field, because another OR branch may still supply a value.
            bool conditionWithOr = orCondition.Count() > 0 ? true : false;

            for (int conditionCount = 0; conditionCount < _lstConditions.Count; conditionCount++)
            {
                // The opening bracket is added only once, before the first condition, whether or
                // not that condition turns out to produce text.
                if (conditionCount == 0)
                {
                    whereClause += "(";
                }

                objFieldCondition = _lstConditions[conditionCount];

                conditionWhereClause = GetConditionWhereClauseForTable(objFieldCondition);

                // firstCondition changes only when a non-empty piece is appended. If condition 0
                // is empty, the next non-empty piece still goes directly after "(" with no leading
                // space.
                if (!string.IsNullOrEmpty(conditionWhereClause))
                {
                    if (!firstCondition)
                    {
                        whereClause = whereClause + " " + conditionWhereClause;
                    }
                    else
                    {
                        whereClause += conditionWhereClause;
                        firstCondition = false;
                    }

                }
                else if (this.Required && !conditionWithOr)
                {
                    // A required field whose condition has no usable value (for example an empty
                    // value, or an operator the builder does not handle) stops clause building
                    // with the resource message.
                    throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                }

                // The trimming and closing bracket run on the last iteration even if that last
                // condition was empty. This still cleans up a join word left by an earlier
                // condition.
                if (conditionCount == _lstConditions.Count - 1)
                {
                    // The length guard skips trimming for very short text such as "(" alone.
                    if (whereClause.Length > 4)
                    {
                        // Example: "(T~F = v1 OR" ends in "OR", so its last 3 characters " OR" are
                        // removed, giving "(T~F = v1". "(T~F = v1 AND" ends in "AND", so 4
                        // characters " AND" are removed.
                        if (whereClause.Substring(whereClause.Length - 2).ToUpper().Equals("OR"))
                            whereClause = whereClause.Substring(0, whereClause.Length - 3);
                        else if (whereClause.Substring(whereClause.Length - 3).ToUpper().Equals("AND"))
                            whereClause = whereClause.Substring(0, whereClause.Length - 4);
                    }
                    // The closing bracket is added after trimming, so the result reads "(T~F =
                    // v1)".
                    whereClause += ")";
                }
            }

            // When every condition was empty, only "(" and ")" were written, and that is reported
            // as no clause at all.
            if (whereClause.Equals("()"))
                whereClause = string.Empty;

            return whereClause;
        }

        /// <summary>
        /// This is used to get where clause for diplay format
        /// OR Brackets ....
        /// Displayable represetation of conditional column names and column values.
        /// </summary>
        /// <returns></returns>
        public string GetFieldWhereClauseForDisplay()
        {
            // Builds the user-facing version: each condition is rendered by
            // GetDisplayConditionWhereClauseForTable, pieces are joined with single spaces and the
            // whole is wrapped in one pair of brackets. Unlike GetFieldWhereClause, it never
            // throws for required fields and does not trim a trailing join word.
            FieldCondition objFieldCondition = null;
            string whereClause = string.Empty;

            for (int conditionCount = 0; conditionCount < _lstConditions.Count; conditionCount++)
            {
                if (conditionCount == 0)
                {
                    whereClause += "(";
                }
                else
                {
                    // The space is added before every piece after the first, even when a piece
                    // renders as empty. Unhandled operators can therefore leave double spaces.
                    whereClause += " ";
                }

                objFieldCondition = _lstConditions[conditionCount];
                whereClause += GetDisplayConditionWhereClauseForTable(objFieldCondition);

                // With one condition, the opening and closing brackets are both added in the same
                // iteration, e.g. "(T.F = 'A')".
                if (conditionCount == _lstConditions.Count - 1)
                {
                    whereClause += ")";
                }
            }
            return whereClause;
        }

        /// <summary>
        /// This is used to get the corresponding where clause of the passed conditional field in InfoSet query builder ODBC Query involving table joins 
        /// </summary>
        /// <param name="pobjFieldCondition"></param>
        /// <returns></returns>
        public string GetConditionWhereClauseForInfoSetQuery(FieldCondition pobjFieldCondition)
        {
            // Returns only the value part of one condition, without field name, NOT or join word:
            // "v1" for comparison operators, "v1 AND v2" for BETWEEN, and "v1,v2,..." for IN. Any
            // other operator, including IS NULL, gives an empty string.
            string conditionWhereClause = string.Empty;
            string leftConditionValue = string.Empty;
            string rightConditionValue = string.Empty;

            // The switch is case-insensitive because the operator is upper-cased first. Example:
            // "Like", "like" and "LIKE" all reach the same case.
            switch (pobjFieldCondition.Operator.ToUpper())
            {
                case "=":
                case ">":
                case "<":
                case "<=":
                case ">=":
                case "LIKE":
                case "<>":
                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count >= 1 &&
                        pobjFieldCondition.Values[0] != null)
                    {
                        // An empty first value means the user gave no input, and the condition is
                        // dropped by returning an empty string.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value))
                            return string.Empty;

                        leftConditionValue = pobjFieldCondition.Values[0].GetRunnableValue(true,
                                            pobjFieldCondition.DoPadding);
                        // This wildcard check compares the operator without upper-casing, so the
                        // "%" to "*" swap runs only when Operator is exactly "Like".
                        if (pobjFieldCondition.Operator.Equals("Like"))
                        {
                            leftConditionValue = leftConditionValue.Replace("%", "*");
                        }
                    }
                    else
                        return string.Empty;

                    conditionWhereClause += leftConditionValue;
                    break;

                case "BETWEEN":

                    // BETWEEN needs exactly two values. One value or three values both yield an
                    // empty string, and so does a null or empty bound.
                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count == 2)
                    {
                        if (pobjFieldCondition.Values[0] == null)
                            return string.Empty;

                        //if pobjFieldCondition.Values[0] is empty return empty.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value))
                            return string.Empty;
                        else
                            leftConditionValue = pobjFieldCondition.Values[0].GetRunnableValue(true,
                                                pobjFieldCondition.DoPadding);

                        if (pobjFieldCondition.Values[1] == null)
                            return string.Empty;



                        //if pobjFieldCondition.Values[1] is empty return empty.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[1].Value))
                            return string.Empty;
                        else
                            rightConditionValue = pobjFieldCondition.Values[1].GetRunnableValue(true,
                                                  pobjFieldCondition.DoPadding);
                    }
                    else
                        return string.Empty;

                    // Example: bounds v1 and v2 produce "v1 AND v2". The caller is expected to
                    // supply the field name and BETWEEN keyword.
                    conditionWhereClause += leftConditionValue;
                    conditionWhereClause += " AND";
                    conditionWhereClause = conditionWhereClause + " " + rightConditionValue;
                    break;

                case "IN":

                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count > 0)
                    {
                        // An empty first value is allowed when UseResultFileForInCriteria is set,
                        // since the IN list is then taken from a result file rather than typed
                        // values.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value) && !pobjFieldCondition.Values[0].UseResultFileForInCriteria)
                            return string.Empty;
                    }
                    else
                        return string.Empty;

                    conditionWhereClause += GetRunnableInValue(pobjFieldCondition);
                    break;
            }

            return conditionWhereClause;
        }

        /// <summary>
        /// MemberwiseClone copies every field, so value fields and strings are independent in the
        /// copy while reference fields point to the same objects. The condition list is the only
        /// one rebuilt. LookUpValues is therefore shared between the original and the clone, and
        /// the setters are bypassed, so cloning does not raise FieldListChanged.
        /// </summary>
        public object Clone()
        {
            //just shallow copy 
            FieldDetail objField = (FieldDetail)MemberwiseClone();
            //now deep copy the only one list object type left.
            if (_lstConditions != null)
            {
                // A new list is created so that adding or removing conditions on the clone does
                // not affect the original field.
                objField._lstConditions = new List<FieldCondition>();
                for (int counter = 0; counter < _lstConditions.Count; counter++)
                {
                    // Each condition is cloned with this field's current type and size, so the
                    // copied conditions are typed from FieldType and FieldSize at cloning time.
                    objField._lstConditions.Add(_lstConditions[counter].Clone(FieldType, FieldSize));
                }
            }
            // If the original had no condition list, the clone's list stays null as well.
            return objField;
        }

        #endregion Exposed Methods

        #region Unexposed Methods

        //Added for IM12066 - Field Selection mandatory criteria not working in Get Query.
        private bool _clearEvaluatedColumn;
        /// <summary>
        /// Backs MappedColumnNumber. It is set only through that property.
        /// </summary>
        private int _mappedColumnNumber;
        /// <summary>
        /// Renders one condition in the runnable form "T~F [NOT] OPR value [JOIN]". Example: table
        /// "T", field "F", NotOperator set, operator "like", value rendered as 'AB*' and join Or
        /// give "T~F NOT LIKE 'AB%' OR". An empty result tells GetFieldWhereClause that the
        /// condition has no usable value.
        /// </summary>
        private string GetConditionWhereClauseForTable(FieldCondition pobjFieldCondition)
        {
            string conditionWhereClause = string.Empty;
            // The operator is upper-cased once, so both the switch and the text written into the
            // clause use upper case.
            string opr = pobjFieldCondition.Operator.ToUpper();
            string leftConditionValue = string.Empty;
            string rightConditionValue = string.Empty;

            switch (opr)
            {
                case "=":
                case ">":
                case "<":
                case "<=":
                case ">=":
                case "LIKE":
                case "<>":
                    // Comparison operators need a non-null, non-empty first value. Any values
                    // after the first are ignored.
                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count >= 1 &&
                        pobjFieldCondition.Values[0] != null)
                    {
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value))
                            return string.Empty;

                        leftConditionValue = pobjFieldCondition.Values[0].GetRunnableValue(true,
                                            pobjFieldCondition.DoPadding);
                        if (opr.Equals("LIKE"))
                        {
                            // Converts user wildcards to SQL LIKE wildcards: "*" becomes "%" and
                            // "?" becomes "_".
                            leftConditionValue = leftConditionValue.Replace("*", "%");
                            leftConditionValue = leftConditionValue.Replace("?", "_");
                        }
                    }
                    else
                        return string.Empty;

                    // The "~" separator between table and field marks this as the internal
                    // runnable form, unlike the "." used for display and TechnicalName.
                    conditionWhereClause += _tableDisplayName + "~" + _fieldName; 
                    // NOT is placed before the operator, giving for example "T~F NOT = v1".
                    conditionWhereClause += pobjFieldCondition.NotOperator ? " NOT" : "";
                    conditionWhereClause = conditionWhereClause + " " + opr;
                    conditionWhereClause = conditionWhereClause + " " + leftConditionValue;
                    // The join word is appended to every piece that has one, including the last.
                    // GetFieldWhereClause strips that final dangling OR or AND.
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;
                    break;

                case "BETWEEN":

                    // Same rules as the value-only BETWEEN branch above: exactly two non-null,
                    // non-empty values, or no clause.
                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count == 2)
                    {
                        if (pobjFieldCondition.Values[0] == null)
                            return string.Empty;

                        //if pobjFieldCondition.Values[0] is empty return empty.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value))
                            return string.Empty;
                        else
                            leftConditionValue = pobjFieldCondition.Values[0].GetRunnableValue(true,
                                                pobjFieldCondition.DoPadding);

                        if (pobjFieldCondition.Values[1] == null)
                            return string.Empty;



                        //if pobjFieldCondition.Values[1] is empty return empty.
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[1].Value))
                            return string.Empty;
                        else
                            rightConditionValue = pobjFieldCondition.Values[1].GetRunnableValue(true,
                                                  pobjFieldCondition.DoPadding);
                    }
                    else
                        return string.Empty;

                    // Example output: "T~F BETWEEN v1 AND v2", followed by the join word if there
                    // is one.
                    conditionWhereClause += _tableDisplayName + "~" + _fieldName; 
                    conditionWhereClause += pobjFieldCondition.NotOperator ? " NOT" : "";
                    conditionWhereClause = conditionWhereClause + " " + opr;
                    conditionWhereClause = conditionWhereClause + " " + leftConditionValue;
                    conditionWhereClause += " AND";
                    conditionWhereClause = conditionWhereClause + " " + rightConditionValue;
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;
                    break;

                case "IN":

                    // A null or empty Values list gives no clause. An empty first value is also
                    // rejected unless the result-file flag is set.
                    if (pobjFieldCondition.Values != null && pobjFieldCondition.Values.Count > 0)
                    {
                        if (string.IsNullOrEmpty(pobjFieldCondition.Values[0].Value) && !pobjFieldCondition.Values[0].UseResultFileForInCriteria)
                            return string.Empty;
                    }
                    else
                        return string.Empty;

                    conditionWhereClause += _tableDisplayName + "~" + _fieldName; 
                    conditionWhereClause += pobjFieldCondition.NotOperator ? " NOT" : "";
                    conditionWhereClause = conditionWhereClause + " " + opr;
                    // Example: values v1, v2 and v3 give "T~F IN (v1,v2,v3)".
                    conditionWhereClause += " (" + GetRunnableInValue(pobjFieldCondition) + ")";
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;

                    break;
                case "IS NULL":
                case "IS NOT NULL":
                    conditionWhereClause += _tableDisplayName + "~" + _fieldName; //": MSEG.WERKS"
                    conditionWhereClause = pobjFieldCondition.NotOperator ? conditionWhereClause + " NOT" : conditionWhereClause;
                    // Null checks are written as comparisons with an empty string: IS NULL becomes
                    // "= ''" and IS NOT NULL becomes "NOT = ''". These cases need no values at
                    // all.
                    opr = opr == "IS NULL" ? "= ''" : "NOT = ''";
                    conditionWhereClause = conditionWhereClause + " " + opr;
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;

                    break;
            }
            // Operators not listed in the switch fall through to here and return an empty string.
            return conditionWhereClause;
        }
        
        /// <summary>
        /// Renders one condition for display as "T.F [Not] Operator value [JOIN]", using the
        /// user-displayable form of each value. Unlike the runnable version, it renders a condition
        /// even when its values are missing.
        /// </summary>
        private string GetDisplayConditionWhereClauseForTable(FieldCondition pobjFieldCondition)
        {
            string conditionWhereClause = string.Empty;
            // Missing or null values fall back to two quote characters, so a condition without
            // input still displays, e.g. "T.F = ''".
            string leftConditionValue = "''";
            string rightConditionValue = "''";

            if (pobjFieldCondition.Values != null)
            {
                if (pobjFieldCondition.Values.Count >= 1 && pobjFieldCondition.Values[0] != null)
                {
                    leftConditionValue = pobjFieldCondition.Values[0].GetUserDisplayableValueWithQuotes();
                }

                if (pobjFieldCondition.Values.Count >= 2 && pobjFieldCondition.Values[1] != null)
                    rightConditionValue = pobjFieldCondition.Values[1].GetUserDisplayableValueWithQuotes();


            }

            // This switch is case-sensitive and matches the mixed-case forms "Like", "Between",
            // "In", "Is Null" and "Is Not Null". An operator stored in any other case produces an
            // empty display piece.
            switch (pobjFieldCondition.Operator)
            {
                case "=":
                case ">":
                case "<":
                case "<=":
                case ">=":
                case "Like":
                case "<>":
                    // The operator is written as stored, not upper-cased, and NOT is written as
                    // "Not", except in the null-check branch below.
                    conditionWhereClause += _tableDisplayName + "." + _fieldName; 
                    conditionWhereClause = pobjFieldCondition.NotOperator ? conditionWhereClause + " Not" : conditionWhereClause;
                    conditionWhereClause = conditionWhereClause + " " + pobjFieldCondition.Operator;
                    conditionWhereClause = conditionWhereClause + " " + leftConditionValue;
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;
                    break;

                // BETWEEN shows both bounds joined with "And", using the placeholder for any
                // missing bound.
                case "Between":

                    conditionWhereClause += _tableDisplayName + "." + _fieldName; 
                    conditionWhereClause = pobjFieldCondition.NotOperator ? conditionWhereClause + " Not" : conditionWhereClause;
                    conditionWhereClause = conditionWhereClause + " " + pobjFieldCondition.Operator;
                    conditionWhereClause = conditionWhereClause + " " + leftConditionValue;
                    conditionWhereClause += " And";
                    conditionWhereClause = conditionWhereClause + " " + rightConditionValue;
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None
                        ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper()
                        : conditionWhereClause;
                    break;

                // The IN list is rendered by GetDisplayableInValue, e.g. "T.F In ('A','B')".
                case "In":
                    conditionWhereClause += _tableDisplayName + "." + _fieldName; 
                    conditionWhereClause = pobjFieldCondition.NotOperator ? conditionWhereClause + " Not" : conditionWhereClause;
                    conditionWhereClause = conditionWhereClause + " " + pobjFieldCondition.Operator;
                    conditionWhereClause += " (" + GetDisplayableInValue(pobjFieldCondition) + ")";
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;
                    break;
                // The null-check operators are shown in words here, while the runnable form turns
                // them into empty-string comparisons.
                case "Is Null":
                case "Is Not Null":
                    conditionWhereClause += _tableDisplayName + "." + _fieldName; 
                    conditionWhereClause = pobjFieldCondition.NotOperator ? conditionWhereClause + " NOT" : conditionWhereClause;
                    conditionWhereClause = conditionWhereClause + " " + pobjFieldCondition.Operator;
                    conditionWhereClause = pobjFieldCondition.ConditionJoin != ConditionJoinType.None ? conditionWhereClause + " " + pobjFieldCondition.ConditionJoin.ToString().ToUpper() : conditionWhereClause;

                    break;
            }


            return conditionWhereClause;
        }

        /// <summary>
        /// Joins the runnable form of every value with commas and no spaces. Example: three values
        /// v1, v2 and v3 give "v1,v2,v3". A null or empty Values list gives an empty string.
        /// </summary>
        private static string GetRunnableInValue(FieldCondition pobjFieldCondition)
        {
            string inTextValues = string.Empty;
            if (pobjFieldCondition.Values == null)
                return string.Empty;

            // Each element's GetRunnableValue is called with the condition's padding setting, so
            // every list item is formatted the same way as a single comparison value.
            for (int count = 0; count < pobjFieldCondition.Values.Count; count++)
            {
                inTextValues += pobjFieldCondition.Values[count].GetRunnableValue(true,pobjFieldCondition.DoPadding) + ",";
            }
            // The trailing comma is removed only when something was appended, so an empty list
            // stays empty.
            if (inTextValues.Length > 0)
                inTextValues = inTextValues.Substring(0, inTextValues.Length - 1);
            return inTextValues;
        }

        /// <summary>
        /// Display counterpart of GetRunnableInValue: it joins the user-displayable, quoted form of
        /// each value with commas.
        /// </summary>
        private static string GetDisplayableInValue(FieldCondition pobjFieldCondition)
        {
            string inTextValues = string.Empty;
            if (pobjFieldCondition.Values == null)
                return string.Empty;

            for (int count = 0; count < pobjFieldCondition.Values.Count; count++)
            {
                inTextValues += pobjFieldCondition.Values[count].GetUserDisplayableValueWithQuotes() + ",";
            }
            // Drops the final comma. For example, "'A','B'," becomes "'A','B'".
            if (inTextValues.Length > 0)
                inTextValues = inTextValues.Substring(0, inTextValues.Length - 1);
            return inTextValues;
        }
        #endregion
    }
}
