/*
 * Node for a binary operation in an expression tree: left operand, operator and right operand,
 * tagged BinaryExpression with its source line and column. All three are set once in the
 * constructor, then only read.
 */
using System;

using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class BinaryExpression : Expression
	{
		private Expression lhs;
		
		private Expression rhs;
		
		private BinaryOperator op;
		
		public BinaryExpression(int line, int column, Expression lhs, BinaryOperator op, Expression rhs) : base(ExpressionType.BinaryExpression, line, column)
		{
			this.lhs = lhs;
			this.rhs = rhs;
			this.op = op;
		}
		
		/// <summary>
		/// The text embeds each operand's own string form.
		/// </summary>
		public System.String ToString()
		{
			return "BinaryExpression: [lhs: " + lhs + ", op: " + op + ", rhs: " + rhs + "]";
		}
		
		public Expression Lhs
		{
			get
			{
				return lhs;
			}
			
		}
		
		public BinaryOperator Op
		{
			get
			{
				return op;
			}
			
		}
		
		public Expression Rhs
		{
			get
			{
				return rhs;
			}
			
		}
	}
}
