/*
 * Plain data holders for describing a field through a web service: WSFieldDetail carries a field's
 * description, required flag, data type, lookup values and a list of WSFieldCondition entries,
 * each holding an operator, a join expression, string values and an occurrence count.
 */
using System.Collections.Generic;
namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
    public class WSFieldCondition
    {

        public Operators Operator { get; set; }

        public Talberen.Athena.AthenaEngine.QueryFieldList.ConditionJoinType JoinExpression { get; set; }

        public string[] Values { get; set; }
        
        public int ValueOccurence { get; set; }

    }
    /// <summary>
    /// This class defines all the properties of a TransactionDataField.
    /// </summary>
    public class WSFieldDetail
    {
        public string FieldDescription { get; set; }
        public bool IsRequired { get; set; }
        public List<WSFieldCondition> WSFieldCondition { get; set; }
        public QSDataTypes FieldType { get; set; }
        public System.Collections.Specialized.StringCollection LookUpValues { get; set; }
    }
}
