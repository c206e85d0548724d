using System.Collections.Generic;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;

namespace BrineRio.Description
{
    /// <summary>
    /// Names the condition elements of a query parameter after the SAP selection they stand for:
    /// I (include) or E (exclude) and the option, e.g. I_EQ or E_BT.
    /// </summary>
    internal class QueryUtility
    {
        private Dictionary<string, int> mobjUsedNames = new Dictionary<string, int>();

        internal void ClearDictionary()
        {
            mobjUsedNames.Clear();
        }

        /// <summary>
        /// A name repeated within one field is numbered from its second use on: I_EQ, I_EQ2, I_EQ3.
        /// </summary>
        internal string GetUniqueOpName(WSFieldCondition pobjCondition)
        {
            string lstrName = GetOpName(pobjCondition.Operator);
            int lintCount;
            mobjUsedNames.TryGetValue(lstrName, out lintCount);
            mobjUsedNames[lstrName] = ++lintCount;
            return lintCount == 1 ? lstrName : lstrName + lintCount;
        }

        private static string GetOpName(Operators penuOperator)
        {
            switch (penuOperator)
            {
                case Operators.EqualTo: return "I_EQ";
                case Operators.NotEqualTo: return "E_EQ";
                case Operators.GreaterThan: return "I_GT";
                case Operators.NotGreaterThan: return "E_GT";
                case Operators.GreaterThanEqualTo: return "I_GE";
                case Operators.NotGreaterThanEqualTo: return "E_GE";
                case Operators.LessThan: return "I_LT";
                case Operators.NotLessThan: return "E_LT";
                case Operators.LessThanEqualTo: return "I_LE";
                case Operators.NotLessThanEqualTo: return "E_LE";
                case Operators.Between: return "I_BT";
                case Operators.NotBetween: return "E_BT";
                case Operators.Like: return "I_CP";
                case Operators.NotLike: return "E_CP";
                case Operators.In: return "I_IN";
                case Operators.NotIn: return "E_IN";
                case Operators.IsNull: return "I_NULL";
                default: return "E_NULL";
            }
        }
    }
}
