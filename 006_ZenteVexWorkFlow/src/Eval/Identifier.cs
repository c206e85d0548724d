/*
 * Node for a named reference in an expression tree, holding only the name, tagged Identifier with
 * its source position.
 */
using System;

using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
	public class Identifier : Expression
	{
		private System.String name;
		
		public Identifier(System.String name, int line, int column) : base(ExpressionType.Identifier, line, column)
		{
			this.name = name;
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
