/*
 * Numeric constant node: holds a double value, tagged Literal with its source line and column.
 */
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class Literal : Expression
	{
		private double val;
		
		public Literal(int line, int column, double value) : base(ExpressionType.Literal, line, column)
		{
			val = value;
		}
		
		public double Val
		{
			get
			{
				return val;
			}
			
		}
	}
}
