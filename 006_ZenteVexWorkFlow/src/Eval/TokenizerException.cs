using System;

namespace ZenteVex.WorkFlow.Eval
{
	/// <summary>
	/// Tokenizer Exception
	/// </summary>
	public class TokenizerException : ApplicationException
	{
		/// <summary>
		/// Line number position
		/// </summary>
		private int line;

		/// <summary>
		/// Column position
		/// </summary>
		private int pos;


		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="msg">exception message</param>
		/// <param name="line">line position</param>
		/// <param name="pos">column position</param>
		public TokenizerException(string msg, int line, int pos) : base(msg)
		{
			this.line = line;
			this.pos = pos;
		}

		/// <summary>
		/// Line position
		/// </summary>
		public int Line
		{
			get
			{
				return line;
			}
		}

		/// <summary>
		/// Column position
		/// </summary>
		public int Pos
		{
			get
			{
				return pos;
			}
		}
	}
}
