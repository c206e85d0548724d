using System;

namespace ZenteVex.WorkFlow.Eval
{
	/// <summary>
	/// Represents a token in an expression
	/// </summary>
	public class Token
	{
		/// <summary>
		/// Line number
		/// </summary>
		private int line;

		/// <summary>
		/// Column position
		/// </summary>
		private int column;

		/// <summary>
		/// TokenKind
		/// </summary>
		private TokenKind kind;

		/// <summary>
		/// String value
		/// </summary>
		private string str;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="kind">Kind of token</param>
		/// <param name="str">Token string</param>
		public Token(TokenKind kind, int line, int column, string str)
		{
			this.line = line;
			this.column = column;
			this.kind = kind;
			this.str = str;
		}

		/// <summary>
		/// Line postion
		/// </summary>
		public int Line { 
			get {
				return line;
			}
			set {
				line = value;
			}
		}

		/// <summary>
		/// Column position
		/// </summary>
		public int Column
		{
			get
			{
				return column;
			}
			set
			{
				column = value;
			}
		}

		/// <summary>
		/// Token kind
		/// </summary>
		public TokenKind Kind {
			get
			{
				return kind;
			}
			set
			{
				kind = value;
			}
		}

		/// <summary>
		/// Token string
		/// </summary>
		public string Str
		{
			get
			{
				return str;
			}
			set
			{
				str = value;
			}
		}

		/// <summary>
		/// ToString override
		/// </summary>
		public override string ToString() 
		{
			return "[" + kind.ToString() + "(" + (int)kind + ")" + ":" + line + ":" + column + ":" + str + "]";
		}

	}
}
