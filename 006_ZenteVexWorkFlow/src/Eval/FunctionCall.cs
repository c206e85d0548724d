/*
 * Node for a function call in an expression tree: the called name and its argument expressions,
 * tagged FunctionCall with its source line and column; both are stored as given.
 */
using System;

using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class FunctionCall : Expression
	{
		
		private System.String name;
		
		private ExpressionList args;
		
		public FunctionCall(int line, int column, System.String name, ExpressionList args) : base(ExpressionType.FunctionCall, line, column)
		{
			this.name = name;
			this.args = args;
		}
		
		public ExpressionList Args
		{
			get
			{
				return args;
			}
			
		}
		
		public System.String Name
		{
			get
			{
				return name;
			}
			
		}
	}
}
