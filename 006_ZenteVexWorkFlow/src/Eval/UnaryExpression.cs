/*
 * Node for a unary operation in an expression tree: one operator and its single operand, tagged
 * UnaryExpression with its source line and column, set once in the constructor.
 */
using System;

using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class UnaryExpression : Expression
	{
		private Expression exp;
		
		private UnaryOperator op;
		
		public UnaryExpression(int line, int column, UnaryOperator op, Expression exp) : base(ExpressionType.UnaryExpression, line, column)
		{
			this.exp = exp;
			this.op = op;
		}
		
		public System.String ToString()
		{
			return "Expression: [exp: " + exp + ", op: " + op + "]";
		}
		
		public Expression Exp
		{
			get
			{
				return exp;
			}
			
		}
		
		public UnaryOperator Op
		{
			get
			{
				return op;
			}
			
		}
	}
}
