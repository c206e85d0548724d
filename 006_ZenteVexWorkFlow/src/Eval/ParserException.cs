/*
 * Carries a parse error message together with the line and column where it was found, exposed
 * read-only as Line and Pos.
 */
using System;

namespace ZenteVex.WorkFlow.Eval
{
	/// <summary>
	/// Summary description for ParserException.
	/// </summary>
	public class ParserException : ApplicationException
	{
		private int line;
		private int pos;

		public ParserException(string msg, int line, int pos) : base(msg)
		{
			this.line = line;
			this.pos = pos;
		}

		public int Line
		{
			get
			{
				return line;
			}
		}
		public int Pos
		{
			get
			{
				return pos;
			}
		}
	}
}
