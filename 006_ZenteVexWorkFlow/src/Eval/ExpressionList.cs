/*
 * A typed ArrayList of expression nodes: untyped adds are type-checked and routed to the typed
 * Add, and the indexer casts reads back to Expression.
 */
using System;

namespace ZenteVex.WorkFlow.Eval
{
	public class ExpressionList : System.Collections.ArrayList
	{
		public ExpressionList()
		{
		}
		
		public override int Add(object value)
		{
			if (value is Expression)
			{
				// Overload resolution picks Add(Expression) here, so this does not recurse.
				return Add((Expression) value);
			}
			else
			{
				// A null value also ends up here, since null is never an Expression.
				throw new System.ApplicationException(rm.GetString("WFEvalast.ExpressionListError"));
			}
		}
		
		public int Add(Expression value)
		{
            return base.Add((System.Object)value);
        }
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", System.Reflection.Assembly.GetExecutingAssembly());
        public Expression this[int index]
		{
			get
			{
				return ((Expression) (base[index]));
			}
			
			set
			{
				base[index] = value;
			}
			
		}
	}
}
