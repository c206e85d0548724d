/*
 * Error raised with a message and the line and position where evaluation failed.
 */
using System;

namespace ZenteVex.WorkFlow.Eval
{
	public class EvalException : ApplicationException
	{
		private int line;
		private int pos;


		/// <summary>
		/// Line and position are stored as given, without range checks.
		/// </summary>
		public EvalException(string msg, int line, int pos) : base(msg)
		{
			this.line = line;
			this.pos = pos;
		}

		public int Line
		{
			get { return line; }
		}

		public int Pos
		{
			get { return pos; }
		}
	
	}
}
