/*
 * Translates a query's field list into web-service input and output descriptions, and writes
 * values sent back by the caller into that field list. GetInputFieldsList turns each run-time
 * criteria field into a WSFieldDetail, whose conditions carry a mapped operator and the number of
 * values that operator needs. SyncWSInputListWithFieldList later takes such a list, checks
 * required fields through CheckIfRequiredFieldsFilled, and stores typed values into the matching
 * conditions. The lists are matched by FieldDescription and by condition position. A field is
 * updated only when exactly one field has that description and both sides have the same number of
 * conditions. The class also holds run settings, SAP logon data, and job information parsed from
 * XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
    public class WSInterface
    {
        private FieldList _mobjFieldList;
        private string _jobInfoAsXML;
        private JobInfo _queryJobInfo;
        private LogonDetailsForServer _mobjLogonDetails;
        /// <summary>
        /// Stays IntPtr.Zero until ImpersonateToken is set.
        /// </summary>
        private IntPtr _token = IntPtr.Zero;

        /// <summary>
        /// Starts with an empty run log list, new logon details and a new QueryAutoPost, so these
        /// are not null unless a caller replaces them.
        /// </summary>
        internal WSInterface()
        {
            RunLogDetails = new List<RunLogInfoStruct>();
            _mobjLogonDetails = new LogonDetailsForServer();
            this.QueryAutoPost = new QueryAutoPost();
        }

        public FieldList MobjFieldList
        {
            get
            {
                return _mobjFieldList;
            }
            set
            {
                _mobjFieldList = value;
            }
        }

        public QueryAutoPost QueryAutoPost { get; set; }
        public StringBuilder QueryDataAsXML { get; set; } = new StringBuilder();
        public string RunLog { get; set; } = string.Empty;
        public int QueryTimeOut { get; set; }
        public bool AllowUserToManageStringPadding { get; set; }
        /// <summary>
        /// True only when MaxNoOfRecords is 0, which is also its default, so an unset limit means
        /// no limit.
        /// </summary>
        public bool NoLimitOnRecordsToDownload
        {
            get
            {
                return (MaxNoOfRecords == 0);
            }
        }
        public int MaxNoOfRecords { get; set; }
        public int? NumberOfRecordsToFetch { get; set; }
        public DataTable FieldsAuthorizationTable { get; set; }
        public string SAPCredentials { get; set; }
        public List<RunLogInfoStruct> RunLogDetails { get; set; }
        public UnattendedLogInfoStruct? RunUnattendedLogDetails { get; set; }
        public bool EnableAQT { get; set; }
        public byte[] ResultWriterOutput { get; set; }
        public IntPtr ImpersonateToken
        {
            get { return _token; }
            set { _token = value; }
        }
        /// <summary>
        /// Can only be set from outside. A non-empty value is parsed into a new JobInfo that
        /// replaces QueryJobInfo. Setting null or an empty string replaces the stored text but
        /// keeps the JobInfo parsed earlier.
        /// </summary>
        public string JobInfoAsXml
        {
            private get
            {
                return _jobInfoAsXML;
            }
            set
            {
                _jobInfoAsXML = value;
                if (!string.IsNullOrEmpty(_jobInfoAsXML))
                {
                    _queryJobInfo = new JobInfo();
                    _queryJobInfo.FromXML(_jobInfoAsXML);
                }
            }
        }

        public int ScriptIndex { get; set; }
        /// <summary>
        /// Read-only: callers fill in the properties of the instance made in the constructor rather
        /// than replacing it.
        /// </summary>
        public LogonDetailsForServer SapLogonData
        {
            get
            {
                return _mobjLogonDetails;
            }
        }
        /// <summary>
        /// Null until a non-empty JobInfoAsXml has been set.
        /// </summary>
        internal JobInfo QueryJobInfo
        {
            get
            {
                return _queryJobInfo;
            }
        }

        public string SQLLiteFilePath { get; set; }

        public ADCredentials ADCredentials { get; set; }
        public bool WriteTraceOfRun { get; set; }

        public string SAPTrace { get; set; }

        /// <summary>
        /// Returns an empty list when no field list is set. Otherwise it returns one entry per
        /// qualifying field, in field-list order. Each entry has one WSFieldCondition per
        /// FieldCondition, in the same order, which SyncWSInputListWithFieldList relies on when it
        /// matches conditions by index.
        /// </summary>
        public List<WSFieldDetail> GetInputFieldsList()
        {
            List<WSFieldDetail> llstWSFields = new List<WSFieldDetail>();

            if (_mobjFieldList != null && _mobjFieldList.ListOfFields != null)
            {
                // Only criteria fields chosen at run time that have at least one condition are
                // offered to the caller.
                IEnumerable<FieldDetail> llstSecCond = from e in _mobjFieldList.ListOfFields
                                                       where e.Criteria &&
                                                             e.Conditions != null &&
                                                             e.Conditions.Count > 0 &&
                                                             e.FieldSelectionType == SelectionType.RunTime
                                                       select e;
                foreach (FieldDetail lobjFieldDetail in llstSecCond)
                {
                    WSFieldDetail lobjWSFieldDetail = new WSFieldDetail();
                    lobjWSFieldDetail.FieldDescription = lobjFieldDetail.FieldDescription;
                    lobjWSFieldDetail.IsRequired = lobjFieldDetail.Required;
                    lobjWSFieldDetail.WSFieldCondition = new List<WSFieldCondition>();
                    // Rows of type RunRow are offered as Bool whatever their stored type; on sync,
                    // a true value for them becomes "X".
                    lobjWSFieldDetail.FieldType = lobjFieldDetail.TypeOfRow.Equals(RowType.RunRow) ? QSDataTypes.Bool : lobjFieldDetail.FieldType;
                    lobjWSFieldDetail.LookUpValues = ConvertLookUpValues(lobjFieldDetail);
                    WSFieldCondition lobjWSFieldCondition = null;
                    foreach (FieldCondition lobjCondition in lobjFieldDetail.Conditions)
                    {
                        lobjWSFieldCondition = new WSFieldCondition();
                        lobjWSFieldCondition.JoinExpression = lobjCondition.ConditionJoin;
                        lobjWSFieldCondition.Operator = GetOperator(lobjCondition.Operator, lobjCondition.NotOperator);
                        // The occurrence comes from the mapped operator, so NOT applied to BETWEEN
                        // gives NotBetween and an occurrence of 2.
                        lobjWSFieldCondition.ValueOccurence = GetValueOccurences(lobjWSFieldCondition.Operator);
                        lobjWSFieldDetail.WSFieldCondition.Add(lobjWSFieldCondition);
                    }
                    llstWSFields.Add(lobjWSFieldDetail);
                }
            }
            return llstWSFields;
        }

        /// <summary>
        /// Returns the descriptions of output fields in field-list order. It returns null rather
        /// than an empty array when no field list is set or no field is marked for output.
        /// </summary>
        public string[] GetOutputFieldsList()
        {
            if (_mobjFieldList != null && _mobjFieldList.ListOfFields != null)
            {
                IEnumerable<FieldDetail> llstOutPut = _mobjFieldList.ListOfFields.Where(e => e.Output == true);
                var lintcount = llstOutPut.Count();
                if (lintcount > 0)
                {
                    var larrOutPut = new string[lintcount];
                    var lintIndex = 0;
                    foreach (var fields in llstOutPut)
                    {
                        larrOutPut[lintIndex] = fields.FieldDescription;
                        lintIndex += 1;
                    }
                    return larrOutPut;
                }
            }
            return null;
        }

        /// <summary>
        /// Validation runs over the whole list first, so a missing required value throws before any
        /// condition is changed. After that, each matched condition has its Values replaced by a
        /// new list. This also happens for operators that take no value, which end up with an empty
        /// list. A value that fails conversion throws midway, and the fields and values handled
        /// before it keep their new values.
        /// </summary>
        public void SyncWSInputListWithFieldList(List<WSFieldDetail> pobjWSFieldDetailList)
        {
            string lstrErrorText = CheckIfRequiredFieldsFilled(pobjWSFieldDetailList);
            if (string.IsNullOrEmpty(lstrErrorText))
            {
                if (pobjWSFieldDetailList != null)
                {
                    FieldDetail lobjFieldDetail = null;
                    foreach (WSFieldDetail lobjWSFieldDetail in pobjWSFieldDetailList)
                    {
                        lobjFieldDetail = GetFieldDetailObject(lobjWSFieldDetail.FieldDescription);
                        if (lobjFieldDetail != null && lobjFieldDetail.Conditions != null &&
                            lobjWSFieldDetail.WSFieldCondition != null &&
                            lobjFieldDetail.Conditions.Count == lobjWSFieldDetail.WSFieldCondition.Count)
                        {
                            FieldCondition lobjFieldCondition = null;
                            WSFieldCondition lobjWSFieldCondition = null;
                            var lintConditionValuesCount = lobjFieldDetail.Conditions.Count;
                            for (int lintIndx = 0; lintIndx < lintConditionValuesCount; lintIndx++)
                            {
                                lobjFieldCondition = lobjFieldDetail.Conditions[lintIndx];
                                lobjWSFieldCondition = lobjWSFieldDetail.WSFieldCondition[lintIndx];
                                lobjFieldCondition.Values = new List<BaseDataType>();
                                // An occurrence of -1 (IS NULL or IS NOT NULL) takes no values.
                                if (lobjWSFieldCondition.ValueOccurence >= 0)
                                {
                                    if (lobjWSFieldCondition.Values != null && lobjWSFieldCondition.Values.Length > 0)
                                    {
                                        // Blank entries are dropped, so ["5", "", "7"] stores two
                                        // values.
                                        var lValue = lobjWSFieldCondition.Values.Where(e => !string.IsNullOrEmpty(e));
                                        BaseDataType lobjValue = null;
                                        foreach (var lstrValue in lValue)
                                        {
                                            string lstrConditionValue = null;
                                            if (lobjWSFieldDetail.FieldType.Equals(QSDataTypes.Bool))
                                            {
                                                // The comparison ignores case: "true" or "TRUE"
                                                // becomes "X", and anything else becomes an empty
                                                // string.
                                                lstrConditionValue = string.Compare(lstrValue, "True", true) == 0 ? "X" : string.Empty;
                                            }
                                            else
                                            {
                                                lstrConditionValue = lstrValue;
                                            }
                                            // A fresh typed value is made for each entry from the
                                            // field's type and size, and SetValue decides whether
                                            // the text is valid for it.
                                            lobjValue = BaseDataType.GetDataTypeObjectWithValue(new FieldInfo(lobjFieldDetail.FieldType, lobjFieldDetail.FieldSize), null);
                                            if (!lobjValue.SetValue(lstrConditionValue, DataValueType.UserDefined))
                                            {
                                                throw new Exception(string.Format(AthenaEngineResource.IDM_InvalidFieldValue,
                                                        lstrConditionValue, lobjFieldDetail.FieldDescription));
                                            }
                                            lobjFieldCondition.Values.Add(lobjValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The message lists every field reported by the check, joined with commas.
                throw new Exception(string.Format(AthenaEngineResource.WS_IDM_ReqdMissing, lstrErrorText));
            }
        }

        /// <summary>
        /// Returns the descriptions of required fields whose supplied values don't fit their
        /// conditions, joined with ", ", or an empty string when all of them fit. Fields that don't
        /// match a single field-list entry with the same condition count are skipped. Conditions
        /// with occurrence -1 are not checked. A field that fails several conditions appears once
        /// per failing condition.
        /// </summary>
        private string CheckIfRequiredFieldsFilled(List<WSFieldDetail> pobjWSFieldDetailList)
        {
            string lstrRetFields = string.Empty;
            if (pobjWSFieldDetailList != null)
            {
                FieldDetail lobjFieldDetail = null;
                foreach (WSFieldDetail lobjWSFieldDetail in pobjWSFieldDetailList)
                {
                    lobjFieldDetail = GetFieldDetailObject(lobjWSFieldDetail.FieldDescription);
                    if (lobjFieldDetail != null && lobjFieldDetail.Conditions != null &&
                        lobjWSFieldDetail.WSFieldCondition != null &&
                        lobjFieldDetail.Conditions.Count == lobjWSFieldDetail.WSFieldCondition.Count)
                    {
                        WSFieldCondition lobjWSFieldCondition = null;
                        var llstrFieldConditionCount = lobjFieldDetail.Conditions.Count;
                        for (int lintIndex = 0; lintIndex < llstrFieldConditionCount; lintIndex++)
                        {
                            lobjWSFieldCondition = lobjWSFieldDetail.WSFieldCondition[lintIndex];
                            if (lobjWSFieldCondition.ValueOccurence >= 0)
                            {
                                if (lobjWSFieldCondition.Values != null && lobjWSFieldCondition.Values.Length > 0)
                                {
                                    var lValue = lobjWSFieldCondition.Values.Where(e => !string.IsNullOrEmpty(e));
                                    if (lobjWSFieldDetail.IsRequired)
                                    {
                                        // For occurrence 1 or 2, the number of non-blank values
                                        // must equal it exactly. For example, BETWEEN with ["10",
                                        // ""] has one value against 2, so the field is reported.
                                        switch (lobjWSFieldCondition.ValueOccurence.ToString())
                                        {
                                            case "1":
                                            case "2":
                                                if (lValue.Count() == lobjWSFieldCondition.ValueOccurence)
                                                {
                                                    // Moves on to the next condition of the same field.
                                                    continue;
                                                }
                                                else
                                                {
                                                    lstrRetFields = lstrRetFields.Length > 0 ? lstrRetFields + ", " + lobjFieldDetail.FieldDescription : lobjFieldDetail.FieldDescription;
                                                }
                                                break;
                                            case "0": //Case for multi value field type
                                                // For IN, any count except zero passes; values that
                                                // are all blank give 0, and the field is reported.
                                                if (lValue.Count() != lobjWSFieldCondition.ValueOccurence)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    lstrRetFields = lstrRetFields.Length > 0 ? lstrRetFields + ", " + lobjFieldDetail.FieldDescription : lobjFieldDetail.FieldDescription;
                                                }
                                                break;
                                        }
                                    }
                                }
                                else if (lobjWSFieldDetail.IsRequired)
                                {
                                    lstrRetFields = lstrRetFields.Length > 0 ? lstrRetFields + ", " + lobjFieldDetail.FieldDescription : lobjFieldDetail.FieldDescription;
                                }
                            }
                        }
                    }
                }
            }
            return lstrRetFields;
        }

        /// <summary>
        /// Trims and upper-cases the operator text, then maps it to an Operators value. With the
        /// NOT flag set, the result is inverted: " like " gives NotLike and "&lt;&gt;" gives
        /// EqualTo. "=" and any unrecognised text fall to EqualTo, or to NotEqualTo under NOT.
        /// </summary>
        private Operators GetOperator(string pstrOperator, bool blnIsNotPresent)
        {
            if (blnIsNotPresent)
            {
                switch (pstrOperator.Trim().ToUpperInvariant())
                {
                    case "<>":
                        return Operators.EqualTo;
                    case "<":
                        return Operators.NotLessThan;
                    case "<=":
                        return Operators.NotLessThanEqualTo;
                    case ">":
                        return Operators.NotGreaterThan;
                    case ">=":
                        return Operators.NotGreaterThanEqualTo;
                    case "LIKE":
                        return Operators.NotLike;
                    case "BETWEEN":
                        return Operators.NotBetween;
                    case "IN":
                        // NOT on "IN" becomes NotIn.
                        return Operators.NotIn;
                    // NOT swaps IS NULL and IS NOT NULL instead of producing a separate negated
                    // form.
                    case "IS NULL":
                        return Operators.IsNotNull;
                    case "IS NOT NULL":
                        return Operators.IsNull;
                    case "=":
                    default:
                        return Operators.NotEqualTo;
                }
            }
            else
            {
                switch (pstrOperator.Trim().ToUpperInvariant())
                {
                    case "<>":
                        return Operators.NotEqualTo;
                    case "<":
                        return Operators.LessThan;
                    case "<=":
                        return Operators.LessThanEqualTo;
                    case ">":
                        return Operators.GreaterThan;
                    case ">=":
                        return Operators.GreaterThanEqualTo;
                    case "LIKE":
                        return Operators.Like;
                    case "BETWEEN":
                        return Operators.Between;
                    case "IN":
                        return Operators.In;
                    case "IS NULL":
                        return Operators.IsNull;
                    case "IS NOT NULL":
                        return Operators.IsNotNull;
                    case "=":
                    default:
                        return Operators.EqualTo;
                }
            }
        }

        /// <summary>
        /// Returns the field whose description matches exactly, or null when none or more than one
        /// match, so fields with duplicated descriptions are never synchronised. It reads
        /// MobjFieldList without a null check, so the field list must be set before the sync
        /// methods are called.
        /// </summary>
        private FieldDetail GetFieldDetailObject(string pstrFieldDescription)
        {
            FieldDetail lobjFieldDetail = null;
            IEnumerable<FieldDetail> llstfieldSec = from FieldDetail e in _mobjFieldList.ListOfFields
                                                    where e.FieldDescription == pstrFieldDescription
                                                    select e;
            if (llstfieldSec.Count() == 1)
            {
                lobjFieldDetail = llstfieldSec.ToList()[0];
            }
            return lobjFieldDetail;
        }

        /// <summary>
        /// 0 means any number of values (at least one when required), 2 means a pair, -1 means no
        /// value, and 1 means a single value. CheckIfRequiredFieldsFilled and
        /// SyncWSInputListWithFieldList act on these numbers.
        /// </summary>
        private int GetValueOccurences(Operators penumOperators)
        {
            switch (penumOperators)
            {
                case Operators.In:
                case Operators.NotIn:
                    return 0; //undefined number of values may be entered: 1, 2, 3...
                case Operators.Between:
                case Operators.NotBetween:
                    return 2;
                case Operators.IsNull:
                case Operators.IsNotNull:
                    return -1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Returns lookup values as display strings only for list lookups that are not RunRow rows
        /// and have at least one value. Otherwise it returns null, so callers get no list rather
        /// than an empty one.
        /// </summary>
        private StringCollection ConvertLookUpValues(FieldDetail pobjFieldDetail)
        {
            StringCollection lstrCollection = null;
            if (pobjFieldDetail != null)
            {
                if (pobjFieldDetail.FieldLookUpType.Value.Equals(LookupType.List)
                    && !pobjFieldDetail.TypeOfRow.Equals(RowType.RunRow)
                    && pobjFieldDetail.LookUpValues != null
                    && pobjFieldDetail.LookUpValues.Count > 0)
                {
                    lstrCollection = new StringCollection();
                    foreach (BaseDataType lobjValue in pobjFieldDetail.LookUpValues)
                    {
                        // Numbers and untyped values pass through raw. Times use the user display
                        // form, and dates use the formatted form of the raw value. Empty results
                        // are skipped, so the list can be shorter than LookUpValues.
                        switch (pobjFieldDetail.FieldType)
                        {
                            case QSDataTypes.Byte:
                            case QSDataTypes.Decimal:
                            case QSDataTypes.Double:
                            case QSDataTypes.Int32:
                                if (!string.IsNullOrEmpty(lobjValue.Value))
                                {
                                    lstrCollection.Add(lobjValue.Value);
                                }
                                break;
                            case QSDataTypes.Time:
                                var lstrLookUpTime = lobjValue.GetUserDisplayableValue();
                                if (!string.IsNullOrEmpty(lstrLookUpTime))
                                {
                                    lstrCollection.Add(lstrLookUpTime);
                                }
                                break;
                            case QSDataTypes.Date:
                                var lstrLookUpDate = lobjValue.ConvertRawToFormatted(lobjValue.Value);
                                if (!(string.IsNullOrEmpty(lstrLookUpDate)))
                                {
                                    lstrCollection.Add(lstrLookUpDate);
                                }
                                break;
                            case QSDataTypes.None:
                            default:
                                if (!string.IsNullOrEmpty(lobjValue.Value))
                                {
                                    lstrCollection.Add(lobjValue.Value);
                                }
                                break;
                        }
                    }
                }
            }
            return lstrCollection;
        }
    }
}
