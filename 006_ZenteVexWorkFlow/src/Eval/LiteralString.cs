/*
 * String constant node: stores the given text unchanged, tagged LiteralString with its source line
 * and column.
 */
using System;

using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class LiteralString : Expression
	{

		private System.String val;
		
		public LiteralString(int line, int column, System.String value):base(ExpressionType.LiteralString,line,column)
		{
			val = value;
		}
		
		public System.String Val
		{
			get
			{
				return val;
			}
		}
	}
}
